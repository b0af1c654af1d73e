/*
 * Edits the program's preferences in a dialog. The constructor copies an FHPrefsData into the
 * controls and does not keep it. Each read of Options builds a new FHPrefsData from the controls,
 * so the caller reads it after OK, and the object it passed in is left unchanged.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Evbedex.GUI
{
	/// <summary>
	/// Options > Preferences: shows the given preferences; Options gives them as the user set them.
	/// </summary>
	public class PreferencesForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label fontSizeLabel;
		private System.Windows.Forms.ComboBox fontSizeBox;
		private System.Windows.Forms.Label extractSizeLabel;
		private System.Windows.Forms.NumericUpDown extractSizeBox;
		private System.Windows.Forms.CheckBox toolTipsBox;
		private System.Windows.Forms.CheckBox notifyIconBox;
		private System.Windows.Forms.CheckBox closeNoticeBox;
		private System.Windows.Forms.CheckBox autoRunBox;
		private System.Windows.Forms.CheckBox timeLimitBox;
		private System.Windows.Forms.DateTimePicker timeStartBox;
		private System.Windows.Forms.Label timeAndLabel;
		private System.Windows.Forms.DateTimePicker timeEndBox;
		private System.Windows.Forms.Label sleepTimeLabel;
		private System.Windows.Forms.NumericUpDown sleepTimeBox;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private System.ComponentModel.Container components = null;

		public PreferencesForm(FHPrefsData data)
		{
			InitializeComponent();
			// The combo is filled with the enum's names, so the saved FontSize's ToString selects
			// the matching entry, and Options parses that name back.
			this.fontSizeBox.Items.AddRange(Enum.GetNames(typeof(FHFontSize)));
			this.fontSizeBox.SelectedItem = data.FontSize.ToString();
			// NumericUpDown throws on a Value outside its Minimum and Maximum, so the stored size
			// is clamped first. A value above MAX_EXTRACT_SIZE shows as MAX_EXTRACT_SIZE.
			this.extractSizeBox.Value = Math.Max(GUIConstants.MIN_EXTRACT_SIZE, Math.Min(GUIConstants.MAX_EXTRACT_SIZE, data.ExtractSize));
			this.toolTipsBox.Checked = data.ToolTipsEnabled;
			this.notifyIconBox.Checked = data.ShowNotifyIcon;
			this.closeNoticeBox.Checked = data.ShowCloseNotice;
			this.autoRunBox.Checked = data.AutoRun;
			this.timeLimitBox.Checked = data.IndexTimeLimit;
			// The times are stored as strings. The pickers show only the time of day, and Options
			// writes them back with ToShortTimeString, the form read here.
			this.timeStartBox.Value = DateTime.Parse(data.IndexTimeStart);
			this.timeEndBox.Value = DateTime.Parse(data.IndexTimeEnd);
			// The same clamp as the box's range: 1 to 1440 minutes, that is one minute to one day.
			this.sleepTimeBox.Value = Math.Max(1, Math.Min(1440, data.IndexSleepTime));
		}

		/// <summary>
		/// The preferences as set in the form.
		/// </summary>
		public FHPrefsData Options
		{
			get
			{
				FHPrefsData data = new FHPrefsData();
				data.FontSize = (FHFontSize)Enum.Parse(typeof(FHFontSize), (string)this.fontSizeBox.SelectedItem);
				data.ExtractSize = (int)this.extractSizeBox.Value;
				data.ToolTipsEnabled = this.toolTipsBox.Checked;
				data.ShowNotifyIcon = this.notifyIconBox.Checked;
				data.ShowCloseNotice = this.closeNoticeBox.Checked;
				data.AutoRun = this.autoRunBox.Checked;
				data.IndexTimeLimit = this.timeLimitBox.Checked;
				data.IndexTimeStart = this.timeStartBox.Value.ToShortTimeString();
				data.IndexTimeEnd = this.timeEndBox.Value.ToShortTimeString();
				data.IndexSleepTime = (int)this.sleepTimeBox.Value;
				return data;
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
			this.fontSizeLabel = new System.Windows.Forms.Label();
			this.fontSizeBox = new System.Windows.Forms.ComboBox();
			this.extractSizeLabel = new System.Windows.Forms.Label();
			this.extractSizeBox = new System.Windows.Forms.NumericUpDown();
			this.toolTipsBox = new System.Windows.Forms.CheckBox();
			this.notifyIconBox = new System.Windows.Forms.CheckBox();
			this.closeNoticeBox = new System.Windows.Forms.CheckBox();
			this.autoRunBox = new System.Windows.Forms.CheckBox();
			this.timeLimitBox = new System.Windows.Forms.CheckBox();
			this.timeStartBox = new System.Windows.Forms.DateTimePicker();
			this.timeAndLabel = new System.Windows.Forms.Label();
			this.timeEndBox = new System.Windows.Forms.DateTimePicker();
			this.sleepTimeLabel = new System.Windows.Forms.Label();
			this.sleepTimeBox = new System.Windows.Forms.NumericUpDown();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.extractSizeBox)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.sleepTimeBox)).BeginInit();
			this.SuspendLayout();
			// fontSizeLabel
			this.fontSizeLabel.Location = new System.Drawing.Point(16, 19);
			this.fontSizeLabel.Size = new System.Drawing.Size(200, 16);
			this.fontSizeLabel.Text = "Size of the text in the results:";
			// fontSizeBox
			this.fontSizeBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.fontSizeBox.Location = new System.Drawing.Point(232, 16);
			this.fontSizeBox.Size = new System.Drawing.Size(104, 21);
			this.fontSizeBox.TabIndex = 0;
			// extractSizeLabel
			this.extractSizeLabel.Location = new System.Drawing.Point(16, 51);
			this.extractSizeLabel.Size = new System.Drawing.Size(200, 16);
			this.extractSizeLabel.Text = "Characters in each result\'s extract:";
			// extractSizeBox
			this.extractSizeBox.Increment = new decimal(50);
			this.extractSizeBox.Location = new System.Drawing.Point(232, 48);
			this.extractSizeBox.Maximum = new decimal(GUIConstants.MAX_EXTRACT_SIZE);
			this.extractSizeBox.Minimum = new decimal(GUIConstants.MIN_EXTRACT_SIZE);
			this.extractSizeBox.Size = new System.Drawing.Size(104, 20);
			this.extractSizeBox.TabIndex = 1;
			// toolTipsBox
			this.toolTipsBox.Location = new System.Drawing.Point(16, 80);
			this.toolTipsBox.Size = new System.Drawing.Size(320, 20);
			this.toolTipsBox.TabIndex = 2;
			this.toolTipsBox.Text = "Show tool tips";
			// notifyIconBox
			this.notifyIconBox.Location = new System.Drawing.Point(16, 104);
			this.notifyIconBox.Size = new System.Drawing.Size(320, 20);
			this.notifyIconBox.TabIndex = 3;
			this.notifyIconBox.Text = "Keep running in the taskbar when the window is closed";
			// closeNoticeBox
			this.closeNoticeBox.Location = new System.Drawing.Point(16, 128);
			this.closeNoticeBox.Size = new System.Drawing.Size(320, 20);
			this.closeNoticeBox.TabIndex = 4;
			this.closeNoticeBox.Text = "Show a notice when the window is closed";
			// autoRunBox
			this.autoRunBox.Location = new System.Drawing.Point(16, 152);
			this.autoRunBox.Size = new System.Drawing.Size(320, 20);
			this.autoRunBox.TabIndex = 5;
			this.autoRunBox.Text = "Start MidaDor Search when Windows starts";
			// timeLimitBox
			this.timeLimitBox.Location = new System.Drawing.Point(16, 184);
			this.timeLimitBox.Size = new System.Drawing.Size(128, 20);
			this.timeLimitBox.TabIndex = 6;
			this.timeLimitBox.Text = "Index only between";
			// timeStartBox
			this.timeStartBox.Format = System.Windows.Forms.DateTimePickerFormat.Time;
			this.timeStartBox.Location = new System.Drawing.Point(144, 184);
			this.timeStartBox.ShowUpDown = true;
			this.timeStartBox.Size = new System.Drawing.Size(88, 20);
			this.timeStartBox.TabIndex = 7;
			// timeAndLabel
			this.timeAndLabel.Location = new System.Drawing.Point(236, 187);
			this.timeAndLabel.Size = new System.Drawing.Size(28, 16);
			this.timeAndLabel.Text = "and";
			// timeEndBox
			this.timeEndBox.Format = System.Windows.Forms.DateTimePickerFormat.Time;
			this.timeEndBox.Location = new System.Drawing.Point(264, 184);
			this.timeEndBox.ShowUpDown = true;
			this.timeEndBox.Size = new System.Drawing.Size(88, 20);
			this.timeEndBox.TabIndex = 8;
			// sleepTimeLabel
			this.sleepTimeLabel.Location = new System.Drawing.Point(16, 219);
			this.sleepTimeLabel.Size = new System.Drawing.Size(200, 16);
			this.sleepTimeLabel.Text = "Minutes between indexing runs:";
			// sleepTimeBox
			this.sleepTimeBox.Location = new System.Drawing.Point(232, 216);
			this.sleepTimeBox.Maximum = new decimal(1440);
			this.sleepTimeBox.Minimum = new decimal(1);
			this.sleepTimeBox.Size = new System.Drawing.Size(104, 20);
			this.sleepTimeBox.TabIndex = 9;
			this.sleepTimeBox.Value = new decimal(120);
			// okButton
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(176, 256);
			this.okButton.Size = new System.Drawing.Size(80, 24);
			this.okButton.TabIndex = 10;
			this.okButton.Text = "OK";
			// cancelButton
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(272, 256);
			this.cancelButton.Size = new System.Drawing.Size(80, 24);
			this.cancelButton.TabIndex = 11;
			this.cancelButton.Text = "Cancel";
			// PreferencesForm
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(368, 292);
			this.Controls.Add(this.fontSizeLabel);
			this.Controls.Add(this.fontSizeBox);
			this.Controls.Add(this.extractSizeLabel);
			this.Controls.Add(this.extractSizeBox);
			this.Controls.Add(this.toolTipsBox);
			this.Controls.Add(this.notifyIconBox);
			this.Controls.Add(this.closeNoticeBox);
			this.Controls.Add(this.autoRunBox);
			this.Controls.Add(this.timeLimitBox);
			this.Controls.Add(this.timeStartBox);
			this.Controls.Add(this.timeAndLabel);
			this.Controls.Add(this.timeEndBox);
			this.Controls.Add(this.sleepTimeLabel);
			this.Controls.Add(this.sleepTimeBox);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Preferences";
			((System.ComponentModel.ISupportInitialize)(this.extractSizeBox)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.sleepTimeBox)).EndInit();
			this.ResumeLayout(false);
		}
		#endregion
	}
}
