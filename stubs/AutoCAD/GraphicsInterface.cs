// AutoCAD stand-in: Autodesk.AutoCAD.GraphicsInterface. The drawing interfaces an entity draws
// into; every member is virtual with a neutral default, so a host display needs no overrides.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.GraphicsInterface
{
	public enum DrawableType { Geometry = 0, DistantLight, PointLight, SpotLight, AmbientLight, SolidBackground, GradientBackground, ImageBackground, GroundPlaneBackground, Viewport, WebLight, SkyBackground, ImageBasedLightingBackground }
	public enum FillType { FillAlways = 1, FillNever = 2 }
	public enum ShadowFlags { ShadowsCastAndReceive = 0, ShadowsDoesNotCast = 1, ShadowsDoesNotReceive = 2, ShadowsIgnore = 3 }
	public enum DeviationType { MaxDevForCircle = 0, MaxDevForCurve, ChordHeight, MaxDevForFacet, MaxDevForIsoline }
	public enum RegenType { StandardDisplay = 2, HideOrShadeCommand, RenderCommand, ForExplode, SaveWorldDrawForProxy, ShadedDisplay = 9 }
	public enum ArcType { ArcSimple, ArcSector, ArcChord }
	public enum TransparencyMode { TransparencyOff, Transparency1Bit, Transparency8Bit }
	public enum OrientationBehavior { Fixed, ScreenReadable }
	public enum PositionBehavior { Fixed, Screen }
	public enum ScaleBehavior { Fixed, Screen }
	public enum ImageOrg { Bitonal, Palette, Gray, Rgba, Bgra }
	public enum ImageSource { FromDwg, FromOleObject, FromRender }
	public enum MapChannel { AllChannels = 0 }
	public enum OrientationType { NotOriented = 0, Clockwise = 1, CounterClockwise = 2 }

	/// <summary>Texture projection.</summary>
	public enum Projection { InheritProjection = 0, Planar = 1, Box = 2, Cylinder = 3, Sphere = 4 }

	/// <summary>How a mapping follows its object.</summary>
	[Flags]
	public enum AutoTransform { InheritAutoTransform = 0, None = 1, Object = 2, Model = 4 }

	public class Fill { }
	public class ClipBoundary { }
	public class ImageBGRA32 { }
	public class GdiDrawObject { }
	public class TextStyle { }
	public class Polyline { }
	public class LinetypeCollection : List<object> { }
	public class PolylineCollection : List<Polyline> { }
	public class EdgeData { }

	public class Mapper
	{
		public Projection Projection { get; set; }
		public AutoTransform AutoTransform { get; set; }
		public Matrix3d Transform { get; set; } = Matrix3d.Identity;
	}

	public class FaceData
	{
		public virtual short[] GetColors() => null;
		public virtual ObjectId[] GetLayers() => null;
		public virtual Mapper[] GetMappers() => null;
		public virtual ObjectId[] GetMaterials() => null;
		public virtual Vector3d[] GetNormalVectors() => null;
		public virtual IntPtr[] GetSelectionMarkers() => null;
		public virtual Transparency[] GetTransparency() => null;
		public virtual EntityColor[] GetTrueColors() => null;
		public virtual byte[] GetVisibility() => null;
	}

	public class VertexData
	{
		public OrientationType OrientationFlag { get; set; }
		public virtual Vector3d[] GetNormalVectors() => null;
		public virtual EntityColor[] GetTrueColors() => null;
		public virtual Point3d[] get_MappingCoords(MapChannel channel) => null;
	}

	public struct FrontAndBackClipping
	{
		public FrontAndBackClipping(bool clipFront, bool clipBack, double front, double back) { ClipFront = clipFront; ClipBack = clipBack; Front = front; Back = back; }
		public bool ClipFront { get; }
		public bool ClipBack { get; }
		public double Front { get; }
		public double Back { get; }
	}

	/// <summary>Something that draws; drawing goes through the registered overrules while overruling is on.</summary>
	public abstract class Drawable : RXObject
	{
		public virtual ObjectId Id => ObjectId.Null;
		public virtual bool IsPersistent => false;
		public virtual DrawableType DrawableType => DrawableType.Geometry;

		public bool WorldDraw(WorldDraw wd)
		{
			DrawableOverrule overrule = Overrule.Overruling ? Overrule.Find<DrawableOverrule>(this) : null;
			return overrule != null ? overrule.WorldDraw(this, wd) : SubWorldDraw(wd);
		}

		public void ViewportDraw(ViewportDraw vd)
		{
			DrawableOverrule overrule = Overrule.Overruling ? Overrule.Find<DrawableOverrule>(this) : null;
			if (overrule != null) overrule.ViewportDraw(this, vd);
			else SubViewportDraw(vd);
		}

		protected internal virtual bool SubWorldDraw(WorldDraw wd) => true;
		protected internal virtual void SubViewportDraw(ViewportDraw vd) { }
	}

	public abstract class DrawableOverrule : Overrule
	{
		public virtual bool WorldDraw(Drawable drawable, WorldDraw wd) => drawable.SubWorldDraw(wd);
		public virtual void ViewportDraw(Drawable drawable, ViewportDraw vd) => drawable.SubViewportDraw(vd);
	}

	public class Context
	{
		public virtual Database Database => null;
		public virtual bool IsBoundaryClipping => false;
		public virtual bool IsPlotGeneration => false;
	}

	public class SubEntityTraits
	{
		public virtual short Color { get; set; }
		public virtual int DrawFlags { get; set; }
		public virtual FillType FillType { get; set; }
		public virtual Fill Fill { get; set; }
		public virtual ObjectId Layer { get; set; }
		public virtual ObjectId LineType { get; set; }
		public virtual double LineTypeScale { get; set; }
		public virtual LineWeight LineWeight { get; set; }
		public virtual Mapper Mapper { get; set; }
		public virtual ObjectId Material { get; set; }
		public virtual PlotStyleDescriptor PlotStyleDescriptor { get; set; }
		public virtual bool Sectionable { get; set; }
		public virtual bool SelectionOnlyGeometry { get; set; }
		public virtual ShadowFlags ShadowFlags { get; set; }
		public virtual double Thickness { get; set; }
		public virtual Transparency Transparency { get; set; }
		public virtual EntityColor TrueColor { get; set; }
		public virtual ObjectId VisualStyle { get; set; }
		/// <summary>
		/// The marker is ignored in this stub; AutoCAD attaches it to the geometry drawn next so
		/// that selection can tell subentities apart.
		/// </summary>
		public virtual void SetSelectionMarker(IntPtr markerId) { }
	}

	/// <summary>
	/// Every primitive in this stub draws nothing and returns true whatever it is given, whereas
	/// AutoCAD's geometry renders it.
	/// </summary>
	public class Geometry
	{
		/// <summary>
		/// Always identity in this stub, even after a PushModelTransform; in AutoCAD this reflects
		/// the transforms pushed so far.
		/// </summary>
		public virtual Matrix3d ModelToWorldTransform => Matrix3d.Identity;
		public virtual Matrix3d WorldToModelTransform => Matrix3d.Identity;
		public virtual bool PushModelTransform(Vector3d normal) => true;
		public virtual bool PushModelTransform(Matrix3d matrix) => true;
		public virtual bool PopModelTransform() => true;
		public virtual Matrix3d PushOrientationTransform(OrientationBehavior behavior) => Matrix3d.Identity;
		public virtual Matrix3d PushPositionTransform(PositionBehavior behavior, Point3d offset) => Matrix3d.Identity;
		public virtual Matrix3d PushPositionTransform(PositionBehavior behavior, Point2d offset) => Matrix3d.Identity;
		public virtual Matrix3d PushScaleTransform(ScaleBehavior behavior, Point3d extents) => Matrix3d.Identity;
		public virtual Matrix3d PushScaleTransform(ScaleBehavior behavior, Point2d extents) => Matrix3d.Identity;
		public virtual bool PushClipBoundary(ClipBoundary boundary) => true;
		public virtual void PopClipBoundary() { }
		public virtual bool Draw(Drawable value) => true;
		public virtual bool Image(ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v) => true;
		public virtual bool Image(ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v, TransparencyMode transparencyMode) => true;
		public virtual bool OwnerDraw(GdiDrawObject gdiDrawObject, Point3d position, Vector3d u, Vector3d v) => true;
		public virtual bool Edge(Curve2dCollection e) => true;
		public virtual bool Circle(Point3d center, double radius, Vector3d normal) => true;
		public virtual bool Circle(Point3d firstPoint, Point3d secondPoint, Point3d thirdPoint) => true;
		public virtual bool CircularArc(Point3d center, double radius, Vector3d normal, Vector3d startVector, double sweepAngle, ArcType arcType) => true;
		public virtual bool CircularArc(Point3d start, Point3d point, Point3d endingPoint, ArcType arcType) => true;
		public virtual bool EllipticalArc(Point3d center, Vector3d normal, double majorAxisLength, double minorAxisLength, double startDegreeInRads, double endDegreeInRads, double tiltDegreeInRads, ArcType arcType) => true;
		public virtual bool PolyPolygon(UInt32Collection numPolygonPositions, Point3dCollection polygonPositions, UInt32Collection numPolygonPoints, Point3dCollection polygonPoints, EntityColorCollection outlineColors, LinetypeCollection outlineTypes, EntityColorCollection fillColors, TransparencyCollection fillOpacities) => true;
		public virtual bool PolyPolyline(PolylineCollection polylineCollection) => true;
		public virtual bool Polygon(Point3dCollection points) => true;
		public virtual bool Polyline(Point3dCollection points, Vector3d normal, IntPtr subEntityMarker) => true;
		public virtual bool Polyline(Polyline polylineObj) => true;
		public virtual bool Polyline(DatabaseServices.Polyline value, int fromIndex, int segments) => true;
		public virtual bool Polypoint(Point3dCollection points, Vector3dCollection normals, IntPtrCollection subentityMarkers) => true;
		public virtual bool Ray(Point3d point1, Point3d point2) => true;
		public virtual bool RowOfDots(int count, Point3d start, Vector3d step) => true;
		public virtual bool Text(Point3d position, Vector3d normal, Vector3d direction, double height, double width, double oblique, string message) => true;
		public virtual bool Text(Point3d position, Vector3d normal, Vector3d direction, string message, bool raw, TextStyle textStyle) => true;
		public virtual bool WorldLine(Point3d startPoint, Point3d endPoint) => true;
		public virtual bool Xline(Point3d point1, Point3d point2) => true;
		public virtual bool Curve(Curve3d curve3d) => true;
		public virtual bool Mesh(int rows, int columns, Point3dCollection points, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals) => true;
		public virtual bool Shell(Point3dCollection points, IntegerCollection faces, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals) => true;
	}

	public class WorldGeometry : Geometry
	{
		/// <summary>
		/// The extents are discarded in this stub; AutoCAD takes them as the bounds of the entity's
		/// graphics.
		/// </summary>
		public virtual void SetExtents(Extents3d extents) { }
		public virtual void StartAttributesSegment() { }
	}

	public class ViewportGeometry : Geometry
	{
		public virtual bool DeviceContextRasterImage(Point3d origin, Vector3d u, Vector3d v, Matrix2d pixel, ObjectId entityId, ImageOrg imageOrg, int imageWidth, int imageHeight, short imageColorDepth, bool transparency, ImageSource source, Vector3d unRotated, ImageOrg originalImage, Matrix2d unRotatedPixel, int unRotatedImageWidth, int unRotatedImageHeight) => true;
		public virtual bool DeviceContextPolygon(Point3dCollection points) => true;
		public virtual bool DeviceContextPolyline(Point3dCollection points) => true;
		public virtual bool PolygonEye(Point3dCollection points) => true;
		public virtual bool PolylineEye(Point3dCollection points) => true;
	}

	public class CommonDraw
	{
		private readonly SubEntityTraits traits = new SubEntityTraits();
		private readonly Context context = new Context();
		public virtual Geometry RawGeometry => null;
		public virtual SubEntityTraits SubEntityTraits => traits;
		public virtual Context Context => context;
		/// <summary>
		/// A fixed 0.5 in this stub for every deviation type and point; AutoCAD derives the
		/// deviation from the current view and drawing settings.
		/// </summary>
		public virtual double Deviation(DeviationType deviationType, Point3d pointOnCurve) => 0.5;
		public virtual bool IsDragging => false;
		/// <summary>
		/// Fixed at 4 in this stub; AutoCAD reports the drawing's ISOLINES setting.
		/// </summary>
		public virtual int NumberOfIsolines => 4;
		/// <summary>
		/// Never true in this stub, so drawing is never cut short; AutoCAD sets it when the user
		/// interrupts a regeneration.
		/// </summary>
		public virtual bool RegenAbort => false;
		public virtual RegenType RegenType => RegenType.StandardDisplay;
	}

	/// <summary>The default is the host's own display, which keeps nothing.</summary>
	public class WorldDraw : CommonDraw
	{
		private readonly WorldGeometry geometry = new WorldGeometry();
		public virtual WorldGeometry Geometry => geometry;
		public override Geometry RawGeometry => Geometry;
	}

	public class ViewportDraw : CommonDraw
	{
		private readonly ViewportGeometry geometry = new ViewportGeometry();
		private readonly Viewport viewport = new Viewport();
		public virtual ViewportGeometry Geometry => geometry;
		public override Geometry RawGeometry => Geometry;
		public virtual bool IsValidId(IntPtr id) => true;
		public virtual int SequenceNumber => 0;
		public virtual Viewport Viewport => viewport;
		public virtual ObjectId ViewportObjectId => ObjectId.Null;
	}

	public class Viewport
	{
		public virtual int AcadWindowId => 0;
		/// <summary>
		/// The camera and transform members of this stub viewport return fixed defaults: a camera
		/// at 0,0,1 looking at the origin, identity matrices and no perspective. AutoCAD reports
		/// the viewport being drawn.
		/// </summary>
		public virtual Point3d CameraLocation => new Point3d(0, 0, 1);
		public virtual Point3d CameraTarget => Point3d.Origin;
		public virtual Vector3d CameraUpVector => Vector3d.YAxis;
		public virtual Extents2d DeviceContextViewportCorners => new Extents2d(0, 0, 1, 1);
		public virtual Point3d DoInversePerspective(Point3d value) => value;
		public virtual Point3d DoPerspective(Point3d value) => value;
		public virtual Matrix3d EyeToModelTransform => Matrix3d.Identity;
		public virtual Matrix3d EyeToWorldTransform => Matrix3d.Identity;
		public virtual FrontAndBackClipping FrontAndBackClipping => new FrontAndBackClipping(false, false, 0, 0);
		public virtual Point2d GetNumPixelsInUnitSquare(Point3d givenWorldPoint) => new Point2d(1, 1);
		public virtual bool IsPerspective => false;
		public virtual double LinetypeGenerationCriteria => 0;
		public virtual double LinetypeScaleMultiplier => 1;
		public virtual Matrix3d ModelToEyeTransform => Matrix3d.Identity;
		public virtual IntPtr ViewportId => IntPtr.Zero;
		public virtual Matrix3d WorldToEyeTransform => Matrix3d.Identity;
		/// <summary>
		/// Always true in this stub; AutoCAD answers from the layer's on, frozen and
		/// viewport-freeze state.
		/// </summary>
		public virtual bool LayerVisible(ObjectId idLayer) => true;
	}
}
