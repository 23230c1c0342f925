/*
 * Holds one mesh as flat arrays (three floats per vertex for positions and normals, two per vertex
 * per UV set, and integer indices), linked to its material and parent entity. The mesh is wrapped
 * once into a LiveSyncGeometry on demand, and its vertex and index counts double when it is
 * double-sided.
 */
using System.Collections.Generic;

using LiveSyncNET;

namespace LiveSyncForAutoCAD
{
// --------------------------------------------------------------------------
public class LorderoGeometry
{
    public LorderoMaterial lorderoMaterial;
    public ulong materialID = 2147483647ul;
    public bool isDoubleSided;

    public LorderoEntity parentEntity;
    public List<ICADGeometry> subGeometries;

    public int numberOfVertices, numberOfIndices, numberOfUVSets;
    public int[] indices;
    public float[] vertices, normals, uvs;

    protected LiveSyncGeometry liveGeometry;

    /// <summary>
    /// The UV set count is clamped to at least 1. A zero count leaves its arrays null. Example: 4
    /// vertices with 2 UV sets allocate 12 position floats, 12 normal floats and 16 UV floats.
    /// </summary>
    public LorderoGeometry(int nVertices = 0, int nIndices = 0, int nUVSets = 1)
    {
        numberOfVertices = nVertices;
        numberOfIndices  = nIndices;
        numberOfUVSets   = (nUVSets < 1) ? 1 : nUVSets;

        if (nVertices != 0)
        {
            vertices = new float[nVertices * 3];
            normals  = new float[nVertices * 3];
            uvs      = new float[nVertices * 2 * numberOfUVSets];
        }

        if (nIndices != 0)
        {
            indices = new int[nIndices];
        }
    }

    /// <summary>
    /// Same sizing as the constructor, but a zero count keeps the old arrays while the stored count
    /// becomes zero. The cached live geometry is not rebuilt.
    /// </summary>
    public void Resize(int nVertices = 0, int nIndices = 0, int nUVSets = 1)
    {
        numberOfVertices = nVertices;
        numberOfIndices  = nIndices;
        numberOfUVSets   = (nUVSets < 1) ? 1 : nUVSets;

        if (nVertices != 0)
        { 
            vertices = new float[nVertices * 3];
            normals  = new float[nVertices * 3];
            uvs      = new float[nVertices * 2 * numberOfUVSets];
        }

        if (nIndices != 0)
        { 
            indices = new int[nIndices];
        }
    }

    /// <summary>
    /// Built from the arrays on the first call only; later edits or Resize calls do not reach the
    /// returned object.
    /// </summary>
    public LiveSyncGeometry GetLiveGeometry()
    {
        if (liveGeometry == null)
        {
            liveGeometry = new LiveSyncGeometry();
            liveGeometry.Load(vertices, normals, uvs, indices, numberOfUVSets);
        }

        return liveGeometry;
    }

    /// <summary>
    /// Double-sided meshes report twice the stored counts, while the arrays themselves keep their
    /// single-sided size.
    /// </summary>
    public int GetNumberOfVertices() { return isDoubleSided ? numberOfVertices * 2 : numberOfVertices; }
    public int GetNumberOfIndices()  { return isDoubleSided ? numberOfIndices  * 2 : numberOfIndices; }
}
// --------------------------------------------------------------------------
} // namespace
