using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Evbedex.GUI
{
	/// <summary>
	/// The tray icon's small search box.  Its Search button hides it and raises SearchClicked
	/// with the query as the sender.
	/// </summary>
	public class MiniQueryForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox queryBox;
		private System.Windows.Forms.Button searchButton;
		private System.Windows.Forms.Timer showTimer;
		private System.ComponentModel.IContainer components;

		public event EventHandler SearchClicked;

		public MiniQueryForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Shows the box beside the taskbar after the given milliseconds, unless cancelled
		/// first (a double click on the tray icon opens the main window instead).
		/// </summary>
		public void DelayedShow(int delay)
		{
			this.showTimer.Stop();
			this.showTimer.Interval = delay;
			this.showTimer.Start();
		}

		public void CancelDelayShow()
		{
			this.showTimer.Stop();
		}

		/// <summary>
		/// Moves the box to the corner of the screen next to the taskbar.
		/// </summary>
		public void HugTaskbar()
		{
			Rectangle area = Screen.PrimaryScreen.WorkingArea;
			this.Location = new Point(area.Right - this.Width, area.Bottom - this.Height);
		}

		// The form takes its final size when first loaded.
		protected override void OnLoad(System.EventArgs e)
		{
			base.OnLoad(e);
			this.HugTaskbar();
		}

		private void OnShowTimer_Tick(object sender, System.EventArgs e)
		{
			this.showTimer.Stop();
			this.HugTaskbar();
			this.Show();
			this.Activate();
			this.queryBox.Focus();
		}

		private void OnSearchButton_Click(object sender, System.EventArgs e)
		{
			this.Hide();
			if (this.SearchClicked != null)
			{
				this.SearchClicked(this.queryBox.Text, e);
			}
		}

		// The box is kept for the next click on the tray icon.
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
			this.components = new System.ComponentModel.Container();
			this.queryBox = new System.Windows.Forms.TextBox();
			this.searchButton = new System.Windows.Forms.Button();
			this.showTimer = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// queryBox
			this.queryBox.Location = new System.Drawing.Point(8, 10);
			this.queryBox.Size = new System.Drawing.Size(200, 20);
			this.queryBox.TabIndex = 0;
			// searchButton
			this.searchButton.Location = new System.Drawing.Point(216, 8);
			this.searchButton.Size = new System.Drawing.Size(64, 24);
			this.searchButton.TabIndex = 1;
			this.searchButton.Text = "Search";
			this.searchButton.Click += new System.EventHandler(this.OnSearchButton_Click);
			// showTimer
			this.showTimer.Tick += new System.EventHandler(this.OnShowTimer_Tick);
			// MiniQueryForm
			this.AcceptButton = this.searchButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(288, 40);
			this.Controls.Add(this.queryBox);
			this.Controls.Add(this.searchButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "MidaDor Quick Query";
			this.TopMost = true;
			this.ResumeLayout(false);
		}
		#endregion
	}
}
