/*
 * Shows a settings dialog that loads the live-sync options from the registry into three check
 * boxes and a slider, and saves them back when OK is clicked. The slider runs from 0 to 300 in
 * three bands of 100, mapped onto a maximum FACETRES between 0.01 and 10. GetFacetResMaxValue and
 * SetFacetResMaxValue convert between slider and value, and the label under the slider is
 * refreshed on every move.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace LiveSyncForAutoCAD
{
	public class DialogOptionsLiveEx : Form
	{
		public DialogOptionsLiveEx()
		{
			// InitializeComponent must run first, because the controls set below are null until it
			// creates them; the title it sets is replaced on the next line.
			InitializeComponent();
			this.Text = "Lordero LiveSync v" + LorderoPlugin.AssemblyBuildVersion;
			this.options.LoadFromRegistry();
			this.CameraSyncOnStart.Checked = this.options.CameraSyncOnStart;
			this.ColorAsMaterial.Checked = this.options.ColorAsMaterial;
			this.UseUCS.Checked = this.options.UseUCS;
			this.SetFacetResLabel(this.options.MaxFacetRes);
			SetFacetResMaxValue(this.MaxFacetRes, this.options.MaxFacetRes);
		}

		/// <summary>
		/// Inverse of GetFacetResMaxValue, rounded down to a tick of 10. For example, 0.55
		/// becomes 100 + (5.5 - 1) / 0.09 = 150, and 0.01 becomes 0.
		/// </summary>
		internal static void SetFacetResMaxValue(TrackBar trackBar, double maxFacetRes)
		{
			if (maxFacetRes <= 0.1)
			{
				trackBar.Value = (int)Math.Round((maxFacetRes / 0.01 - 1.0) / 0.09) / 10 * 10;
				return;
			}
			if (maxFacetRes <= 1.0)
			{
				trackBar.Value = 100 + (int)Math.Round((maxFacetRes / 0.1 - 1.0) / 0.09) / 10 * 10;
				return;
			}
			trackBar.Value = 200 + (int)Math.Round((maxFacetRes - 1.0) / 0.09) / 10 * 10;
		}

		private void buttonOK_Click(object sender, EventArgs e)
		{
			this.options.CameraSyncOnStart = this.CameraSyncOnStart.Checked;
			this.options.ColorAsMaterial = this.ColorAsMaterial.Checked;
			this.options.UseUCS = this.UseUCS.Checked;
			this.options.MaxFacetRes = GetFacetResMaxValue(this.MaxFacetRes);
			this.options.UseUCS = this.UseUCS.Checked;
			// Settings are written only on OK; Cancel closes the dialog without touching the
			// registry.
			this.options.SaveToRegistry();
		}

		private void MaxFacetRes_ValueChange(object sender, EventArgs e)
		{
			this.SetFacetResLabel(GetFacetResMaxValue(this.MaxFacetRes));
		}

		private void SetFacetResLabel(double value)
		{
			this.lblFacetResVal.Text = string.Format("Max FACETRES: {0:0.000}", value);
		}

		internal static double GetFacetResMaxValue(TrackBar trackBar)
		{
			double value = trackBar.Value;
			// Position inside the current band, from 0 to 0.99; for example, slider value 150
			// gives 0.5.
			double fraction = (value % 100.0) / 100.0;
			double facetRes;
			// Value 300 needs its own case, because 300 % 100 is 0 and the band rule would give
			// 1.0 instead of 10.
			if (value == 300.0)
			{
				facetRes = 10.0;
			}
			else
			{
				if (value >= 200.0)
				{
					facetRes = 1.0;
				}
				else
				{
					if (value >= 100.0)
					{
						facetRes = 0.1;
					}
					else
					{
						facetRes = 0.01;
					}
				}
				// Scales the band base by a factor from 1 to 10; for example, 150 gives 0.1 × 5.5
				// = 0.55, and 0 gives 0.01.
				facetRes *= 1.0 + 9.0 * fraction;
			}
			return facetRes;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new Container();
			ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(DialogOptionsLiveEx));
			this.buttonOK = new Button();
			this.button2 = new Button();
			this.label3 = new Label();
			this.toolTip1 = new ToolTip(this.components);
			this.CameraSyncOnStart = new CheckBox();
			this.ColorAsMaterial = new CheckBox();
			this.label5 = new Label();
			this.MaxFacetRes = new TrackBar();
			this.UseUCS = new CheckBox();
			this.label8 = new Label();
			this.label7 = new Label();
			this.lblFacetResVal = new Label();
			((ISupportInitialize)this.MaxFacetRes).BeginInit();
			base.SuspendLayout();
			this.buttonOK.DialogResult = DialogResult.OK;
			this.buttonOK.Location = new Point(41, 230);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new Size(95, 23);
			this.buttonOK.TabIndex = 21;
			this.buttonOK.Text = "OK";
			this.buttonOK.UseVisualStyleBackColor = true;
			this.buttonOK.Click += this.buttonOK_Click;
			this.button2.DialogResult = DialogResult.Cancel;
			this.button2.Location = new Point(151, 230);
			this.button2.Name = "button2";
			this.button2.Size = new Size(95, 23);
			this.button2.TabIndex = 22;
			this.button2.Text = "Cancel";
			this.button2.UseVisualStyleBackColor = true;
			this.label3.AutoSize = true;
			this.label3.Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Bold, GraphicsUnit.Point, 238);
			this.label3.Location = new Point(12, 12);
			this.label3.Name = "label3";
			this.label3.Size = new Size(212, 20);
			this.label3.TabIndex = 26;
			this.label3.Text = "Lordero LiveSync settings";
			this.CameraSyncOnStart.AutoSize = true;
			this.CameraSyncOnStart.Location = new Point(16, 59);
			this.CameraSyncOnStart.Name = "CameraSyncOnStart";
			this.CameraSyncOnStart.RightToLeft = RightToLeft.No;
			this.CameraSyncOnStart.Size = new Size(125, 17);
			this.CameraSyncOnStart.TabIndex = 28;
			this.CameraSyncOnStart.Text = "Camera sync on start";
			this.toolTip1.SetToolTip(this.CameraSyncOnStart, "Start camera sync on start");
			this.CameraSyncOnStart.UseVisualStyleBackColor = true;
			this.ColorAsMaterial.AutoSize = true;
			this.ColorAsMaterial.Location = new Point(16, 82);
			this.ColorAsMaterial.Name = "ColorAsMaterial";
			this.ColorAsMaterial.RightToLeft = RightToLeft.No;
			this.ColorAsMaterial.Size = new Size(124, 17);
			this.ColorAsMaterial.TabIndex = 29;
			this.ColorAsMaterial.Text = "Use color as material";
			this.toolTip1.SetToolTip(this.ColorAsMaterial, "Use color value as the material name for un-textured materials.");
			this.ColorAsMaterial.UseVisualStyleBackColor = true;
			this.label5.AutoSize = true;
			this.label5.Location = new Point(16, 139);
			this.label5.Name = "label5";
			this.label5.Size = new Size(122, 13);
			this.label5.TabIndex = 32;
			this.label5.Text = "Restrict smoothing level:";
			this.toolTip1.SetToolTip(this.label5, "Restrict max value of the FACETRES system variable. A high value will increase the complexity and size of the model in Lordero.");
			this.MaxFacetRes.Location = new Point(16, 162);
			this.MaxFacetRes.Maximum = 300;
			this.MaxFacetRes.Name = "MaxFacetRes";
			this.MaxFacetRes.Size = new Size(256, 45);
			this.MaxFacetRes.TabIndex = 31;
			this.MaxFacetRes.TickFrequency = 10;
			this.toolTip1.SetToolTip(this.MaxFacetRes, "Restrict max value of the FACETRES system variable. A high value will increase the complexity and size of the model in Lordero.");
			this.MaxFacetRes.Value = 5;
			this.MaxFacetRes.ValueChanged += this.MaxFacetRes_ValueChange;
			this.UseUCS.AutoSize = true;
			this.UseUCS.Location = new Point(16, 105);
			this.UseUCS.Name = "UseUCS";
			this.UseUCS.RightToLeft = RightToLeft.No;
			this.UseUCS.Size = new Size(106, 17);
			this.UseUCS.TabIndex = 36;
			this.UseUCS.Text = "Use current UCS";
			this.toolTip1.SetToolTip(this.UseUCS, "Use current UCS.");
			this.UseUCS.UseVisualStyleBackColor = true;
			this.label8.AutoSize = true;
			this.label8.Location = new Point(231, 194);
			this.label8.Name = "label8";
			this.label8.Size = new Size(41, 13);
			this.label8.TabIndex = 35;
			this.label8.Text = "smooth";
			this.label7.AutoSize = true;
			this.label7.Location = new Point(16, 194);
			this.label7.Name = "label7";
			this.label7.Size = new Size(33, 13);
			this.label7.TabIndex = 34;
			this.label7.Text = "sharp";
			this.lblFacetResVal.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 238);
			this.lblFacetResVal.Location = new Point(84, 194);
			this.lblFacetResVal.Name = "lblFacetResVal";
			this.lblFacetResVal.Size = new Size(120, 13);
			this.lblFacetResVal.TabIndex = 33;
			this.lblFacetResVal.Text = "FacetRES:";
			this.lblFacetResVal.TextAlign = ContentAlignment.MiddleCenter;
			base.AutoScaleDimensions = new SizeF(96f, 96f);
			base.AutoScaleMode = AutoScaleMode.Dpi;
			this.AutoSize = true;
			base.ClientSize = new Size(284, 266);
			base.Controls.Add(this.UseUCS);
			base.Controls.Add(this.label8);
			base.Controls.Add(this.label7);
			base.Controls.Add(this.lblFacetResVal);
			base.Controls.Add(this.label5);
			base.Controls.Add(this.MaxFacetRes);
			base.Controls.Add(this.ColorAsMaterial);
			base.Controls.Add(this.CameraSyncOnStart);
			base.Controls.Add(this.label3);
			base.Controls.Add(this.button2);
			base.Controls.Add(this.buttonOK);
			base.FormBorderStyle = FormBorderStyle.FixedDialog;
			base.Icon = (global::System.Drawing.Icon)componentResourceManager.GetObject("$this.Icon");
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.Name = "DialogOptionsLiveEx";
			base.ShowInTaskbar = false;
			this.Text = "ver. 2.03";
			((ISupportInitialize)this.MaxFacetRes).EndInit();
			base.ResumeLayout(false);
			base.PerformLayout();
		}

		private OptionsLive options = new OptionsLive();

		private IContainer components;

		private Button buttonOK;

		private Button button2;

		private Label label3;

		private ToolTip toolTip1;

		private CheckBox CameraSyncOnStart;

		private CheckBox ColorAsMaterial;

		private Label label8;

		private Label label7;

		private Label lblFacetResVal;

		private Label label5;

		public TrackBar MaxFacetRes;

		private CheckBox UseUCS;
	}
}
