/*
 * Starts from the field defaults, replaces them with values from the file when it exists, and
 * rewrites the whole file after every property setter, so each write lists all ten keys.
 * ResultsPerPage and ShowAdvancedSearch have only getters: they come from the file or the defaults
 * and are written back unchanged.
 */
using System;
using System.Drawing;
using System.IO;

namespace Evbedex.GUI {
	/// <summary>
	/// The user's preferences and the main window's size and place, kept in
	/// fhprefs.dat in the application data folder as lines of name=value.
	/// Each change is written to the file at once.
	/// </summary>
	public class FHUserPrefs {
		private string file;
		private Point applicationLocation = new Point(100, 100);
		private bool applicationMaximized = false;
		private Size applicationSize = new Size(800, 600);
		private int defaultExtractSize = GUIConstants.DEFAULT_EXTRACT_SIZE;
		private FHFontSize fontSize = FHFontSize.Normal;
		private int resultsPerPage = 10;
		private bool showAdvancedSearch = false;
		private bool showCloseNotice = true;
		private bool showNotifyIcon = true;
		private bool toolTipsEnabled = true;

		public FHUserPrefs(string file) {
			this.file = file;
			// With no file, the defaults stand, and no file is created until the first setter
			// runs.
			if (File.Exists(file)) {
				Read();
			}
		}

		// The index moved: the preferences go with it
		public void SetFile(string newFile) {
			string oldFile = file;
			file = newFile;
			// The new file is written before the old one is deleted, so if the write throws, the
			// old preferences remain.
			Write();
			File.Delete(oldFile);
		}

		public Point ApplicationLocation {
			get { return applicationLocation; }
			set { applicationLocation = value; Write(); }
		}

		public bool ApplicationMaximized {
			get { return applicationMaximized; }
			set { applicationMaximized = value; Write(); }
		}

		public Size ApplicationSize {
			get { return applicationSize; }
			set { applicationSize = value; Write(); }
		}

		public int DefaultExtractSize {
			get { return defaultExtractSize; }
			set { defaultExtractSize = value; Write(); }
		}

		public FHFontSize FontSize {
			get { return fontSize; }
			set { fontSize = value; Write(); }
		}

		public int ResultsPerPage {
			get { return resultsPerPage; }
		}

		public bool ShowAdvancedSearch {
			get { return showAdvancedSearch; }
		}

		public bool ShowCloseNotice {
			get { return showCloseNotice; }
			set { showCloseNotice = value; Write(); }
		}

		public bool ShowNotifyIcon {
			get { return showNotifyIcon; }
			set { showNotifyIcon = value; Write(); }
		}

		public bool ToolTipsEnabled {
			get { return toolTipsEnabled; }
			set { toolTipsEnabled = value; Write(); }
		}

		// A value that cannot be read keeps its default
		private void Read() {
			foreach (string line in File.ReadAllLines(file)) {
				// Splits at the first '=', so a value may itself contain '='.
				int i = line.IndexOf('=');
				if (i < 0) {
					continue;
				}
				string value = line.Substring(i + 1);
				try {
					// Only the point and size keys use pair. "ApplicationSize=640" has no pair[1],
					// so it throws, the catch swallows it and 800x600 stays.
					string[] pair = value.Split(',');
					// Unknown names are ignored, and a name that appears again overrides its
					// earlier value.
					switch (line.Substring(0, i)) {
						case "ApplicationLocation":
							applicationLocation = new Point(int.Parse(pair[0]), int.Parse(pair[1]));
							break;
						case "ApplicationMaximized":
							applicationMaximized = bool.Parse(value);
							break;
						case "ApplicationSize":
							applicationSize = new Size(int.Parse(pair[0]), int.Parse(pair[1]));
							break;
						case "DefaultExtractSize":
							defaultExtractSize = int.Parse(value);
							break;
						case "FontSize":
							// Reads the enum name that Write produced, such as "Normal".
							fontSize = (FHFontSize)Enum.Parse(typeof(FHFontSize), value);
							break;
						case "ResultsPerPage":
							resultsPerPage = int.Parse(value);
							break;
						case "ShowAdvancedSearch":
							showAdvancedSearch = bool.Parse(value);
							break;
						case "ShowCloseNotice":
							showCloseNotice = bool.Parse(value);
							break;
						case "ShowNotifyIcon":
							showNotifyIcon = bool.Parse(value);
							break;
						case "ToolTipsEnabled":
							toolTipsEnabled = bool.Parse(value);
							break;
					}
				} catch {
				}
			}
		}

		private void Write() {
			// false overwrites the file rather than appending to it.
			StreamWriter writer = new StreamWriter(file, false);
			writer.WriteLine("ApplicationLocation=" + applicationLocation.X + "," + applicationLocation.Y);
			// Booleans are written as "True" or "False", which bool.Parse reads back.
			writer.WriteLine("ApplicationMaximized=" + applicationMaximized);
			writer.WriteLine("ApplicationSize=" + applicationSize.Width + "," + applicationSize.Height);
			writer.WriteLine("DefaultExtractSize=" + defaultExtractSize);
			writer.WriteLine("FontSize=" + fontSize);
			writer.WriteLine("ResultsPerPage=" + resultsPerPage);
			writer.WriteLine("ShowAdvancedSearch=" + showAdvancedSearch);
			writer.WriteLine("ShowCloseNotice=" + showCloseNotice);
			writer.WriteLine("ShowNotifyIcon=" + showNotifyIcon);
			writer.WriteLine("ToolTipsEnabled=" + toolTipsEnabled);
			writer.Close();
		}
	}
}
