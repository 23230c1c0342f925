// Stand-in for LiveSyncNET: the COLLADA 1.4.1 export (metres, Y up) of a document's surfaces.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace LiveSyncNET
{
	public enum LiveSyncColladaState { Started, Geometries, Textures, Finished }

	public delegate void LiveSyncColladaProgress(LiveSyncColladaState state, float progress);

	public class LiveSyncColladaSettings
	{
		internal readonly List<float[]> Nodes = new List<float[]>();

		public LiveSyncColladaSettings(string filePath, bool collectTextures, bool exportNodes, bool optimizeGeometry)
		{
			FilePath = filePath;
			CollectTextures = collectTextures;
			ExportNodes = exportNodes;
			OptimizeGeometry = optimizeGeometry;
		}

		public string FilePath { get; }
		public bool CollectTextures { get; }
		public bool ExportNodes { get; }
		public bool OptimizeGeometry { get; }
		internal string PluginName { get; private set; } = "";

		public event LiveSyncColladaProgress ProgressEvent;

		public void SetPluginName(string name) { PluginName = name; }

		/// <summary>A node's matrix: 16 floats, row vectors, translation in 12..14.</summary>
		public void AddNode(float[] matrix) { Nodes.Add((float[])matrix.Clone()); }

		internal void Progress(LiveSyncColladaState state, float progress) => ProgressEvent?.Invoke(state, progress);
	}

	internal static class ColladaWriter
	{
		private const string Namespace = "http://www.collada.org/2005/11/COLLADASchema";

		internal static void Write(List<LiveSyncSurface> surfaces, LiveSyncColladaSettings settings)
		{
			settings.Progress(LiveSyncColladaState.Started, 0);
			string folder = Path.GetDirectoryName(Path.GetFullPath(settings.FilePath));
			Directory.CreateDirectory(folder);
			Dictionary<LiveSyncSurface, string> images = Textures(surfaces, settings, folder);
			settings.Progress(LiveSyncColladaState.Textures, 0.25f);

			XmlWriterSettings xml = new XmlWriterSettings { Indent = true };
			using (XmlWriter w = XmlWriter.Create(settings.FilePath, xml))
			{
				w.WriteStartElement("COLLADA", Namespace);
				w.WriteAttributeString("version", "1.4.1");
				w.WriteStartElement("asset");
				w.WriteStartElement("contributor");
				w.WriteElementString("authoring_tool", settings.PluginName);
				w.WriteEndElement();
				string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
				w.WriteElementString("created", now);
				w.WriteElementString("modified", now);
				w.WriteStartElement("unit");
				w.WriteAttributeString("name", "meter");
				w.WriteAttributeString("meter", "1");
				w.WriteEndElement();
				w.WriteElementString("up_axis", "Y_UP");
				w.WriteEndElement();

				// COLLADA's libraries hold at least one item each.
				if (images.Count != 0)
				{
					w.WriteStartElement("library_images");
					foreach (var image in images)
					{
						w.WriteStartElement("image");
						w.WriteAttributeString("id", Id("image", surfaces.IndexOf(image.Key)));
						w.WriteElementString("init_from", image.Value);
						w.WriteEndElement();
					}
					w.WriteEndElement();
				}

				if (surfaces.Count != 0)
				{
					w.WriteStartElement("library_effects");
					for (int i = 0; i < surfaces.Count; i++) WriteEffect(w, surfaces[i], i, images.ContainsKey(surfaces[i]));
					w.WriteEndElement();

					w.WriteStartElement("library_materials");
					for (int i = 0; i < surfaces.Count; i++)
					{
						w.WriteStartElement("material");
						w.WriteAttributeString("id", Id("material", i));
						w.WriteAttributeString("name", surfaces[i].MaterialName);
						w.WriteStartElement("instance_effect");
						w.WriteAttributeString("url", "#" + Id("effect", i));
						w.WriteEndElement();
						w.WriteEndElement();
					}
					w.WriteEndElement();

					w.WriteStartElement("library_geometries");
					for (int i = 0; i < surfaces.Count; i++)
					{
						WriteGeometry(w, surfaces[i].Geometry, i, settings.OptimizeGeometry);
						settings.Progress(LiveSyncColladaState.Geometries, 0.25f + 0.7f * (i + 1) / surfaces.Count);
					}
					w.WriteEndElement();
				}

				w.WriteStartElement("library_visual_scenes");
				w.WriteStartElement("visual_scene");
				w.WriteAttributeString("id", "scene");
				for (int i = 0; i < surfaces.Count; i++) WriteNode(w, surfaces[i], i);
				if (surfaces.Count == 0 && !(settings.ExportNodes && settings.Nodes.Count != 0))
				{
					// A visual scene holds at least one node.
					w.WriteStartElement("node");
					w.WriteAttributeString("id", "empty");
					w.WriteEndElement();
				}
				if (settings.ExportNodes)
				{
					for (int n = 0; n < settings.Nodes.Count; n++)
					{
						w.WriteStartElement("node");
						w.WriteAttributeString("id", Id("entity", n));
						w.WriteAttributeString("name", Id("entity", n));
						w.WriteStartElement("matrix");
						w.WriteAttributeString("sid", "transform");
						float[] m = settings.Nodes[n];
						w.WriteString(Floats(Enumerable.Range(0, 16).Select(k => m[(k % 4) * 4 + k / 4])));
						w.WriteEndElement();
						w.WriteEndElement();
					}
				}
				w.WriteEndElement();
				w.WriteEndElement();

				w.WriteStartElement("scene");
				w.WriteStartElement("instance_visual_scene");
				w.WriteAttributeString("url", "#scene");
				w.WriteEndElement();
				w.WriteEndElement();
				w.WriteEndElement();
			}
			settings.Progress(LiveSyncColladaState.Finished, 1);
		}

		/// <summary>Existing textures: copied into "name_textures" beside the file when collecting, else referenced where they are.</summary>
		private static Dictionary<LiveSyncSurface, string> Textures(List<LiveSyncSurface> surfaces, LiveSyncColladaSettings settings, string folder)
		{
			Dictionary<LiveSyncSurface, string> images = new Dictionary<LiveSyncSurface, string>();
			string textureFolder = Path.GetFileNameWithoutExtension(settings.FilePath) + "_textures";
			foreach (LiveSyncSurface s in surfaces.Where(s => s.ColorTexture != "" && File.Exists(s.ColorTexture)))
			{
				if (settings.CollectTextures)
				{
					Directory.CreateDirectory(Path.Combine(folder, textureFolder));
					File.Copy(s.ColorTexture, Path.Combine(folder, textureFolder, Path.GetFileName(s.ColorTexture)), true);
					images[s] = textureFolder + "/" + Uri.EscapeDataString(Path.GetFileName(s.ColorTexture));
				}
				else
				{
					images[s] = new Uri(Path.GetFullPath(s.ColorTexture)).AbsoluteUri;
				}
			}
			return images;
		}

		private static void WriteEffect(XmlWriter w, LiveSyncSurface s, int i, bool textured)
		{
			w.WriteStartElement("effect");
			w.WriteAttributeString("id", Id("effect", i));
			w.WriteStartElement("profile_COMMON");
			if (textured)
			{
				w.WriteStartElement("newparam");
				w.WriteAttributeString("sid", Id("surface", i));
				w.WriteStartElement("surface");
				w.WriteAttributeString("type", "2D");
				w.WriteElementString("init_from", Id("image", i));
				w.WriteEndElement();
				w.WriteEndElement();
				w.WriteStartElement("newparam");
				w.WriteAttributeString("sid", Id("sampler", i));
				w.WriteStartElement("sampler2D");
				w.WriteElementString("source", Id("surface", i));
				w.WriteEndElement();
				w.WriteEndElement();
			}
			w.WriteStartElement("technique");
			w.WriteAttributeString("sid", "common");
			w.WriteStartElement("lambert");
			w.WriteStartElement("diffuse");
			if (textured)
			{
				w.WriteStartElement("texture");
				w.WriteAttributeString("texture", Id("sampler", i));
				w.WriteAttributeString("texcoord", "UVSET0");
				w.WriteEndElement();
			}
			else
			{
				w.WriteElementString("color", Floats(new float[] { (s.Color >> 16 & 255) / 255f, (s.Color >> 8 & 255) / 255f, (s.Color & 255) / 255f, 1 }));
			}
			w.WriteEndElement();
			w.WriteEndElement();
			w.WriteEndElement();
			w.WriteEndElement();
			w.WriteEndElement();
		}

		private static void WriteGeometry(XmlWriter w, LiveSyncGeometry g, int i, bool optimize)
		{
			float[] positions = g.Vertices, normals = g.Normals, uvs = g.UVs;
			int[] indices = g.Indices;
			if (optimize) Weld(ref positions, ref normals, ref uvs, ref indices);

			w.WriteStartElement("geometry");
			w.WriteAttributeString("id", Id("geometry", i));
			w.WriteStartElement("mesh");
			WriteSource(w, Id("positions", i), positions, "X", "Y", "Z");
			WriteSource(w, Id("normals", i), normals, "X", "Y", "Z");
			WriteSource(w, Id("uvs", i), uvs, "S", "T");
			w.WriteStartElement("vertices");
			w.WriteAttributeString("id", Id("vertices", i));
			WriteInput(w, "POSITION", Id("positions", i), null);
			w.WriteEndElement();
			w.WriteStartElement("triangles");
			w.WriteAttributeString("material", Id("material", i));
			w.WriteAttributeString("count", (indices.Length / 3).ToString(CultureInfo.InvariantCulture));
			WriteInput(w, "VERTEX", Id("vertices", i), "0");
			WriteInput(w, "NORMAL", Id("normals", i), "0");
			WriteInput(w, "TEXCOORD", Id("uvs", i), "0");
			w.WriteElementString("p", string.Join(" ", indices));
			w.WriteEndElement();
			w.WriteEndElement();
			w.WriteEndElement();
		}

		/// <summary>Identical vertices (position, normal and texture coordinate) become one.</summary>
		private static void Weld(ref float[] positions, ref float[] normals, ref float[] uvs, ref int[] indices)
		{
			Dictionary<string, int> seen = new Dictionary<string, int>();
			List<float> p = new List<float>(), n = new List<float>(), t = new List<float>();
			int[] map = new int[positions.Length / 3];
			for (int v = 0; v < map.Length; v++)
			{
				float[] key = { positions[v * 3], positions[v * 3 + 1], positions[v * 3 + 2], normals[v * 3], normals[v * 3 + 1], normals[v * 3 + 2], uvs[v * 2], uvs[v * 2 + 1] };
				string text = Floats(key);
				if (!seen.TryGetValue(text, out map[v]))
				{
					map[v] = seen[text] = p.Count / 3;
					p.AddRange(key.Take(3));
					n.AddRange(key.Skip(3).Take(3));
					t.AddRange(key.Skip(6));
				}
			}
			positions = p.ToArray();
			normals = n.ToArray();
			uvs = t.ToArray();
			indices = indices.Select(k => map[k]).ToArray();
		}

		private static void WriteSource(XmlWriter w, string id, float[] values, params string[] names)
		{
			w.WriteStartElement("source");
			w.WriteAttributeString("id", id);
			w.WriteStartElement("float_array");
			w.WriteAttributeString("id", id + "-array");
			w.WriteAttributeString("count", values.Length.ToString(CultureInfo.InvariantCulture));
			w.WriteString(Floats(values));
			w.WriteEndElement();
			w.WriteStartElement("technique_common");
			w.WriteStartElement("accessor");
			w.WriteAttributeString("source", "#" + id + "-array");
			w.WriteAttributeString("count", (values.Length / names.Length).ToString(CultureInfo.InvariantCulture));
			w.WriteAttributeString("stride", names.Length.ToString(CultureInfo.InvariantCulture));
			foreach (string name in names)
			{
				w.WriteStartElement("param");
				w.WriteAttributeString("name", name);
				w.WriteAttributeString("type", "float");
				w.WriteEndElement();
			}
			w.WriteEndElement();
			w.WriteEndElement();
			w.WriteEndElement();
		}

		private static void WriteInput(XmlWriter w, string semantic, string source, string offset)
		{
			w.WriteStartElement("input");
			w.WriteAttributeString("semantic", semantic);
			w.WriteAttributeString("source", "#" + source);
			if (offset != null) w.WriteAttributeString("offset", offset);
			if (semantic == "TEXCOORD") w.WriteAttributeString("set", "0");
			w.WriteEndElement();
		}

		private static void WriteNode(XmlWriter w, LiveSyncSurface s, int i)
		{
			w.WriteStartElement("node");
			w.WriteAttributeString("id", Id("node", i));
			w.WriteAttributeString("name", s.MaterialName);
			w.WriteStartElement("instance_geometry");
			w.WriteAttributeString("url", "#" + Id("geometry", i));
			w.WriteStartElement("bind_material");
			w.WriteStartElement("technique_common");
			w.WriteStartElement("instance_material");
			w.WriteAttributeString("symbol", Id("material", i));
			w.WriteAttributeString("target", "#" + Id("material", i));
			w.WriteStartElement("bind_vertex_input");
			w.WriteAttributeString("semantic", "UVSET0");
			w.WriteAttributeString("input_semantic", "TEXCOORD");
			w.WriteAttributeString("input_set", "0");
			w.WriteEndElement();
			w.WriteEndElement();
			w.WriteEndElement();
			w.WriteEndElement();
			w.WriteEndElement();
			w.WriteEndElement();
		}

		private static string Id(string kind, int index) => kind + "-" + index.ToString(CultureInfo.InvariantCulture);
		private static string Floats(IEnumerable<float> values) => string.Join(" ", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
	}
}
