/*
 * Records which database-resident entities AutoCAD draws while the overrule is active. Both draw
 * callbacks add the drawable's ObjectId to a shared set and then hand drawing on to the base
 * overrule, so what appears on screen does not change. The ids build up until Clear is called.
 * IsModified and CollectModifiedEntities let a caller read what has been recorded.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using System.Collections.Generic;

namespace LiveSyncForAutoCAD
{
    public class LiveDisplayOverrule : DrawableOverrule
    {
        /// <summary>
        /// A HashSet, so an entity drawn many times, or by both callbacks, is stored only once.
        /// </summary>
        protected ICollection<ObjectId> EntityModifiedIds;
        public bool IsEnabled { get; set; }

        public LiveDisplayOverrule() : base()
        {
            EntityModifiedIds = new HashSet<ObjectId>();
            IsEnabled = true;
        }

        public override void ViewportDraw(Drawable drawable, ViewportDraw vd)
        {
            // Only persistent drawables with a real id are recorded, because transient graphics
            // have no database object that could be looked up later.
            if (IsEnabled && drawable.IsPersistent && drawable.Id != ObjectId.Null)
            {
                EntityModifiedIds.Add(drawable.Id);
            }
            base.ViewportDraw(drawable, vd);
        }

        public override bool WorldDraw(Drawable drawable, WorldDraw wd)
        {
            if (IsEnabled && drawable.IsPersistent && drawable.Id != ObjectId.Null)
            {
                EntityModifiedIds.Add(drawable.Id);
            }
            return base.WorldDraw(drawable, wd);
        }

        public void Clear()
        {
            EntityModifiedIds.Clear();
        }

        public bool IsModified => EntityModifiedIds.Count != 0;

        /// <summary>
        /// Adds to the caller's collection rather than replacing it, and leaves this overrule's own
        /// set unchanged.
        /// </summary>
        public void CollectModifiedEntities(ICollection<ObjectId> entityModifiedIds)
        {
            foreach (ObjectId objectId in EntityModifiedIds)
            {
                entityModifiedIds.Add(objectId);
            }
        }
    }
}
