/*
 * The constructor loads OptionsLive from the registry into three checkboxes. OK both closes the
 * form, through its DialogResult, and saves, through its Click handler. Cancel or closing the
 * window saves nothing. Because the same loaded object is written back, stored fields that have no
 * control here are saved exactly as they were read.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace LiveSyncForAutoCAD
{
	/// <summary>
	/// The LiveSync settings without the FACETRES limit, which keeps its stored value.
	/// </summary>
	public class DialogOptionsLive : Form
	{
		public DialogOptionsLive()
		{
			InitializeComponent();
			this.Text = "Lordero LiveSync v" + LorderoPlugin.AssemblyBuildVersion;
			this.options.LoadFromRegistry();
			this.CameraSyncOnStart.Checked = this.options.CameraSyncOnStart;
			this.ColorAsMaterial.Checked = this.options.ColorAsMaterial;
			this.UseUCS.Checked = this.options.UseUCS;
		}

		/// <summary>
		/// This is the only place settings are written. It copies the three checkboxes into the
		/// loaded options before saving, so every other stored field goes back unchanged.
		/// </summary>
		private void buttonOK_Click(object sender, EventArgs e)
		{
			this.options.CameraSyncOnStart = this.CameraSyncOnStart.Checked;
			this.options.ColorAsMaterial = this.ColorAsMaterial.Checked;
			this.options.UseUCS = this.UseUCS.Checked;
			this.options.SaveToRegistry();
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
			ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(DialogOptionsLive));
			this.buttonOK = new Button();
			this.button2 = new Button();
			this.label3 = new Label();
			this.toolTip1 = new ToolTip(this.components);
			this.CameraSyncOnStart = new CheckBox();
			this.ColorAsMaterial = new CheckBox();
			this.UseUCS = new CheckBox();
			base.SuspendLayout();
			this.buttonOK.DialogResult = DialogResult.OK;
			this.buttonOK.Location = new Point(41, 145);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new Size(95, 23);
			this.buttonOK.TabIndex = 21;
			this.buttonOK.Text = "OK";
			this.buttonOK.UseVisualStyleBackColor = true;
			this.buttonOK.Click += this.buttonOK_Click;
			this.button2.DialogResult = DialogResult.Cancel;
			this.button2.Location = new Point(151, 145);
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
			this.CameraSyncOnStart.Size = new Size(125, 17);
			this.CameraSyncOnStart.TabIndex = 28;
			this.CameraSyncOnStart.Text = "Camera sync on start";
			this.toolTip1.SetToolTip(this.CameraSyncOnStart, "Start camera sync on start");
			this.ColorAsMaterial.AutoSize = true;
			this.ColorAsMaterial.Location = new Point(16, 82);
			this.ColorAsMaterial.Name = "ColorAsMaterial";
			this.ColorAsMaterial.Size = new Size(124, 17);
			this.ColorAsMaterial.TabIndex = 29;
			this.ColorAsMaterial.Text = "Use color as material";
			this.toolTip1.SetToolTip(this.ColorAsMaterial, "Use color value as the material name for un-textured materials.");
			this.UseUCS.AutoSize = true;
			this.UseUCS.Location = new Point(16, 105);
			this.UseUCS.Name = "UseUCS";
			this.UseUCS.Size = new Size(106, 17);
			this.UseUCS.TabIndex = 30;
			this.UseUCS.Text = "Use current UCS";
			this.toolTip1.SetToolTip(this.UseUCS, "Use current UCS.");
			base.AutoScaleDimensions = new SizeF(96f, 96f);
			base.AutoScaleMode = AutoScaleMode.Dpi;
			this.AutoSize = true;
			base.ClientSize = new Size(284, 181);
			base.Controls.Add(this.UseUCS);
			base.Controls.Add(this.ColorAsMaterial);
			base.Controls.Add(this.CameraSyncOnStart);
			base.Controls.Add(this.label3);
			base.Controls.Add(this.button2);
			base.Controls.Add(this.buttonOK);
			base.FormBorderStyle = FormBorderStyle.FixedDialog;
			base.Icon = (global::System.Drawing.Icon)componentResourceManager.GetObject("$this.Icon");
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.Name = "DialogOptionsLive";
			base.ShowInTaskbar = false;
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

		private CheckBox UseUCS;
	}
}
