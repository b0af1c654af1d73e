/*
 * Collects a name and a registration code and has Notes.cursoryNameCodeTest judge them. On Good,
 * Notes.writeRegistryInfo stores them and the form closes. Any other verdict shows a message for
 * that case and leaves the form open for another try. Register is also the AcceptButton, so Enter
 * runs the same check.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Evbedex.GUI
{
	/// <summary>
	/// Help > Register: takes the name and registration code, has Notes check them and, when
	/// they are good, keep them in the registry.  Each refusal is told in words.
	/// </summary>
	public class RegisterForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label textLabel;
		private System.Windows.Forms.Label nameLabel;
		private System.Windows.Forms.TextBox nameBox;
		private System.Windows.Forms.Label codeLabel;
		private System.Windows.Forms.TextBox codeBox;
		private System.Windows.Forms.Button registerButton;
		private System.Windows.Forms.Button cancelButton;
		private System.ComponentModel.Container components = null;

		public RegisterForm()
		{
			InitializeComponent();
		}

		private void OnRegisterButton_Click(object sender, System.EventArgs e)
		{
			string problem = "";
			Notes.NameCodeTest test;
			try
			{
				// The box texts go to the check exactly as typed, with no trimming here, so stray
				// spaces reach the test.
				test = Notes.cursoryNameCodeTest(this.nameBox.Text, this.codeBox.Text);
			}
			catch
			{
				test = Notes.NameCodeTest.CodeCheckSum;	// a code the check cannot read is not valid
			}
			switch (test)
			{
				case Notes.NameCodeTest.Good:
					Notes.writeRegistryInfo(this.nameBox.Text, this.codeBox.Text);
					new InformationForm("Thank you for registering MidaDor Search.  Restart the program to complete the registration.", "Registration");
					// The return skips the shared message at the end, which is only for refusals.
					this.Close();
					return;
				case Notes.NameCodeTest.MissingName:
					problem = "Please enter your name.";
					break;
				case Notes.NameCodeTest.MissingCode:
					problem = "Please enter your registration code.";
					break;
				case Notes.NameCodeTest.CodeBadFormat:
					problem = "The registration code must be six groups of five letters or digits, separated by dashes.";
					break;
				case Notes.NameCodeTest.CodeCheckSum:
					problem = "The registration code is not valid.  Please check that you typed it exactly as you received it.";
					break;
				case Notes.NameCodeTest.CodeNameMismatch:
					problem = "The registration code does not match the name.  Please enter the name exactly as you gave it when you bought MidaDor Search.";
					break;
			}
			new InformationForm(problem, "Registration");
		}

		// The form is also shown modeless, where a Cancel result alone does not close it.
		private void OnCancelButton_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// components stays null because InitializeComponent never creates it, so only the base
			// disposal does any work.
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
		/// <summary>
		/// Register is the AcceptButton and Cancel is the CancelButton, so Enter and Escape act as
		/// those buttons.
		/// </summary>
		private void InitializeComponent()
		{
			this.textLabel = new System.Windows.Forms.Label();
			this.nameLabel = new System.Windows.Forms.Label();
			this.nameBox = new System.Windows.Forms.TextBox();
			this.codeLabel = new System.Windows.Forms.Label();
			this.codeBox = new System.Windows.Forms.TextBox();
			this.registerButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// textLabel
			this.textLabel.Location = new System.Drawing.Point(16, 16);
			this.textLabel.Size = new System.Drawing.Size(360, 32);
			this.textLabel.Text = "Enter your name and registration code exactly as you received them when you bought MidaDor Search.";
			// nameLabel
			this.nameLabel.Location = new System.Drawing.Point(16, 59);
			this.nameLabel.Size = new System.Drawing.Size(80, 16);
			this.nameLabel.Text = "&Name:";
			// nameBox
			this.nameBox.Location = new System.Drawing.Point(96, 56);
			this.nameBox.Size = new System.Drawing.Size(280, 20);
			this.nameBox.TabIndex = 0;
			// codeLabel
			this.codeLabel.Location = new System.Drawing.Point(16, 91);
			this.codeLabel.Size = new System.Drawing.Size(80, 16);
			this.codeLabel.Text = "&Code:";
			// codeBox
			this.codeBox.Location = new System.Drawing.Point(96, 88);
			this.codeBox.Size = new System.Drawing.Size(280, 20);
			this.codeBox.TabIndex = 1;
			// registerButton
			this.registerButton.Location = new System.Drawing.Point(200, 128);
			this.registerButton.Size = new System.Drawing.Size(80, 24);
			this.registerButton.TabIndex = 2;
			this.registerButton.Text = "&Register";
			this.registerButton.Click += new System.EventHandler(this.OnRegisterButton_Click);
			// cancelButton
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(296, 128);
			this.cancelButton.Size = new System.Drawing.Size(80, 24);
			this.cancelButton.TabIndex = 3;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.Click += new System.EventHandler(this.OnCancelButton_Click);
			// RegisterForm
			this.AcceptButton = this.registerButton;
			this.CancelButton = this.cancelButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(392, 164);
			this.Controls.Add(this.textLabel);
			this.Controls.Add(this.nameLabel);
			this.Controls.Add(this.nameBox);
			this.Controls.Add(this.codeLabel);
			this.Controls.Add(this.codeBox);
			this.Controls.Add(this.registerButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Register MidaDor Search";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
