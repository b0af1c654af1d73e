using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Evbedex.GUI
{
	/// <summary>
	/// The yellow box that shows the progress messages while the index is moved;
	/// the main window closes it when the move is done.
	/// </summary>
	public class MoveIndexInfoForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label textLabel;
		private System.ComponentModel.Container components = null;

		public MoveIndexInfoForm(string text)
		{
			InitializeComponent();
			this.SetText(text);
		}

		public void SetText(string text)
		{
			this.textLabel.Text = text;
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
			this.SuspendLayout();
			// textLabel
			this.textLabel.Location = new System.Drawing.Point(16, 16);
			this.textLabel.Size = new System.Drawing.Size(328, 40);
			this.textLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// MoveIndexInfoForm
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(255)), ((System.Byte)(255)), ((System.Byte)(192)));
			this.ClientSize = new System.Drawing.Size(360, 72);
			this.ControlBox = false;
			this.Controls.Add(this.textLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Moving the Index";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
