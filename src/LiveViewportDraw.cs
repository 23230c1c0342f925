/*
 * Supplies a stand-alone ViewportDraw that answers AutoCAD's drawing queries with fixed values, so
 * entities can be tessellated outside a real viewport. It reports no dragging, no viewport object,
 * ten isolines and a render-command regen. Facet deviation is worked out from the database's
 * FACETRES, capped by a limit passed to the constructor. The geometry, context, viewport and trait
 * objects are created once per instance and returned on every request.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using System;

namespace LiveSyncForAutoCAD
{
    public class LiveViewportDraw : ViewportDraw
    {
        private readonly ViewportGeometry geometry;
        private readonly Viewport viewport;
        private readonly Context context;
        private readonly SubEntityTraits subEntityTraits;
        private readonly double maxFacetRes = 1;

        public LiveViewportDraw (double facetResLimit) 
        {
            subEntityTraits = new LiveSubEntityTraits();
            context = new LiveContext();
            viewport = new LiveViewport();
            // The geometry object is given this instance, so calls made through it can reach the
            // same context and settings.
            geometry = new LiveViewportGeometry(this);
            maxFacetRes = facetResLimit;
        }

        public override ViewportGeometry Geometry
        {
            get { return this.geometry; }
        }

        /// <summary>
        /// Every id is accepted, since no real viewport exists to check ids against.
        /// </summary>
        public override bool IsValidId(global::System.IntPtr id)
        {
            return true;
        }

        public override int SequenceNumber
        {
            get { return 0; }
        }

        public override Viewport Viewport
        {
            get
            {
                return viewport;
            }
        }

        public override ObjectId ViewportObjectId
        {
            get
            {
                return ObjectId.Null;
            }
        }

        public override Context Context
        {
            get
            {
                return context;
            }
        }

        /// <summary>
        /// For facet deviation the result is 0.007 divided by the smaller of the constructor limit
        /// and the database FACETRES, so a higher resolution gives a smaller allowed deviation and
        /// finer facets. With a limit of 1 and FACETRES 0.5 the result is 0.007 / 0.5 = 0.014. With
        /// FACETRES 5 the limit of 1 applies and the result is 0.007. When there is no database, or
        /// FACETRES is 0, 0.25 is returned, and this also avoids dividing by zero.
        /// </summary>
        public override double Deviation(DeviationType deviationType, global::Autodesk.AutoCAD.Geometry.Point3d pointOnCurve)
        {
            if (deviationType == DeviationType.MaxDevForFacet)
            {
                if (context != null && context.Database != null && context.Database.Facetres != 0)
                    return 0.007 / Math.Min(maxFacetRes, context.Database.Facetres);
                else
                    return 0.25;
            }
            else
            {
                // Every deviation type other than the facet one gets a flat 0.5.
                return 0.5;
            }
        }

        public override bool IsDragging
        {
            get { return false; }
        }

        public override int NumberOfIsolines
        {
            get { return 10; }
        }

        public override Geometry RawGeometry
        {
            get { return geometry; }
        }

        public override bool RegenAbort
        {
            get { return false; }
        }

        public override RegenType RegenType
        {
            get { return RegenType.RenderCommand; }
        }

        public override SubEntityTraits SubEntityTraits
        {
            get { return subEntityTraits; }
        }
    }
}
