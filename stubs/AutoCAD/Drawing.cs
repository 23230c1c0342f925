// AutoCAD stand-in: the host commands that make and change a drawing's content. Each prints what it
// made or changed; coordinates are world coordinates "x,y,z" (z may be left out).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.GraphicsSystem;
using Autodesk.AutoCAD.Internal;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCADStandIn
{
	internal static class Drawing
	{
		internal static void Execute(Document doc, string name, string[] args)
		{
			Database db = doc.Database;
			switch (name)
			{
				case "3DFACE":
					{
						Point3d[] p = args.Select(Point).ToArray();
						if (p.Length < 3 || p.Length > 4) throw new ArgumentException("3DFACE takes 3 or 4 points");
						Add(db, new Face(p[0], p[1], p[2], p.Length == 4 ? p[3] : p[2], true, true, true, true));
						break;
					}
				case "3DMESH":
					{
						int m = Int(args[0]), n = Int(args[1]);
						Point3d[] p = args.Skip(2).Select(Point).ToArray();
						if (m < 2 || n < 2 || p.Length != m * n) throw new ArgumentException("3DMESH takes M N and M x N points");
						Add(db, new PolygonMesh(m, n, p));
						break;
					}
				case "LINE":
					Add(db, new Line(Point(args[0]), Point(args[1])));
					break;
				case "ERASE":
					foreach (string h in args)
					{
						db.Erase(Find<Entity>(db, h));
						Console.WriteLine("Erased " + h.ToUpperInvariant());
					}
					break;
				// MOVE here takes the entity and one point used as the displacement vector, unlike
				// AutoCAD's MOVE, which asks for the objects and then a base point and a second
				// point.
				case "MOVE":
					{
						Entity entity = Find<Entity>(db, args[0]);
						entity.TransformBy(Matrix3d.Displacement(Point(args[1]).GetAsVector()));
						db.RaiseModified(entity);
						Console.WriteLine("Moved " + args[0].ToUpperInvariant());
						break;
					}
				case "CHPROP":
					ChangeProperty(db, Find<Entity>(db, args[0]), args[1].ToUpperInvariant(), args[2]);
					break;
				case "LAYER":
					Layer(db, args[0].ToUpperInvariant(), args[1], args.Skip(2).ToArray());
					break;
				case "MATERIAL":
					Material(db, args[0], args.Skip(1).ToArray());
					break;
				case "BLOCK":
					{
						BlockTableRecord block = new BlockTableRecord { Name = args[0], Origin = Point(args[1]) };
						db.Blocks.Add(block);
						foreach (string h in args.Skip(2))
						{
							Entity entity = Find<Entity>(db, h);
							block.AppendEntity(entity.CloneEntity());
							db.Erase(entity);
						}
						Console.WriteLine(string.Format("Block {0} defined with {1} entities.", args[0], args.Length - 2));
						break;
					}
				case "INSERT":
					{
						if (!db.Blocks.Has(args[0])) throw new ArgumentException("no block " + args[0]);
						BlockReference reference = new BlockReference(Point(args[1]), db.Blocks[args[0]])
						{
							ScaleFactor = args.Length > 2 ? Number(args[2]) : 1,
							Rotation = args.Length > 3 ? Number(args[3]) * Math.PI / 180 : 0,
						};
						Add(db, reference);
						break;
					}
				case "BEDIT":
					if (!db.Blocks.Has(args[0])) throw new ArgumentException("no block " + args[0]);
					AcAeUtilities.EditedBlock = db.Blocks.Find(args[0]).Name;
					AcApp.SetSystemVariable("BLOCKEDITOR", (short)1);
					Console.WriteLine("Editing block " + AcAeUtilities.EditedBlock + ".");
					break;
				case "BCLOSE":
					Console.WriteLine("Closed block " + AcAeUtilities.EditedBlock + ".");
					AcAeUtilities.EditedBlock = "";
					AcApp.SetSystemVariable("BLOCKEDITOR", (short)0);
					break;
				case "UCS":
					doc.Editor.CurrentUserCoordinateSystem = args[0].Equals("WORLD", StringComparison.OrdinalIgnoreCase)
						? Matrix3d.Identity
						: Matrix3d.Displacement(Point(args[0]).GetAsVector()) * Matrix3d.Rotation((args.Length > 1 ? Number(args[1]) : 0) * Math.PI / 180, Vector3d.ZAxis, Point3d.Origin);
					Console.WriteLine("UCS origin " + Point3d.Origin.TransformBy(doc.Editor.CurrentUserCoordinateSystem));
					break;
				case "VIEW":
					View(doc, args);
					break;
				case "INSUNITS":
					// A UnitsValue name such as Millimeters is accepted here as well as the
					// integer, unlike AutoCAD's INSUNITS system variable, which takes only the
					// integer.
					db.Insunits = int.TryParse(args[0], out int units) ? (UnitsValue)units : (UnitsValue)Enum.Parse(typeof(UnitsValue), args[0], true);
					Console.WriteLine("INSUNITS = " + db.Insunits);
					break;
				case "FACETRES":
					AcApp.SetSystemVariable("FACETRES", Number(args[0]));
					break;
				case "REGEN":
					WorldDraw display = new WorldDraw();
					foreach (Entity entity in db.ModelSpaceRecord.Entities.Where(e => !e.IsErased)) entity.WorldDraw(display);
					Console.WriteLine("Regenerating model.");
					break;
				// SAVEAS here only sets the database filename, the document name and the window
				// title to the full path and writes no file, unlike AutoCAD, which saves the
				// drawing to that path.
				case "SAVEAS":
					db.Filename = System.IO.Path.GetFullPath(args[0]);
					doc.Name = db.Filename;
					doc.Window.Text = db.Filename;
					Console.WriteLine("Saved as " + db.Filename);
					break;
				case "CLOSE":
					AcApp.DocumentManager.Close(doc);
					Console.WriteLine("Closed " + doc.Name);
					break;
				default:
					throw new ArgumentException("Unknown command \"" + name + "\".  Press F1 for help.");
			}
		}

		private static void Add(Database db, Entity entity)
		{
			BlockTableRecord space = AcAeUtilities.IsInBlockEditor() ? db.Blocks.Find(AcAeUtilities.GetBlockName()) : db.ModelSpaceRecord;
			entity.LayerId = db.Clayer;
			entity.MaterialId = db.ByLayerMaterial;
			space.AppendEntity(entity);
			Console.WriteLine(string.Format("{0} {1}", entity.GetType().Name, entity.ObjectId));
		}

		private static void ChangeProperty(Database db, Entity entity, string property, string value)
		{
			switch (property)
			{
				case "COLOR": entity.Color = Color(value); break;
				case "LAYER": entity.LayerId = db.Layers[value]; break;
				case "MATERIAL": entity.MaterialId = MaterialId(db, value); break;
				default: throw new ArgumentException("CHPROP changes COLOR, LAYER or MATERIAL");
			}
			db.RaiseModified(entity);
			Console.WriteLine(string.Format("{0} {1} = {2}", entity.ObjectId, property, value));
		}

		private static void Layer(Database db, string option, string layerName, string[] rest)
		{
			if (option == "MAKE")
			{
				if (!db.Layers.Has(layerName)) db.Layers.Add(new LayerTableRecord { Name = layerName, MaterialId = db.GlobalMaterial });
				db.Clayer = db.Layers[layerName];
				Console.WriteLine("Current layer " + layerName);
				return;
			}
			LayerTableRecord layer = db.Layers.Find(layerName) ?? throw new ArgumentException("no layer " + layerName);
			switch (option)
			{
				case "SET": db.Clayer = layer.ObjectId; Console.WriteLine("Current layer " + layer.Name); return;
				case "ON": layer.IsOff = false; break;
				case "OFF": layer.IsOff = true; break;
				case "FREEZE": layer.IsFrozen = true; break;
				case "THAW": layer.IsFrozen = false; break;
				case "COLOR": layer.Color = Color(rest[0]); break;
				case "MATERIAL": layer.MaterialId = MaterialId(db, rest[0]); break;
				default: throw new ArgumentException("LAYER takes MAKE, SET, ON, OFF, FREEZE, THAW, COLOR or MATERIAL");
			}
			db.RaiseModified(layer);
			Console.WriteLine(string.Format("Layer {0} {1} {2}", layer.Name, option, string.Join(" ", rest)).TrimEnd());
		}

		private static void Material(Database db, string materialName, string[] options)
		{
			Material material = db.FindMaterial(materialName);
			bool created = material == null;
			if (created) material = new Material { Name = materialName };
			EntityColor color = material.Diffuse.Color.Color;
			MaterialMap map = material.Diffuse.Map;
			for (int i = 0; i + 1 < options.Length; i += 2)
			{
				switch (options[i].ToUpperInvariant())
				{
					case "COLOR": color = Color(options[i + 1]).EntityColor; break;
					case "TEXTURE": map = new MaterialMap(new ImageFileTexture { SourceFileName = options[i + 1] }, null); break;
					case "TWOSIDED": material.TwoSided = options[i + 1].Equals("on", StringComparison.OrdinalIgnoreCase); break;
					default: throw new ArgumentException("MATERIAL takes COLOR, TEXTURE or TWOSIDED");
				}
			}
			material.Diffuse = new MaterialDiffuseComponent(new MaterialColor(MaterialMethod.Override, 1, color), map);
			if (created) db.AddMaterial(material);
			else db.RaiseModified(material);
			Console.WriteLine(string.Format("Material {0} {1}", material.Name, created ? "created" : "changed"));
		}

		private static void View(Document doc, string[] args)
		{
			Point3d position = Point(args[1]), target = Point(args[2]);
			Vector3d direction = (target - position).GetNormal();
			Vector3d z = Vector3d.ZAxis;
			double along = z.X * direction.X + z.Y * direction.Y + z.Z * direction.Z;
			Vector3d up = (z - direction.MultiplyBy(along));
			up = up.Length < 1e-9 ? Vector3d.YAxis : up.GetNormal();
			double height = args.Length > 3 ? Number(args[3]) : (target - position).Length;
			double width = args.Length > 4 ? Number(args[4]) : height * 4 / 3;
			View view = new View
			{
				Position = position, Target = target, UpVector = up, FieldHeight = height, FieldWidth = width,
				IsPerspective = args[0].Equals("PERSPECTIVE", StringComparison.OrdinalIgnoreCase),
			};
			AcApp.SetSystemVariable("PERSPECTIVE", (short)(view.IsPerspective ? 1 : 0));
			doc.GraphicsManager.SetView(view);
			Console.WriteLine(string.Format("View {0} from {1} to {2}", view.IsPerspective ? "perspective" : "parallel", position, target));
		}

		private static ObjectId MaterialId(Database db, string value)
		{
			Material material = db.FindMaterial(value);
			if (material == null) throw new ArgumentException("no material " + value);
			return material.ObjectId;
		}

		/// <summary>An object by its handle; L (last) is the entity made last.</summary>
		private static T Find<T>(Database db, string handle) where T : DBObject =>
			(handle.Equals("L", StringComparison.OrdinalIgnoreCase) ? db.FindByHandle(db.LastEntity?.HandleValue ?? 0) : db.FindByHandle(long.Parse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture))) as T
			?? throw new ArgumentException(handle + " is not a " + typeof(T).Name);

		/// <summary>BYLAYER, BYBLOCK, an index 1..255 or r,g,b.</summary>
		private static Color Color(string value)
		{
			if (value.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase)) return Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByLayer, 256);
			if (value.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase)) return Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByBlock, 0);
			string[] parts = value.Split(',');
			if (parts.Length == 3) return Autodesk.AutoCAD.Colors.Color.FromRgb(byte.Parse(parts[0]), byte.Parse(parts[1]), byte.Parse(parts[2]));
			return Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, short.Parse(value));
		}

		private static Point3d Point(string text)
		{
			double[] c = text.Split(',').Select(Number).ToArray();
			if (c.Length < 2 || c.Length > 3) throw new ArgumentException("a point is x,y or x,y,z: " + text);
			return new Point3d(c[0], c[1], c.Length == 3 ? c[2] : 0);
		}

		private static double Number(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
		private static int Int(string text) => int.Parse(text, CultureInfo.InvariantCulture);
	}
}
