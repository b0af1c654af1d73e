/*
 * Builds an options dialog with four tabs named for mail clients. Only the Office tab has content:
 * a check box and a checkable tree with three fixed nested nodes. No handlers are attached and
 * nothing here reads the controls, so the form provides layout only.
 */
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
		private System.Windows.Forms.TabControl mailTabs;
		private System.Windows.Forms.TabPage officeTab;
		private System.Windows.Forms.TabPage oeTab;
		private System.Windows.Forms.TabPage eudoraTab;
		private System.Windows.Forms.TabPage netscapeTab;
		private System.Windows.Forms.CheckBox outlookMailBox;
		private System.Windows.Forms.TreeView officeTree;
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
			// Designer components are disposed only on a call from Dispose(), not from a
			// finalizer.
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
			this.mailTabs = new System.Windows.Forms.TabControl();
			this.officeTab = new System.Windows.Forms.TabPage();
			this.officeTree = new System.Windows.Forms.TreeView();
			this.outlookMailBox = new System.Windows.Forms.CheckBox();
			this.oeTab = new System.Windows.Forms.TabPage();
			this.eudoraTab = new System.Windows.Forms.TabPage();
			this.netscapeTab = new System.Windows.Forms.TabPage();
			this.mailTabs.SuspendLayout();
			this.officeTab.SuspendLayout();
			this.SuspendLayout();
			// 
			// mailTabs
			// 
			this.mailTabs.Controls.Add(this.officeTab);
			this.mailTabs.Controls.Add(this.oeTab);
			this.mailTabs.Controls.Add(this.eudoraTab);
			this.mailTabs.Controls.Add(this.netscapeTab);
			this.mailTabs.Location = new System.Drawing.Point(24, 40);
			this.mailTabs.Name = "mailTabs";
			this.mailTabs.SelectedIndex = 0;
			this.mailTabs.Size = new System.Drawing.Size(392, 360);
			this.mailTabs.TabIndex = 0;
			// 
			// officeTab
			// 
			this.officeTab.Controls.Add(this.officeTree);
			this.officeTab.Controls.Add(this.outlookMailBox);
			this.officeTab.Location = new System.Drawing.Point(4, 22);
			this.officeTab.Name = "officeTab";
			this.officeTab.Size = new System.Drawing.Size(384, 334);
			this.officeTab.TabIndex = 0;
			this.officeTab.Text = "Office";
			// 
			// officeTree
			// 
			this.officeTree.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(192)), ((System.Byte)(255)), ((System.Byte)(192)));
			this.officeTree.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.officeTree.CheckBoxes = true;
			this.officeTree.ImageIndex = -1;
			this.officeTree.Location = new System.Drawing.Point(64, 80);
			this.officeTree.Name = "officeTree";
			this.officeTree.Nodes.AddRange(new System.Windows.Forms.TreeNode[] {
																				  new System.Windows.Forms.TreeNode("A node", new System.Windows.Forms.TreeNode[] {
																																									  new System.Windows.Forms.TreeNode("A child node", new System.Windows.Forms.TreeNode[] {
																																																															 new System.Windows.Forms.TreeNode("An even more child mode")})})});
			this.officeTree.PathSeparator = ":";
			this.officeTree.SelectedImageIndex = -1;
			this.officeTree.ShowRootLines = false;
			this.officeTree.Size = new System.Drawing.Size(232, 224);
			this.officeTree.TabIndex = 1;
			// 
			// outlookMailBox
			// 
			this.outlookMailBox.Location = new System.Drawing.Point(24, 24);
			this.outlookMailBox.Name = "outlookMailBox";
			this.outlookMailBox.Size = new System.Drawing.Size(136, 24);
			this.outlookMailBox.TabIndex = 0;
			this.outlookMailBox.Text = "Index Outlook Mail";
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
			this.Controls.Add(this.mailTabs);
			this.Name = "emailOptionsForm";
			this.Text = "Email Options";
			this.mailTabs.ResumeLayout(false);
			this.officeTab.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
