/*
 * Implements the AutoCAD graphics-interface draw objects that an entity's drawing code talks to,
 * so that its mesh and shell output can be handed on rather than displayed. The drawing code reads
 * traits, context and deviation from LiveWorldDraw and sends primitives to its geometry object. Of
 * those primitives, only Mesh and Shell go anywhere: they are passed to GeometryManager together
 * with the draw object that issued them, and every other primitive is dropped. Each geometry
 * object keeps a stack of model transforms that starts at identity, and pushed matrices are
 * composed onto its top. LiveSubEntityTraits keeps the last traits set and converts any mapper to
 * a LorderoMapper. LiveViewport answers view queries with a fixed orthographic camera and identity
 * transforms.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using LiveSyncNET;

namespace LiveSyncForAutoCAD
{
    /// <summary>
    /// Each trait the drawing code sets is stored and returned unchanged; Mapper is the only
    /// exception. LiveWorldDraw creates one instance and hands it out for all drawing, so a value
    /// stays in place until it is overwritten.
    /// </summary>
    public class LiveSubEntityTraits : Autodesk.AutoCAD.GraphicsInterface.SubEntityTraits
    {
        #region Implementation

        /// <summary>
        /// These backing fields hold their type defaults (zero, false, null or the default
        /// ObjectId) until they are set. Only trueColor is given a value in the constructor.
        /// </summary>
        short color;
        int drawFlags;
        Autodesk.AutoCAD.GraphicsInterface.FillType fillType;
        Autodesk.AutoCAD.GraphicsInterface.Fill fill;
        Autodesk.AutoCAD.DatabaseServices.ObjectId layer;
        Autodesk.AutoCAD.DatabaseServices.ObjectId lineType;
        double lineTypeScale;
        Autodesk.AutoCAD.DatabaseServices.LineWeight lineWeight;
        Autodesk.AutoCAD.GraphicsInterface.Mapper mapper;
        LorderoMapper lorderoMapper;
        Autodesk.AutoCAD.DatabaseServices.ObjectId material;
        Autodesk.AutoCAD.DatabaseServices.PlotStyleDescriptor plotStyleDescriptor;
        bool sectionable;
        bool selectionOnlyGeometry;
        IntPtr markerId;
        Autodesk.AutoCAD.GraphicsInterface.ShadowFlags shadowFlags;
        double thickness;
        Autodesk.AutoCAD.Colors.Transparency transparency;
        Autodesk.AutoCAD.Colors.EntityColor trueColor;
        Autodesk.AutoCAD.DatabaseServices.ObjectId visualStyle;

        public LiveSubEntityTraits()
        {
            // TrueColor read before any set therefore reports ColorMethod.None instead of a
            // default-constructed color.
            trueColor = new Autodesk.AutoCAD.Colors.EntityColor(Autodesk.AutoCAD.Colors.ColorMethod.None);
        }

        public override short Color
        {
            get
            {
                return (color);
            }
            set
            {
                color = value;
            }
        }

        public override int DrawFlags
        {
            get
            {
                return (drawFlags);
            }
            set
            {
                drawFlags = value;
            }
        }

        public override Autodesk.AutoCAD.GraphicsInterface.FillType FillType
        {
            get
            {
                return (fillType);
            }
            set
            {
                fillType = value;
            }
        }

        public override Autodesk.AutoCAD.GraphicsInterface.Fill Fill
        {
            get
            {
                return (fill);
            }
            set
            {
                fill = value;
            }
        }

        public override Autodesk.AutoCAD.DatabaseServices.ObjectId Layer
        {

            get
            {
                return (layer);
            }
            set
            {
                layer = value;
            }
        }

        public override Autodesk.AutoCAD.DatabaseServices.ObjectId LineType
        {
            get
            {
                return (lineType);
            }
            set
            {
                lineType = value;
            }
        }

        public override double LineTypeScale
        {
            get
            {
                return (lineTypeScale);
            }
            set
            {
                lineTypeScale = value;
            }
        }

        public override Autodesk.AutoCAD.DatabaseServices.LineWeight LineWeight
        {
            get
            {
                return (lineWeight);
            }
            set
            {
                lineWeight = value;
            }
        }

        public override Autodesk.AutoCAD.GraphicsInterface.Mapper Mapper
        {
            get
            {
                return (mapper);
            }
            set
            {
                // The raw mapper is stored before conversion, so the Mapper getter returns exactly
                // what was set even when the converted form below ends up null.
                mapper = value;
                // Any failure to convert the mapper leaves lorderoMapper null. A null mapper also
                // clears it, so GetLorderoMapper never returns a mapping left over from an earlier
                // entity.
                if (mapper != null)
                {
                    try
                    {
                        lorderoMapper = new LorderoMapper(mapper);
                    }
                    catch (Exception)
                    {
                        // Ignore unsupported mapping, just don't write out anything.  Causes crashes otherwise.
                        lorderoMapper = null;
                    }
                }
                else
                {
                    lorderoMapper = null;
                }
            }
        }

        /// <summary>
        /// Returns the mapping built in the Mapper setter, or null when no mapper has been set,
        /// when the last one set was null, or when the LorderoMapper constructor threw. Callers
        /// must handle null.
        /// </summary>
        public LorderoMapper GetLorderoMapper()
        {
            return lorderoMapper;
        }

        public override Autodesk.AutoCAD.DatabaseServices.ObjectId Material
        {
            get
            {
                return (material);
            }
            set
            {
                material = value;
            }
        }

        public override Autodesk.AutoCAD.DatabaseServices.PlotStyleDescriptor PlotStyleDescriptor
        {
            get
            {
                return (plotStyleDescriptor);
            }
            set
            {
                plotStyleDescriptor = value;
            }
        }

        public override bool Sectionable
        {
            get
            {
                return (sectionable);
            }
            set
            {
                sectionable = value;
            }
        }

        public override bool SelectionOnlyGeometry
        {
            get
            {
                return (selectionOnlyGeometry);
            }
            set
            {
                selectionOnlyGeometry = value;
            }
        }

        public override void SetSelectionMarker(IntPtr mrkrId)
        {
            markerId = mrkrId;
        }

        public override Autodesk.AutoCAD.GraphicsInterface.ShadowFlags ShadowFlags
        {
            get
            {
                return (shadowFlags);
            }
            set
            {
                shadowFlags = value;
            }
        }

        public override double Thickness
        {
            get
            {
                return (thickness);
            }
            set
            {
                thickness = value;
            }
        }

        public override Autodesk.AutoCAD.Colors.Transparency Transparency
        {
            get
            {
                return (transparency);
            }
            set
            {
                transparency = value;
            }
        }

        public override Autodesk.AutoCAD.Colors.EntityColor TrueColor
        {
            get
            {
                return (trueColor);
            }
            set
            {
                trueColor = value;
            }
        }

        public override Autodesk.AutoCAD.DatabaseServices.ObjectId VisualStyle
        {
            get
            {
                return (visualStyle);
            }
            set
            {
                visualStyle = value;
            }
        }
        #endregion
    }

    /// <summary>
    /// Receives the primitives emitted through the world-draw interface. Model transforms are
    /// tracked on a stack, Mesh and Shell are forwarded to GeometryManager, and every other
    /// primitive returns true without storing anything.
    /// </summary>
    public class LiveWorldGeometry : Autodesk.AutoCAD.GraphicsInterface.WorldGeometry
    {
        #region Implementation
        /// <summary>
        /// Passed with every mesh and shell, so GeometryManager gets the draw object that issued
        /// them.
        /// </summary>
        protected LiveWorldDraw parentDraw;
        /// <summary>
        /// The top of the stack is the accumulated model-to-world matrix for geometry drawn now.
        /// While pushes and pops match, the stack is never empty.
        /// </summary>
        protected Stack<Matrix3d> transformStack;

        /// <summary>
        /// Must be assigned before any Mesh or Shell call. Both calls dereference it without a
        /// check, so a null value there throws NullReferenceException.
        /// </summary>
        public GeometryManager GeometryManager { get; set; }

        public LiveWorldGeometry(LiveWorldDraw draw)
        {
            parentDraw = draw;
            transformStack = new Stack<Matrix3d>();
            // With identity at the bottom, geometry drawn with no push is taken as already being
            // in world coordinates, and the first Peek in any push method always finds a value.
            transformStack.Push(Matrix3d.Identity);
        }

        /// <summary>
        /// The declared extents are discarded; nothing here uses bounds.
        /// </summary>
        public override void SetExtents(Autodesk.AutoCAD.DatabaseServices.Extents3d extents)
        {
            // Do nothing
        }

        public override void StartAttributesSegment()
        {
            // Do nothing
        }

        public override Matrix3d ModelToWorldTransform
        {
            get
            {
                // If an unmatched pop has emptied the stack, identity is reported here. A later
                // push would then throw InvalidOperationException, because Stack.Peek throws on an
                // empty stack.
                if (transformStack.Count > 0)
                    return transformStack.Peek();
                else
                    return Matrix3d.Identity;
            }
        }

        public override void PopClipBoundary()
        {
            // Do nothing
        }

        public override bool PopModelTransform()
        {
            // Each pop must match an earlier push. The identity pushed in the constructor
            // sits at the bottom, so an equal number of pushes and pops leaves the stack at
            // identity.
            transformStack.Pop();
            return true;
        }

        /// <summary>
        /// Clip boundaries are accepted but never applied, and PopClipBoundary ignores them too, so
        /// clipped geometry is passed on whole.
        /// </summary>
        public override bool PushClipBoundary(Autodesk.AutoCAD.GraphicsInterface.ClipBoundary boundary)
        {
            return true;
        }

        /// <summary>
        /// This overload pushes the current transform again, for the matching PopModelTransform,
        /// so it does not change ModelToWorldTransform.
        /// </summary>
        public override bool PushModelTransform(Vector3d normal)
        {
            transformStack.Push(transformStack.Peek());
            return true;
        }

        public override bool PushModelTransform(Matrix3d matrix)
        {
            // The new top is current times matrix, so the pushed matrix acts on points first. For
            // example, with a top that translates by (10,0,0) and a pushed uniform scale of 2, the
            // point (1,0,0) scales to (2,0,0) and then translates to (12,0,0). Deeper nesting
            // composes the same way.
            transformStack.Push(transformStack.Peek() * matrix);
            return true;
        }

        /// <summary>
        /// The orientation, position and scale pushes push the current transform again, for the
        /// matching PopModelTransform, and report identity, so geometry under them keeps the
        /// current model transform only.
        /// </summary>
        public override Matrix3d PushOrientationTransform(Autodesk.AutoCAD.GraphicsInterface.OrientationBehavior behavior)
        {
            transformStack.Push(transformStack.Peek());
            return Matrix3d.Identity;
        }

        public override Matrix3d PushPositionTransform(Autodesk.AutoCAD.GraphicsInterface.PositionBehavior behavior, Point3d offset)
        {
            transformStack.Push(transformStack.Peek());
            return Matrix3d.Identity;
        }

        /// <summary>
        /// The 2D overloads behave like the 3D ones: the offset is ignored and a copy of the top is
        /// pushed.
        /// </summary>
        public override Matrix3d PushPositionTransform(Autodesk.AutoCAD.GraphicsInterface.PositionBehavior behavior, Point2d offset)
        {
            transformStack.Push(transformStack.Peek());
            return Matrix3d.Identity;
        }

        public override Matrix3d PushScaleTransform(Autodesk.AutoCAD.GraphicsInterface.ScaleBehavior behavior, Point3d extents)
        {
            transformStack.Push(transformStack.Peek());
            return Matrix3d.Identity;
        }

        public override Matrix3d PushScaleTransform(Autodesk.AutoCAD.GraphicsInterface.ScaleBehavior behavior, Point2d extents)
        {
            transformStack.Push(transformStack.Peek());
            return Matrix3d.Identity;
        }

        public override Matrix3d WorldToModelTransform
        {
            get
            {
                // Identity is returned whatever the stack holds, so after a non-identity push this
                // is not the inverse of ModelToWorldTransform.
                return Matrix3d.Identity;
            }
        }

        /// <summary>
        /// The nested drawable is never drawn, so none of its geometry reaches GeometryManager.
        /// </summary>
        public override bool Draw(Autodesk.AutoCAD.GraphicsInterface.Drawable value)
        {
            return true;
        }

        /// <summary>
        /// Images and owner-drawn GDI output are dropped.
        /// </summary>
        public override bool Image(Autodesk.AutoCAD.GraphicsInterface.ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v)
        {
            return true;
        }

        public override bool Image(Autodesk.AutoCAD.GraphicsInterface.ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v, Autodesk.AutoCAD.GraphicsInterface.TransparencyMode transparencyMode)
        {
            return true;
        }

        public override bool OwnerDraw(Autodesk.AutoCAD.GraphicsInterface.GdiDrawObject gdiDrawObject, Point3d position, Vector3d u, Vector3d v)
        {
            return true;
        }

        /// <summary>
        /// Edges, circles, arcs, polygons, polylines, points, rays, dots, text, lines, xlines and
        /// curves from here on are all acknowledged without being stored. Only Mesh and Shell
        /// produce output.
        /// </summary>
        public override bool Edge(Autodesk.AutoCAD.Geometry.Curve2dCollection e)
        {
            return true;
        }

        public override bool Circle(Point3d center, double radius, Vector3d normal)
        {
            return true;
        }

        public override bool Circle(Point3d firstPoint, Point3d secondPoint, Point3d thirdPoint)
        {
            return true;
        }

        public override bool CircularArc(Point3d center, double radius, Vector3d normal, Vector3d startVector, double sweepAngle, Autodesk.AutoCAD.GraphicsInterface.ArcType arcType)
        {
            return true;
        }

        public override bool CircularArc(Point3d start, Point3d point, Point3d endingPoint, Autodesk.AutoCAD.GraphicsInterface.ArcType arcType)
        {
            return true;
        }

        public override bool EllipticalArc(Point3d center, Vector3d normal, double majorAxisLength, double minorAxisLength, double startDegreeInRads, double endDegreeInRads, double tiltDegreeInRads, Autodesk.AutoCAD.GraphicsInterface.ArcType arcType)
        {
            return true;
        }

        public override bool PolyPolygon(Autodesk.AutoCAD.Geometry.UInt32Collection numPolygonPositions, Point3dCollection polygonPositions, Autodesk.AutoCAD.Geometry.UInt32Collection numPolygonPoints, Point3dCollection polygonPoints, Autodesk.AutoCAD.Colors.EntityColorCollection outlineColors, Autodesk.AutoCAD.GraphicsInterface.LinetypeCollection outlineTypes, Autodesk.AutoCAD.Colors.EntityColorCollection fillColors, Autodesk.AutoCAD.Colors.TransparencyCollection fillOpacities)
        {
            return true;
        }

        public override bool PolyPolyline(Autodesk.AutoCAD.GraphicsInterface.PolylineCollection polylineCollection)
        {
            return true;
        }

        public override bool Polygon(Point3dCollection points)
        {
            return true;
        }

        public override bool Polyline(Point3dCollection points, Vector3d normal, IntPtr subEntityMarker)
        {
            return true;
        }

        public override bool Polyline(Autodesk.AutoCAD.GraphicsInterface.Polyline polylineObj)
        {
            return true;
        }

        public override bool Polyline(Autodesk.AutoCAD.DatabaseServices.Polyline value, int fromIndex, int segments)
        {
            return true;
        }

        public override bool Polypoint(Point3dCollection points, Vector3dCollection normals, Autodesk.AutoCAD.Geometry.IntPtrCollection subentityMarkers)
        {
            return true;
        }

        public override bool Ray(Point3d point1, Point3d point2)
        {
            return true;
        }

        public override bool RowOfDots(int count, Point3d start, Vector3d step)
        {
            return true;
        }

        public override bool Text(Point3d position, Vector3d normal, Vector3d direction, double height, double width, double oblique, string message)
        {
            return true;
        }

        public override bool Text(Point3d position, Vector3d normal, Vector3d direction, string message, bool raw, Autodesk.AutoCAD.GraphicsInterface.TextStyle textStyle)
        {
            return true;
        }

        public override bool WorldLine(Point3d startPoint, Point3d endPoint)
        {
            return true;
        }

        public override bool Xline(Point3d point1, Point3d point2)
        {
            return true;
        }

        public override bool Curve(Autodesk.AutoCAD.Geometry.Curve3d curve3d)
        {
            return true;
        }

        public override bool Mesh(int rows, int columns, Point3dCollection points, Autodesk.AutoCAD.GraphicsInterface.EdgeData edgeData, Autodesk.AutoCAD.GraphicsInterface.FaceData faceData, Autodesk.AutoCAD.GraphicsInterface.VertexData vertexData, bool bAutoGenerateNormals)
        {
            // Forwards a rows-by-columns grid of vertices; for example, rows 3 and columns 4
            // describe 12 points. bAutoGenerateNormals is not passed on, and DrawMesh's result is
            // returned as is.
            return GeometryManager.DrawMesh(parentDraw, rows, columns, points, edgeData, faceData, vertexData);
        }

        public override bool Shell(Point3dCollection points, Autodesk.AutoCAD.Geometry.IntegerCollection faces, Autodesk.AutoCAD.GraphicsInterface.EdgeData edgeData, Autodesk.AutoCAD.GraphicsInterface.FaceData faceData, Autodesk.AutoCAD.GraphicsInterface.VertexData vertexData, bool bAutoGenerateNormals)
        {
            // In the faces list each face is a vertex count followed by that many indices into
            // points, so [3,0,1,2] is one triangle. bAutoGenerateNormals is not passed on, and
            // DrawShell's result is returned as is.
            return GeometryManager.DrawShell(parentDraw, points, faces, edgeData, faceData, vertexData);
        }
        #endregion
    }

    /// <summary>
    /// This is the draw object handed to an entity's world drawing. The constructor creates one
    /// geometry, one context and one traits object together, and the properties below always return
    /// those same instances.
    /// </summary>
    public class LiveWorldDraw : Autodesk.AutoCAD.GraphicsInterface.WorldDraw
    {
        #region Implementation
        Autodesk.AutoCAD.GraphicsInterface.WorldGeometry geometry;
        Autodesk.AutoCAD.GraphicsInterface.Context context;
        Autodesk.AutoCAD.GraphicsInterface.SubEntityTraits subEntityTraits;
        /// <summary>
        /// Upper bound applied to the drawing's Facetres in Deviation. The constructor always
        /// overwrites the initial 1.
        /// </summary>
        double maxFacetRes = 1;

        public LiveWorldDraw(double facetResLimit)
        {
            // The geometry gets this draw object so that its Mesh and Shell calls can pass it to
            // GeometryManager. GeometryManager itself is not assigned here, so it has to be set on
            // Geometry before drawing.
            geometry = new LiveWorldGeometry(this);
            context = new LiveContext();
            subEntityTraits = new LiveSubEntityTraits();
            // The smaller of this limit and the drawing's Facetres is used as the divisor in
            // Deviation. A zero limit makes that divisor zero, so the double division yields
            // positive infinity.
            maxFacetRes = facetResLimit;
        }

        public override Autodesk.AutoCAD.GraphicsInterface.WorldGeometry Geometry
        {
            get
            {
                return geometry;
            }
        }

        public override Autodesk.AutoCAD.GraphicsInterface.Context Context
        {
            get
            {
                return context;
            }
        }

        /// <summary>
        /// For MaxDevForFacet the result is 0.007 divided by the smaller of maxFacetRes and
        /// Facetres. For example, a limit of 2 with Facetres 0.5 gives 0.014, and a limit of 2 with
        /// Facetres 5 gives 0.0035, so the limit caps how fine facets get. Every other deviation
        /// type gets 0.5.
        /// </summary>
        public override double Deviation(Autodesk.AutoCAD.GraphicsInterface.DeviationType deviationType, Point3d pointOnCurve)
        {
            //they can pass facetres deviation or curves and surfaces
            if (deviationType == Autodesk.AutoCAD.GraphicsInterface.DeviationType.MaxDevForFacet)
            {
                // Each link in the chain is checked so that a missing context or database falls
                // back to 0.25 instead of throwing. Facetres 0 also takes that fallback, which
                // avoids dividing by zero.
                if (context != null && context.Database != null && context.Database.Facetres != 0)
                    return 0.007 / Math.Min(maxFacetRes, context.Database.Facetres);
                else
                    return 0.25;
            }
            else
                return 0.5;
        }

        /// <summary>
        /// Drawing is always reported as a full, non-drag draw that is never asked to abort.
        /// </summary>
        public override bool IsDragging
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Entities that draw isolines are always told to use 10, whatever the drawing's own
        /// setting.
        /// </summary>
        public override int NumberOfIsolines
        {
            get
            {
                return 10;
            }
        }

        /// <summary>
        /// Returns the same object as Geometry, so raw and world calls land on one transform stack.
        /// </summary>
        public override Autodesk.AutoCAD.GraphicsInterface.Geometry RawGeometry
        {
            get
            {
                return geometry;
            }
        }

        public override bool RegenAbort
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Entities that branch on RegenType take their shaded-display branch.
        /// </summary>
        public override Autodesk.AutoCAD.GraphicsInterface.RegenType RegenType
        {
            get
            {
                return Autodesk.AutoCAD.GraphicsInterface.RegenType.ShadedDisplay;
            }
        }

        /// <summary>
        /// The same traits instance is returned on every call, so traits set by one piece of
        /// drawing code are still there for the next unless overwritten.
        /// </summary>
        public override Autodesk.AutoCAD.GraphicsInterface.SubEntityTraits SubEntityTraits
        {
            get
            {
                return subEntityTraits;
            }
        }
        #endregion
    }

    /// <summary>
    /// Answers view queries with one fixed orthographic view and identity transforms, so
    /// view-dependent drawing code gets the same answers every time.
    /// </summary>
    public class LiveViewport : Autodesk.AutoCAD.GraphicsInterface.Viewport
    {
        #region Implementation
        public LiveViewport()
        {
            // Do nothing
        }

        public override int AcadWindowId
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// With the camera at the origin and the target at (1,1,1), the view direction is (1,1,1).
        /// </summary>
        public override Point3d CameraLocation
        {
            get
            {
                return new Point3d(0, 0, 0);
            }
        }

        public override Point3d CameraTarget
        {
            get
            {
                // Target and up vector describe a fixed diagonal view. The up vector (-1, -1, 1)
                // is not perpendicular to the view direction (1, 1, 1), their dot product being
                // -1; only the returned values are relied on here.
                return new Point3d(1, 1, 1);
            }
        }

        public override Vector3d CameraUpVector
        {
            get
            {
                return new Vector3d(-1, -1, 1);
            }
        }

        /// <summary>
        /// Device corners span the unit square and GetNumPixelsInUnitSquare reports (1,1), so any
        /// pixel-size estimate works out to one pixel per drawing unit.
        /// </summary>
        public override Autodesk.AutoCAD.DatabaseServices.Extents2d DeviceContextViewportCorners
        {
            get
            {
                return new Autodesk.AutoCAD.DatabaseServices.Extents2d(0, 0, 1, 1);
            }
        }

        /// <summary>
        /// Both perspective conversions return their input unchanged, matching IsPerspective being
        /// false.
        /// </summary>
        public override Point3d DoInversePerspective(Point3d value)
        {
            return value;
        }

        public override Point3d DoPerspective(Point3d value)
        {
            return value;
        }

        /// <summary>
        /// Every eye, model and world transform here is identity, so the three spaces are treated
        /// as one.
        /// </summary>
        public override Matrix3d EyeToModelTransform
        {
            get
            {
                return Matrix3d.Identity;
            }
        }

        public override Matrix3d EyeToWorldTransform
        {
            get
            {
                return Matrix3d.Identity;
            }
        }

        public override Autodesk.AutoCAD.GraphicsInterface.FrontAndBackClipping FrontAndBackClipping
        {
            get
            {
                // Both clipping flags are false, so the front and back distances given are
                // inactive and nothing is clipped.
                return new Autodesk.AutoCAD.GraphicsInterface.FrontAndBackClipping(false, false, 1e+10, 1e-10);
            }
        }

        public override Point2d GetNumPixelsInUnitSquare(Point3d givenWorldPoint)
        {
            return new Point2d(1, 1);
        }

        public override bool IsPerspective
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Criteria 0 and multiplier 1 leave the linetype scale unchanged.
        /// </summary>
        public override double LinetypeGenerationCriteria
        {
            get
            {
                return 0;
            }
        }

        public override double LinetypeScaleMultiplier
        {
            get
            {
                return 1;
            }
        }

        public override Matrix3d ModelToEyeTransform
        {
            get
            {
                return Matrix3d.Identity;
            }
        }

        /// <summary>
        /// A zero viewport handle and window id 0 are returned in place of any real viewport.
        /// </summary>
        public override IntPtr ViewportId
        {
            get
            {
                return IntPtr.Zero;
            }
        }

        public override Matrix3d WorldToEyeTransform
        {
            get
            {
                return Matrix3d.Identity;
            }
        }

        /// <summary>
        /// Every layer is reported visible, so no geometry is skipped because of its layer.
        /// </summary>
        public override bool LayerVisible(Autodesk.AutoCAD.DatabaseServices.ObjectId idLayer)
        {
            return true;
        }
        #endregion
    }

    /// <summary>
    /// The viewport-draw counterpart of LiveWorldGeometry. It keeps the same transform stack and
    /// forwards Mesh and Shell in the same way, and it also accepts the device-context, eye-space
    /// and raster primitives, all of which are dropped.
    /// </summary>
    public class LiveViewportGeometry : Autodesk.AutoCAD.GraphicsInterface.ViewportGeometry
    {
        #region Implementation
        /// <summary>
        /// Passed to GeometryManager with every mesh and shell, like the parentDraw of
        /// LiveWorldGeometry.
        /// </summary>
        protected LiveViewportDraw parentDraw;
        protected Stack<Matrix3d> transformStack;

        /// <summary>
        /// Must be assigned before any Mesh or Shell call, because both dereference it without a
        /// check.
        /// </summary>
        public GeometryManager GeometryManager { get; set; }

        public LiveViewportGeometry(LiveViewportDraw draw)
        {
            parentDraw = draw;
            transformStack = new Stack<Matrix3d>();
            // Identity at the bottom gives unpushed geometry world coordinates and keeps Peek
            // valid in the push methods.
            transformStack.Push(Matrix3d.Identity);
        }

        public override Matrix3d ModelToWorldTransform
        {
            get
            {
                // An unmatched pop can empty the stack, and identity is then reported. A later
                // push would throw InvalidOperationException from Stack.Peek.
                if (transformStack.Count == 0)
                    return Matrix3d.Identity;

                return transformStack.Peek();
            }
        }

        public override void PopClipBoundary()
        {
            // Do nothing
        }

        public override bool PopModelTransform()
        {
            // Each pop must match an earlier push, so that the identity pushed in the
            // constructor stays at the bottom.
            transformStack.Pop();
            return true;
        }

        /// <summary>
        /// Clip boundaries are accepted and ignored, and popping them does nothing.
        /// </summary>
        public override bool PushClipBoundary(Autodesk.AutoCAD.GraphicsInterface.ClipBoundary boundary)
        {
            return true;
        }

        public override bool PushModelTransform(Vector3d normal)
        {
            // Pushes a copy of the top so that the matching pop leaves the transform unchanged.
            transformStack.Push(transformStack.Peek());
            return true;
        }

        public override bool PushModelTransform(Matrix3d matrix)
        {
            // The pushed matrix acts on points before the current top, exactly as in
            // LiveWorldGeometry.
            transformStack.Push(transformStack.Peek() * matrix);
            return true;
        }

        /// <summary>
        /// The orientation, position and scale overloads push a copy of the top and report
        /// identity, ignoring behavior, offset and extents.
        /// </summary>
        public override Matrix3d PushOrientationTransform(Autodesk.AutoCAD.GraphicsInterface.OrientationBehavior behavior)
        {
            transformStack.Push(transformStack.Peek());
            return Matrix3d.Identity;
        }

        public override Matrix3d PushPositionTransform(Autodesk.AutoCAD.GraphicsInterface.PositionBehavior behavior, Point3d offset)
        {
            transformStack.Push(transformStack.Peek());
            return Matrix3d.Identity;
        }

        public override Matrix3d PushPositionTransform(Autodesk.AutoCAD.GraphicsInterface.PositionBehavior behavior, Point2d offset)
        {
            transformStack.Push(transformStack.Peek());
            return Matrix3d.Identity;
        }

        public override Matrix3d PushScaleTransform(Autodesk.AutoCAD.GraphicsInterface.ScaleBehavior behavior, Point3d extents)
        {
            transformStack.Push(transformStack.Peek());
            return Matrix3d.Identity;
        }

        public override Matrix3d PushScaleTransform(Autodesk.AutoCAD.GraphicsInterface.ScaleBehavior behavior, Point2d extents)
        {
            transformStack.Push(transformStack.Peek());
            return Matrix3d.Identity;
        }

        public override Matrix3d WorldToModelTransform
        {
            get
            {
                // Identity whatever the stack holds, so it does not undo a pushed transform.
                return Matrix3d.Identity;
            }
        }

        /// <summary>
        /// Device-context raster images are dropped, along with every argument.
        /// </summary>
        public override bool DeviceContextRasterImage(Point3d origin, Vector3d u, Vector3d v, Autodesk.AutoCAD.Geometry.Matrix2d pixel, Autodesk.AutoCAD.DatabaseServices.ObjectId entityId, Autodesk.AutoCAD.GraphicsInterface.ImageOrg imageOrg, int imageWidth, int imageHeight, short imageColorDepth, bool transparency, Autodesk.AutoCAD.GraphicsInterface.ImageSource source, Vector3d unRotated, Autodesk.AutoCAD.GraphicsInterface.ImageOrg originalImage, Autodesk.AutoCAD.Geometry.Matrix2d unRotatedPixel, int unRotatedImageWidth, int unRotatedImageHeight)
        {
            return true;
        }

        /// <summary>
        /// The nested drawable is never drawn, so none of its geometry is collected.
        /// </summary>
        public override bool Draw(Autodesk.AutoCAD.GraphicsInterface.Drawable value)
        {
            return true;
        }

        public override bool Image(Autodesk.AutoCAD.GraphicsInterface.ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v)
        {
            return true;
        }

        public override bool Image(Autodesk.AutoCAD.GraphicsInterface.ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v, Autodesk.AutoCAD.GraphicsInterface.TransparencyMode transparencyMode)
        {
            return true;
        }

        public override bool OwnerDraw(Autodesk.AutoCAD.GraphicsInterface.GdiDrawObject gdiDrawObject, Point3d position, Vector3d u, Vector3d v)
        {
            return true;
        }

        /// <summary>
        /// Device-context and eye-space polygons and polylines are dropped, so only geometry
        /// reaching Mesh or Shell is kept.
        /// </summary>
        public override bool DeviceContextPolygon(Point3dCollection points)
        {
            return true;
        }

        public override bool DeviceContextPolyline(Point3dCollection points)
        {
            return true;
        }

        public override bool Edge(Autodesk.AutoCAD.Geometry.Curve2dCollection e)
        {
            return true;
        }

        public override bool PolygonEye(Point3dCollection points)
        {
            return true;
        }

        public override bool PolylineEye(Point3dCollection points)
        {
            return true;
        }

        /// <summary>
        /// From here to Curve, every primitive returns true and stores nothing.
        /// </summary>
        public override bool Circle(Point3d center, double radius, Vector3d normal)
        {
            return true;
        }

        public override bool Circle(Point3d firstPoint, Point3d secondPoint, Point3d thirdPoint)
        {
            return true;
        }

        public override bool CircularArc(Point3d center, double radius, Vector3d normal, Vector3d startVector, double sweepAngle, Autodesk.AutoCAD.GraphicsInterface.ArcType arcType)
        {
            return true;
        }

        public override bool CircularArc(Point3d start, Point3d point, Point3d endingPoint, Autodesk.AutoCAD.GraphicsInterface.ArcType arcType)
        {
            return true;
        }

        public override bool EllipticalArc(Point3d center, Vector3d normal, double majorAxisLength, double minorAxisLength, double startDegreeInRads, double endDegreeInRads, double tiltDegreeInRads, Autodesk.AutoCAD.GraphicsInterface.ArcType arcType)
        {
            return true;
        }

        public override bool PolyPolygon(Autodesk.AutoCAD.Geometry.UInt32Collection numPolygonPositions, Point3dCollection polygonPositions, Autodesk.AutoCAD.Geometry.UInt32Collection numPolygonPoints, Point3dCollection polygonPoints, Autodesk.AutoCAD.Colors.EntityColorCollection outlineColors, Autodesk.AutoCAD.GraphicsInterface.LinetypeCollection outlineTypes, Autodesk.AutoCAD.Colors.EntityColorCollection fillColors, Autodesk.AutoCAD.Colors.TransparencyCollection fillOpacities)
        {
            return true;
        }

        public override bool PolyPolyline(Autodesk.AutoCAD.GraphicsInterface.PolylineCollection polylineCollection)
        {
            return true;
        }

        public override bool Polygon(Point3dCollection points)
        {
            return true;
        }

        public override bool Polyline(Point3dCollection points, Vector3d normal, IntPtr subEntityMarker)
        {
            return true;
        }

        public override bool Polyline(Autodesk.AutoCAD.GraphicsInterface.Polyline polylineObj)
        {
            return true;
        }

        public override bool Polyline(Autodesk.AutoCAD.DatabaseServices.Polyline value, int fromIndex, int segments)
        {
            return true;
        }

        public override bool Polypoint(Point3dCollection points, Vector3dCollection normals, Autodesk.AutoCAD.Geometry.IntPtrCollection subentityMarkers)
        {
            return true;
        }

        public override bool Ray(Point3d point1, Point3d point2)
        {
            return true;
        }

        public override bool RowOfDots(int count, Point3d start, Vector3d step)
        {
            return true;
        }

        public override bool Text(Point3d position, Vector3d normal, Vector3d direction, double height, double width, double oblique, string message)
        {
            return true;
        }

        public override bool Text(Point3d position, Vector3d normal, Vector3d direction, string message, bool raw, Autodesk.AutoCAD.GraphicsInterface.TextStyle textStyle)
        {
            return true;
        }

        public override bool WorldLine(Point3d startPoint, Point3d endPoint)
        {
            return true;
        }

        public override bool Xline(Point3d point1, Point3d point2)
        {
            return true;
        }

        public override bool Curve(Autodesk.AutoCAD.Geometry.Curve3d curve3d)
        {
            return true;
        }

        public override bool Mesh(int rows, int columns, Point3dCollection points, Autodesk.AutoCAD.GraphicsInterface.EdgeData edgeData, Autodesk.AutoCAD.GraphicsInterface.FaceData faceData, Autodesk.AutoCAD.GraphicsInterface.VertexData vertexData, bool bAutoGenerateNormals)
        {
            // Forwards the vertex grid with the LiveViewportDraw parent. bAutoGenerateNormals is
            // dropped, and DrawMesh's result is returned as is.
            return GeometryManager.DrawMesh(parentDraw, rows, columns, points, edgeData, faceData, vertexData);
        }

        public override bool Shell(Point3dCollection points, Autodesk.AutoCAD.Geometry.IntegerCollection faces, Autodesk.AutoCAD.GraphicsInterface.EdgeData edgeData, Autodesk.AutoCAD.GraphicsInterface.FaceData faceData, Autodesk.AutoCAD.GraphicsInterface.VertexData vertexData, bool bAutoGenerateNormals)
        {
            // Forwards the count-prefixed faces list with the LiveViewportDraw parent.
            // bAutoGenerateNormals is dropped, and DrawShell's result is returned as is.
            return GeometryManager.DrawShell(parentDraw, points, faces, edgeData, faceData, vertexData);
        }
        #endregion
    }
}
