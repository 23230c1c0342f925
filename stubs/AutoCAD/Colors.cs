// AutoCAD stand-in: Autodesk.AutoCAD.Colors, with the AutoCAD Color Index (ACI) palette.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Colors
{
	public enum ColorMethod : byte
	{
		ByLayer = 0xC0,
		ByBlock = 0xC1,
		ByColor = 0xC2,
		ByAci = 0xC3,
		ByPen = 0xC4,
		Foreground = 0xC5,
		LayerOff = 0xC6,
		LayerFrozen = 0xC7,
		None = 0xC8,
	}

	public struct EntityColor
	{
		private readonly int rgb;

		public EntityColor(ColorMethod method)
		{
			ColorMethod = method;
			ColorIndex = (short)(method == ColorMethod.ByBlock ? 0 : method == ColorMethod.ByLayer ? 256 : 0);
			rgb = 0;
		}

		public EntityColor(ColorMethod method, short value)
		{
			ColorMethod = method;
			ColorIndex = value;
			rgb = method == ColorMethod.ByAci ? LookUpRgb((byte)value) : 0;
		}

		public EntityColor(byte red, byte green, byte blue)
		{
			ColorMethod = ColorMethod.ByColor;
			ColorIndex = 0;
			rgb = (red << 16) | (green << 8) | blue;
		}

		public ColorMethod ColorMethod { get; }
		public short ColorIndex { get; }
		/// <summary>0xRRGGBB: the colour itself, or the palette colour of an index.</summary>
		public int TrueColor => rgb;
		public bool IsForeground => ColorMethod == ColorMethod.Foreground || (ColorMethod == ColorMethod.ByAci && ColorIndex == 7);

		/// <summary>RGB (0xRRGGBB) of an ACI index: 1-9 named colours, 10-249 hue wheel, 250-255 greys.</summary>
		public static int LookUpRgb(byte index)
		{
			int[] basic = { 0x000000, 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF, 0xFFFFFF, 0x808080, 0xC0C0C0 };
			if (index < 10) return basic[index];
			if (index >= 250)
			{
				int[] greys = { 51, 80, 105, 130, 190, 255 };
				int g = greys[index - 250];
				return (g << 16) | (g << 8) | g;
			}
			double hue = (index / 10 - 1) * 15.0;
			int shade = index % 10;
			double[] values = { 255, 165, 127, 76, 38 };
			double v = values[shade / 2];
			double low = (shade % 2 == 1) ? v / 2 : 0;
			double r = Channel(hue + 120), g2 = Channel(hue), b = Channel(hue - 120);
			Func<double, int> mix = f => (int)Math.Round(low + (v - low) * f);
			return (mix(r) << 16) | (mix(g2) << 8) | mix(b);
		}

		private static double Channel(double angle)
		{
			double h = ((angle % 360) + 360) % 360;
			if (h < 60) return h / 60;
			if (h < 180) return 1;
			if (h < 240) return (240 - h) / 60;
			return 0;
		}
	}

	/// <summary>A colour as set on an object: by layer, by block, an index or a true colour.</summary>
	public class Color
	{
		private Color(EntityColor entityColor) { EntityColor = entityColor; }
		public EntityColor EntityColor { get; }
		public static Color FromColorIndex(ColorMethod method, short index) => new Color(new EntityColor(method, index));
		public static Color FromRgb(byte red, byte green, byte blue) => new Color(new EntityColor(red, green, blue));
	}

	public struct Transparency { }
	public class EntityColorCollection : List<EntityColor> { }
	public class TransparencyCollection : List<Transparency> { }
}

namespace Autodesk.AutoCAD.ColorPalette
{
	/// <summary>Present so that the namespace the plug-in imports exists; nothing in it is used.</summary>
	internal static class NamespaceAnchor { }
}
