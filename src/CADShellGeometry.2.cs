using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using LiveSyncForAutoCAD.LorderoLink;
using System;
using System.Collections.Generic;
using System.Linq;


namespace LiveSyncForAutoCAD
{
	internal class CADShellGeometry : CADBaseGeometry
	{
		private List<int> faces;

		public CADShellGeometry(LorderoEntity parent, float scale, Matrix3d modelTransform, Point3dCollection pts, IntegerCollection faces)
		{
			this.parentEntity = parent;
			this.scaleFactor = scale;

			SetWorldTransform(modelTransform, scaleFactor);
			LoadPointsCollection(pts);
			
			// The face list is a run of records: a vertex count n, then |n| vertex indices.
			this.faces = new List<int>(faces.Count);
			IntegerCollectionEnumerator i = faces.GetEnumerator();
			while (i.MoveNext())
			{
				int n = i.Current;
				this.faces.Add(n);
			}

			this.numberOfVertices = points.Count;
			this.numberOfIndices = CountIndices();
		}

		public override void Build(LorderoMaterial lorderoMaterial)
		{
			if (this.numberOfIndices == 0 || this.numberOfVertices == 0)
			{
				return;
			}

			// Triangulate
			//
			if (indices == null) TriangulateFacets();

			// Normals
			//
			if (normals == null)
			{
				ComputeNormalsSharp(hasReflection);
			}
			else
			{
				TransformNormals();
			}

			// UVs are optional.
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

		/// <summary>
		/// Must give exactly the count TriangulateFacets emits, since it sizes the index list.
		/// Example: [4, 0,1,2,3, 3, 4,5,6] gives 6 + 3 = 9.
		/// </summary>
		private int CountIndices()
		{
			int facetsCount = faces.Count;
			int count = 0;
			int j = 0;
			while (j < facetsCount)
			{
				int n = faces[j];
				if (n >= 3)
				{
					count += (n - 2) * 3; // Indices of a triangle fan over n vertices
				}

				// Records with a negative or small count still take |n| entries and must be
				// stepped over.
				j += 1 + Math.Abs(n); // Move to next facet
			}

			return count;
		}
		
		// Examine the face descriptors.  Triangles are taken as they are, larger faces are
		// triangulated as a fan around their last vertex.
		//
		private void TriangulateFacets()
		{
			indices = new List<int>(numberOfIndices);

			int facetsCount = faces.Count;
			int j = 0;
			while (j < facetsCount)
			{
				int n = faces[j];
				j++; // Move to first index of this facet
				
				if(n == 3)
				{
					// The second and third vertices are swapped, reversing the face's order.
					indices.Add(faces[j]);
					indices.Add(faces[j + 2]);
					indices.Add(faces[j + 1]);
				}
				else if (n > 3)
				{
					// The fan runs backwards from the last vertex. Example: n = 5 over v0..v4
					// gives (v4,v3,v2), (v4,v2,v1), (v4,v1,v0).
					int fan = j + (n - 1);
					int iP = faces[fan];
					int iA = faces[fan - 1];

					for (int k = 2; k < n; k++)
					{
						indices.Add(iP);
						indices.Add(iA);
						indices.Add(faces[fan - k]);
						iA = faces[fan - k];
					}
				}

				j += Math.Abs(n); // Move to start of next facet
			}

			// Flips the indices of an already triangulated mesh in case of other winding orders
			//
			if (this.faceWinding != OrientationType.CounterClockwise)
			{
				FlipIndices();
			}
		}
	}
}
