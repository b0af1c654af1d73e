using System;
using System.Collections;
using System.Drawing;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

namespace Evbedex.GUI
{
	/// <summary>
	/// Shows the machine's local and network drives and their folders as a tree with check
	/// boxes.  Checking a folder checks all below it; GetSelectedDirectories gives the
	/// top-most checked folders (the indexer takes each with its subfolders).
	/// </summary>
	public class FolderChooserForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label textLabel;
		private System.Windows.Forms.TreeView folderTree;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private System.ComponentModel.Container components = null;
		private TreeNode firstChecked = null;

		/// <summary>
		/// "My Documents" checked (first start).
		/// </summary>
		public FolderChooserForm() : this(new string[] { Environment.GetFolderPath(Environment.SpecialFolder.Personal) })
		{
		}

		/// <summary>
		/// The given folders checked (none when null).
		/// </summary>
		public FolderChooserForm(string[] folders)
		{
			InitializeComponent();
			foreach (DriveInfo drive in DriveInfo.GetDrives())
			{
				if ((drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Network) && drive.IsReady)
				{
					this.folderTree.Nodes.Add(this.NewFolderNode(drive.Name, drive.RootDirectory.FullName, false));
				}
			}
			if (folders != null)
			{
				foreach (string folder in folders)
				{
					TreeNode node = this.FindNode(folder);
					if (node != null)
					{
						node.Checked = true;
						node.EnsureVisible();
						if (this.firstChecked == null)
						{
							this.firstChecked = node;
						}
					}
				}
			}
		}

		// The tree scrolls only once it is shown.
		protected override void OnLoad(System.EventArgs e)
		{
			base.OnLoad(e);
			if (this.firstChecked != null)
			{
				this.firstChecked.EnsureVisible();
			}
		}

		public string[] GetSelectedDirectories()
		{
			ArrayList list = new ArrayList();
			this.AddChecked(this.folderTree.Nodes, list);
			return (string[])list.ToArray(typeof(string));
		}

		private void AddChecked(TreeNodeCollection nodes, ArrayList list)
		{
			foreach (TreeNode node in nodes)
			{
				if (node.Checked && node.Tag != null)
				{
					list.Add(node.Tag);
				}
				else
				{
					this.AddChecked(node.Nodes, list);
				}
			}
		}

		// A folder's subfolders are read when it is first expanded; until then it holds an empty node.
		private TreeNode NewFolderNode(string name, string path, bool check)
		{
			TreeNode node = new TreeNode(name);
			node.Tag = path;
			node.Checked = check;
			node.Nodes.Add(new TreeNode(""));
			return node;
		}

		private void LoadSubfolders(TreeNode node)
		{
			if (node.Nodes.Count != 1 || node.Nodes[0].Tag != null)
			{
				return;
			}
			node.Nodes.Clear();
			string[] dirs;
			try
			{
				dirs = Directory.GetDirectories((string)node.Tag);
			}
			catch
			{
				return;	// not readable: no subfolders to show
			}
			Array.Sort(dirs);
			foreach (string dir in dirs)
			{
				node.Nodes.Add(this.NewFolderNode(Path.GetFileName(dir), dir, node.Checked));
			}
		}

		// Finds the node of a folder, reading the folders on its way.
		private TreeNode FindNode(string path)
		{
			char sep = Path.DirectorySeparatorChar;
			path = path.TrimEnd(sep);
			TreeNodeCollection nodes = this.folderTree.Nodes;
			for (int i = 0; i < nodes.Count; i++)
			{
				string nodePath = ((string)nodes[i].Tag).TrimEnd(sep);
				if (String.Compare(nodePath, path, true) == 0)
				{
					return nodes[i];
				}
				if (path.StartsWith(nodePath + sep, StringComparison.OrdinalIgnoreCase))
				{
					this.LoadSubfolders(nodes[i]);
					nodes = nodes[i].Nodes;
					i = -1;
				}
			}
			return null;
		}

		private void OnFolderTree_BeforeExpand(object sender, TreeViewCancelEventArgs e)
		{
			this.LoadSubfolders(e.Node);
		}

		// A check by the user goes down to all subfolders shown; an uncheck also clears the
		// folders above, so that the checked siblings stay chosen on their own.
		private void OnFolderTree_AfterCheck(object sender, TreeViewEventArgs e)
		{
			if (e.Action == TreeViewAction.Unknown)
			{
				return;
			}
			this.SetChecked(e.Node.Nodes, e.Node.Checked);
			if (!e.Node.Checked)
			{
				for (TreeNode parent = e.Node.Parent; parent != null; parent = parent.Parent)
				{
					parent.Checked = false;
				}
			}
		}

		private void SetChecked(TreeNodeCollection nodes, bool check)
		{
			foreach (TreeNode node in nodes)
			{
				node.Checked = check;
				this.SetChecked(node.Nodes, check);
			}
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
		private void InitializeComponent()
		{
			this.textLabel = new System.Windows.Forms.Label();
			this.folderTree = new System.Windows.Forms.TreeView();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// textLabel
			this.textLabel.Location = new System.Drawing.Point(16, 16);
			this.textLabel.Size = new System.Drawing.Size(360, 32);
			this.textLabel.Text = "Check the folders that MidaDor Search should index.  The folders inside a checked folder are indexed too.";
			// folderTree
			this.folderTree.CheckBoxes = true;
			this.folderTree.Location = new System.Drawing.Point(16, 52);
			this.folderTree.Size = new System.Drawing.Size(360, 304);
			this.folderTree.TabIndex = 0;
			this.folderTree.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this.OnFolderTree_BeforeExpand);
			this.folderTree.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.OnFolderTree_AfterCheck);
			// okButton
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(200, 368);
			this.okButton.Size = new System.Drawing.Size(80, 24);
			this.okButton.TabIndex = 1;
			this.okButton.Text = "OK";
			// cancelButton
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(296, 368);
			this.cancelButton.Size = new System.Drawing.Size(80, 24);
			this.cancelButton.TabIndex = 2;
			this.cancelButton.Text = "Cancel";
			// FolderChooserForm
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(392, 404);
			this.Controls.Add(this.textLabel);
			this.Controls.Add(this.folderTree);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Select Folders";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
