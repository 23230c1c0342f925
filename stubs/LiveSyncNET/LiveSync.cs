// Stand-in for LiveSyncNET, the viewer's link library. The viewer (a real-time renderer) is not
// rebuilt: what it is sent is kept and reported on standard output, one "[viewer]" line per event.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LiveSyncNET
{
	public enum LiveSyncState { Stop, Play, Pause }

	public static class LiveSync
	{
		public static LiveSyncDocument CreateDocument(string name, int timeoutMs)
		{
			Report("document opened: {0}", name);
			return new LiveSyncDocument(name);
		}

		public static void DeleteDocument(ref LiveSyncDocument document)
		{
			if (document != null) Report("document deleted: {0}", document.Name);
			document = null;
		}

		internal static void Report(string format, params object[] args) =>
			Console.WriteLine("[viewer] " + string.Format(CultureInfo.InvariantCulture, format, args));
	}

	public class LiveSyncDocument
	{
		internal readonly List<LiveSyncSurface> Surfaces = new List<LiveSyncSurface>();

		internal LiveSyncDocument(string name) { Name = name; }

		public string Name { get; }

		public LiveSyncSurface CreateSurface(string name, bool visible)
		{
			LiveSyncSurface surface = new LiveSyncSurface(name);
			lock (Surfaces) Surfaces.Add(surface);
			return surface;
		}

		public void DeleteSurface(ref LiveSyncSurface surface)
		{
			lock (Surfaces) Surfaces.Remove(surface);
			surface = null;
		}

		/// <summary>The viewer takes the surfaces as they are now: each is reported, in one write.</summary>
		public void Sync()
		{
			lock (Surfaces)
			{
				LiveSync.Report("sync: {0} surfaces{1}", Surfaces.Count, string.Concat(Surfaces.Select(s => "\n[viewer]   " + s)));
			}
		}

		public void SetView(LiveSyncCameraView view) => LiveSync.Report("camera set: {0}", view);
		public void ReleaseView() => LiveSync.Report("camera released");
		public void SetStats(string stats) => LiveSync.Report("stats: {0}", stats);

		/// <summary>True once the viewer closed the document; this stand-in never closes one.</summary>
		public bool IsClosing() => false;

		public bool SaveAsCollada(LiveSyncColladaSettings settings)
		{
			lock (Surfaces) ColladaWriter.Write(Surfaces.Where(s => s.Geometry != null && s.Geometry.TriangleCount > 0).ToList(), settings);
			return true;
		}
	}

	public class LiveSyncSurface
	{
		public enum Type { Generic, DEFAULT, CLEAR, WATER }

		internal LiveSyncSurface(string name) { MaterialName = name; }

		public string MaterialName { get; private set; }
		public int Color { get; private set; } = 0xAAAAAA;
		public Type SurfaceType { get; private set; } = Type.Generic;
		public string ColorTexture { get; private set; } = "";
		public LiveSyncGeometry Geometry { get; private set; }

		public void SetColor(int rgb) { Color = rgb & 0xFFFFFF; }
		public void SetMaterialName(string name, bool unique) { MaterialName = name; }
		public void SetType(Type type) { SurfaceType = type; }
		public void SetColorTexture(string path) { ColorTexture = path ?? ""; }
		public void ClearColorTexture() { ColorTexture = ""; }
		public void SetGeometry(LiveSyncGeometry geometry) { Geometry = geometry; }
		public void ClearGeometry() { Geometry = null; }

		public override string ToString()
		{
			LiveSyncGeometry g = Geometry ?? new LiveSyncGeometry();
			return string.Format(CultureInfo.InvariantCulture, "surface \"{0}\" color #{1:X6} type {2} texture \"{3}\" vertices {4} triangles {5} box {6}",
				MaterialName, Color, SurfaceType, ColorTexture, g.VertexCount, g.TriangleCount, g.BoundingBox());
		}
	}

	/// <summary>Triangles: 3 floats a position and a normal, 2 a texture coordinate, 3 indices a triangle.</summary>
	public class LiveSyncGeometry
	{
		internal float[] Vertices = new float[0], Normals = new float[0], UVs = new float[0];
		internal int[] Indices = new int[0];

		public LiveSyncGeometry() { }

		public LiveSyncGeometry(ulong vertexCount, ulong indexCount, ulong uvSetCount)
		{
			Vertices = new float[vertexCount * 3];
			Normals = new float[vertexCount * 3];
			UVs = new float[vertexCount * 2];
			Indices = new int[indexCount];
		}

		public int VertexCount => Vertices.Length / 3;
		public int TriangleCount => Indices.Length / 3;

		/// <summary>Copies the arrays; a null array is empty.</summary>
		public void Load(float[] vertices, float[] normals, float[] uvs, int[] indices, int uvSetCount)
		{
			Vertices = (float[])(vertices ?? new float[0]).Clone();
			Normals = (float[])(normals ?? new float[0]).Clone();
			UVs = (float[])(uvs ?? new float[0]).Clone();
			Indices = (int[])(indices ?? new int[0]).Clone();
		}

		/// <summary>
		/// Copies the source's vertices at vertexOffset and its triangles at indexOffset, rebased,
		/// then advances both. A transform (16 floats, row vectors, translation in 12..14) moves the
		/// positions; flip makes the back faces (reversed winding, negated normals); mirrored reverses
		/// the winding.
		/// </summary>
		public void Merge(LiveSyncGeometry source, ref ulong vertexOffset, ref ulong indexOffset, float[] transform, bool flip, bool mirrored)
		{
			int v0 = (int)vertexOffset, i0 = (int)indexOffset;
			for (int v = 0; v < source.VertexCount; v++)
			{
				float x = source.Vertices[v * 3], y = source.Vertices[v * 3 + 1], z = source.Vertices[v * 3 + 2];
				float nx = At(source.Normals, v * 3), ny = At(source.Normals, v * 3 + 1), nz = At(source.Normals, v * 3 + 2);
				if (transform != null)
				{
					float tx = x * transform[0] + y * transform[4] + z * transform[8] + transform[12];
					float ty = x * transform[1] + y * transform[5] + z * transform[9] + transform[13];
					float tz = x * transform[2] + y * transform[6] + z * transform[10] + transform[14];
					x = tx; y = ty; z = tz;
					float mx = nx * transform[0] + ny * transform[4] + nz * transform[8];
					float my = nx * transform[1] + ny * transform[5] + nz * transform[9];
					float mz = nx * transform[2] + ny * transform[6] + nz * transform[10];
					nx = mx; ny = my; nz = mz;
				}
				float sign = flip ? -1 : 1;
				Vertices[(v0 + v) * 3] = x; Vertices[(v0 + v) * 3 + 1] = y; Vertices[(v0 + v) * 3 + 2] = z;
				Normals[(v0 + v) * 3] = nx * sign; Normals[(v0 + v) * 3 + 1] = ny * sign; Normals[(v0 + v) * 3 + 2] = nz * sign;
				UVs[(v0 + v) * 2] = At(source.UVs, v * 2); UVs[(v0 + v) * 2 + 1] = At(source.UVs, v * 2 + 1);
			}
			bool reverse = flip ^ mirrored;
			for (int t = 0; t + 2 < source.Indices.Length; t += 3)
			{
				Indices[i0 + t] = v0 + source.Indices[t];
				Indices[i0 + t + 1] = v0 + source.Indices[reverse ? t + 2 : t + 1];
				Indices[i0 + t + 2] = v0 + source.Indices[reverse ? t + 1 : t + 2];
			}
			vertexOffset += (ulong)source.VertexCount;
			indexOffset += (ulong)source.Indices.Length;
		}

		private static float At(float[] array, int index) => index < array.Length ? array[index] : 0;

		internal string BoundingBox()
		{
			if (VertexCount == 0) return "empty";
			float[] min = { float.MaxValue, float.MaxValue, float.MaxValue }, max = { float.MinValue, float.MinValue, float.MinValue };
			for (int i = 0; i < VertexCount * 3; i++)
			{
				min[i % 3] = Math.Min(min[i % 3], Vertices[i]);
				max[i % 3] = Math.Max(max[i % 3], Vertices[i]);
			}
			return string.Format(CultureInfo.InvariantCulture, "({0:0.###},{1:0.###},{2:0.###})-({3:0.###},{4:0.###},{5:0.###})", min[0], min[1], min[2], max[0], max[1], max[2]);
		}
	}

	public class LiveSyncCameraView
	{
		public enum Type { Perspective, OrthographicView }

		private float[] position = new float[3], direction = new float[3], up = new float[3], lookAt = new float[16];
		private float fov, near, far, width, height;
		private Type type;

		public void SetPosition(float x, float y, float z) { position = new[] { x, y, z }; }
		public void SetDirection(float x, float y, float z) { direction = new[] { x, y, z }; }
		public void SetUpVector(float x, float y, float z) { up = new[] { x, y, z }; }
		public void SetFov(float degrees) { fov = degrees; }
		public void SetType(Type cameraType) { type = cameraType; }
		public void SetOrthographicView(float nearClip, float farClip, float viewWidth, float viewHeight) { near = nearClip; far = farClip; width = viewWidth; height = viewHeight; }

		/// <summary>The view matrix (row vectors) looking from the position along the direction.</summary>
		public void ComputeLookAt()
		{
			System.Numerics.Vector3 p = new System.Numerics.Vector3(position[0], position[1], position[2]);
			System.Numerics.Vector3 d = new System.Numerics.Vector3(direction[0], direction[1], direction[2]);
			System.Numerics.Matrix4x4 m = System.Numerics.Matrix4x4.CreateLookAt(p, p + d, new System.Numerics.Vector3(up[0], up[1], up[2]));
			lookAt = new[] { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44 };
		}

		private object[] Values() => position.Cast<object>().Concat(direction.Cast<object>()).Concat(up.Cast<object>()).Concat(lookAt.Cast<object>())
			.Concat(new object[] { fov, near, far, width, height, type }).ToArray();

		public override bool Equals(object obj) => obj is LiveSyncCameraView v && Values().SequenceEqual(v.Values());
		public override int GetHashCode() => position.Sum().GetHashCode() ^ direction.Sum().GetHashCode();
		public static bool operator ==(LiveSyncCameraView a, LiveSyncCameraView b) => ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));
		public static bool operator !=(LiveSyncCameraView a, LiveSyncCameraView b) => !(a == b);

		public override string ToString()
		{
			string common = string.Format(CultureInfo.InvariantCulture, "position ({0:0.###},{1:0.###},{2:0.###}) direction ({3:0.###},{4:0.###},{5:0.###}) up ({6:0.###},{7:0.###},{8:0.###})",
				position[0], position[1], position[2], direction[0], direction[1], direction[2], up[0], up[1], up[2]);
			return type == Type.Perspective
				? string.Format(CultureInfo.InvariantCulture, "perspective {0} fov {1:0.###}", common, fov)
				: string.Format(CultureInfo.InvariantCulture, "parallel {0} near {1:0.###} far {2:0.###} width {3:0.###} height {4:0.###}", common, near, far, width, height);
		}
	}

	/// <summary>A viewer or plug-in version: major.minor[.build[.revision]]; the empty version (0.0) is none.</summary>
	public class LorderoVersion
	{
		private readonly int[] parts;

		public LorderoVersion() : this(0, 0) { }
		public LorderoVersion(int major, int minor, int build = 0, int revision = 0) { parts = new[] { major, minor, build, revision }; }

		public bool IsEmpty => parts.All(p => p == 0);

		public static LorderoVersion FromString(string text)
		{
			int[] p = (text ?? "").Split('.').Select(s => int.TryParse(s, out int n) ? n : 0).Concat(new int[4]).Take(4).ToArray();
			return new LorderoVersion(p[0], p[1], p[2], p[3]);
		}

		/// <summary>The running viewer: LIVESYNC_VIEWER_RUNNING (0: none; set by StartLorderoVersion), else the installed one.</summary>
		public static LorderoVersion GetLorderoRunningVersion() =>
			FromString(Environment.GetEnvironmentVariable("LIVESYNC_VIEWER_RUNNING") ?? Environment.GetEnvironmentVariable("LIVESYNC_VIEWER_VERSION"));

		/// <summary>The newest installed viewer: LIVESYNC_VIEWER_VERSION; unset is none.</summary>
		public static LorderoVersion GetNewestLorderoInstalled() => FromString(Environment.GetEnvironmentVariable("LIVESYNC_VIEWER_VERSION"));

		public static bool StartLorderoVersion(LorderoVersion version, string arguments, int timeoutMs)
		{
			LiveSync.Report("viewer {0} started", version);
			Environment.SetEnvironmentVariable("LIVESYNC_VIEWER_RUNNING", version.ToString());
			return true;
		}

		/// <summary>True when LIVESYNC_PLUGIN_LATEST names a version newer than the given one.</summary>
		public static bool IsNewerPluginAvailable(string pluginName, LorderoVersion current) =>
			FromString(Environment.GetEnvironmentVariable("LIVESYNC_PLUGIN_LATEST")) > current;

		private static int Compare(LorderoVersion a, LorderoVersion b)
		{
			for (int i = 0; i < 4; i++) if (a.parts[i] != b.parts[i]) return a.parts[i].CompareTo(b.parts[i]);
			return 0;
		}

		public static bool operator <(LorderoVersion a, LorderoVersion b) => Compare(a, b) < 0;
		public static bool operator >(LorderoVersion a, LorderoVersion b) => Compare(a, b) > 0;
		public static bool operator <=(LorderoVersion a, LorderoVersion b) => Compare(a, b) <= 0;
		public static bool operator >=(LorderoVersion a, LorderoVersion b) => Compare(a, b) >= 0;

		public override string ToString() => string.Join(".", parts.Take(parts[3] != 0 ? 4 : parts[2] != 0 ? 3 : 2));
	}

	public enum ToastActionActivationType { Foreground, Background, Protocol }
	public enum ToastNotificationEventType { Failed, Activated, ActionInput, ActionButton, Dismiss }

	public class ToastAction
	{
		public ToastAction(string content, string arguments, ToastActionActivationType type) { Content = content; Arguments = arguments; }
		public string Content { get; }
		public string Arguments { get; }
	}

	public class ToastNotificationEvent
	{
		public ToastNotificationEventType type;
		public string arguments = "";
	}

	public delegate void ToastEventHandler(ToastNotificationEvent ev);

	/// <summary>Desktop notifications: printed as "[toast]" lines.</summary>
	public class LiveSyncWinToast
	{
		public LiveSyncWinToast(string applicationName, bool shortcut) { }

		public event ToastEventHandler ToastEvent;

		/// <summary>The process's application id: its own name here.</summary>
		public static string GetCurrentProcessAUMID() => System.Diagnostics.Process.GetCurrentProcess().ProcessName;

		public void ShowNotifcation(string title, string text, string image, string attribution, List<ToastAction> actions)
		{
			Console.WriteLine("[toast] " + title + " " + text);
			foreach (ToastAction action in actions ?? new List<ToastAction>()) Console.WriteLine("[toast]   " + action.Content + ": " + action.Arguments);
		}

		public void HideAll() { }
	}
}
