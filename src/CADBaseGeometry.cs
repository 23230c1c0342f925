/*
 * Turns AutoCAD geometry into triangle buffers. Points, normals and UVs are read from CAD types
 * with Y and Z exchanged, so the mesh is Y-up, and Merge later writes the result into a shared
 * LorderoGeometry. Build does nothing here; points, indices and the two counts are protected state
 * that the helpers read and rewrite. The helpers place points, unweld corners, compute smooth or
 * sharp normals and generate UVs by planar, box, cylindrical or spherical projection. The per-face
 * projections and sharp normals unweld first, so afterwards every index has its own vertex and
 * numberOfVertices equals numberOfIndices. SetWorldTransform has to run before points are loaded,
 * because LoadPointsCollection applies worldTransform as it reads.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace LiveSyncForAutoCAD {
	/// <summary>
	/// Holds one mesh as parallel lists (points, optional normals and uvs) plus a triangle index
	/// list. numberOfVertices and numberOfIndices, not the list sizes, bound every loop, so they
	/// must be kept in step with the lists.
	/// </summary>
	public class CADBaseGeometry : ICADGeometry {
		/// <summary>
		/// Axis plane faced by a normal, as chosen by GetPlane. The n-prefixed values are for
		/// normals pointing down the axis, and None is returned only when no comparison holds.
		/// </summary>
		public enum BoxPlane { XY, XZ, YZ, nXY, nXZ, nYZ, None }

		/// <summary>
		/// Multiplies loaded point coordinates and is divided back out of generated UVs, so texture
		/// density is measured in unscaled units.
		/// </summary>
		protected float scaleFactor = 1.0f;
		/// <summary>
		/// Row-vector matrix in the Y-up mesh space; stays identity until SetWorldTransform.
		/// </summary>
		protected Matrix4x4 worldTransform = Matrix4x4.Identity;
		protected LorderoEntity parentEntity;
		/// <summary>
		/// True when the 3x3 part of worldTransform has a negative determinant.
		/// </summary>
		protected bool hasReflection = false;
		/// <summary>
		/// When set, Merge emits a second, back-facing copy and both count getters double.
		/// </summary>
		protected bool isDoubleSided = false;
		protected OrientationType faceWinding = (OrientationType)(-1);
		/// <summary>
		/// First choice for the projection frame in GenerateUVs, ahead of the parent entity's
		/// mapper.
		/// </summary>
		protected LorderoMapper traitsMapper;
		protected int numberOfVertices = 0;
		protected int numberOfIndices = 0;
		protected List<Vector3> points;
		protected List<Vector3> normals;
		protected List<Vector2> uvs;
		protected List<int> indices;
		protected static double TWO_PI = 2.0 * Math.PI;

		#region Utilities

		/// <summary>
		/// Transposes the column-vector AutoCAD matrix into the row-vector System.Numerics form and
		/// swaps rows and columns 1 and 2, so it acts on points whose Y and Z were exchanged. Only
		/// the translation, the fourth column of tr, is multiplied by transformScale. Example: a
		/// CAD translation (5, 7, 9) with scale 2 becomes M41..M43 = (10, 18, 14).
		/// </summary>
		static public Matrix4x4 TransformToMatrix4x4(Matrix3d tr, float transformScale = 1.0f) {
			return new Matrix4x4((float)tr[0, 0], (float)tr[2, 0], (float)tr[1, 0], (float)tr[3, 0],
								 (float)tr[0, 2], (float)tr[2, 2], (float)tr[1, 2], (float)tr[3, 2],
								 (float)tr[0, 1], (float)tr[2, 1], (float)tr[1, 1], (float)tr[3, 1],
								 (float)tr[0, 3] * transformScale, (float)tr[2, 3] * transformScale, (float)tr[1, 3] * transformScale, (float)tr[3, 3]);
		}

		/// <summary>
		/// Determinant of the upper-left 3x3 block; a negative value means the transform flips
		/// handedness. The Y/Z exchange in TransformToMatrix4x4 is applied on both sides, so it
		/// leaves this sign unchanged.
		/// </summary>
		static public bool Matrix4x4IsMirrored(Matrix4x4 mx) {
			return mx.M11 * (mx.M22 * mx.M33 - mx.M23 * mx.M32)
				 - mx.M12 * (mx.M21 * mx.M33 - mx.M23 * mx.M31)
				 + mx.M13 * (mx.M21 * mx.M32 - mx.M22 * mx.M31) < 0f;
		}

		/// <summary>
		/// Builds a 2D affine matrix for Vector2.Transform: U' = U*X.X + V*Y.X + O.X and V' = U*X.Y
		/// + V*Y.Y + O.Y. The axis parts are divided by transformScale but the origin is not. The
		/// third row and the origin's Z play no part in 2D transforms.
		/// </summary>
		static public Matrix4x4 UVTransformToMatrix4x4(Matrix3d tr, float transformScale = 1.0f) {
			Vector3d v1 = tr.CoordinateSystem3d.Xaxis;
			Vector3d v2 = tr.CoordinateSystem3d.Yaxis;
			Vector3d v3 = tr.CoordinateSystem3d.Zaxis;
			Point3d o = tr.CoordinateSystem3d.Origin;
			return new Matrix4x4((float)v1.X / transformScale, (float)v1.Y / transformScale, 0, 0,
								 (float)v2.X / transformScale, (float)v2.Y / transformScale, 0, 0,
								 (float)v3.X / transformScale, (float)v3.Y / transformScale, 0, 0,
								 (float)o.X, (float)o.Y, (float)o.Z, 1.0f);
		}

		/// <summary>
		/// Picks the dominant axis of the normal, with ties going to X, then Z, then Y. Example:
		/// (0.2, -0.9, 0.3) has the largest |Y| and a negative Y, so the result is nXZ. NaN
		/// components fail every comparison and give None.
		/// </summary>
		static public BoxPlane GetPlane(Vector3 nor) {
			if(Math.Abs(nor.X) >= Math.Abs(nor.Y) && Math.Abs(nor.X) >= Math.Abs(nor.Z)) {
				return (nor.X >= 0) ? BoxPlane.YZ : BoxPlane.nYZ;
			} else if(Math.Abs(nor.Z) >= Math.Abs(nor.Y) && Math.Abs(nor.Z) >= Math.Abs(nor.X)) {
				return (nor.Z >= 0) ? BoxPlane.XY : BoxPlane.nXY;
			} else if(Math.Abs(nor.Y) >= Math.Abs(nor.Z) && Math.Abs(nor.Y) >= Math.Abs(nor.X)) {
				return (nor.Y >= 0) ? BoxPlane.XZ : BoxPlane.nXZ;
			} else {
				return BoxPlane.None;
			}
		}

		/// <summary>
		/// Averages the unit normals of the transformed triangles, so each triangle counts equally
		/// whatever its area. Degenerate triangles are skipped. An empty index list, or normals
		/// that cancel out, give Vector3.Zero. The index count must be a multiple of three.
		/// </summary>
		static public Vector3 ComputeNormal(List<Vector3> pts, List<int> indices, Matrix4x4 transform) {
			Vector3 normal = new Vector3();
			int iCnt = indices.Count;
			for(int i = 0; i < iCnt; i += 3) {
				Vector3 p0 = Vector3.Transform(pts[indices[i]], transform);
				Vector3 p1 = Vector3.Transform(pts[indices[i + 1]], transform);
				Vector3 p2 = Vector3.Transform(pts[indices[i + 2]], transform);
				Vector3 v1 = p1 - p0;
				Vector3 v2 = p2 - p0;
				Vector3 triNormal = Vector3.Cross(v1, v2);
				if(Math.Abs(triNormal.Length()) < float.Epsilon) continue;
				normal += Vector3.Normalize(triNormal);
			}
			if(Math.Abs(normal.Length()) < float.Epsilon) return Vector3.Zero;
			return Vector3.Normalize(normal);
		}

		/// <summary>
		/// Prints tr transposed, each output row being one column of tr, so the translation lands
		/// on the last line as in the Matrix4x4 overload.
		/// </summary>
		static public string PrintTransform(Matrix3d tr) {
			string res = "{0,8:F5} {1,8:F5} {2,8:F5} {3,8:F5}\n" +
						 "{4,8:F5} {5,8:F5} {6,8:F5} {7,8:F5}\n" +
						 "{8,8:F5} {9,8:F5} {10,8:F5} {11,8:F5}\n" +
						 "{12,8:F5} {13,8:F5} {14,8:F5} {15,8:F5}\n";
			return String.Format(res, tr[0, 0], tr[1, 0], tr[2, 0], tr[3, 0],
									  tr[0, 1], tr[1, 1], tr[2, 1], tr[3, 1],
									  tr[0, 2], tr[1, 2], tr[2, 2], tr[3, 2],
									  tr[0, 3], tr[1, 3], tr[2, 3], tr[3, 3]);
		}

		/// <summary>
		/// Prints the matrix row by row, eight characters wide with five decimals.
		/// </summary>
		static public string PrintTransform(Matrix4x4 tr) {
			string res = "{0,8:F5} {1,8:F5} {2,8:F5} {3,8:F5}\n" +
						 "{4,8:F5} {5,8:F5} {6,8:F5} {7,8:F5}\n" +
						 "{8,8:F5} {9,8:F5} {10,8:F5} {11,8:F5}\n" +
						 "{12,8:F5} {13,8:F5} {14,8:F5} {15,8:F5}\n";
			return String.Format(res, tr.M11, tr.M12, tr.M13, tr.M14,
									  tr.M21, tr.M22, tr.M23, tr.M24,
									  tr.M31, tr.M32, tr.M33, tr.M34,
									  tr.M41, tr.M42, tr.M43, tr.M44);
		}

		/// <summary>
		/// Converts a unit quaternion to roll, pitch and yaw in radians about X, Y and Z.
		/// </summary>
		static public void ToEulerAngles(Quaternion q, out double roll, out double pitch, out double yaw) {
			// roll (x-axis rotation)
			double sinr_cosp = 2 * (q.W * q.X + q.Y * q.Z);
			double cosr_cosp = 1 - 2 * (q.X * q.X + q.Y * q.Y);
			roll = Math.Atan2(sinr_cosp, cosr_cosp);

			// pitch (y-axis rotation)
			double sinp = 2 * (q.W * q.Y - q.Z * q.X);
			// Rounding can push sinp just past ±1, where Asin would return NaN; clamping keeps
			// pitch finite.
			if(Math.Abs(sinp) >= 1)
				pitch = sinp < 0 ? -Math.PI / 2 : Math.PI / 2; // use 90 degrees if out of range
			else
				pitch = Math.Asin(sinp);

			// yaw (z-axis rotation)
			double siny_cosp = 2 * (q.W * q.Z + q.X * q.Y);
			double cosy_cosp = 1 - 2 * (q.Y * q.Y + q.Z * q.Z);
			yaw = Math.Atan2(siny_cosp, cosy_cosp);
		}

		/// <summary>
		/// Splits tr into scale, rotation and translation, and reports the rotation in degrees,
		/// every value with up to three decimals.
		/// </summary>
		static public string PrintDecomposed(Matrix4x4 tr) {
			Matrix4x4.Decompose(tr, out Vector3 scale, out Quaternion rotation, out Vector3 trans);
			double rad2ang = 180.0 / Math.PI;

			ToEulerAngles(rotation, out double roll, out double pitch, out double yaw);

			string res = "roll({0:0.###}) pitch({1:0.###}) yaw({2:0.###}) scale:({3:0.###}, {4:0.###}, {5:0.###}) translation:({6:0.###}, {7:0.###}, {8:0.###})";
			return String.Format(res, roll * rad2ang, pitch * rad2ang, yaw * rad2ang,
									  scale.X, scale.Y, scale.Z,
									  trans.X, trans.Y, trans.Z);
		}

		#endregion
		#region ICADGeometry interface

		/// <summary>
		/// The count includes the back-facing copy that Merge writes for double-sided meshes, so
		/// buffers sized from these getters fit Merge's output.
		/// </summary>
		public virtual int GetVerticesCount() {
			if(isDoubleSided) return numberOfVertices * 2;
			return numberOfVertices;
		}

		public virtual int GetIndicesCount() {
			if(isDoubleSided) return numberOfIndices * 2;
			return numberOfIndices;
		}

		public virtual void SetWinding(OrientationType winding) {
			// NotOriented leaves the previous winding in place. The initial -1 means no
			// winding was ever set.
			if(winding == OrientationType.NotOriented) return;
			faceWinding = winding;
		}

		/// <summary>
		/// Y and Z are exchanged to match the point convention. The normals are neither transformed
		/// nor normalized here, and the array sets both the list and its length.
		/// </summary>
		public virtual void SetNormals(Vector3d[] vertexNormals) {
			int cnt = vertexNormals.Length;
			normals = new List<Vector3>(cnt);
			for(int i = 0; i < cnt; i++) {
				Vector3d nd = vertexNormals[i];
				Vector3 n = new Vector3((float)nd.X, (float)nd.Z, (float)nd.Y);
				normals.Add(n);
			}
		}

		/// <summary>
		/// Keeps X and Y of each point as U and V and drops Z.
		/// </summary>
		public virtual void SetUVs(Point3d[] vertexUVs) {
			int cnt = vertexUVs.Length;
			uvs = new List<Vector2>(cnt);
			for(int i = 0; i < cnt; i++) {
				Point3d pd = vertexUVs[i];
				uvs.Add(new Vector2((float)pd.X, (float)pd.Y));
			}
		}

		public virtual void SetTraitsMapper(LorderoMapper mapper) {
			traitsMapper = mapper;
		}

		public virtual void Build(LorderoMaterial lorderoMaterial) { }

		/// <summary>
		/// Copies this mesh into the shared flat arrays at the given offsets: three floats per
		/// vertex for positions and normals, two for UVs. Both offsets advance by what was written,
		/// so consecutive calls pack meshes one after another. Missing UVs become (0, 1), and
		/// missing normals leave those slots untouched. The normal and UV lists must hold at least
		/// numberOfVertices entries.
		/// </summary>
		public virtual void Merge(LorderoGeometry geometry, LorderoMaterial lorderoMaterial, ref int verticesOfs, ref int indicesOfs) {
			for(int i = 0; i < numberOfVertices; i++) {
				int verticesIndex = verticesOfs + i;
				Vector3 point = points[i];
				geometry.vertices[verticesIndex * 3 + 0] = point.X;
				geometry.vertices[verticesIndex * 3 + 1] = point.Y;
				geometry.vertices[verticesIndex * 3 + 2] = point.Z;
				if(normals != null) {
					Vector3 normal = normals[i];
					geometry.normals[verticesIndex * 3 + 0] = normal.X;
					geometry.normals[verticesIndex * 3 + 1] = normal.Y;
					geometry.normals[verticesIndex * 3 + 2] = normal.Z;
				}
				if(uvs == null) {
					geometry.uvs[verticesIndex * 2 + 0] = 0.0f;
					geometry.uvs[verticesIndex * 2 + 1] = 1.0f;
				} else {
					Vector2 uv = uvs[i];
					geometry.uvs[verticesIndex * 2 + 0] = uv.X;
					geometry.uvs[verticesIndex * 2 + 1] = uv.Y;
				}
			}
			// Indices are rebased by the vertex offset. Example: with verticesOfs 100, local
			// triangle (0, 1, 2) is stored as (100, 101, 102).
			for(int i = 0; i < numberOfIndices; i++) {
				geometry.indices[indicesOfs + i] = verticesOfs + indices[i];
			}
			// Offsets advance before the back copy so that it follows the front one.
			verticesOfs += numberOfVertices;
			indicesOfs += numberOfIndices;
			// The back copy repeats positions and UVs with negated normals.
			if(isDoubleSided) {
				for(int i = 0; i < numberOfVertices; i++) {
					int verticesIndex = verticesOfs + i;
					Vector3 point = points[i];
					geometry.vertices[verticesIndex * 3 + 0] = point.X;
					geometry.vertices[verticesIndex * 3 + 1] = point.Y;
					geometry.vertices[verticesIndex * 3 + 2] = point.Z;
					if(normals != null) {
						Vector3 normal = normals[i];
						geometry.normals[verticesIndex * 3 + 0] = -normal.X;
						geometry.normals[verticesIndex * 3 + 1] = -normal.Y;
						geometry.normals[verticesIndex * 3 + 2] = -normal.Z;
					}
					if(uvs == null) {
						geometry.uvs[verticesIndex * 2 + 0] = 0.0f;
						geometry.uvs[verticesIndex * 2 + 1] = 1.0f;
					} else {
						Vector2 uv = uvs[i];
						geometry.uvs[verticesIndex * 2 + 0] = uv.X;
						geometry.uvs[verticesIndex * 2 + 1] = uv.Y;
					}
				}
				// Reading the indices back to front reverses each triangle's winding and also the
				// triangle order. [0,1,2,3,4,5] becomes [5,4,3,2,1,0], that is (5,4,3) and
				// (2,1,0), rebased past the front copy.
				for(int i = 0; i < numberOfIndices; i++) {
					geometry.indices[indicesOfs + i] = verticesOfs + indices[numberOfIndices - i - 1];
				}
				verticesOfs += numberOfVertices;
				indicesOfs += numberOfIndices;
			}
		}
		#endregion

		/// <summary>
		/// Must precede LoadPointsCollection, which applies worldTransform while reading; scale
		/// multiplies only the translation.
		/// </summary>
		protected void SetWorldTransform(Matrix3d transform, float scale) {
			worldTransform = TransformToMatrix4x4(transform, scale);
			hasReflection = Matrix4x4IsMirrored(worldTransform);
		}

		/// <summary>
		/// Each point is scaled, has Y and Z exchanged and is then placed by worldTransform, so the
		/// list holds world-space Y-up points.
		/// </summary>
		protected void LoadPointsCollection(Point3dCollection pts) {
			points = new List<Vector3>(pts.Count);
			foreach(Point3d point in pts) {
				Vector3 pt = new Vector3((float)point.X * scaleFactor, (float)point.Z * scaleFactor, (float)point.Y * scaleFactor);
				points.Add(Vector3.Transform(pt, worldTransform));
			}
		}

		/// <summary>
		/// Unlike LoadPointsCollection, scaling comes after the transform, so the translation is
		/// multiplied by scaleFactor too. Running this on points already loaded through
		/// LoadPointsCollection would place them twice.
		/// </summary>
		protected void TransformPoints() {
			int cnt = points.Count;
			for(int i = 0; i < cnt; i++) {
				points[i] = Vector3.Transform(points[i], worldTransform) * scaleFactor;
			}
		}

		/// <summary>
		/// Gives every index its own vertex, so per-face UVs can differ at a shared corner.
		/// Example: indices [0,1,2, 2,1,3] over four points become six points with indices
		/// [0,1,2,3,4,5]. Normals and UVs are copied along; a corner whose source index lies beyond
		/// those lists keeps a zero entry.
		/// </summary>
		protected void UnweldMesh() {
			numberOfVertices = numberOfIndices;
			List<Vector3> uw_points = new List<Vector3>(numberOfIndices);
			List<Vector3> uw_normals = null;
			List<Vector2> uw_uvs = null;
			if(uvs != null)
				uw_uvs = new List<Vector2>(numberOfIndices);
			if(normals != null)
				uw_normals = new List<Vector3>(numberOfIndices);
			for(int i = 0; i < numberOfVertices; i++) {
				uw_points.Add(new Vector3());
				if(uw_normals != null)
					uw_normals.Add(new Vector3());
				if(uw_uvs != null)
					uw_uvs.Add(new Vector2());
			}
			int index = 0;
			for(int i = 0; i < numberOfIndices; i += 3) {
				for(int j = 0; j < 3; j++) {
					int vertIndex = indices[i + j];
					uw_points[index] = points[vertIndex];
					if(uw_normals != null && vertIndex < normals.Count)
						uw_normals[index] = normals[vertIndex];
					if(uw_uvs != null && vertIndex < uvs.Count)
						uw_uvs[index] = uvs[vertIndex];
					indices[i + j] = index;
					index++;
				}
			}
			points = uw_points;
			if(uw_normals != null)
				normals = uw_normals;
			if(uw_uvs != null)
				uvs = uw_uvs;
		}

		/// <summary>
		/// Swaps the second and third corner of each triangle, reversing its winding; indices after
		/// the last whole triangle are left as they are.
		/// </summary>
		protected void FlipIndices() {
			int cnt = numberOfIndices / 3;
			for(int i = 0; i < cnt; i++) {
				int ind = indices[i * 3 + 1];
				indices[i * 3 + 1] = indices[i * 3 + 2];
				indices[i * 3 + 2] = ind;
			}
		}

		/// <summary>
		/// Each vertex gets the sum of the raw cross products of the triangles that touch it, so
		/// larger triangles weigh more; the sum is then normalized. Every triangle is scanned for
		/// every vertex. mirrored swaps the last two corners, which negates each face normal.
		/// </summary>
		protected void ComputeNormalsSmooth(bool mirrored = false) {
			normals = new List<Vector3>(numberOfVertices);
			for(int i = 0; i < numberOfVertices; i++) normals.Add(new Vector3());
			for(int v = 0; v < numberOfVertices; v++) {
				for(int f = 0; f < numberOfIndices; f += 3) {
					if(indices[f + 0] != v && indices[f + 1] != v & indices[f + 2] != v) continue;
					Vector3 p0, p1, p2;
					if(mirrored) {
						p0 = points[indices[f + 0]];
						p1 = points[indices[f + 2]];
						p2 = points[indices[f + 1]];
					} else {
						p0 = points[indices[f + 0]];
						p1 = points[indices[f + 1]];
						p2 = points[indices[f + 2]];
					}
					Vector3 v1 = p1 - p0;
					Vector3 v2 = p2 - p0;
					Vector3 triNormal = Vector3.Cross(v1, v2);
					// Degenerate triangles add nothing.
					if(Math.Abs(triNormal.Length()) < float.Epsilon) continue;
					normals[v] += triNormal;
				}
			}
			NormalizeNormals();
		}

		/// <summary>
		/// Unwelds like UnweldMesh but discards existing normals and gives all three corners of a
		/// triangle its unit face normal, which keeps edges hard. A degenerate triangle gives zero
		/// normals. UVs are carried over.
		/// </summary>
		protected void ComputeNormalsSharp(bool mirrored = false) {
			numberOfVertices = numberOfIndices;
			List<Vector3> uw_points = new List<Vector3>(numberOfIndices);
			List<Vector2> uw_uvs = null;
			if(uvs != null)
				uw_uvs = new List<Vector2>(numberOfIndices);
			normals = new List<Vector3>(numberOfVertices);
			for(int i = 0; i < numberOfVertices; i++) {
				uw_points.Add(new Vector3());
				normals.Add(new Vector3());
				if(uw_uvs != null)
					uw_uvs.Add(new Vector2());
			}
			int index = 0;
			for(int i = 0; i < numberOfIndices; i += 3) {
				Vector3 p0, p1, p2;
				if(mirrored) {
					p0 = points[indices[i + 0]];
					p1 = points[indices[i + 2]];
					p2 = points[indices[i + 1]];
				} else {
					p0 = points[indices[i + 0]];
					p1 = points[indices[i + 1]];
					p2 = points[indices[i + 2]];
				}
				Vector3 v1 = p1 - p0;
				Vector3 v2 = p2 - p0;
				Vector3 triNormal = Vector3.Cross(v1, v2);
				if(Math.Abs(triNormal.Length()) < float.Epsilon)
					triNormal = Vector3.Zero;
				else
					triNormal = Vector3.Normalize(triNormal);
				for(int j = 0; j < 3; j++) {
					int vertIndex = indices[i + j];
					uw_points[index] = points[vertIndex];
					normals[index] = triNormal;
					if(uw_uvs != null && vertIndex < uvs.Count)
						uw_uvs[index] = uvs[vertIndex];
					indices[i + j] = index;
					index++;
				}
			}
			points = uw_points;
			if(uw_uvs != null)
				uvs = uw_uvs;
		}

		protected void NormalizeNormals() {
			int cnt = normals.Count;
			for(int i = 0; i < cnt; i++) {
				// A vertex of no or only degenerate faces keeps its zero normal.
				if(normals[i] != Vector3.Zero)
					normals[i] = Vector3.Normalize(normals[i]);
			}
		}

		/// <summary>
		/// Zeroing the translation row keeps only the rotation, scale and shear of worldTransform.
		/// Each result is renormalized, so a zero normal comes out with NaN components.
		/// </summary>
		protected void TransformNormals() {
			Matrix4x4 nTr = worldTransform;
			nTr.M41 = 0;
			nTr.M42 = 0;
			nTr.M43 = 0;
			for(int i = 0; i < normals.Count; i++) {
				normals[i] = Vector3.Normalize(Vector3.Transform(normals[i], nTr));
			}
		}

		protected void ComputeFaceNormals(Matrix4x4 normalTransform, bool mirrored = false) {
			Vector3 flatNormal = new Vector3();
			int faceCnt = numberOfIndices / 3;
			for(int i = 0; i < numberOfIndices; i += 3) {
				Vector3 p0, p1, p2;
				if(mirrored) {
					p0 = points[indices[i]];
					p1 = points[indices[i + 2]];
					p2 = points[indices[i + 1]];
				} else {
					p0 = points[indices[i]];
					p1 = points[indices[i + 1]];
					p2 = points[indices[i + 2]];
				}
				Vector3 v1 = p1 - p0;
				Vector3 v2 = p2 - p0;
				Vector3 norm = Vector3.Normalize(Vector3.Cross(v1, v2));
				flatNormal += norm;
			}
			flatNormal = Vector3.Transform(Vector3.Normalize(flatNormal), normalTransform);
		}

		/// <summary>
		/// Returns the unit normal of the triangle at baseIndex, with corners reordered when the
		/// parent entity has a reflection, then put through normalTransform without renormalizing.
		/// parentEntity must be set. A degenerate triangle yields NaN components.
		/// </summary>
		protected Vector3 ComputeFaceNormal(int baseIndex, Matrix4x4 normalTransform) {
			Vector3 p0, p1, p2;
			if(parentEntity.hasReflection) {
				p0 = points[indices[baseIndex]];
				p1 = points[indices[baseIndex + 2]];
				p2 = points[indices[baseIndex + 1]];
			} else {
				p0 = points[indices[baseIndex]];
				p1 = points[indices[baseIndex + 1]];
				p2 = points[indices[baseIndex + 2]];
			}
			Vector3 v1 = p1 - p0;
			Vector3 v2 = p2 - p0;
			Vector3 norm = Vector3.Normalize(Vector3.Cross(v1, v2));
			return Vector3.Transform(norm, normalTransform);
		}

		/// <summary>
		/// Walks the mappers from the front, skipping nulls and inherit settings, and falls back to
		/// Box when none sets a projection. Example: {null, mapper with Planar} gives Planar.
		/// </summary>
		protected Projection GetMapperProjection(List<LorderoMapper> hierarchy, int level = 0) {
			if(level >= hierarchy.Count) return Projection.Box;
			if(hierarchy[level] == null || hierarchy[level].Projection == Projection.InheritProjection)
				return GetMapperProjection(hierarchy, level + 1);
			return hierarchy[level].Projection;
		}

		protected AutoTransform GetMapperAutoTransform(List<LorderoMapper> hierarchy, int level = 0) {
			// Same fallback walk as above. If nothing is set, the result is None.
			if(level >= hierarchy.Count) return AutoTransform.None;
			if(hierarchy[level] == null || hierarchy[level].AutoTransform == AutoTransform.InheritAutoTransform)
				return GetMapperAutoTransform(hierarchy, level + 1);
			return hierarchy[level].AutoTransform;
		}

		/// <summary>
		/// Does nothing without a material mapper, and uvs must already exist. V is flipped before
		/// and after the mapper transform, so the transform works with V measured from the other
		/// edge while the stored values keep their orientation.
		/// </summary>
		protected void TransformUVs(LorderoMaterial lorderoMaterial) {
			if(lorderoMaterial.materialMapper == null) return;
			Matrix4x4 uvTransform = UVTransformToMatrix4x4(lorderoMaterial.materialMapper.Transform);
			int cnt = uvs.Count;
			for(int i = 0; i < cnt; i++) {
				Vector2 uv = uvs[i];
				uv.Y = 1 - uv.Y;
				uv = Vector2.Transform(uv, uvTransform);
				uv.Y = 1 - uv.Y;
				uvs[i] = uv;
			}
		}

		/// <summary>
		/// The projection frame comes from traitsMapper, else the parent entity's mapper, else
		/// identity, with its translation scaled like the points. The material mapper supplies the
		/// UV transform and fallback settings. The frame's mapper is first in the list, so its
		/// projection and auto-transform settings win over the material's.
		/// </summary>
		protected void GenerateUVs(LorderoMaterial lorderoMaterial) {
			LorderoMapper materialMapper = lorderoMaterial.materialMapper ?? new LorderoMapper();
			Matrix4x4 uvTransform = UVTransformToMatrix4x4(materialMapper.Transform);
			LorderoMapper transformMapper = null;
			if(traitsMapper != null) {
				transformMapper = traitsMapper;
			} else if(parentEntity.materialMapper != null) {
				transformMapper = parentEntity.materialMapper;
			}
			Matrix4x4 parentTransform = TransformToMatrix4x4(transformMapper?.Transform ?? Matrix3d.Identity, scaleFactor);

			List<LorderoMapper> mapperHierarchy = new List<LorderoMapper> { transformMapper, materialMapper };
			AutoTransform autoTransform = GetMapperAutoTransform(mapperHierarchy);
			// With the Model flag, the frame is followed by worldTransform in row-vector order, so
			// the projection moves with the model's placement.
			if((autoTransform & AutoTransform.Model) == AutoTransform.Model) {
				parentTransform *= worldTransform;
			}

			switch(GetMapperProjection(mapperHierarchy)) {
				case Projection.Planar: GenerateUVsPlanar(parentTransform, uvTransform); break;
				case Projection.Box: GenerateUVsCubic(parentTransform, uvTransform); break;
				case Projection.Cylinder: GenerateUVsCylindrical(parentTransform, uvTransform); break;
				case Projection.Sphere: GenerateUVsSpherical(parentTransform, uvTransform); break;
				// Projection values not listed get the default (0, 1) at every vertex.
				default: GenerateUVsEmpty(); break;
			}
		}

		/// <summary>
		/// Writes the same (0, 1) default that Merge uses for missing UVs, and sizes the list that
		/// the projections then fill by vertex index.
		/// </summary>
		protected void GenerateUVsEmpty() {
			int cnt = numberOfVertices;
			uvs = new List<Vector2>(cnt);
			for(int i = 0; i < cnt; i++) {
				uvs.Add(new Vector2(0f, 1f));
			}
		}

		/// <summary>
		/// Projects onto the frame's X/Z plane. Points go into frame space through the inverse, U
		/// is X and V is Z (the CAD Y before the swap), both divided by scaleFactor. The UV
		/// transform is applied and V flipped.
		/// </summary>
		protected void GenerateUVsPlanar(Matrix4x4 parentTransform, Matrix4x4 uvTransform) {
			Matrix4x4 iParentTransform = parentTransform;
			Matrix4x4.Invert(parentTransform, out iParentTransform);

			uvs = new List<Vector2>(numberOfVertices);
			for(int i = 0; i < numberOfVertices; i++) {
				Vector3 pt = Vector3.Transform(points[i], iParentTransform);
				Vector2 tc = new Vector2();
				tc.X = (pt.X / scaleFactor);
				tc.Y = (pt.Z / scaleFactor);
				tc = Vector2.Transform(tc, uvTransform);
				tc.Y = 1 - tc.Y;
				uvs.Add(tc);
			}
		}

		/// <summary>
		/// Box mapping: each face picks the frame axis its normal points along most and projects
		/// its corners onto the other two. The normal is measured with the frame's rotation undone
		/// and its scale applied, while the corners use the full inverse. Unwelding first lets a
		/// corner shared by differently facing faces take different UVs.
		/// </summary>
		protected void GenerateUVsCubic(Matrix4x4 parentTransform, Matrix4x4 uvTransform) {
			Matrix4x4 iParentTransform = parentTransform;
			Matrix4x4.Invert(parentTransform, out iParentTransform);
			Matrix4x4.Decompose(parentTransform, out Vector3 scale, out Quaternion rotation, out Vector3 translate);
			Matrix4x4 mxRot = Matrix4x4.CreateFromQuaternion(rotation);
			Matrix4x4 mxScale = Matrix4x4.CreateScale(scale);
			Matrix4x4 invRotation;
			Matrix4x4.Invert(mxRot, out invRotation);
			Matrix4x4 oldParentTransform = invRotation * mxScale;
			if(numberOfVertices != numberOfIndices) UnweldMesh();
			GenerateUVsEmpty();
			for(int i = 0; i < numberOfIndices; i += 3) {
				Vector3 flatNormal = ComputeFaceNormal(i, oldParentTransform);
				for(int j = 0; j < 3; j++) {
					int vertIndex = indices[i + j];
					Vector2 tc = new Vector2(0f, 1f);
					Vector3 pt = Vector3.Transform(points[vertIndex], iParentTransform);
					// Example: the normal (0, 0, 1) is Z-dominant and positive, so U = -X and V =
					// Y. A degenerate face gives a NaN normal, fails every test and lands in the
					// last branch.
					if(Math.Abs(flatNormal.X) >= Math.Abs(flatNormal.Y) && Math.Abs(flatNormal.X) >= Math.Abs(flatNormal.Z)) {
						tc.X = pt.Z * (flatNormal.X >= 0 ? 1 : -1);
						tc.Y = pt.Y;
					} else if(Math.Abs(flatNormal.Z) >= Math.Abs(flatNormal.Y) && Math.Abs(flatNormal.Z) >= Math.Abs(flatNormal.X)) {
						tc.X = pt.X * (flatNormal.Z > 0 ? -1 : 1);
						tc.Y = pt.Y;
					} else if(Math.Abs(flatNormal.Y) >= Math.Abs(flatNormal.Z) && Math.Abs(flatNormal.Y) >= Math.Abs(flatNormal.X)) {
						tc.X = pt.X * (flatNormal.Y >= 0 ? 1 : -1);
						tc.Y = pt.Z;
					} else {
						tc.X = 0;
						tc.Y = 0;
						// nota: errore di calcolo
					}
					// Dividing by scaleFactor removes the point scaling, so the texture tiles in
					// unscaled units.
					tc.X /= scaleFactor;
					tc.Y /= scaleFactor;
					tc = Vector2.Transform(tc, uvTransform);
					tc.Y = 1 - tc.Y;
					uvs[vertIndex] = tc;
				}
			}
		}

		/// <summary>
		/// Cylinder around the frame's Y axis. Faces whose normal is exactly ±Y are caps and get
		/// planar X/Z coordinates, with U mirrored on the downward cap. Other corners take U from
		/// their angle around Y and V from their height.
		/// </summary>
		protected void GenerateUVsCylindrical(Matrix4x4 parentTransform, Matrix4x4 uvTransform) {
			Matrix4x4 iParentTransform = parentTransform;
			Matrix4x4.Invert(parentTransform, out iParentTransform);
			Matrix4x4.Decompose(parentTransform, out Vector3 scale, out Quaternion rotation, out Vector3 translate);
			Matrix4x4 mxRot = Matrix4x4.CreateFromQuaternion(rotation);
			Matrix4x4 mxScale = Matrix4x4.CreateScale(scale);
			Matrix4x4 invRotation;
			Matrix4x4.Invert(mxRot, out invRotation);
			Matrix4x4 oldParentTransform = invRotation * mxScale;
			if(numberOfVertices != numberOfIndices) UnweldMesh();
			GenerateUVsEmpty();
			Vector2 tc;
			Vector2d[] angArray = new Vector2d[3];
			for(int i = 0; i < numberOfIndices; i += 3) {
				Vector3 flatNormal = ComputeFaceNormal(i, oldParentTransform);
				flatNormal = Vector3.Normalize(flatNormal);
				if(Math.Abs(flatNormal.Y) == 1f) {
					int dir = (flatNormal.Y < 0f) ? (-1) : 1;
					for(int j = 0; j < 3; j++) {
						int vertIndex = indices[i + j];
						Vector3 pt = Vector3.Transform(points[vertIndex], iParentTransform);
						tc.X = dir * pt.X / scaleFactor;
						tc.Y = pt.Z / scaleFactor;
						tc = Vector2.Transform(tc, uvTransform);
						tc.Y = 1 - tc.Y;
						uvs[vertIndex] = tc;
					}
				} else {
					double minAng = double.MaxValue;
					double maxAng = double.MinValue;
					for(int j = 0; j < 3; j++) {
						int vertIndex = indices[i + j];
						Vector3 pt = Vector3.Transform(points[vertIndex], iParentTransform);
						Vector3 ptn = Vector3.Normalize(pt);
						// Angle from +X toward +Z, moved from (-π, π] into [0, 2π).
						double angY = Math.Atan2(ptn.Z, ptn.X);
						if(angY < 0) angY = TWO_PI + angY;
						angArray[j] = new Vector2d(angY, pt.Y);
						// Corners on the axis have no meaningful angle, so they are left out of
						// the span.
						if(Math.Abs(ptn.Y) != 1f) {
							if(minAng > angY) minAng = angY;
							if(maxAng < angY) maxAng = angY;
						}
					}
					// A span over π means the face crosses the 0/2π seam; shifting by π moves the
					// seam away and the 0.5 brings U back. Example: 350° and 10° give 0.972 and
					// 0.028 without the shift. With it they become 170° and 190°, so -0.028 and
					// 0.028, and the face stays contiguous.
					bool toWrap = Math.Abs(maxAng - minAng) > Math.PI;
					for(int j = 0; j < 3; j++) {
						int vertIndex = indices[i + j];
						double yAng = angArray[j].X;
						if(toWrap) {
							yAng -= Math.PI;
							if(yAng < 0) yAng += TWO_PI;
							tc.X = (float)(yAng / TWO_PI) - 0.5f;
						} else {
							tc.X = (float)(yAng / TWO_PI);
						}
						// V uses the unnormalized height, while the angle came from the normalized
						// point.
						tc.Y = (float)angArray[j].Y / scaleFactor;
						tc = Vector2.Transform(tc, uvTransform);
						tc.Y = 1 - tc.Y;
						uvs[vertIndex] = tc;
					}
				}
			}
		}

		/// <summary>
		/// Sphere around the frame origin: U is the longitude, as in the cylindrical case, and V is
		/// the latitude asin(Y) of the normalized local point. -π/2..π/2 maps to 0..1 before the
		/// flip. Example: latitude π/4 gives 0.75, stored as 0.25 under an identity UV transform.
		/// </summary>
		protected void GenerateUVsSpherical(Matrix4x4 parentTransform, Matrix4x4 uvTransform) {
			Matrix4x4 iParentTransform = parentTransform;
			Matrix4x4.Invert(parentTransform, out iParentTransform);
			if(numberOfVertices != numberOfIndices) UnweldMesh();
			GenerateUVsEmpty();
			Vector2d[] angArray = new Vector2d[3];
			for(int i = 0; i < numberOfIndices; i += 3) {
				double minAng = double.MaxValue;
				double maxAng = double.MinValue;
				for(int j = 0; j < 3; j++) {
					int vertIndex = indices[i + j];
					Vector3 pt = Vector3.Normalize(Vector3.Transform(points[vertIndex], iParentTransform));
					double angY = Math.Atan2(pt.Z, pt.X);
					double angZ = Math.Asin(pt.Y);
					if(angY < 0) angY = TWO_PI + angY;
					angArray[j] = new Vector2d(angY, angZ);
					if(Math.Abs(pt.Y) != 1f) {
						if(minAng > angY) minAng = angY;
						if(maxAng < angY) maxAng = angY;
					}
				}
				bool toWrap = Math.Abs(maxAng - minAng) > Math.PI;
				for(int j = 0; j < 3; j++) {
					int vertIndex = indices[i + j];
					double yAng = angArray[j].X;
					double zAng = angArray[j].Y;
					Vector2 tc;
					// At a pole the longitude is undefined, so U is taken as the average of the
					// other corners. (min+max)/(4π) equals ((min+max)/2)/(2π); wrapped corners
					// are shifted by π each way, so their average is the same less 0.5.
					if(Math.Abs(zAng) == (0.5 * Math.PI)) {
						tc.X = (float)((minAng + maxAng) / (2.0 * TWO_PI)) - (toWrap ? 0.5f : 0f);
					} else if(toWrap) {
						yAng -= Math.PI;
						if(yAng < 0) yAng += TWO_PI;
						tc.X = (float)(yAng / TWO_PI) - 0.5f;
					} else {
						tc.X = (float)(yAng / TWO_PI);
					}
					tc.Y = 0.5f + (float)(zAng / Math.PI);
					tc = Vector2.Transform(tc, uvTransform);
					tc.Y = 1 - tc.Y;
					uvs[vertIndex] = tc;
				}
			}
		}
	}
}
