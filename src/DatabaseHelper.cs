/*
 * Tracks layer and UCS state for an open drawing and works out which model-space entities need to
 * be resent after a style, layer or block change. Init fills a snapshot of every layer, keyed by
 * the hash of its ObjectId. LayerAdded, LayerRemoved and CollectByModifiedLayers keep that
 * snapshot current. Each Collect method stores its inputs and its transaction in fields, walks the
 * top-level model-space entities, and asks a recursive IsAffectedBy* predicate about each one. The
 * predicates read those fields, so they only work while a Collect call is running.
 */
using System;
using System.Collections.Generic;

using acap = Autodesk.AutoCAD.ApplicationServices;
using db = Autodesk.AutoCAD.DatabaseServices;
using ge = Autodesk.AutoCAD.Geometry;
using System.Reflection;

namespace LiveSyncForAutoCAD
{
    public class DatabaseHelper
    {
        /// <summary>
        /// Set by Init and cleared by Clear; while it is null every Collect method returns without
        /// touching the caller's collection.
        /// </summary>
        protected acap.Document document;
        /// <summary>
        /// Opened by the running Collect method; the IsAffectedBy* predicates open every object
        /// through it, so they must not be called outside that method.
        /// </summary>
        protected db.Transaction dbTransaction;

        /// <summary>
        /// Last seen layer state, keyed by ObjectId.GetHashCode() rather than by the id itself, so
        /// lookups go through the hash.
        /// </summary>
        protected Dictionary<int, LayerData> layers;
        /// <summary>
        /// Filled during CollectByModifiedLayers with only the layers whose snapshot really
        /// changed, and emptied again before that method returns.
        /// </summary>
        protected ICollection<db.ObjectId> LayerModifiedIds;

        /// <summary>
        /// Origin and axes of each UCS record, keyed like the layer map and kept by UcsAdded and
        /// UcsRemoved.
        /// </summary>
        protected Dictionary<int, ge.CoordinateSystem3d> ucsList;

        /// <summary>
        /// The caller's collection of changed style ids, stored so the recursive IsAffectedByStyle
        /// can read it.
        /// </summary>
        protected ICollection<db.ObjectId> StyleModifiedIds;
        /// <summary>
        /// Class ids that IsAECStyle checks for membership.
        /// </summary>
        protected IList<Guid> aecStylesCID = new List<Guid>();

        /// <summary>
        /// Compared with block definition names during CollectByBlockName; it keeps the last name
        /// passed in.
        /// </summary>
        protected string affectedBlockName = "";

        public DatabaseHelper()
        {
            layers = new Dictionary<int, LayerData>();
            ucsList = new Dictionary<int, ge.CoordinateSystem3d>();

            // Fixed class id list; the code only checks whether a ClassID is in it.
            aecStylesCID.Add(new Guid("e8c5e460-bf69-431b-9153-1ff0def8f613"));
            aecStylesCID.Add(new Guid("e8c5e424-bf69-431b-9153-1ff0def8f613"));
            aecStylesCID.Add(new Guid("e8c5e468-bf69-431b-9153-1ff0def8f613"));
            aecStylesCID.Add(new Guid("e8c5e46c-bf69-431b-9153-1ff0def8f613"));
            aecStylesCID.Add(new Guid("e8c5e474-bf69-431b-9153-1ff0def8f613"));
            aecStylesCID.Add(new Guid("e8c5e420-bf69-431b-9153-1ff0def8f613"));
            aecStylesCID.Add(new Guid("e8c5e42a-bf69-431b-9153-1ff0def8f613"));
            aecStylesCID.Add(new Guid("e8c5e426-bf69-431b-9153-1ff0def8f613"));
            aecStylesCID.Add(new Guid("e8c5e428-bf69-431b-9153-1ff0def8f613"));
            aecStylesCID.Add(new Guid("e8c5e398-bf69-431b-9153-1ff0def8f613"));
            aecStylesCID.Add(new Guid("e8c5e504-bf69-431b-9153-1ff0def8f613"));
        }
        /// <summary>
        /// Uses Add for each layer, so calling Init a second time without Clear throws on the first
        /// duplicate key.
        /// </summary>
        public void Init(acap.Document doc)
        {
            document = doc;
            if (document != null)
            {
                db.Database dwg = document.Database;
                using (var trans = dwg.TransactionManager.StartTransaction())
                {
                    var layerTable = trans.GetObject(dwg.LayerTableId, db.OpenMode.ForRead) as db.LayerTable;
                    // IncludingHidden makes hidden layers part of the snapshot too, so their later
                    // changes can be detected.
                    foreach (var id in layerTable.IncludingHidden)
                    {
                        var layer = trans.GetObject(id, db.OpenMode.ForRead) as db.LayerTableRecord;
                        if (layer != null)
                        {
                            layers.Add(id.GetHashCode(), new LayerData(layer));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Only the layer snapshot and the document are reset; the UCS map keeps its entries.
        /// </summary>
        public void Clear()
        {
            layers.Clear();
            document = null;
        }

        /// <summary>
        /// Compares the object's runtime ClassID with the fixed list; obj must not be null.
        /// </summary>
        public bool IsAECStyle(db.DBObject obj)
        {
            return aecStylesCID.Contains(obj.ClassID);
        }
        /// <summary>
        /// Adds to entityModifiedIds each visible, supported model-space entity whose style id is
        /// in styleModifiedIds. Ids already in the collection are skipped, so nothing is added
        /// twice.
        /// </summary>
        public void CollectByModifiedStyle(ICollection<db.ObjectId> entityModifiedIds, ICollection<db.ObjectId> styleModifiedIds)
        {
            if (document == null) { return; }//документа нет

            StyleModifiedIds = styleModifiedIds;

            db.Database dwg = document.Database;
            // Stored in the field because IsAffectedByStyle opens the nested objects through
            // dbTransaction.
            dbTransaction = dwg.TransactionManager.StartOpenCloseTransaction();

            db.BlockTable bt = dbTransaction.GetObject(dwg.BlockTableId, db.OpenMode.ForRead) as db.BlockTable;
            db.BlockTableRecord btr = dbTransaction.GetObject(bt[db.BlockTableRecord.ModelSpace], db.OpenMode.ForRead) as db.BlockTableRecord;
            foreach (var id in btr)
            {
                if (entityModifiedIds.Contains(id)) { continue; }//сущность уже есть на восстановление

                db.DBObject dbObject = dbTransaction.GetObject(id, db.OpenMode.ForRead);

                if (IsAffectedByStyle(dbObject))
                {
                    entityModifiedIds.Add(id);
                }
            }
            dbTransaction.Dispose();
        }
        /// <summary>
        /// First phase: each layer in layerModifiedIds is rebuilt as LayerData and compared with
        /// its snapshot. Only a change in visibility, material or colour counts. A plain rename
        /// leaves all three equal, so no layer is marked and no entities are collected. Second
        /// phase: model-space entities that use a marked layer are added.
        /// </summary>
        public void CollectByModifiedLayers(ICollection<db.ObjectId> entityModifiedIds, ICollection<db.ObjectId> layerModifiedIds)//Происходит при переименовании слоя
        {
            // Reset before the document check, so the field is never left null after a call.
            LayerModifiedIds = new List<db.ObjectId>();
            if (document == null) { return; }//документа нет

            db.Database dwg = document.Database;
            dbTransaction = dwg.TransactionManager.StartTransaction();

            var layerTable = dbTransaction.GetObject(dwg.LayerTableId, db.OpenMode.ForRead) as db.LayerTable;
            foreach (var id in layerTable.IncludingHidden)
            {
                if (layerModifiedIds.Contains(id))
                {
                    var layer = dbTransaction.GetObject(id, db.OpenMode.ForRead) as db.LayerTableRecord;
                    if (layer == null) { continue; }

                    int idHash = id.GetHashCode();
                    LayerData layerData;
                    // Layers missing from the snapshot are ignored here; only LayerAdded or Init
                    // put them into it.
                    if (layers.TryGetValue(idHash, out layerData))
                    {
                        LayerData ver2 = new LayerData(layer);
                        if (ver2 != layerData)
                        {
                            // The snapshot is updated, so the next call compares against this
                            // state and does not report the same change again.
                            layers[idHash] = ver2;
                            LayerModifiedIds.Add(id);
                        }
                    }
                }
            }
            //находим все объекты где используются модифицированные слои
            if (LayerModifiedIds.Count > 0)
            {
                // The model-space scan runs only when at least one layer really changed.
                var blockTable = dbTransaction.GetObject(dwg.BlockTableId, db.OpenMode.ForRead) as db.BlockTable;
                var btr = dbTransaction.GetObject(blockTable[db.BlockTableRecord.ModelSpace], db.OpenMode.ForRead) as db.BlockTableRecord;
                foreach (var id in btr)
                {
                    if (entityModifiedIds.Contains(id))
                    {
                        continue;
                    }//сущность уже есть на восстановление
                    db.DBObject dbObject = dbTransaction.GetObject(id, db.OpenMode.ForRead);
                    if (IsAffectedByLayerChange(dbObject))
                    {
                        entityModifiedIds.Add(id);
                    }
                }
            }
            dbTransaction.Commit();
            dbTransaction.Dispose();

            // Emptied so that ids from this call do not carry into later checks.
            LayerModifiedIds.Clear();

        }

        /// <summary>
        /// Inserts the layer or overwrites its existing entry, so repeated notifications for one
        /// layer do not throw.
        /// </summary>
        public void LayerAdded(db.LayerTableRecord layer)
        {
            int layerId = layer.ObjectId.GetHashCode();
            var layerData = new LayerData(layer);
            if (layers.ContainsKey(layerId))
            {
                layers[layerId] = layerData;
                return;
            }

            layers.Add(layerId, layerData);
        }
        public void LayerRemoved(db.LayerTableRecord layer)
        {
            int layerId = layer.ObjectId.GetHashCode();
            if (layers.ContainsKey(layerId))
            {
                layers.Remove(layerId);
            }
        }

        /// <summary>
        /// Stores the record's origin, X axis and Y axis as a CoordinateSystem3d, replacing any
        /// entry already kept for the same id.
        /// </summary>
        public void UcsAdded(db.UcsTableRecord ucs)
        {
            int id = ucs.ObjectId.GetHashCode();
            var ucsDef = new ge.CoordinateSystem3d(ucs.Origin, ucs.XAxis, ucs.YAxis);
            if (ucsList.ContainsKey(id))
            {
                ucsList[id] = ucsDef;
                return;
            }
            ucsList.Add(id, ucsDef);
        }
        public void UcsRemoved(db.UcsTableRecord ucs)
        {
            int id = ucs.ObjectId.GetHashCode();
            if (ucsList.ContainsKey(id))
            {
                ucsList.Remove(id);
            }
        }
        /// <summary>
        /// Returns true for the world matrix (identity). For any other matrix it returns false only
        /// while the document reports a command in progress, and true otherwise; for example, a
        /// rotated UCS with no active command gives true.
        /// </summary>
        public bool UcsBuiltIn(ge.Matrix3d currentUCS)
        {
            if (currentUCS == ge.Matrix3d.Identity) { return true; }//мировая СК
            if (document != null && document.CommandInProgress != "") { return false; }//команда в процессе выполнения

            return true;
        }

        /// <summary>
        /// Adds each visible, supported model-space entity that references the named block,
        /// directly or through nested block references.
        /// </summary>
        public void CollectByBlockName(ICollection<db.ObjectId> entityModifiedIds, string blockName)//Происходит при сохранении блока,   не удалось сделать так, чтобы определялась команда save
        {
            affectedBlockName = blockName;
            if (document == null) { return; }//документа нет

            db.Database dwg = document.Database;
            dbTransaction = dwg.TransactionManager.StartTransaction();

            var blockTable = dbTransaction.GetObject(dwg.BlockTableId, db.OpenMode.ForRead) as db.BlockTable;
            var btr = dbTransaction.GetObject(blockTable[db.BlockTableRecord.ModelSpace], db.OpenMode.ForRead) as db.BlockTableRecord;
            foreach (var id in btr)
            {
                if (entityModifiedIds.Contains(id))
                {
                    continue;
                }//сущность уже есть на оптравку
                db.DBObject dbObject = dbTransaction.GetObject(id, db.OpenMode.ForRead);
                if (IsAffectedByBlockChange(dbObject))
                {
                    entityModifiedIds.Add(id);
                }
            }

            dbTransaction.Commit();
            dbTransaction.Dispose();
        }

        /// <summary>
        /// An entity counts when its own layer is in LayerModifiedIds, or, for a block reference,
        /// when any entity in its definition counts on the same rules. Frozen or off layers are not
        /// skipped here, so a layer that was just switched off still marks its entities.
        /// </summary>
        private bool IsAffectedByLayerChange(db.DBObject dbObject)
        {
            db.Entity entity = dbObject as db.Entity;
            if (entity == null || !entity.Visible)//отмена по отображению
            {
                return false;
            }

            if (!LiveDocument.IsSupportedEntity(dbObject)) { return false; }

            var layer = dbTransaction.GetObject(entity.LayerId, db.OpenMode.ForRead) as db.LayerTableRecord;
            if (layer != null)
            {
                if (LayerModifiedIds.Contains(layer.ObjectId))  //слой был модифицирован
                {
                    return true;
                }

                var br = dbObject as db.BlockReference;
                if (br != null)
                {
                    var blockTableRecord = dbTransaction.GetObject(br.BlockTableRecord, db.OpenMode.ForRead) as db.BlockTableRecord;
                    foreach (var id in blockTableRecord)
                    {
                        if (IsAffectedByLayerChange(dbTransaction.GetObject(id, db.OpenMode.ForRead)))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// An entity on a frozen, off or hidden layer is never affected. A block reference counts
        /// when its definition's name equals affectedBlockName, or when any nested entity counts.
        /// </summary>
        private bool IsAffectedByBlockChange(db.DBObject dbObject)
        {
            db.Entity entity = dbObject as db.Entity;
            if (entity == null || !entity.Visible)//отмена по отображению
            {
                return false;
            }

            if (!LiveDocument.IsSupportedEntity(dbObject)) { return false; }

            var layer = dbTransaction.GetObject(entity.LayerId, db.OpenMode.ForRead) as db.LayerTableRecord;
            if (layer != null)
            {
                if (layer.IsFrozen || layer.IsOff || layer.IsHidden) { return false; }//слой невидим
            }

            var br = dbObject as db.BlockReference;
            if (br != null)
            {
                db.BlockTableRecord blockTableRecord = null;
                // For dynamic blocks the dynamic block definition is used, so the name compared is
                // that definition's name and not the record the reference points to directly.
                if (br.IsDynamicBlock)
                {
                    blockTableRecord = dbTransaction.GetObject(br.DynamicBlockTableRecord, db.OpenMode.ForRead) as db.BlockTableRecord;
                }
                else
                {
                    blockTableRecord = dbTransaction.GetObject(br.BlockTableRecord, db.OpenMode.ForRead) as db.BlockTableRecord;
                }

                if (blockTableRecord == null) { return false; };

                // string.Equals is ordinal and case-sensitive, so names that differ only in case
                // do not match.
                if (affectedBlockName.Equals(blockTableRecord.Name))  //имя блока совпадает
                {
                    return true;
                }

                foreach (var id in blockTableRecord)
                {
                    if (IsAffectedByBlockChange(dbTransaction.GetObject(id, db.OpenMode.ForRead)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Block references are judged only by their contents. Every other entity is judged by a
        /// public StyleId property, read through reflection, whose value must be an ObjectId found
        /// in StyleModifiedIds.
        /// </summary>
        private bool IsAffectedByStyle(db.DBObject dbObject)
        {
            db.Entity entity = dbObject as db.Entity;
            if (entity == null || !entity.Visible)//отмена по отображению
            {
                return false;
            }

            if (!LiveDocument.IsSupportedEntity(dbObject)) { return false; }

            var layer = dbTransaction.GetObject(entity.LayerId, db.OpenMode.ForRead) as db.LayerTableRecord;
            if (layer != null)
            {
                if (layer.IsFrozen || layer.IsHidden || layer.IsOff) { return false; }//слой невидим
            }

            var br = dbObject as db.BlockReference;
            if (br != null)
            {
                var blockTableRecord = dbTransaction.GetObject(br.BlockTableRecord, db.OpenMode.ForRead) as db.BlockTableRecord;
                foreach (var id in blockTableRecord)
                {
                    if (IsAffectedByStyle(dbTransaction.GetObject(id, db.OpenMode.ForRead)))
                    {
                        return true;
                    }
                }
                // A block reference never falls through to the StyleId check, even when its own
                // type has such a property.
                return false;
            }

            // Any entity type with no StyleId property, or whose StyleId value is not an ObjectId,
            // is reported as unaffected.
            PropertyInfo pi = entity.GetType().GetProperty("StyleId");
            if (pi != null)
            {
                object value = pi.GetValue(entity, null);
                if (value is db.ObjectId)
                {
                    db.ObjectId objectId = (db.ObjectId)value;
                    return StyleModifiedIds.Contains(objectId);
                }
            }
            return false;
        }

        /// <summary>
        /// Value snapshot of the three layer properties that decide whether dependent entities must
        /// be resent.
        /// </summary>
        protected class LayerData
        {
            public bool isVisible = true;
            public int materialID;
            public int trueColor;

            public LayerData(db.LayerTableRecord layer = null)
            {
                if (layer != null)
                {
                    // A layer counts as visible only when it is neither frozen, hidden nor off.
                    isVisible = !layer.IsFrozen && !layer.IsHidden && !layer.IsOff;
                    // The material is kept as the hash of its id, so two ids with the same hash
                    // compare as equal.
                    materialID = layer.MaterialId.GetHashCode();
                    trueColor = layer.EntityColor.TrueColor;
                }
            }

            /// <summary>
            /// Two snapshots are equal when visibility, material hash and true colour all match;
            /// nothing else about the layer is compared.
            /// </summary>
            public static bool operator == (LayerData ver1, LayerData ver2)
            {
                if (ver1.isVisible != ver2.isVisible) { return false; }
                if (ver1.materialID != ver2.materialID) { return false; }
                if (ver1.trueColor != ver2.trueColor) { return false; }
                return true;
            }
            public static bool operator != (LayerData ver1, LayerData ver2)
            {
                return !(ver1 == ver2);
            }

            public override bool Equals(object obj)
            {
                if (!(obj is LayerData)) { return false; }
                return this == (LayerData)obj;
            }
            /// <summary>
            /// Combines the same three fields that equality uses, starting at 17 and multiplying by
            /// 23 before each field is added. Equal snapshots therefore always get equal hashes.
            /// </summary>
            public override int GetHashCode()
            {
                int hash = 17;
                hash = hash * 23 + isVisible.GetHashCode();
                hash = hash * 23 + materialID.GetHashCode();
                hash = hash * 23 + trueColor.GetHashCode();
                return hash;
            }
        }
    }
}
