/*
 * Shows the name, the version and a status line chosen from Notes.QuickCheck. With atStart it
 * hides both buttons, cuts the window down above their row and closes on a click anywhere.
 * Otherwise OK closes it as a dialog, and Register closes it with RegisterClicked set for the
 * caller to read afterwards.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Evbedex.GUI
{
	/// <summary>
	/// The About box: name, version and registration status.  At start it is shown for a
	/// few seconds without buttons and a click closes it; from the Help menu it has OK and Register.
	/// </summary>
	public class AboutForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label titleLabel;
		private System.Windows.Forms.Label versionLabel;
		private System.Windows.Forms.Label statusLabel;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button registerButton;
		private System.ComponentModel.Container components = null;
		private bool registerClicked = false;

		public AboutForm(bool atStart)
		{
			InitializeComponent();
			this.versionLabel.Text = "Version " + Constants.VersionBuild;
			// A status outside these four cases leaves the status label empty.
			switch (Notes.QuickCheck())
			{
				case Notes.UserNote.Registered:
					this.statusLabel.Text = "Registered to " + Notes.GetName + "\nSerial number " + Notes.GetSerialString;
					break;
				case Notes.UserNote.Eval:
					this.statusLabel.Text = "Evaluation copy";
					break;
				case Notes.UserNote.Pending:
					this.statusLabel.Text = "Registration is complete when MidaDor Search is restarted";
					break;
				case Notes.UserNote.None:
					this.statusLabel.Text = "The evaluation period has expired";
					break;
			}
			if (atStart)
			{
				this.okButton.Visible = false;
				this.registerButton.Visible = false;
				// A height of 128 ends above the buttons, whose row starts at y 132.
				this.ClientSize = new System.Drawing.Size(360, 128);
				this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
				this.ControlBox = false;
				this.ShowInTaskbar = false;
				this.TopMost = true;
				this.Click += new System.EventHandler(this.OnAbout_Click);
				// Labels take their own clicks, so each control added in InitializeComponent gets
				// the handler as well as the form.
				foreach (Control c in this.Controls)
				{
					c.Click += new System.EventHandler(this.OnAbout_Click);
				}
			}
		}

		/// <summary>
		/// True when the box was closed with its Register button.
		/// </summary>
		public bool RegisterClicked
		{
			get { return this.registerClicked; }
		}

		private void OnAbout_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void OnRegisterButton_Click(object sender, System.EventArgs e)
		{
			// The flag is set before Close because closing a modal form this way leaves
			// DialogResult as Cancel, and the caller cannot tell the two buttons apart from that
			// alone.
			this.registerClicked = true;
			this.Close();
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
			this.titleLabel = new System.Windows.Forms.Label();
			this.versionLabel = new System.Windows.Forms.Label();
			this.statusLabel = new System.Windows.Forms.Label();
			this.okButton = new System.Windows.Forms.Button();
			this.registerButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// titleLabel
			this.titleLabel.Font = new System.Drawing.Font("Arial", 16F, System.Drawing.FontStyle.Bold);
			this.titleLabel.Location = new System.Drawing.Point(16, 16);
			this.titleLabel.Size = new System.Drawing.Size(328, 32);
			this.titleLabel.Text = "MidaDor Search";
			this.titleLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// versionLabel
			this.versionLabel.Location = new System.Drawing.Point(16, 56);
			this.versionLabel.Size = new System.Drawing.Size(328, 20);
			this.versionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// statusLabel
			this.statusLabel.Location = new System.Drawing.Point(16, 84);
			this.statusLabel.Size = new System.Drawing.Size(328, 36);
			this.statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// okButton
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(88, 132);
			this.okButton.Size = new System.Drawing.Size(80, 24);
			this.okButton.TabIndex = 0;
			this.okButton.Text = "OK";
			// registerButton
			this.registerButton.Location = new System.Drawing.Point(184, 132);
			this.registerButton.Size = new System.Drawing.Size(88, 24);
			this.registerButton.TabIndex = 1;
			this.registerButton.Text = "&Register...";
			this.registerButton.Click += new System.EventHandler(this.OnRegisterButton_Click);
			// AboutForm
			this.AcceptButton = this.okButton;
			this.CancelButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(360, 168);
			this.Controls.Add(this.titleLabel);
			this.Controls.Add(this.versionLabel);
			this.Controls.Add(this.statusLabel);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.registerButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "About MidaDor Search";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
