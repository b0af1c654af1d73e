/*
 * Opens a file named relative to the program's startup folder and shows it read-only in a rich
 * text box. It is loaded as RTF when it begins with {\rtf and as plain text otherwise. A missing
 * file is reported inside the box instead of failing.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Evbedex.GUI
{
	/// <summary>
	/// Shows a text or RTF file kept beside the program (Help > License).
	/// </summary>
	public class ViewRtfForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.RichTextBox viewBox;
		private System.Windows.Forms.Button closeButton;
		private System.ComponentModel.Container components = null;

		public ViewRtfForm(string title, string file)
		{
			InitializeComponent();
			this.Text = title;
			string path = Path.Combine(Application.StartupPath, file);
			if (!File.Exists(path))
			{
				this.viewBox.Text = "The file " + path + " cannot be found.";
				return;
			}
			string text = File.ReadAllText(path, Encoding.Default);
			// Only a file that starts exactly with {\rtf, with no leading white space, is taken as
			// RTF.
			if (text.StartsWith(@"{\rtf"))
			{
				this.viewBox.Rtf = text;
			}
			else
			{
				this.viewBox.Text = text;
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
			this.viewBox = new System.Windows.Forms.RichTextBox();
			this.closeButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// viewBox
			this.viewBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.viewBox.Location = new System.Drawing.Point(8, 8);
			this.viewBox.ReadOnly = true;
			this.viewBox.Size = new System.Drawing.Size(496, 360);
			this.viewBox.TabIndex = 1;
			// closeButton
			this.closeButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.closeButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.closeButton.Location = new System.Drawing.Point(424, 376);
			this.closeButton.Size = new System.Drawing.Size(80, 24);
			this.closeButton.TabIndex = 0;
			this.closeButton.Text = "Close";
			// ViewRtfForm
			this.AcceptButton = this.closeButton;
			this.CancelButton = this.closeButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(512, 408);
			this.Controls.Add(this.viewBox);
			this.Controls.Add(this.closeButton);
			this.MinimizeBox = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.ResumeLayout(false);
		}
		#endregion
	}
}
