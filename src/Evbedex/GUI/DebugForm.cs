/*
 * Shows one read-only, multiline text box with both scroll bars that fills a sizable window, so
 * its text can be scrolled and copied but not edited.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Evbedex.GUI
{
	/// <summary>
	/// The debug window: a read-only text area for trace output.
	/// </summary>
	public class DebugForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Docked to fill the form, so it resizes with the window.
		/// </summary>
		private System.Windows.Forms.TextBox traceBox;
		private System.ComponentModel.Container components = null;

		public DebugForm()
		{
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
		private void InitializeComponent()
		{
			this.traceBox = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// traceBox
			this.traceBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.traceBox.Multiline = true;
			this.traceBox.ReadOnly = true;
			this.traceBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			// DebugForm
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(480, 320);
			this.Controls.Add(this.traceBox);
			this.Text = "MidaDor Search Debug";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
