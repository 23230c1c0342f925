/*
 * Shows the plug-in's title and build version, with the download link hidden unless LorderoPlugin
 * reports a newer version. The website, support and download links share one click handler, which
 * opens the URL stored in the clicked link's Tag.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace LiveSyncForAutoCAD
{
	/// <summary>
	/// The plug-in's name and version, the web site and support links, and the download link when
	/// a newer version is published.
	/// </summary>
	public class DialogAbout : Form
	{
		public DialogAbout()
		{
			InitializeComponent();
			this.lblVersion.Text = "Version " + LorderoPlugin.AssemblyBuildVersion;
			this.linkDownload.Visible = LorderoPlugin.IsNewerPluginAvailable;
		}

		private void link_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// The Tag must hold a string URL, as InitializeComponent sets it. UseShellExecute
			// makes the shell open the URL with its default handler instead of running it as a
			// program.
			Process.Start(new ProcessStartInfo((string)((LinkLabel)sender).Tag) { UseShellExecute = true });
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
			ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(DialogAbout));
			this.buttonOK = new Button();
			this.label3 = new Label();
			this.lblVersion = new Label();
			this.linkWebsite = new LinkLabel();
			this.linkSupport = new LinkLabel();
			this.linkDownload = new LinkLabel();
			base.SuspendLayout();
			this.buttonOK.DialogResult = DialogResult.OK;
			this.buttonOK.Location = new Point(95, 160);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new Size(95, 23);
			this.buttonOK.TabIndex = 21;
			this.buttonOK.Text = "OK";
			this.buttonOK.UseVisualStyleBackColor = true;
			this.label3.AutoSize = true;
			this.label3.Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Bold, GraphicsUnit.Point, 238);
			this.label3.Location = new Point(12, 12);
			this.label3.Name = "label3";
			this.label3.Size = new Size(260, 20);
			this.label3.TabIndex = 26;
			this.label3.Text = "Lordero LiveSync for AutoCAD";
			this.lblVersion.AutoSize = true;
			this.lblVersion.Location = new Point(16, 45);
			this.lblVersion.Name = "lblVersion";
			this.lblVersion.Size = new Size(120, 13);
			this.lblVersion.TabIndex = 27;
			this.linkWebsite.AutoSize = true;
			this.linkWebsite.Location = new Point(16, 75);
			this.linkWebsite.Name = "linkWebsite";
			this.linkWebsite.Size = new Size(120, 13);
			this.linkWebsite.TabIndex = 28;
			this.linkWebsite.Tag = LorderoPlugin.URL_LORDERO_WWW;
			this.linkWebsite.Text = "Lordero web site";
			this.linkWebsite.LinkClicked += this.link_LinkClicked;
			this.linkSupport.AutoSize = true;
			this.linkSupport.Location = new Point(16, 98);
			this.linkSupport.Name = "linkSupport";
			this.linkSupport.Size = new Size(120, 13);
			this.linkSupport.TabIndex = 29;
			this.linkSupport.Tag = LorderoPlugin.URL_PUGIN_SUPPORT;
			this.linkSupport.Text = "Support";
			this.linkSupport.LinkClicked += this.link_LinkClicked;
			this.linkDownload.AutoSize = true;
			this.linkDownload.Location = new Point(16, 121);
			this.linkDownload.Name = "linkDownload";
			this.linkDownload.Size = new Size(200, 13);
			this.linkDownload.TabIndex = 30;
			this.linkDownload.Tag = LorderoPlugin.URL_PUGIN_DOWNLOAD;
			this.linkDownload.Text = "A newer version is available: download";
			this.linkDownload.LinkClicked += this.link_LinkClicked;
			base.AutoScaleDimensions = new SizeF(96f, 96f);
			base.AutoScaleMode = AutoScaleMode.Dpi;
			this.AutoSize = true;
			base.ClientSize = new Size(284, 196);
			base.Controls.Add(this.linkDownload);
			base.Controls.Add(this.linkSupport);
			base.Controls.Add(this.linkWebsite);
			base.Controls.Add(this.lblVersion);
			base.Controls.Add(this.label3);
			base.Controls.Add(this.buttonOK);
			base.FormBorderStyle = FormBorderStyle.FixedDialog;
			base.Icon = (global::System.Drawing.Icon)componentResourceManager.GetObject("$this.Icon");
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.Name = "DialogAbout";
			base.ShowInTaskbar = false;
			this.Text = "About Lordero LiveSync";
			base.ResumeLayout(false);
			base.PerformLayout();
		}

		private IContainer components;

		private Button buttonOK;

		private Label label3;

		private Label lblVersion;

		private LinkLabel linkWebsite;

		private LinkLabel linkSupport;

		private LinkLabel linkDownload;
	}
}
