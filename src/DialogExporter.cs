/*
 * The constructor loads the stored OptionsExporter from the registry and copies it into the
 * checkboxes. The caller is expected to fill in the file name and folder through InitFileDialog,
 * then show the form modally. Export opens the save dialog. Only if a path is accepted are the
 * checkbox states and the path copied back into that same options object and written to the
 * registry. The caller then reads the result through GetExportingOptions.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace LiveSyncForAutoCAD
{
	/// <summary>
	/// COLLADA export options, remembered in the registry, then the file to write. Cancelling the
	/// file dialog cancels the export.
	/// </summary>
	public class DialogExporter : Form
	{
		public DialogExporter()
		{
			InitializeComponent();
			this.Text = "Lordero LiveSync v" + LorderoPlugin.AssemblyBuildVersion;
			// Loading has to come before the checkboxes are set, since they mirror the loaded
			// values.
			this.options.LoadFromRegistry();
			this.CollectTextures.Checked = this.options.CollectTextures;
			this.ExportNodes.Checked = this.options.ExportNodes;
			this.OptimizeGeometry.Checked = this.options.OptimizeGeometry;
			this.ColorAsMaterial.Checked = this.options.ColorAsMaterial;
			this.UseUCS.Checked = this.options.UseUCS;
		}

		public SaveFileDialog SaveFileDialog { get; private set; }

		/// <summary>
		/// This takes effect only if it is called before Export is clicked, because the save dialog
		/// reads these values when it opens.
		/// </summary>
		public void InitFileDialog(string fileName, string folder)
		{
			this.SaveFileDialog.FileName = fileName;
			this.SaveFileDialog.InitialDirectory = folder;
		}

		/// <summary>
		/// Copies the checkboxes and the save dialog's file name into the one options instance and
		/// returns that same instance. Each call therefore overwrites what earlier callers hold.
		/// Before a path is accepted, FilePath is whatever InitFileDialog set, or empty.
		/// DialogExporterEx overrides this method to add MaxFacetRes.
		/// </summary>
		public virtual OptionsExporter GetExportingOptions()
		{
			this.options.CollectTextures = this.CollectTextures.Checked;
			this.options.ExportNodes = this.ExportNodes.Checked;
			this.options.OptimizeGeometry = this.OptimizeGeometry.Checked;
			this.options.ColorAsMaterial = this.ColorAsMaterial.Checked;
			this.options.UseUCS = this.UseUCS.Checked;
			this.options.FilePath = this.SaveFileDialog.FileName;
			return this.options;
		}

		private void buttonOK_Click(object sender, EventArgs e)
		{
			// The Export button has no DialogResult of its own, so the modal form stays open until
			// this handler assigns one. Assigning Cancel closes the form without touching the
			// registry.
			if (this.SaveFileDialog.ShowDialog(this) != DialogResult.OK)
			{
				this.DialogResult = DialogResult.Cancel;
				return;
			}
			// Options are saved only once a file has been chosen, so a cancelled export leaves the
			// stored settings unchanged.
			this.GetExportingOptions().SaveToRegistry();
			this.DialogResult = DialogResult.OK;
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
			ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(DialogExporter));
			this.buttonOK = new Button();
			this.button2 = new Button();
			this.label3 = new Label();
			this.toolTip1 = new ToolTip(this.components);
			this.CollectTextures = new CheckBox();
			this.ExportNodes = new CheckBox();
			this.OptimizeGeometry = new CheckBox();
			this.ColorAsMaterial = new CheckBox();
			this.UseUCS = new CheckBox();
			this.SaveFileDialog = new SaveFileDialog();
			base.SuspendLayout();
			this.buttonOK.Location = new Point(41, 190);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new Size(95, 23);
			this.buttonOK.TabIndex = 21;
			this.buttonOK.Text = "Export";
			this.buttonOK.UseVisualStyleBackColor = true;
			this.buttonOK.Click += this.buttonOK_Click;
			this.button2.DialogResult = DialogResult.Cancel;
			this.button2.Location = new Point(151, 190);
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
			this.label3.Text = "Lordero COLLADA export";
			this.CollectTextures.AutoSize = true;
			this.CollectTextures.Location = new Point(16, 59);
			this.CollectTextures.Name = "CollectTextures";
			this.CollectTextures.Size = new Size(125, 17);
			this.CollectTextures.TabIndex = 28;
			this.CollectTextures.Text = "Collect textures";
			this.toolTip1.SetToolTip(this.CollectTextures, "Copy the textures into a folder beside the file.");
			this.ExportNodes.AutoSize = true;
			this.ExportNodes.Location = new Point(16, 82);
			this.ExportNodes.Name = "ExportNodes";
			this.ExportNodes.Size = new Size(125, 17);
			this.ExportNodes.TabIndex = 29;
			this.ExportNodes.Text = "Export nodes";
			this.toolTip1.SetToolTip(this.ExportNodes, "Write a node with the transform of each object.");
			this.OptimizeGeometry.AutoSize = true;
			this.OptimizeGeometry.Location = new Point(16, 105);
			this.OptimizeGeometry.Name = "OptimizeGeometry";
			this.OptimizeGeometry.Size = new Size(125, 17);
			this.OptimizeGeometry.TabIndex = 30;
			this.OptimizeGeometry.Text = "Optimize geometries";
			this.toolTip1.SetToolTip(this.OptimizeGeometry, "Weld identical vertices.");
			this.ColorAsMaterial.AutoSize = true;
			this.ColorAsMaterial.Location = new Point(16, 128);
			this.ColorAsMaterial.Name = "ColorAsMaterial";
			this.ColorAsMaterial.Size = new Size(124, 17);
			this.ColorAsMaterial.TabIndex = 31;
			this.ColorAsMaterial.Text = "Use color as material";
			this.toolTip1.SetToolTip(this.ColorAsMaterial, "Use color value as the material name for un-textured materials.");
			this.UseUCS.AutoSize = true;
			this.UseUCS.Location = new Point(16, 151);
			this.UseUCS.Name = "UseUCS";
			this.UseUCS.Size = new Size(106, 17);
			this.UseUCS.TabIndex = 32;
			this.UseUCS.Text = "Use current UCS";
			this.toolTip1.SetToolTip(this.UseUCS, "Use current UCS.");
			this.SaveFileDialog.DefaultExt = "dae";
			this.SaveFileDialog.Filter = "COLLADA (*.dae)|*.dae";
			this.SaveFileDialog.Title = "Export as COLLADA file";
			base.AutoScaleDimensions = new SizeF(96f, 96f);
			base.AutoScaleMode = AutoScaleMode.Dpi;
			this.AutoSize = true;
			base.ClientSize = new Size(284, 226);
			base.Controls.Add(this.UseUCS);
			base.Controls.Add(this.ColorAsMaterial);
			base.Controls.Add(this.OptimizeGeometry);
			base.Controls.Add(this.ExportNodes);
			base.Controls.Add(this.CollectTextures);
			base.Controls.Add(this.label3);
			base.Controls.Add(this.button2);
			base.Controls.Add(this.buttonOK);
			base.FormBorderStyle = FormBorderStyle.FixedDialog;
			base.Icon = (global::System.Drawing.Icon)componentResourceManager.GetObject("$this.Icon");
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.Name = "DialogExporter";
			base.ShowInTaskbar = false;
			base.ResumeLayout(false);
			base.PerformLayout();
		}

		/// <summary>
		/// This single instance is filled from the registry at construction and updated in place by
		/// GetExportingOptions.
		/// </summary>
		private OptionsExporter options = new OptionsExporter();

		private IContainer components;

		/// <summary>
		/// Both buttons are protected so that DialogExporterEx can move them below the controls it
		/// adds.
		/// </summary>
		protected Button buttonOK;

		protected Button button2;

		private Label label3;

		private ToolTip toolTip1;

		private CheckBox CollectTextures;

		private CheckBox ExportNodes;

		private CheckBox OptimizeGeometry;

		private CheckBox ColorAsMaterial;

		private CheckBox UseUCS;
	}
}
