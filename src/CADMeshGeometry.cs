/*
 * Turns a rows-by-columns grid of points into a triangle mesh. The constructor stores the world
 * transform, the points and the expected index count, and Build later fills indices, then normals,
 * then UVs if the material has a color texture.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using LiveSyncForAutoCAD.LorderoLink;
using System.Collections.Generic;


namespace LiveSyncForAutoCAD
{
	internal class CADMeshGeometry : CADBaseGeometry
	{
		private int rows;
		private int columns;

		public CADMeshGeometry(LorderoEntity parent, float scale, Matrix3d modelTransform, int nRows, int nColumns, Point3dCollection pts)
		{
			this.isDoubleSided = true;
			this.faceWinding = OrientationType.NotOriented;

			this.parentEntity = parent;
			this.scaleFactor = scale;
			// The points must match this grid, since indices address them as row * columns +
			// column.
			rows = nRows;
			columns = nColumns;

			SetWorldTransform(modelTransform, scaleFactor);
			LoadPointsCollection(pts);

			this.numberOfVertices = points.Count;

			// Expected number of indices
			this.numberOfIndices = (rows - 1) * (columns - 1) * 6;
		}

		public override void Build(LorderoMaterial lorderoMaterial)
		{
			// A grid with a single row or column expects zero indices, so nothing is built.
			if (this.numberOfIndices == 0 || this.numberOfVertices == 0)
			{
				return;
			}

			// Indices that are already present are kept as they are.
			if (indices == null) TriangulateFacets();

			// This shouldn't happen for meshes
			if (normals == null)
			{
				ComputeNormalsSharp(hasReflection);
			}
			else
			{
				TransformNormals();
			}

			// UVs are optional
			//
			if (lorderoMaterial == null || !lorderoMaterial.ColorTexture.HasTexture) return;

			if (uvs != null)
			{
				TransformUVs(lorderoMaterial);
			}
			else
			{
				GenerateUVs(lorderoMaterial);
			}
		}

		// Builds two triangles per quad of the rows x columns vertex matrix.
		//
		private void TriangulateFacets()
		{
			indices = new List<int>(numberOfIndices);

			for (int j = 0; j < rows - 1; j++)
			{
				for (int i = 0; i < columns - 1; i++)
				{
					// For columns = 3 at j = 0, i = 0, this quad gives triangles 0, 3, 1 and 3, 4,
					// 1, which share the edge from vertex 3 to vertex 1.
					indices.Add(j * columns + i);
					indices.Add((j + 1) * columns + i);
					indices.Add(j * columns + (i + 1));

					indices.Add((j + 1) * columns + i);
					indices.Add((j + 1) * columns + (i + 1));
					indices.Add(j * columns + (i + 1));
				}
			}
		}
	}
}
