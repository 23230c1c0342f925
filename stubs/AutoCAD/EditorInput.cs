// AutoCAD stand-in: Autodesk.AutoCAD.EditorInput. The editor's prompts read the host's typed input;
// its messages go to standard output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
	public enum PromptStatus { Other = 5028, Modeless = 5027, None = 5000, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

	public class PromptResult
	{
		internal PromptResult(PromptStatus status, string text) { Status = status; StringResult = text; }
		public PromptStatus Status { get; }
		public string StringResult { get; }
	}

	public class PromptIntegerResult : PromptResult
	{
		internal PromptIntegerResult(PromptStatus status, string text, int value) : base(status, text) { Value = value; }
		public int Value { get; }
	}

	public class PromptDoubleResult : PromptResult
	{
		internal PromptDoubleResult(PromptStatus status, string text, double value) : base(status, text) { Value = value; }
		public double Value { get; }
	}

	public class KeywordCollection : List<string>
	{
		public string Default { get; set; }

		/// <summary>A keyword typed in full or by its capital letters, in any case.</summary>
		internal string Match(string input) =>
			this.FirstOrDefault(k => string.Equals(k, input, StringComparison.OrdinalIgnoreCase))
			?? this.FirstOrDefault(k => string.Equals(new string(k.Where(char.IsUpper).ToArray()), input, StringComparison.OrdinalIgnoreCase));

		internal string Display() => Count == 0 ? "" : " [" + string.Join("/", this) + "]";
	}

	public class PromptOptions
	{
		protected PromptOptions(string message) { Message = message; }
		public string Message { get; set; }
		public KeywordCollection Keywords { get; } = new KeywordCollection();
	}

	public class PromptKeywordOptions : PromptOptions
	{
		public PromptKeywordOptions(string message) : base(message) { }
		public bool AllowArbitraryInput { get; set; }
	}

	public class PromptIntegerOptions : PromptOptions
	{
		public PromptIntegerOptions(string message) : base(message) { }
		public int LowerLimit { get; set; } = int.MinValue;
		public int UpperLimit { get; set; } = int.MaxValue;
		public bool AllowZero { get; set; } = true;
		public bool AllowNegative { get; set; } = true;
		public int DefaultValue { get; set; }
		public bool UseDefaultValue { get; set; }
	}

	public class PromptDoubleOptions : PromptOptions
	{
		public PromptDoubleOptions(string message) : base(message) { }
		public bool AllowZero { get; set; } = true;
		public bool AllowNegative { get; set; } = true;
		public double DefaultValue { get; set; }
		public bool UseDefaultValue { get; set; }
	}

	public class Editor
	{
		private readonly Document document;

		internal Editor(Document doc) { document = doc; }

		public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

		public void WriteMessage(string message) => Console.Write(message);

		public PromptResult GetKeywords(PromptKeywordOptions options)
		{
			while (true)
			{
				string input = Ask(options.Message + options.Keywords.Display() + (options.Keywords.Default != null ? " <" + options.Keywords.Default + ">" : ""));
				if (input == null) return new PromptResult(PromptStatus.Cancel, "");
				if (input == "")
				{
					if (options.Keywords.Default != null) return new PromptResult(PromptStatus.OK, options.Keywords.Default);
					continue;
				}
				string keyword = options.Keywords.Match(input);
				if (keyword != null) return new PromptResult(PromptStatus.OK, keyword);
				if (options.AllowArbitraryInput) return new PromptResult(PromptStatus.OK, input);
				WriteMessage("Invalid option keyword.\n");
			}
		}

		/// <summary>
		/// In GetInteger and GetDouble an empty answer never ends the prompt with
		/// PromptStatus.None: it returns the default or asks again. AutoCAD returns None when the
		/// options set AllowNone, a property these options do not have here.
		/// </summary>
		public PromptIntegerResult GetInteger(PromptIntegerOptions options)
		{
			while (true)
			{
				string input = Ask(options.Message + options.Keywords.Display() + (options.UseDefaultValue ? " <" + options.DefaultValue + ">" : ""));
				if (input == null) return new PromptIntegerResult(PromptStatus.Cancel, "", 0);
				if (input == "")
				{
					if (options.UseDefaultValue) return new PromptIntegerResult(PromptStatus.OK, "", options.DefaultValue);
					continue;
				}
				string keyword = options.Keywords.Match(input);
				if (keyword != null) return new PromptIntegerResult(PromptStatus.Keyword, keyword, 0);
				if (!int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
					WriteMessage("Requires an integer value or option keyword.\n");
				else if ((value == 0 && !options.AllowZero) || (value < 0 && !options.AllowNegative))
					WriteMessage("Value must be positive and nonzero.\n");
				else if (value < options.LowerLimit || value > options.UpperLimit)
					WriteMessage(string.Format("Value must be between {0} and {1}.\n", options.LowerLimit, options.UpperLimit));
				else
					return new PromptIntegerResult(PromptStatus.OK, "", value);
			}
		}

		public PromptDoubleResult GetDouble(PromptDoubleOptions options)
		{
			while (true)
			{
				string input = Ask(options.Message + options.Keywords.Display() + (options.UseDefaultValue ? " <" + options.DefaultValue.ToString(CultureInfo.InvariantCulture) + ">" : ""));
				if (input == null) return new PromptDoubleResult(PromptStatus.Cancel, "", 0);
				if (input == "")
				{
					if (options.UseDefaultValue) return new PromptDoubleResult(PromptStatus.OK, "", options.DefaultValue);
					continue;
				}
				string keyword = options.Keywords.Match(input);
				if (keyword != null) return new PromptDoubleResult(PromptStatus.Keyword, keyword, 0);
				if (!double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
					WriteMessage("Requires a numeric value.\n");
				else if ((value == 0 && !options.AllowZero) || (value < 0 && !options.AllowNegative))
					WriteMessage("Value must be positive and nonzero.\n");
				else
					return new PromptDoubleResult(PromptStatus.OK, "", value);
			}
		}

		public PromptResult GetString(string message)
		{
			string input = Ask(message);
			return input == null ? new PromptResult(PromptStatus.Cancel, "") : new PromptResult(PromptStatus.OK, input);
		}

		private string Ask(string message)
		{
			WriteMessage(message.TrimStart('\n') + " ");
			return AutoCADStandIn.Host.ReadLine();
		}
	}
}
