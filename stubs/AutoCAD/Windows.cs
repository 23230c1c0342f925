// AutoCAD stand-in: Autodesk.Windows (the ribbon). This host has no ribbon: ComponentManager.Ribbon
// stays null. The types exist so the plug-in compiles; they keep no WPF objects, so loading them
// needs no WPF.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Windows
{
	public enum RibbonItemSize { Standard, Large }

	public class RibbonItemEventArgs : EventArgs { }

	public static class ComponentManager
	{
		/// <summary>
		/// Always null in this stub; AutoCAD returns its ribbon once it has been created.
		/// </summary>
		public static RibbonControl Ribbon => null;
		public static event EventHandler<RibbonItemEventArgs> ItemInitialized;
	}

	public class RibbonControl
	{
		public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();
		public RibbonTab FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id);
	}

	public class RibbonTab
	{
		public string Title { get; set; }
		public string Id { get; set; }
		public bool IsActive { get; set; }
		public bool IsVisible { get; set; }
		public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
	}

	public class RibbonPanel
	{
		public RibbonPanelSource Source { get; set; }
	}

	public class RibbonPanelSource
	{
		public string Title { get; set; }
		public List<RibbonItem> Items { get; } = new List<RibbonItem>();
	}

	public class RibbonItem
	{
		public string Id { get; set; }
		public string Text { get; set; }
		public bool ShowText { get; set; }
		public bool ShowImage { get; set; }
		public bool IsEnabled { get; set; }
		public RibbonItemSize Size { get; set; }
		public object ToolTip { get; set; }
		public Uri HelpSource { get; set; }
		/// <summary>
		/// The value is ignored and reads back as null in this stub; AutoCAD's ribbon item keeps
		/// the image.
		/// </summary>
		public System.Windows.Media.ImageSource Image { get { return null; } set { } }
		public System.Windows.Media.ImageSource LargeImage { get { return null; } set { } }
	}

	public class RibbonButton : RibbonItem
	{
		public System.Windows.Controls.Orientation Orientation { get { return default(System.Windows.Controls.Orientation); } set { } }
		public System.Windows.Input.ICommand CommandHandler { get; set; }
	}

	public class RibbonToolTip
	{
		public string Title { get; set; }
		public object Content { get; set; }
		public object ExpandedContent { get; set; }
		public System.Windows.Media.ImageSource ExpandedImage { get { return null; } set { } }
		public Uri ExpandedVideo { get; set; }
	}
}
