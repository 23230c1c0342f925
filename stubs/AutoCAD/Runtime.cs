// AutoCAD stand-in: Autodesk.AutoCAD.Runtime and Autodesk.AutoCAD.Internal: plug-in loading
// attributes, runtime classes, overrule registration, the progress meter and the block editor state.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.Runtime
{
	public interface IExtensionApplication
	{
		void Initialize();
		void Terminate();
	}

	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public sealed class CommandMethodAttribute : Attribute
	{
		public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
		public string GlobalName { get; }
	}

	public class RXClass
	{
		internal RXClass(Type type) { Type = type; }
		internal Type Type { get; }
	}

	public class RXObject : IDisposable
	{
		public static RXClass GetClass(Type type) => new RXClass(type);
		public virtual void Dispose() { }
	}

	public class Overrule : RXObject
	{
		private static readonly List<KeyValuePair<RXClass, Overrule>> registered = new List<KeyValuePair<RXClass, Overrule>>();

		public static bool Overruling { get; set; }

		public static void AddOverrule(RXClass targetClass, Overrule overrule, bool addAtHead)
		{
			lock (registered)
			{
				if (addAtHead) registered.Insert(0, new KeyValuePair<RXClass, Overrule>(targetClass, overrule));
				else registered.Add(new KeyValuePair<RXClass, Overrule>(targetClass, overrule));
			}
		}

		public static void RemoveOverrule(RXClass targetClass, Overrule overrule)
		{
			lock (registered)
			{
				registered.RemoveAll(p => p.Value == overrule && p.Key.Type == targetClass.Type);
			}
		}

		/// <summary>The first registered overrule of that kind whose class the object is.</summary>
		internal static T Find<T>(object target) where T : Overrule
		{
			lock (registered)
			{
				return registered.Where(p => p.Value is T && p.Key.Type.IsInstanceOfType(target)).Select(p => (T)p.Value).FirstOrDefault();
			}
		}
	}

	/// <summary>The host's progress meter, printed on the command line.</summary>
	public class ProgressMeter : IDisposable
	{
		private int limit, position;
		public void SetLimit(int max) { limit = max; }
		public void Start(string displayString) { position = 0; Console.WriteLine(displayString + "..."); }
		public void MeterProgress() { position++; }
		public void Stop() { Console.WriteLine(string.Format("Progress: {0} of {1} steps.", position, limit)); }
		public void Dispose() { }
	}
}

namespace Autodesk.AutoCAD.Internal
{
	/// <summary>The block editor's state, kept by the host's BEDIT and BCLOSE.</summary>
	public static class AcAeUtilities
	{
		internal static string EditedBlock = "";
		public static bool IsInBlockEditor() => EditedBlock != "";
		public static string GetBlockName() => EditedBlock;
	}

	/// <summary>Present so that the type the plug-in aliases exists; none of its members is used.</summary>
	public static class Utils { }
}
