using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Evbedex.GUI
{
	/// <summary>
	/// Tells the user, when the main window is closed while the tray icon is on, that the
	/// program goes on running; a check box says whether to show it again.
	/// </summary>
	public class CloseNoticeForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label textLabel;
		private System.Windows.Forms.CheckBox showAgainBox;
		private System.Windows.Forms.Button okButton;
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Raised when the "show again" box changes; the sender is the form.
		/// </summary>
		public event EventHandler ShowAgainChangedEvent;

		public CloseNoticeForm(bool showAgain)
		{
			InitializeComponent();
			this.showAgainBox.Checked = showAgain;
			this.showAgainBox.CheckedChanged += new System.EventHandler(this.OnShowAgainBox_CheckedChanged);
		}

		public bool ShowAgain
		{
			get { return this.showAgainBox.Checked; }
			set { this.showAgainBox.Checked = value; }
		}

		/// <summary>
		/// Shows the notice unless the user asked not to see it again.
		/// </summary>
		public void ConditionalShow()
		{
			if (this.ShowAgain)
			{
				this.Show();
			}
		}

		private void OnShowAgainBox_CheckedChanged(object sender, System.EventArgs e)
		{
			if (this.ShowAgainChangedEvent != null)
			{
				this.ShowAgainChangedEvent(this, e);
			}
		}

		private void OnOkButton_Click(object sender, System.EventArgs e)
		{
			this.Hide();
		}

		// The notice is kept for the next close of the main window.
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (e.CloseReason == CloseReason.UserClosing)
			{
				e.Cancel = true;
				this.Hide();
			}
			base.OnFormClosing(e);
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
			this.showAgainBox = new System.Windows.Forms.CheckBox();
			this.okButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// textLabel
			this.textLabel.Location = new System.Drawing.Point(16, 16);
			this.textLabel.Size = new System.Drawing.Size(360, 64);
			this.textLabel.Text = "MidaDor Search is still running and keeps your index up to date.  To open it again, click its icon in the notification area of the taskbar.  To exit, right-click the icon and choose Exit.";
			// showAgainBox
			this.showAgainBox.Location = new System.Drawing.Point(16, 88);
			this.showAgainBox.Size = new System.Drawing.Size(240, 24);
			this.showAgainBox.TabIndex = 1;
			this.showAgainBox.Text = "Show this message again";
			// okButton
			this.okButton.Location = new System.Drawing.Point(296, 88);
			this.okButton.Size = new System.Drawing.Size(80, 24);
			this.okButton.TabIndex = 0;
			this.okButton.Text = "OK";
			this.okButton.Click += new System.EventHandler(this.OnOkButton_Click);
			// CloseNoticeForm
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(392, 124);
			this.Controls.Add(this.textLabel);
			this.Controls.Add(this.showAgainBox);
			this.Controls.Add(this.okButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "MidaDor Search is still running";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
