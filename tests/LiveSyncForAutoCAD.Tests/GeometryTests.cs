/*
 * Builds shell, mesh and transform geometry directly and reads back the LorderoGeometry buffers
 * they merge into. The positions show the unit scale, the Y-up swap and the triangle order.
 * Further tests check that every transform pushed on the world and viewport draw geometry is
 * undone by one pop. The last test checks that GeometryManager.Clear can run on another thread
 * after a commit that had nothing to merge.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Threading;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Xunit;

namespace LiveSyncForAutoCAD.Tests
{
	public class GeometryTests
	{
		/// <summary>
		/// Sizes the target from the counts taken after Build, then merges at offset 0. The
		/// returned vertex offset must equal the vertex count, which proves Merge filled the target
		/// exactly.
		/// </summary>
		private static LorderoGeometry BuildAndMerge(ICADGeometry cad)
		{
			cad.Build(null);
			LorderoGeometry geometry = new LorderoGeometry(cad.GetVerticesCount(), cad.GetIndicesCount(), 1);
			int vertexOffset = 0, indexOffset = 0;
			cad.Merge(geometry, null, ref vertexOffset, ref indexOffset);
			Assert.Equal(geometry.numberOfVertices, vertexOffset);
			return geometry;
		}

		/// <summary>
		/// Reads the position of the given vertex from the flat buffer, three floats per vertex.
		/// </summary>
		private static Vector3 At(LorderoGeometry g, int vertex) => new Vector3(g.vertices[vertex * 3], g.vertices[vertex * 3 + 1], g.vertices[vertex * 3 + 2]);

		[Fact]
		public void ShellFacesAreFannedHolesSkippedAndPointsMovedScaledAndTurnedYUp()
		{
			Point3dCollection points = new Point3dCollection(new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1, 1, 0), new Point3d(0, 1, 0) });
			// A quad, a hole over three of its corners, a triangle.
			IntegerCollection faces = new IntegerCollection(new[] { 4, 0, 1, 2, 3, -3, 0, 1, 2, 3, 0, 1, 3 });
			ICADGeometry shell = new CADShellGeometry(new LorderoEntity(), 0.5f, Matrix3d.Displacement(new Vector3d(10, 20, 30)), points, faces);
			// The quad fans into 2 triangles, the negative-count hole adds none and the triangle
			// adds 1, so 3 × 3 = 9 indices.
			Assert.Equal(9, shell.GetIndicesCount());

			LorderoGeometry g = BuildAndMerge(shell);

			// Y up: CAD (x, y, z) becomes (x, z, y); the displacement is scaled with the points.
			Vector3[] p = { new Vector3(5, 15, 10), new Vector3(5.5f, 15, 10), new Vector3(5.5f, 15, 10.5f), new Vector3(5, 15, 10.5f) };
			// Corner (1,0,0) moves to (11,20,30), scales by 0.5 to (5.5,10,15) and swaps to
			// (5.5,15,10), which is p[1]. The quad's fan starts at corner 3: (3,1,2), then
			// (3,0,1), then the triangle (0,1,3).
			Vector3[] expected = { p[3], p[1], p[2], p[3], p[0], p[1], p[0], p[1], p[3] };
			Assert.Equal(expected, g.indices.Select(i => At(g, i)).ToArray());
			// All nine vertices carry the same normal, so the quad and the triangle face one way.
			Assert.All(Enumerable.Range(0, 9), v => Assert.Equal(new Vector3(0, -1, 0), new Vector3(g.normals[v * 3], g.normals[v * 3 + 1], g.normals[v * 3 + 2])));
		}

		[Fact]
		public void MeshGridMakesTwoTrianglesPerQuadAndADoubleSidedBackCopy()
		{
			Point3dCollection points = new Point3dCollection();
			for (int row = 0; row < 3; row++)
				for (int column = 0; column < 4; column++)
					points.Add(new Point3d(column, row, 0));
			// A grid of 3 rows by 4 columns holds 2 × 3 = 6 quads, which make 12 triangles and 36
			// front indices. The back copy doubles these to 72.
			ICADGeometry mesh = new CADMeshGeometry(new LorderoEntity(), 1, Matrix3d.Identity, 3, 4, points);

			LorderoGeometry g = BuildAndMerge(mesh);

			Assert.Equal(2 * 36, g.numberOfIndices);
			// The second half of the vertices repeats the first half's positions with the Y normal
			// negated.
			int half = g.numberOfVertices / 2;
			for (int v = 0; v < half; v++)
			{
				Assert.Equal(At(g, v), At(g, v + half));
				Assert.Equal(-g.normals[v * 3 + 1], g.normals[(v + half) * 3 + 1]);
			}
			// The back copy is the front's index list read backwards, which reverses each triangle.
			Assert.Equal(g.indices.Take(36).Select(i => i + half).Reverse(), g.indices.Skip(36));
		}

		[Fact]
		public void TransformsTurnYUpScaleOnlyTheTranslationAndTellMirroring()
		{
			// The scaling applies first and then the displacement. The translation (2,4,6) is
			// scaled by 0.5 to (1,2,3) and swapped to Y up as (1,3,2). The scale of 3 on the axes
			// stays unscaled.
			Matrix3d move = Matrix3d.Displacement(new Vector3d(2, 4, 6)) * Matrix3d.Scaling(3, Point3d.Origin);
			Matrix4x4 m = CADBaseGeometry.TransformToMatrix4x4(move, 0.5f);
			Assert.Equal(new Vector3(1, 3, 2), new Vector3(m.M41, m.M42, m.M43));
			Assert.Equal(3, m.M22);
			Assert.False(CADBaseGeometry.Matrix4x4IsMirrored(m));
			// This matrix negates the x axis alone.
			Matrix3d mirror = new Matrix3d(new double[] { -1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
			Assert.True(CADBaseGeometry.Matrix4x4IsMirrored(CADBaseGeometry.TransformToMatrix4x4(mirror)));
		}

		[Fact]
		public void EveryTransformPushIsUndoneByOnePop()
		{
			Matrix3d move = Matrix3d.Displacement(new Vector3d(1, 2, 3));
			foreach (Geometry geometry in new[] { new LiveWorldDraw(1).RawGeometry, new LiveViewportDraw(1).RawGeometry })
			{
				geometry.PushModelTransform(move);
				geometry.PushModelTransform(Vector3d.ZAxis);
				geometry.PushOrientationTransform(OrientationBehavior.Fixed);
				geometry.PushPositionTransform(PositionBehavior.Fixed, Point3d.Origin);
				geometry.PushPositionTransform(PositionBehavior.Fixed, new Point2d(0, 0));
				geometry.PushScaleTransform(ScaleBehavior.Fixed, Point3d.Origin);
				geometry.PushScaleTransform(ScaleBehavior.Fixed, new Point2d(0, 0));
				// The vector, orientation, position and scale pushes each count as one model
				// transform, so six pops undo them and leave the first move. A seventh pop returns
				// to the identity.
				for (int pop = 0; pop < 6; pop++)
					geometry.PopModelTransform();
				Assert.Equal(move, geometry.ModelToWorldTransform);
				geometry.PopModelTransform();
				Assert.Equal(Matrix3d.Identity, geometry.ModelToWorldTransform);
			}
		}

		[Fact]
		public void AnotherThreadClearsTheManagerWithoutReleasingTheEditLock()
		{
			GeometryManager manager = new GeometryManager(new MaterialManager());
			// The manager is initialised with null arguments.
			manager.Init(null, null);
			Assert.True(manager.StartTransaction());
			// Nothing to merge: the lock is kept, as the finalizer may then find it.
			manager.CommitTransaction();
			Exception error = null;
			// Clear runs on its own thread, as a finalizer would run it. Its exception is caught
			// and kept, because an unhandled exception on that thread would end the test process
			// instead of failing the assertion.
			Thread finalizer = new Thread(() => { try { manager.Clear(); } catch (Exception e) { error = e; } });
			finalizer.Start();
			finalizer.Join();
			Assert.Null(error);
		}
	}
}
