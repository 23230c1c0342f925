using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace LiveSyncForAutoCAD {
	/// <summary>
	/// A piece of drawn CAD geometry, as GeometryManager collects it per material: it takes the
	/// draw call's winding, normals, UVs and mapper, builds its triangles for a material, then
	/// writes them into the material's merged buffers.
	/// </summary>
	public interface ICADGeometry {
		int GetVerticesCount();
		int GetIndicesCount();
		void SetWinding(OrientationType winding);
		void SetNormals(Vector3d[] vertexNormals);
		void SetUVs(Point3d[] vertexUVs);
		void SetTraitsMapper(LorderoMapper mapper);
		void Build(LorderoMaterial lorderoMaterial);
		void Merge(LorderoGeometry geometry, LorderoMaterial lorderoMaterial, ref int verticesOfs, ref int indicesOfs);
	}
}

namespace LiveSyncForAutoCAD.LorderoLink { }
