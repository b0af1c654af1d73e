using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Evbedex.GUI
{
	/// <summary>
	/// Summary description for emailOptionsForm.
	/// </summary>
	public class emailOptionsForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage officeTab;
		private System.Windows.Forms.TabPage oeTab;
		private System.Windows.Forms.TabPage eudoraTab;
		private System.Windows.Forms.TabPage netscapeTab;
		private System.Windows.Forms.CheckBox checkBox1;
		private System.Windows.Forms.TreeView treeView1;
		private System.ComponentModel.Container components = null;

		public emailOptionsForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.officeTab = new System.Windows.Forms.TabPage();
			this.treeView1 = new System.Windows.Forms.TreeView();
			this.checkBox1 = new System.Windows.Forms.CheckBox();
			this.oeTab = new System.Windows.Forms.TabPage();
			this.eudoraTab = new System.Windows.Forms.TabPage();
			this.netscapeTab = new System.Windows.Forms.TabPage();
			this.tabControl1.SuspendLayout();
			this.officeTab.SuspendLayout();
			this.SuspendLayout();
			// 
			// tabControl1
			// 
			this.tabControl1.Controls.Add(this.officeTab);
			this.tabControl1.Controls.Add(this.oeTab);
			this.tabControl1.Controls.Add(this.eudoraTab);
			this.tabControl1.Controls.Add(this.netscapeTab);
			this.tabControl1.Location = new System.Drawing.Point(24, 40);
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new System.Drawing.Size(392, 360);
			this.tabControl1.TabIndex = 0;
			// 
			// officeTab
			// 
			this.officeTab.Controls.Add(this.treeView1);
			this.officeTab.Controls.Add(this.checkBox1);
			this.officeTab.Location = new System.Drawing.Point(4, 22);
			this.officeTab.Name = "officeTab";
			this.officeTab.Size = new System.Drawing.Size(384, 334);
			this.officeTab.TabIndex = 0;
			this.officeTab.Text = "Office";
			// 
			// treeView1
			// 
			this.treeView1.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(192)), ((System.Byte)(255)), ((System.Byte)(192)));
			this.treeView1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.treeView1.CheckBoxes = true;
			this.treeView1.ImageIndex = -1;
			this.treeView1.Location = new System.Drawing.Point(64, 80);
			this.treeView1.Name = "treeView1";
			this.treeView1.Nodes.AddRange(new System.Windows.Forms.TreeNode[] {
																				  new System.Windows.Forms.TreeNode("A node", new System.Windows.Forms.TreeNode[] {
																																									  new System.Windows.Forms.TreeNode("A child node", new System.Windows.Forms.TreeNode[] {
																																																															 new System.Windows.Forms.TreeNode("An even more child mode")})})});
			this.treeView1.PathSeparator = ":";
			this.treeView1.SelectedImageIndex = -1;
			this.treeView1.ShowRootLines = false;
			this.treeView1.Size = new System.Drawing.Size(232, 224);
			this.treeView1.TabIndex = 1;
			// 
			// checkBox1
			// 
			this.checkBox1.Location = new System.Drawing.Point(24, 24);
			this.checkBox1.Name = "checkBox1";
			this.checkBox1.Size = new System.Drawing.Size(136, 24);
			this.checkBox1.TabIndex = 0;
			this.checkBox1.Text = "Index Outlook Mail";
			// 
			// oeTab
			// 
			this.oeTab.Location = new System.Drawing.Point(4, 22);
			this.oeTab.Name = "oeTab";
			this.oeTab.Size = new System.Drawing.Size(384, 334);
			this.oeTab.TabIndex = 1;
			this.oeTab.Text = "Office Express";
			// 
			// eudoraTab
			// 
			this.eudoraTab.Location = new System.Drawing.Point(4, 22);
			this.eudoraTab.Name = "eudoraTab";
			this.eudoraTab.Size = new System.Drawing.Size(384, 334);
			this.eudoraTab.TabIndex = 2;
			this.eudoraTab.Text = "Eudora";
			// 
			// netscapeTab
			// 
			this.netscapeTab.Location = new System.Drawing.Point(4, 22);
			this.netscapeTab.Name = "netscapeTab";
			this.netscapeTab.Size = new System.Drawing.Size(384, 334);
			this.netscapeTab.TabIndex = 3;
			this.netscapeTab.Text = "Netscape";
			// 
			// emailOptionsForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(192)), ((System.Byte)(255)), ((System.Byte)(192)));
			this.ClientSize = new System.Drawing.Size(496, 502);
			this.Controls.Add(this.tabControl1);
			this.Name = "emailOptionsForm";
			this.Text = "Email Options";
			this.tabControl1.ResumeLayout(false);
			this.officeTab.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
