// AutoCAD stand-in: the host's own command line. Loads a plug-in as AutoCAD does, opens drawings,
// and runs typed commands: the plug-in's [CommandMethod]s and a few host commands that make input.
// Modal windows that a command opens are answered from the same input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Forms = System.Windows.Forms;

namespace AutoCADStandIn
{
	public static class Host
	{
		private static readonly List<IExtensionApplication> applications = new List<IExtensionApplication>();
		private static readonly Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
		private static readonly Dictionary<Type, object> commandObjects = new Dictionary<Type, object>();
		private static TextReader input = Console.In;
		private static bool echo = Console.IsInputRedirected;
		private static Forms.Timer dialogTimer;

		/// <summary>Forgets documents, plug-ins, event handlers and system variables (for tests).</summary>
		public static void Reset()
		{
			AcApp.Reset();
			applications.Clear();
			commands.Clear();
			commandObjects.Clear();
			AcAeUtilities.EditedBlock = "";
			Overrule.Overruling = false;
			dialogTimer?.Dispose();
			dialogTimer = null;
		}

		/// <summary>Loads a plug-in: creates its IExtensionApplication, calls Initialize, registers every [CommandMethod].</summary>
		public static void LoadPlugin(Assembly assembly)
		{
			foreach (Type type in assembly.GetTypes().Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract))
			{
				IExtensionApplication app = (IExtensionApplication)Activator.CreateInstance(type);
				applications.Add(app);
				app.Initialize();
			}
			foreach (MethodInfo method in assembly.GetTypes().SelectMany(t => t.GetMethods()))
				foreach (CommandMethodAttribute attribute in method.GetCustomAttributes<CommandMethodAttribute>())
					commands[attribute.GlobalName] = method;
		}

		/// <summary>Opens the named drawing (this host keeps no files: a named, empty drawing), or a new unnamed one.</summary>
		public static Document Open(string path) => AcApp.DocumentManager.Open(path);

		/// <summary>Runs typed commands until QUIT or the end of input, then quits: QuitWillStart, documents closed, plug-ins terminated.</summary>
		public static void Run(TextReader reader, bool echoInput)
		{
			input = reader;
			echo = echoInput;
			while (true)
			{
				Console.Write("Command: ");
				string line = ReadLine();
				if (line == null || line.Trim().Equals("QUIT", StringComparison.OrdinalIgnoreCase)) break;
				if (line.Trim().Length != 0) Execute(line.Trim());
				AcApp.RaiseIdle();
			}
			Quit();
		}

		public static void Quit()
		{
			AcApp.RaiseQuitWillStart();
			foreach (Document doc in AcApp.DocumentManager) AcApp.DocumentManager.Close(doc);
			foreach (IExtensionApplication app in applications) app.Terminate();
			applications.Clear();
		}

		/// <summary>The next line of input, echoed when the input is not typed; null at its end.</summary>
		public static string ReadLine()
		{
			string line = input.ReadLine();
			if (line == null || echo) Console.WriteLine(line ?? "");
			return line?.Trim();
		}

		/// <summary>Runs one command line; an error is printed, as AutoCAD does.</summary>
		public static void Execute(string line)
		{
			string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			string name = words[0].ToUpperInvariant();
			string[] args = words.Skip(1).ToArray();
			Document doc = AcApp.DocumentManager.MdiActiveDocument;
			try
			{
				if (commands.TryGetValue(name, out MethodInfo method))
				{
					if (doc == null) throw new InvalidOperationException("no drawing is open");
					StartDialogAnswers();
					doc.CommandInProgress = name;
					try
					{
						object target = null;
						if (!method.IsStatic && !commandObjects.TryGetValue(method.DeclaringType, out target))
							commandObjects[method.DeclaringType] = target = Activator.CreateInstance(method.DeclaringType);
						method.Invoke(target, null);
					}
					catch (TargetInvocationException e) { throw e.InnerException; }
					finally { doc.CommandInProgress = ""; }
					return;
				}
				switch (name)
				{
					case "OPEN": Open(args[0]); return;
					case "DELAY": Delay(int.Parse(args[0], CultureInfo.InvariantCulture)); return;
				}
				if (doc == null) throw new InvalidOperationException("no drawing is open");
				Drawing.Execute(doc, name, args);
			}
			catch (System.Exception e) when (!(e is OutOfMemoryException))
			{
				Console.WriteLine("; error: " + e.Message);
			}
		}

		/// <summary>Waits, raising Idle as AutoCAD does while nothing happens.</summary>
		public static void Delay(int milliseconds)
		{
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			do
			{
				AcApp.RaiseIdle();
				System.Threading.Thread.Sleep(20);
			}
			while (DateTime.Now < end);
		}

		/// <summary>
		/// A modal window is printed (its title, texts and buttons), then answered from the input:
		/// a button's text clicks it, "CHECK text on|off" sets a check box, "SET name value" a
		/// track bar or text box; the end of input closes the window with Cancel.
		/// </summary>
		private static void StartDialogAnswers()
		{
			if (dialogTimer != null) return;
			HashSet<Forms.Form> seen = new HashSet<Forms.Form>();
			dialogTimer = new Forms.Timer { Interval = 100 };
			dialogTimer.Tick += (sender, e) =>
			{
				Forms.Form form = Forms.Application.OpenForms.Cast<Forms.Form>().LastOrDefault(f => f.Visible && f.Modal && !seen.Contains(f));
				if (form == null) return;
				seen.Add(form);
				dialogTimer.Stop();
				try { AnswerDialog(form); }
				finally { dialogTimer.Start(); }
			};
			dialogTimer.Start();
		}

		private static void AnswerDialog(Forms.Form form)
		{
			List<Forms.Control> controls = AllControls(form).ToList();
			string message = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string;
			Console.WriteLine("[window] " + form.Text + (message != null ? ": " + message.Replace("\n", " ").Trim() : ""));
			foreach (Forms.Control c in controls.Where(c => c.Visible))
			{
				if (c is Forms.CheckBox box) Console.WriteLine(string.Format("  [{0}] {1}", box.Checked ? "x" : " ", box.Text));
				else if (c is Forms.TrackBar bar) Console.WriteLine(string.Format("  {0} = {1} ({2}..{3})", bar.Name, bar.Value, bar.Minimum, bar.Maximum));
				else if (c is Forms.TextBox || c is Forms.ComboBox) Console.WriteLine(string.Format("  {0} = {1}", Name(c, controls), c.Text));
				else if (c is Forms.Label || c is Forms.LinkLabel) { if (c.Text.Trim().Length != 0) Console.WriteLine("  " + c.Text.Trim()); }
			}
			Console.WriteLine("  buttons: " + string.Join(", ", controls.OfType<Forms.Button>().Select(b => b.Text)));
			while (true)
			{
				Console.Write("Answer: ");
				string line = ReadLine();
				if (line == null)
				{
					form.DialogResult = Forms.DialogResult.Cancel;
					return;
				}
				string[] words = line.Split(new[] { ' ' }, 2);
				Forms.Button button = controls.OfType<Forms.Button>().FirstOrDefault(b => string.Equals(b.Text.Replace("&", ""), line, StringComparison.OrdinalIgnoreCase));
				if (button != null)
				{
					// Clicked once this answer is done, so that a window the click opens is answered too.
					form.BeginInvoke(new Action(() =>
					{
						if (button.DialogResult != Forms.DialogResult.None) form.DialogResult = button.DialogResult;
						button.PerformClick();
					}));
					return;
				}
				if (words[0].Equals("CHECK", StringComparison.OrdinalIgnoreCase) && words.Length == 2)
				{
					int cut = words[1].LastIndexOf(' ');
					Forms.CheckBox box = controls.OfType<Forms.CheckBox>().FirstOrDefault(b => cut > 0 && b.Text.Equals(words[1].Substring(0, cut), StringComparison.OrdinalIgnoreCase));
					if (box != null) { box.Checked = words[1].Substring(cut + 1).Equals("on", StringComparison.OrdinalIgnoreCase); continue; }
				}
				if (words[0].Equals("SET", StringComparison.OrdinalIgnoreCase) && words.Length == 2)
				{
					string[] pair = words[1].Split(new[] { ' ' }, 2);
					Forms.Control target = controls.FirstOrDefault(c => Name(c, controls).Equals(pair[0], StringComparison.OrdinalIgnoreCase));
					if (target is Forms.TrackBar bar && pair.Length == 2) { bar.Value = int.Parse(pair[1], CultureInfo.InvariantCulture); continue; }
					if ((target is Forms.TextBox || target is Forms.ComboBox) && pair.Length == 2) { target.Text = pair[1]; continue; }
				}
				Console.WriteLine("  no such button or control: " + line);
			}
		}

		/// <summary>The control's name, or its kind and number when it has none.</summary>
		private static string Name(Forms.Control control, List<Forms.Control> controls) =>
			control.Name != "" ? control.Name : control.GetType().Name + controls.Where(c => c.GetType() == control.GetType()).ToList().IndexOf(control);

		private static IEnumerable<Forms.Control> AllControls(Forms.Control parent)
		{
			foreach (Forms.Control c in parent.Controls)
			{
				yield return c;
				foreach (Forms.Control child in AllControls(c)) yield return child;
			}
		}
	}
}
