/*
 * Takes a new folder for the index, typed or picked with a folder browser, and checks it when OK
 * is clicked. A folder that does not exist, or that resolves to the current one, brings a message
 * and leaves the dialog open. Otherwise the path goes into DirectoryPath and the dialog closes
 * with OK.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

namespace Evbedex.GUI
{
	/// <summary>
	/// Asks for the folder to move the index to.  OK is refused for a folder that does not
	/// exist or that already holds the index; DirectoryPath is "" unless OK was accepted.
	/// </summary>
	public class MoveIndexForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label currentLabel;
		private System.Windows.Forms.TextBox currentPathBox;
		private System.Windows.Forms.Label newLabel;
		private System.Windows.Forms.TextBox newPathBox;
		private System.Windows.Forms.Button browseButton;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private System.ComponentModel.Container components = null;
		private string currentPath;
		private string directoryPath = "";

		public MoveIndexForm(string currentPath)
		{
			InitializeComponent();
			this.currentPath = currentPath;
			this.currentPathBox.Text = currentPath;
		}

		/// <summary>
		/// The folder chosen for the index.
		/// </summary>
		public string DirectoryPath
		{
			get { return this.directoryPath; }
		}

		private void OnBrowseButton_Click(object sender, System.EventArgs e)
		{
			FolderBrowserDialog dialog = new FolderBrowserDialog();
			dialog.Description = "Choose the folder for the index.";
			// The browser opens at whatever is in the box, so a typed path becomes its starting
			// point.
			dialog.SelectedPath = this.newPathBox.Text;
			if (dialog.ShowDialog(this) == DialogResult.OK)
			{
				this.newPathBox.Text = dialog.SelectedPath;
			}
			dialog.Dispose();
		}

		private void OnOkButton_Click(object sender, System.EventArgs e)
		{
			string path = this.newPathBox.Text;
			// An empty box also fails this test and gets the "does not exist" message.
			if (!Directory.Exists(path))
			{
				new InformationForm("The folder \"" + path + "\" does not exist.  Choose an existing folder for the index.", "Move Index").Dispose();
			}
			else if (String.Compare(Path.GetFullPath(path).TrimEnd('\\', '/'), Path.GetFullPath(this.currentPath).TrimEnd('\\', '/'), true) == 0)
			{
				// Reached when both paths are the same after being made full, stripped of trailing
				// slashes and compared ignoring case, so "C:\Index\" and "c:\index" count as one
				// folder.
				new InformationForm("The index is already in \"" + path + "\".  Choose another folder.", "Move Index").Dispose();
			}
			else
			{
				this.directoryPath = path;
				// okButton has no DialogResult of its own, so only this line closes the dialog on
				// OK, and a refused path keeps it open.
				this.DialogResult = DialogResult.OK;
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
			this.currentLabel = new System.Windows.Forms.Label();
			this.currentPathBox = new System.Windows.Forms.TextBox();
			this.newLabel = new System.Windows.Forms.Label();
			this.newPathBox = new System.Windows.Forms.TextBox();
			this.browseButton = new System.Windows.Forms.Button();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// currentLabel
			this.currentLabel.Location = new System.Drawing.Point(16, 16);
			this.currentLabel.Size = new System.Drawing.Size(360, 16);
			this.currentLabel.Text = "The index is now in this folder:";
			// currentPathBox
			this.currentPathBox.Location = new System.Drawing.Point(16, 36);
			this.currentPathBox.ReadOnly = true;
			this.currentPathBox.Size = new System.Drawing.Size(360, 20);
			this.currentPathBox.TabStop = false;
			// newLabel
			this.newLabel.Location = new System.Drawing.Point(16, 68);
			this.newLabel.Size = new System.Drawing.Size(360, 16);
			this.newLabel.Text = "Move it to this folder:";
			// newPathBox
			this.newPathBox.Location = new System.Drawing.Point(16, 88);
			this.newPathBox.Size = new System.Drawing.Size(272, 20);
			this.newPathBox.TabIndex = 0;
			// browseButton
			this.browseButton.Location = new System.Drawing.Point(296, 86);
			this.browseButton.Size = new System.Drawing.Size(80, 24);
			this.browseButton.TabIndex = 1;
			this.browseButton.Text = "&Browse...";
			this.browseButton.Click += new System.EventHandler(this.OnBrowseButton_Click);
			// okButton
			this.okButton.Location = new System.Drawing.Point(200, 128);
			this.okButton.Size = new System.Drawing.Size(80, 24);
			this.okButton.TabIndex = 2;
			this.okButton.Text = "OK";
			this.okButton.Click += new System.EventHandler(this.OnOkButton_Click);
			// cancelButton
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(296, 128);
			this.cancelButton.Size = new System.Drawing.Size(80, 24);
			this.cancelButton.TabIndex = 3;
			this.cancelButton.Text = "Cancel";
			// MoveIndexForm
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(392, 164);
			this.Controls.Add(this.currentLabel);
			this.Controls.Add(this.currentPathBox);
			this.Controls.Add(this.newLabel);
			this.Controls.Add(this.newPathBox);
			this.Controls.Add(this.browseButton);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Move Index";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
