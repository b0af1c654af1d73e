/*
 * Shows a message in a fixed dialog whose height follows its text. The two constructors that take
 * text set the title and message and then call ShowDialog, so they return only after the user
 * closes the box. The empty constructor leaves showing to the caller. Setting ShowText wraps the
 * text at the label's width, then moves the OK button and the window's bottom edge to fit it.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Evbedex.GUI
{
	/// <summary>
	/// A message with an OK button.  Given its text, it shows itself at once (modal);
	/// without, the caller sets Text and ShowText and shows it.
	/// </summary>
	public class InformationForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label textLabel;
		private System.Windows.Forms.Button okButton;
		private System.ComponentModel.Container components = null;

		public InformationForm()
		{
			InitializeComponent();
		}

		public InformationForm(string text) : this(text, "MidaDor Search")
		{
		}

		public InformationForm(string text, string title)
		{
			InitializeComponent();
			this.Text = title;
			this.ShowText = text;
			this.ShowDialog();
		}

		/// <summary>
		/// The message shown in the box.
		/// </summary>
		public string ShowText
		{
			get { return this.textLabel.Text; }
			set
			{
				this.textLabel.Text = value;
				// With the width fixed and the height 0, WordBreak wraps the text at the label's
				// width. The wrapped height plus 8 pixels of margin becomes the label's height.
				this.textLabel.Height = TextRenderer.MeasureText(value, this.textLabel.Font, new Size(this.textLabel.Width, 0), TextFormatFlags.WordBreak).Height + 8;
				// For example, a wrapped height of 39 makes the label 47 high, ending at 63. The
				// button's top is then 71 and its bottom 95, so the client height becomes 107.
				this.okButton.Top = this.textLabel.Bottom + 8;
				this.ClientSize = new Size(this.ClientSize.Width, this.okButton.Bottom + 12);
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
			this.SuspendLayout();
			// textLabel
			this.textLabel.Location = new System.Drawing.Point(16, 16);
			this.textLabel.Size = new System.Drawing.Size(400, 144);
			this.textLabel.TabIndex = 1;
			// okButton
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(176, 168);
			this.okButton.Size = new System.Drawing.Size(80, 24);
			this.okButton.TabIndex = 0;
			this.okButton.Text = "OK";
			// InformationForm
			this.AcceptButton = this.okButton;
			this.CancelButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(432, 204);
			this.Controls.Add(this.textLabel);
			this.Controls.Add(this.okButton);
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
