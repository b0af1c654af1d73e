/*
 * Asks a question in a fixed dialog sized to its text; each button closes it with its own
 * DialogResult. The constructor measures the wrapped text, puts both buttons below it and trims
 * the window. It then makes the named button both the Enter default and the focused control, while
 * Escape gives Cancel.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Evbedex.GUI
{
	/// <summary>
	/// A question answered with OK or Cancel; the caller names the default button.
	/// </summary>
	public class OkCancelForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label textLabel;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private System.ComponentModel.Container components = null;

		public OkCancelForm(string text, DialogResult defaultButton)
		{
			InitializeComponent();
			this.textLabel.Text = text;
			this.textLabel.Height = TextRenderer.MeasureText(text, this.textLabel.Font, new Size(this.textLabel.Width, 0), TextFormatFlags.WordBreak).Height + 8;
			// The chained assignment keeps both buttons on one row, 8 pixels below the label.
			this.okButton.Top = this.cancelButton.Top = this.textLabel.Bottom + 8;
			this.ClientSize = new Size(this.ClientSize.Width, this.okButton.Bottom + 12);
			// Any value other than OK, not just Cancel, makes Cancel the default.
			if (defaultButton == DialogResult.OK)
			{
				this.AcceptButton = this.okButton;
				this.ActiveControl = this.okButton;
			}
			else
			{
				this.AcceptButton = this.cancelButton;
				this.ActiveControl = this.cancelButton;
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
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// textLabel
			this.textLabel.Location = new System.Drawing.Point(16, 16);
			this.textLabel.Size = new System.Drawing.Size(400, 144);
			this.textLabel.TabIndex = 2;
			// okButton
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(128, 168);
			this.okButton.Size = new System.Drawing.Size(80, 24);
			this.okButton.TabIndex = 0;
			this.okButton.Text = "OK";
			// cancelButton
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(224, 168);
			this.cancelButton.Size = new System.Drawing.Size(80, 24);
			this.cancelButton.TabIndex = 1;
			this.cancelButton.Text = "Cancel";
			// OkCancelForm
			this.CancelButton = this.cancelButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(432, 204);
			this.Controls.Add(this.textLabel);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "MidaDor Search";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
