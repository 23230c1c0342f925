// AutoCAD stand-in: Autodesk.AutoCAD.DatabaseServices. An in-memory drawing database: no drawing
// files; objects, tables, transactions and the append/erase/modify events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.DatabaseServices
{
	public enum OpenMode { ForRead, ForWrite, ForNotify }

	public enum LineWeight { ByLayer = -1, ByBlock = -2, ByLineWeightDefault = -3, LineWeight000 = 0 }

	public enum UnitsValue
	{
		Undefined = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7,
		Microinches = 8, Mils = 9, Yards = 10, Angstroms = 11, Nanometers = 12, Microns = 13, Decimeters = 14,
		Dekameters = 15, Hectometers = 16, Gigameters = 17, Astronomical = 18, LightYears = 19, Parsecs = 20,
	}

	public static class UnitsConverter
	{
		private static readonly double[] metres = { 1, 0.0254, 0.3048, 1609.344, 0.001, 0.01, 1, 1000, 0.0254e-6, 0.0254e-3, 0.9144,
			1e-10, 1e-9, 1e-6, 0.1, 10, 100, 1e9, 149597870700, 9.4607304725808e15, 3.0856775814914e16 };

		/// <summary>Factor that turns a length in one unit into the other; Undefined counts as unitless (1).</summary>
		public static double GetConversionFactor(UnitsValue from, UnitsValue to) => metres[(int)from] / metres[(int)to];
	}

	public struct PlotStyleDescriptor { }

	/// <summary>Identifies an object; its hash is the object's handle, stable for the object's life, and 0 for Null.</summary>
	public struct ObjectId
	{
		internal ObjectId(DBObject target) { Target = target; }
		internal DBObject Target { get; }
		public static ObjectId Null => new ObjectId();
		public bool IsNull => Target == null;
		public long Handle => Target == null ? 0 : Target.HandleValue;
		public static bool operator ==(ObjectId a, ObjectId b) => ReferenceEquals(a.Target, b.Target);
		public static bool operator !=(ObjectId a, ObjectId b) => !ReferenceEquals(a.Target, b.Target);
		public override bool Equals(object obj) => obj is ObjectId id && id == this;
		public override int GetHashCode() => (int)Handle;
		public override string ToString() => Handle.ToString("X");
	}

	public struct Extents3d
	{
		public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
		public Point3d MinPoint { get; private set; }
		public Point3d MaxPoint { get; private set; }

		internal static Extents3d? Of(IEnumerable<Point3d> points)
		{
			Extents3d? result = null;
			foreach (Point3d p in points)
			{
				result = result == null ? new Extents3d(p, p) : new Extents3d(
					new Point3d(Math.Min(result.Value.MinPoint.X, p.X), Math.Min(result.Value.MinPoint.Y, p.Y), Math.Min(result.Value.MinPoint.Z, p.Z)),
					new Point3d(Math.Max(result.Value.MaxPoint.X, p.X), Math.Max(result.Value.MaxPoint.Y, p.Y), Math.Max(result.Value.MaxPoint.Z, p.Z)));
			}
			return result;
		}

		internal IEnumerable<Point3d> Corners()
		{
			foreach (double x in new[] { MinPoint.X, MaxPoint.X })
				foreach (double y in new[] { MinPoint.Y, MaxPoint.Y })
					foreach (double z in new[] { MinPoint.Z, MaxPoint.Z })
						yield return new Point3d(x, y, z);
		}
	}

	public struct Extents2d
	{
		public Extents2d(double minX, double minY, double maxX, double maxY) { MinPoint = new Point2d(minX, minY); MaxPoint = new Point2d(maxX, maxY); }
		public Point2d MinPoint { get; }
		public Point2d MaxPoint { get; }
	}

	public class ObjectEventArgs : EventArgs
	{
		public ObjectEventArgs(DBObject dbObject) { DBObject = dbObject; }
		public DBObject DBObject { get; }
	}

	public class ObjectErasedEventArgs : EventArgs
	{
		public ObjectErasedEventArgs(DBObject dbObject, bool erased) { DBObject = dbObject; Erased = erased; }
		public DBObject DBObject { get; }
		public bool Erased { get; }
	}

	public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
	public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);

	public class DBObject : Drawable
	{
		private static long lastHandle = 0x100;
		internal long HandleValue;

		public ObjectId ObjectId => new ObjectId(HandleValue == 0 ? null : this);
		public override ObjectId Id => ObjectId;
		public override bool IsPersistent => HandleValue != 0;
		public Database Database { get; internal set; }
		public bool IsErased { get; internal set; }
		/// <summary>Only entities have graphics; other objects give null, as in AutoCAD.</summary>
		public Drawable Drawable => this is Entity ? this : null;
		public Guid ClassID => GetType().GUID;

		internal void AssignHandle() { if (HandleValue == 0) HandleValue = System.Threading.Interlocked.Increment(ref lastHandle); }
	}

	public abstract class SymbolTableRecord : DBObject
	{
		public string Name { get; set; }
	}

	public abstract class SymbolTable<T> : DBObject, IEnumerable<ObjectId> where T : SymbolTableRecord
	{
		internal readonly List<T> Records = new List<T>();
		public bool Has(string name) => Find(name) != null;
		public ObjectId this[string name] => Find(name)?.ObjectId ?? throw new Exception("eKeyNotFound: " + name);
		internal T Find(string name) => Records.FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
		/// <summary>
		/// A duplicate name is added without complaint in this stub, whereas AutoCAD throws
		/// eDuplicateRecordName.
		/// </summary>
		public ObjectId Add(T record) { Records.Add(record); Database.AddObject(record); return record.ObjectId; }
		public IEnumerator<ObjectId> GetEnumerator() => Records.Where(r => !r.IsErased).Select(r => r.ObjectId).ToList().GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class BlockTable : SymbolTable<BlockTableRecord> { }

	public class LayerTable : SymbolTable<LayerTableRecord>
	{
		/// <summary>
		/// This enumerates exactly what the table itself does, hidden layers included. In AutoCAD,
		/// the plain enumerator skips hidden layers and only IncludingHidden lists them.
		/// </summary>
		public IEnumerable<ObjectId> IncludingHidden => this;
	}

	public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
	{
		public const string ModelSpace = "*Model_Space";
		internal readonly List<Entity> Entities = new List<Entity>();
		public Point3d Origin { get; set; }

		/// <summary>
		/// An entity that already belongs to a database is appended again in this stub, whereas
		/// AutoCAD throws eAlreadyInDb.
		/// </summary>
		public ObjectId AppendEntity(Entity entity)
		{
			entity.OwnerRecord = this;
			Entities.Add(entity);
			Database.AddObject(entity);
			Database.LastEntity = entity;
			return entity.ObjectId;
		}

		public IEnumerator<ObjectId> GetEnumerator() => Entities.Where(e => !e.IsErased).Select(e => e.ObjectId).ToList().GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class LayerTableRecord : SymbolTableRecord
	{
		public bool IsOff { get; set; }
		public bool IsFrozen { get; set; }
		public bool IsHidden { get; set; }
		public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
		public EntityColor EntityColor => Color.EntityColor;
		public ObjectId MaterialId { get; set; }
	}

	public class UcsTableRecord : SymbolTableRecord
	{
		public Point3d Origin { get; set; }
		public Vector3d XAxis { get; set; }
		public Vector3d YAxis { get; set; }
	}

	public class DBDictionaryEntry
	{
		internal DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
		public string Key { get; }
		public ObjectId Value { get; }
	}

	/// <summary>The material dictionary: named objects.</summary>
	public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
	{
		internal readonly List<DBObject> Items = new List<DBObject>();
		public IEnumerator<DBDictionaryEntry> GetEnumerator() =>
			Items.Where(i => !i.IsErased).Select(i => new DBDictionaryEntry(((Material)i).Name, i.ObjectId)).ToList().GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	[Flags]
	public enum ChannelFlags { None = 0, UseDiffuse = 1, UseSpecular = 2, UseReflection = 4, UseOpacity = 8, UseBump = 16, UseRefraction = 32, UseNormalMap = 64 }

	public enum MaterialMethod { Inherit, Override }

	public class MaterialColor
	{
		/// <summary>
		/// The method and factor are ignored in this stub; only the colour is kept. AutoCAD's
		/// MaterialColor keeps all three.
		/// </summary>
		public MaterialColor(MaterialMethod method, double factor, EntityColor color) { Color = color; }
		public EntityColor Color { get; }
	}

	public class MaterialTexture { }

	public class ImageFileTexture : MaterialTexture
	{
		public string SourceFileName { get; set; } = "";
	}

	public class MaterialMap
	{
		public MaterialMap(MaterialTexture texture, Mapper mapper) { Texture = texture; Mapper = mapper; }
		public MaterialTexture Texture { get; }
		public Mapper Mapper { get; }
	}

	public class MaterialDiffuseComponent
	{
		public MaterialDiffuseComponent(MaterialColor color, MaterialMap map) { Color = color; Map = map; }
		public MaterialColor Color { get; }
		public MaterialMap Map { get; }
	}

	public class Material : DBObject
	{
		public string Name { get; set; }
		public MaterialDiffuseComponent Diffuse { get; set; } = new MaterialDiffuseComponent(new MaterialColor(MaterialMethod.Inherit, 1, new EntityColor(0xB4, 0xB4, 0xB4)), null);
		public ChannelFlags ChannelFlags { get; set; } = ChannelFlags.UseDiffuse;
		public bool TwoSided { get; set; } = true;
	}

	/// <summary>A drawable object of a block (model space included).</summary>
	public abstract class Entity : DBObject
	{
		internal BlockTableRecord OwnerRecord;
		public bool Visible { get; set; } = true;
		public ObjectId LayerId { get; set; }
		public ObjectId MaterialId { get; set; }
		public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
		public EntityColor EntityColor => Color.EntityColor;
		public Mapper MaterialMapper { get; set; }

		/// <summary>Extents in the owner's coordinates; throws for an entity with none.</summary>
		public virtual Extents3d GeometricExtents => Extents3d.Of(GetPoints()) ?? throw new Exception("eInvalidExtents");

		protected internal virtual IEnumerable<Point3d> GetPoints() => Enumerable.Empty<Point3d>();

		/// <summary>A copy with no handle yet, as the BLOCK command makes of what it gathers.</summary>
		internal Entity CloneEntity()
		{
			Entity copy = (Entity)MemberwiseClone();
			copy.HandleValue = 0;
			return copy;
		}
		public virtual void TransformBy(Matrix3d transform) { }

		/// <summary>Sets the traits as the graphics system does before an entity draws itself.</summary>
		protected void SetTraits(CommonDraw draw)
		{
			draw.SubEntityTraits.Color = EntityColor.ColorIndex;
			draw.SubEntityTraits.TrueColor = EntityColor;
			draw.SubEntityTraits.Layer = LayerId;
			draw.SubEntityTraits.Material = MaterialId;
		}
	}

	public class Face : Entity
	{
		private Point3d[] vertices;

		/// <summary>
		/// The four edge-visibility flags are ignored in this stub, so every edge of a face is
		/// treated alike. AutoCAD's Face stores them per edge.
		/// </summary>
		public Face(Point3d p0, Point3d p1, Point3d p2, Point3d p3, bool e0, bool e1, bool e2, bool e3)
		{
			vertices = new[] { p0, p1, p2, p3 };
		}

		protected internal override IEnumerable<Point3d> GetPoints() => vertices;
		public override void TransformBy(Matrix3d transform) { vertices = vertices.Select(p => p.TransformBy(transform)).ToArray(); }

		/// <summary>Draws one shell face: a triangle when the last two corners meet, else a quad.</summary>
		protected internal override bool SubWorldDraw(WorldDraw wd)
		{
			SetTraits(wd);
			int n = vertices[2].Equals(vertices[3]) ? 3 : 4;
			Point3dCollection points = new Point3dCollection(vertices.Take(n).ToArray());
			IntegerCollection faces = new IntegerCollection(new[] { n }.Concat(Enumerable.Range(0, n)).ToArray());
			wd.Geometry.Shell(points, faces, null, null, null, false);
			return true;
		}
	}

	public class PolygonMesh : Entity
	{
		private Point3d[] vertices;

		/// <summary>An M x N grid of vertices, row after row.</summary>
		public PolygonMesh(int mSize, int nSize, IEnumerable<Point3d> points)
		{
			MSize = mSize;
			NSize = nSize;
			vertices = points.ToArray();
		}

		public int MSize { get; }
		public int NSize { get; }
		protected internal override IEnumerable<Point3d> GetPoints() => vertices;
		public override void TransformBy(Matrix3d transform) { vertices = vertices.Select(p => p.TransformBy(transform)).ToArray(); }

		protected internal override bool SubWorldDraw(WorldDraw wd)
		{
			SetTraits(wd);
			wd.Geometry.Mesh(MSize, NSize, new Point3dCollection(vertices), null, null, null, false);
			return true;
		}
	}

	public abstract class Curve : Entity { }

	public class Line : Curve
	{
		public Line(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
		public Point3d StartPoint { get; private set; }
		public Point3d EndPoint { get; private set; }
		protected internal override IEnumerable<Point3d> GetPoints() => new[] { StartPoint, EndPoint };
		public override void TransformBy(Matrix3d transform) { StartPoint = StartPoint.TransformBy(transform); EndPoint = EndPoint.TransformBy(transform); }

		protected internal override bool SubWorldDraw(WorldDraw wd)
		{
			SetTraits(wd);
			wd.Geometry.WorldLine(StartPoint, EndPoint);
			return true;
		}
	}

	/// <summary>
	/// These classes carry no geometry in this stub. Their TransformBy does nothing and
	/// GeometricExtents throws eInvalidExtents, whereas in AutoCAD they have extents and can be
	/// transformed.
	/// </summary>
	public class Circle : Curve { }
	public class Polyline : Curve { }
	public class DBText : Entity { }
	public class AttributeDefinition : DBText { }
	public class MText : Entity { }
	public class Section : Entity { }

	public class BlockReference : Entity
	{
		public BlockReference(Point3d position, ObjectId blockTableRecord)
		{
			Position = position;
			BlockTableRecord = blockTableRecord;
		}

		public Point3d Position { get; set; }
		public double Rotation { get; set; }
		public double ScaleFactor { get; set; } = 1;
		public ObjectId BlockTableRecord { get; }
		/// <summary>
		/// This is always false in this stub, so DynamicBlockTableRecord is always the block
		/// itself. AutoCAD reports true for a dynamic block and gives its defining block.
		/// </summary>
		public bool IsDynamicBlock => false;
		public ObjectId DynamicBlockTableRecord => BlockTableRecord;

		/// <summary>Block space to owner space: move the block's base point to the insertion point, scaled and rotated.</summary>
		public Matrix3d BlockTransform =>
			Matrix3d.Displacement(Position.GetAsVector())
			* Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
			* Matrix3d.Scaling(ScaleFactor, Point3d.Origin)
			* Matrix3d.Displacement(((BlockTableRecord)BlockTableRecord.Target).Origin.GetAsVector().MultiplyBy(-1));

		private IEnumerable<Entity> Children => ((BlockTableRecord)BlockTableRecord.Target).Entities.Where(e => !e.IsErased);

		protected internal override IEnumerable<Point3d> GetPoints() =>
			Children.SelectMany(e => Extents3d.Of(e.GetPoints())?.Corners() ?? Enumerable.Empty<Point3d>()).Select(p => p.TransformBy(BlockTransform));

		/// <summary>
		/// Only the insertion point moves in this stub; the rotation and scale parts of the matrix
		/// are dropped. AutoCAD's BlockReference also updates its rotation, scale and normal.
		/// </summary>
		public override void TransformBy(Matrix3d transform) { Position = Position.TransformBy(transform); }

		/// <summary>Draws the block's entities through the block transform.</summary>
		protected internal override bool SubWorldDraw(WorldDraw wd)
		{
			wd.Geometry.PushModelTransform(BlockTransform);
			foreach (Entity child in Children)
			{
				child.WorldDraw(wd);
			}
			wd.Geometry.PopModelTransform();
			return true;
		}
	}

	public class ViewRepBlockReference : BlockReference
	{
		public ViewRepBlockReference(Point3d position, ObjectId blockTableRecord) : base(position, blockTableRecord) { }
	}

	public class Transaction : IDisposable
	{
		/// <summary>
		/// The open mode is ignored and erased objects are returned as they are in this stub.
		/// AutoCAD throws eWasErased for an erased object unless openErased is asked for.
		/// </summary>
		public DBObject GetObject(ObjectId id, OpenMode mode)
		{
			if (id.IsNull) throw new Exception("eNullObjectId");
			return id.Target;
		}

		/// <summary>
		/// Commit and Dispose do nothing in this stub, so every change is permanent at once. In
		/// AutoCAD, disposing a transaction that was not committed aborts its changes.
		/// </summary>
		public void Commit() { }
		public void Dispose() { }
	}

	public class OpenCloseTransaction : Transaction { }

	public class TransactionManager
	{
		public Transaction StartTransaction() => new Transaction();
		public OpenCloseTransaction StartOpenCloseTransaction() => new OpenCloseTransaction();
	}

	/// <summary>A drawing: block and layer tables with model space and layer "0", the material dictionary with ByLayer, ByBlock and Global.</summary>
	public class Database
	{
		private readonly BlockTable blockTable;
		private readonly LayerTable layerTable;
		private readonly DBDictionary materialDictionary;

		/// <summary>
		/// Both arguments are ignored in this stub; every database gets the same model space, layer
		/// "0" and three materials. AutoCAD builds an empty database when buildDefaultDrawing is
		/// false.
		/// </summary>
		public Database(bool buildDefaultDrawing, bool noDocument)
		{
			blockTable = new BlockTable();
			layerTable = new LayerTable();
			materialDictionary = new DBDictionary();
			AddObject(blockTable);
			AddObject(layerTable);
			AddObject(materialDictionary);
			ByLayerMaterial = AddMaterial(new Material { Name = "ByLayer" });
			ByBlockMaterial = AddMaterial(new Material { Name = "ByBlock" });
			GlobalMaterial = AddMaterial(new Material { Name = "Global" });
			blockTable.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
			Clayer = layerTable.Add(new LayerTableRecord { Name = "0", MaterialId = GlobalMaterial });
		}

		public event ObjectEventHandler ObjectAppended;
		public event ObjectErasedEventHandler ObjectErased;
		/// <summary>
		/// This stub raises ObjectModified only when the host calls RaiseModified, not when a
		/// property is set. AutoCAD raises it whenever an object opened for write is closed with
		/// changes.
		/// </summary>
		public event ObjectEventHandler ObjectModified;

		public string Filename { get; set; } = "";
		public UnitsValue Insunits { get; set; } = UnitsValue.Millimeters;
		public double Facetres { get; set; } = 0.5;
		public ObjectId BlockTableId => blockTable.ObjectId;
		public ObjectId LayerTableId => layerTable.ObjectId;
		public ObjectId MaterialDictionaryId => materialDictionary.ObjectId;
		public ObjectId ByLayerMaterial { get; }
		public ObjectId ByBlockMaterial { get; }
		public ObjectId GlobalMaterial { get; }
		public ObjectId Clayer { get; set; }
		public TransactionManager TransactionManager { get; } = new TransactionManager();

		internal Entity LastEntity;
		private readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();

		internal void AddObject(DBObject obj)
		{
			obj.Database = this;
			obj.AssignHandle();
			objects[obj.HandleValue] = obj;
			ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));
		}

		public ObjectId AddMaterial(Material material)
		{
			materialDictionary.Items.Add(material);
			AddObject(material);
			return material.ObjectId;
		}

		public void Erase(DBObject obj)
		{
			obj.IsErased = true;
			ObjectErased?.Invoke(this, new ObjectErasedEventArgs(obj, true));
		}

		/// <summary>Raised by the host after it changed an object.</summary>
		public void RaiseModified(DBObject obj) => ObjectModified?.Invoke(this, new ObjectEventArgs(obj));

		internal DBObject FindByHandle(long handle) => objects.TryGetValue(handle, out DBObject obj) && !obj.IsErased ? obj : throw new Exception("no object with handle " + handle.ToString("X"));

		public BlockTableRecord ModelSpaceRecord => blockTable.Find(BlockTableRecord.ModelSpace);
		public BlockTable Blocks => blockTable;
		public LayerTable Layers => layerTable;
		public IEnumerable<Material> Materials => materialDictionary.Items.Cast<Material>().Where(m => !m.IsErased);
		public Material FindMaterial(string name) => Materials.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
	}

	public static class HostApplicationServices
	{
		public static Database WorkingDatabase => ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
	}
}

namespace Autodesk.AutoCAD.DatabaseServices.Filters
{
	/// <summary>Present so that the namespace the plug-in imports exists; nothing in it is used.</summary>
	internal static class NamespaceAnchor { }
}

namespace Autodesk.AutoCAD.DatabaseServices.Styles
{
	/// <summary>Present so that the namespace the plug-in imports exists; nothing in it is used.</summary>
	internal static class NamespaceAnchor { }
}
