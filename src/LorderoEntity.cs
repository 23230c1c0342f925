/*
 * Models a node in a tree of scene entities linked by parent and children, each carrying
 * geometries keyed by ulong, material ids, layer data and a bounding box. Materials can be queried
 * across a whole subtree. The world transform is set from an AutoCAD matrix together with a mirror
 * flag.
 */
using System.Collections.Generic;
using ASC = Autodesk.AutoCAD.Geometry;
using SN = System.Numerics;
using ACDB = Autodesk.AutoCAD.DatabaseServices;
using ACC = Autodesk.AutoCAD.Colors;

namespace LiveSyncForAutoCAD
{
    public class LorderoEntity
    {
        public HashSet<LorderoEntity> children = new HashSet<LorderoEntity>();
        public Dictionary<ulong, LorderoGeometry> geometries = new Dictionary<ulong, LorderoGeometry>();
        /// <summary>
        /// Protected setter keeps worldTransform and hasReflection changing together through
        /// SetWorldTransform.
        /// </summary>
        public SN.Matrix4x4 worldTransform { get; protected set; }
        public bool hasReflection { get; protected set; }
        /// <summary>
        /// Null marks the root; GetRootEntity walks this link.
        /// </summary>
        public LorderoEntity parent;
        public HashSet<ulong> materials = new HashSet<ulong>();
        
        public ACDB.ObjectId objectID = ACDB.ObjectId.Null;
        public ACDB.ObjectId layerID = ACDB.ObjectId.Null;
        public bool layerIsVisible = true;
        public string layerName = "";
        
        public bool isBlock;
        public ulong materialID;
        public ulong layerMaterialID;       
        
        public ACC.EntityColor layerColor;
        public ACC.EntityColor entityColor;
        public LorderoMapper materialMapper;

        public SN.Vector3 boxMin;
        public SN.Vector3 boxMax;

        public LorderoEntity()
        {
            worldTransform = SN.Matrix4x4.Identity;
            hasReflection = false;
        }

        /// <summary>
        /// Searches this entity, then recurses depth-first into children, stopping at the first
        /// hit. A cycle in children would recurse without end.
        /// </summary>
        public bool ContainsMaterial(ulong materialID)
        {
            if (materials.Contains(materialID))
            {
                return true;
            }

            foreach (var child in children)
            {
                if (child.ContainsMaterial(materialID))
                {
                    return true;
                }
            }

            return false;
        }

        public void SetWorldTransform(ASC.Matrix3d tr, float scaleFactor)
        {
            // hasReflection is recomputed from the converted matrix so the flag always matches the
            // stored transform.
            worldTransform = CADBaseGeometry.TransformToMatrix4x4(tr, scaleFactor);
            hasReflection = CADBaseGeometry.Matrix4x4IsMirrored(worldTransform);
        }
     
        /// <summary>
        /// Follows parent links until one is null; an entity without a parent returns itself.
        /// </summary>
        public LorderoEntity GetRootEntity() 
        {
            LorderoEntity parent = this;

            while (parent.parent != null)
            {
                parent = parent.parent;
            }            

            return parent;
        }
    }
}
