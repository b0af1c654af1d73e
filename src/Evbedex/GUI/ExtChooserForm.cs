/*
 * Builds the checked list from a fixed txt entry plus every extension named in the text of
 * Constants.regSupportedContent. Each entry is checked according to the Extensions string it is
 * given, and GetExtensions joins the checked entries in list order.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Evbedex.GUI
{
	/// <summary>
	/// Lists the file types the program can index, with check boxes: text files and the
	/// types of Constants.regSupportedContent.  GetExtensions gives the checked ones in the
	/// form of the registry's Extensions value (".txt .pdf .htm"), which the engine reads.
	/// </summary>
	public class ExtChooserForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label textLabel;
		private System.Windows.Forms.CheckedListBox typeList;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// All types checked (first start).
		/// </summary>
		public ExtChooserForm() : this(null)
		{
		}

		/// <summary>
		/// The types in the registry's Extensions value checked.
		/// </summary>
		public ExtChooserForm(string extensions)
		{
			InitializeComponent();
			// Normalises to space-separated names padded at both ends, so only whole names match:
			// ".TXT,.pdf" becomes "  txt pdf ", which holds " txt " and " pdf ", while " htm "
			// would not match " html ". A null value becomes "", and the null checks below check
			// every type.
			string chosen = " " + Regex.Replace((extensions + "").ToLower(), @"[\s,.]+", " ") + " ";
			this.AddType("txt", extensions == null || chosen.IndexOf(" txt ") >= 0);
			// Matches a literal backslash-dot followed by word characters in the pattern's source
			// text, so "\.pdf" yields "pdf".
			foreach (Match m in Regex.Matches(Constants.regSupportedContent.ToString(), @"\\\.(\w+)"))
			{
				string ext = m.Groups[1].Value;
				this.AddType(ext, extensions == null || chosen.IndexOf(" " + ext + " ") >= 0);
			}
		}

		private void AddType(string ext, bool check)
		{
			this.typeList.Items.Add("." + ext, check);
		}

		public string GetExtensions()
		{
			// CheckedItems are the "."-prefixed strings added by AddType, in list order. With
			// nothing checked, the result is "".
			string[] types = new string[this.typeList.CheckedItems.Count];
			this.typeList.CheckedItems.CopyTo(types, 0);
			return String.Join(" ", types);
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
			this.typeList = new System.Windows.Forms.CheckedListBox();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// textLabel
			this.textLabel.Location = new System.Drawing.Point(16, 16);
			this.textLabel.Size = new System.Drawing.Size(248, 32);
			this.textLabel.Text = "Check the types of files that MidaDor Search should index.";
			// typeList
			this.typeList.CheckOnClick = true;
			this.typeList.Location = new System.Drawing.Point(16, 52);
			this.typeList.Size = new System.Drawing.Size(248, 184);
			this.typeList.TabIndex = 0;
			// okButton
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(88, 248);
			this.okButton.Size = new System.Drawing.Size(80, 24);
			this.okButton.TabIndex = 1;
			this.okButton.Text = "OK";
			// cancelButton
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(184, 248);
			this.cancelButton.Size = new System.Drawing.Size(80, 24);
			this.cancelButton.TabIndex = 2;
			this.cancelButton.Text = "Cancel";
			// ExtChooserForm
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(280, 284);
			this.Controls.Add(this.textLabel);
			this.Controls.Add(this.typeList);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Select File Types";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
