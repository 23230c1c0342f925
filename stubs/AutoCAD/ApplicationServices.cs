// AutoCAD stand-in: Autodesk.AutoCAD.ApplicationServices and GraphicsSystem: the application, its
// system variables and events, the documents, and each document's view.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsSystem;

namespace Autodesk.AutoCAD.ApplicationServices
{
	public class SystemVariableChangedEventArgs : EventArgs
	{
		public SystemVariableChangedEventArgs(string name) { Name = name; }
		public string Name { get; }
	}

	public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

	public class DocumentCollectionEventArgs : EventArgs
	{
		public DocumentCollectionEventArgs(Document document) { Document = document; }
		public Document Document { get; }
	}

	public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

	public class DocumentWindow
	{
		public string Text { get; set; }
	}

	public class Document
	{
		internal Document(string fileName, string name)
		{
			Database = new Database(true, false) { Filename = fileName };
			Name = name;
			Editor = new Editor(this);
			Window = new DocumentWindow { Text = name };
		}

		public string Name { get; internal set; }
		public Database Database { get; }
		public Editor Editor { get; }
		public DocumentWindow Window { get; }
		public Manager GraphicsManager { get; } = new Manager();
		public bool IsNamedDrawing => Database.Filename != "";
		public string CommandInProgress { get; internal set; } = "";
	}

	public class DocumentCollection : IEnumerable<Document>
	{
		internal readonly List<Document> Documents = new List<Document>();

		public event DocumentCollectionEventHandler DocumentActivated;
		public event DocumentCollectionEventHandler DocumentToBeDeactivated;
		public event DocumentCollectionEventHandler DocumentBecameCurrent;
		public event DocumentCollectionEventHandler DocumentToBeDestroyed;

		public Document MdiActiveDocument { get; private set; }
		public int Count => Documents.Count;

		/// <summary>Opens a drawing (this host keeps no files: a named, empty drawing) or a new unnamed one, and makes it current.</summary>
		internal Document Open(string path)
		{
			Document doc = path == null
				? new Document("", string.Format("Drawing{0}.dwg", Documents.Count + 1))
				: new Document(System.IO.Path.GetFullPath(path), System.IO.Path.GetFullPath(path));
			Documents.Add(doc);
			Activate(doc);
			return doc;
		}

		internal void Activate(Document doc)
		{
			if (MdiActiveDocument != null && MdiActiveDocument != doc)
				DocumentToBeDeactivated?.Invoke(this, new DocumentCollectionEventArgs(MdiActiveDocument));
			MdiActiveDocument = doc;
			if (doc == null) return;
			DocumentBecameCurrent?.Invoke(this, new DocumentCollectionEventArgs(doc));
			DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(doc));
		}

		internal void Close(Document doc)
		{
			DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
			Documents.Remove(doc);
			if (MdiActiveDocument == doc)
			{
				MdiActiveDocument = null;
				Activate(Documents.LastOrDefault());
			}
		}

		internal void Reset()
		{
			Documents.Clear();
			MdiActiveDocument = null;
			DocumentActivated = DocumentToBeDeactivated = DocumentBecameCurrent = DocumentToBeDestroyed = null;
		}

		public IEnumerator<Document> GetEnumerator() => Documents.ToList().GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	/// <summary>The application as the plug-in's UI layer sees it.</summary>
	public static class Application
	{
		public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
		public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
		public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);

		/// <summary>The COM application object: Preferences.Files.SupportPath is the ACAD environment variable.</summary>
		public static object AcadApplication { get; } = new AcadApplicationObject();
	}

	public class AcadApplicationObject
	{
		public AcadPreferences Preferences { get; } = new AcadPreferences();
	}

	public class AcadPreferences
	{
		public AcadPreferencesFiles Files { get; } = new AcadPreferencesFiles();
	}

	public class AcadPreferencesFiles
	{
		public string SupportPath => Environment.GetEnvironmentVariable("ACAD") ?? "";
	}
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
	public static class Application
	{
		private static readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		static Application() { ResetVariables(); }

		/// <summary>
		/// This is a fixed number in this stub, whereas AutoCAD reports the release that is
		/// actually running.
		/// </summary>
		public static Version Version => new Version(24, 3);
		public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

		public static event EventHandler Idle;
		public static event EventHandler QuitWillStart;
		public static event SystemVariableChangedEventHandler SystemVariableChanged;

		/// <summary>FACETRES belongs to the current drawing; the others to the application.</summary>
		public static object GetSystemVariable(string name)
		{
			if (string.Equals(name, "FACETRES", StringComparison.OrdinalIgnoreCase) && DocumentManager.MdiActiveDocument != null)
				return DocumentManager.MdiActiveDocument.Database.Facetres;
			lock (variables)
			{
				// Only FACETRES and the five names set in ResetVariables exist in this stub, so
				// any other name throws. AutoCAD knows all of its system variables.
				if (!variables.TryGetValue(name, out object value)) throw new ArgumentException("eInvalidInput: " + name);
				return value;
			}
		}

		public static void SetSystemVariable(string name, object value)
		{
			// This stub stores any value without checking its type or range, whereas AutoCAD
			// rejects values outside a variable's allowed range.
			if (string.Equals(name, "FACETRES", StringComparison.OrdinalIgnoreCase) && DocumentManager.MdiActiveDocument != null)
				DocumentManager.MdiActiveDocument.Database.Facetres = Convert.ToDouble(value);
			else
				lock (variables) variables[name] = value;
			SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name.ToUpperInvariant()));
		}

		internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
		internal static void RaiseQuitWillStart() => QuitWillStart?.Invoke(null, EventArgs.Empty);

		private static void ResetVariables()
		{
			lock (variables)
			{
				variables.Clear();
				variables["CVPORT"] = (short)2;
				variables["BLOCKEDITOR"] = (short)0;
				variables["UCSDETECT"] = (short)1;
				variables["MODEMACRO"] = "";
				variables["PERSPECTIVE"] = (short)0;
			}
		}

		internal static void Reset()
		{
			Idle = null;
			QuitWillStart = null;
			SystemVariableChanged = null;
			ResetVariables();
			DocumentManager.Reset();
		}
	}
}

namespace Autodesk.AutoCAD.GraphicsSystem
{
	/// <summary>A 3D view: camera position, target, up vector, field size, projection and clipping.</summary>
	public class View : IDisposable
	{
		public Point3d Position { get; set; } = new Point3d(0, 0, 1);
		public Point3d Target { get; set; } = Point3d.Origin;
		public Vector3d UpVector { get; set; } = Vector3d.YAxis;
		public double FieldWidth { get; set; } = 1;
		public double FieldHeight { get; set; } = 1;
		public bool IsPerspective { get; set; }
		public bool EnableFrontClip { get; set; }
		public double FrontClip { get; set; }
		public bool EnableBackClip { get; set; }
		public double BackClip { get; set; }
		public View Copy() => (View)MemberwiseClone();
		public void Dispose() { }
	}

	public class ViewUpdateEventArgs : EventArgs
	{
		public ViewUpdateEventArgs(View view) { View = view; }
		public View View { get; }
	}

	/// <summary>The document's graphics manager: its current view and the view's change event.</summary>
	public class Manager
	{
		internal View CurrentView = new View();

		public event EventHandler<ViewUpdateEventArgs> ViewWasUpdated;

		/// <summary>
		/// The viewport number is ignored in this stub, and the same copy of the document's single
		/// view is always returned. AutoCAD returns the view of the viewport asked for.
		/// </summary>
		public View GetCurrent3dAcGsView(int viewportNumber) => CurrentView.Copy();

		internal void SetView(View view)
		{
			CurrentView = view;
			ViewWasUpdated?.Invoke(this, new ViewUpdateEventArgs(view.Copy()));
		}
	}
}
