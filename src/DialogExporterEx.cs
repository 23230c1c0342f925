/*
 * The base constructor runs first. It builds the checkboxes and buttons and loads the options.
 * Each class then calls its own private InitializeComponent; these do not override each other, so
 * both run. This class's version adds the slider and its labels, moves the inherited buttons from
 * y=190 to y=272, and enlarges the client area from 226 to 308 pixels high. Converting between a
 * FACETRES value and a slider position is left entirely to DialogOptionsLiveEx.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LiveSyncForAutoCAD
{
	/// <summary>
	/// DialogExporter with the FACETRES limit, mapped as DialogOptionsLiveEx maps it.
	/// </summary>
	public class DialogExporterEx : DialogExporter
	{
		public DialogExporterEx()
		{
			InitializeComponent();
			// A second options object is read because the base class's is private. Only its
			// MaxFacetRes is used here.
			OptionsExporter stored = new OptionsExporter();
			stored.LoadFromRegistry();
			this.SetFacetResLabel(stored.MaxFacetRes);
			// The slider's Maximum of 300 is already set by InitializeComponent at this point. If
			// positioning the slider changes its value, ValueChanged rewrites the label through
			// the same mapping.
			DialogOptionsLiveEx.SetFacetResMaxValue(this.MaxFacetRes, stored.MaxFacetRes);
		}

		public override OptionsExporter GetExportingOptions()
		{
			OptionsExporter options = base.GetExportingOptions();
			options.MaxFacetRes = DialogOptionsLiveEx.GetFacetResMaxValue(this.MaxFacetRes);
			return options;
		}

		private void MaxFacetRes_ValueChange(object sender, EventArgs e)
		{
			// The label shows the mapped value to three decimals, for example 0.5 as "Max
			// FACETRES: 0.500".
			this.SetFacetResLabel(DialogOptionsLiveEx.GetFacetResMaxValue(this.MaxFacetRes));
		}

		private void SetFacetResLabel(double value)
		{
			this.lblFacetResVal.Text = string.Format("Max FACETRES: {0:0.000}", value);
		}

		private void InitializeComponent()
		{
			this.label5 = new Label();
			this.MaxFacetRes = new TrackBar();
			this.label8 = new Label();
			this.label7 = new Label();
			this.lblFacetResVal = new Label();
			((System.ComponentModel.ISupportInitialize)this.MaxFacetRes).BeginInit();
			base.SuspendLayout();
			this.label5.AutoSize = true;
			this.label5.Location = new Point(16, 181);
			this.label5.Name = "label5";
			this.label5.Size = new Size(122, 13);
			this.label5.Text = "Restrict smoothing level:";
			this.MaxFacetRes.Location = new Point(16, 204);
			this.MaxFacetRes.Maximum = 300;
			this.MaxFacetRes.Name = "MaxFacetRes";
			this.MaxFacetRes.Size = new Size(256, 45);
			this.MaxFacetRes.TickFrequency = 10;
			this.MaxFacetRes.ValueChanged += this.MaxFacetRes_ValueChange;
			this.label8.AutoSize = true;
			this.label8.Location = new Point(231, 236);
			this.label8.Name = "label8";
			this.label8.Size = new Size(41, 13);
			this.label8.Text = "smooth";
			this.label7.AutoSize = true;
			this.label7.Location = new Point(16, 236);
			this.label7.Name = "label7";
			this.label7.Size = new Size(33, 13);
			this.label7.Text = "sharp";
			this.lblFacetResVal.Location = new Point(84, 236);
			this.lblFacetResVal.Name = "lblFacetResVal";
			this.lblFacetResVal.Size = new Size(120, 13);
			this.lblFacetResVal.Text = "FacetRES:";
			this.lblFacetResVal.TextAlign = ContentAlignment.MiddleCenter;
			this.buttonOK.Location = new Point(41, 272);
			this.button2.Location = new Point(151, 272);
			base.ClientSize = new Size(284, 308);
			base.Controls.Add(this.label8);
			base.Controls.Add(this.label7);
			base.Controls.Add(this.lblFacetResVal);
			base.Controls.Add(this.label5);
			base.Controls.Add(this.MaxFacetRes);
			base.Name = "DialogExporterEx";
			((System.ComponentModel.ISupportInitialize)this.MaxFacetRes).EndInit();
			base.ResumeLayout(false);
			base.PerformLayout();
		}

		private Label label8;

		private Label label7;

		private Label lblFacetResVal;

		private Label label5;

		public TrackBar MaxFacetRes;
	}
}
