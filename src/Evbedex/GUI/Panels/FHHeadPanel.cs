using System.Drawing;
using System.Windows.Forms;

namespace Evbedex.GUI.Panels {
	/// <summary>
	/// The program's logo, at the top of the main panel and of each printed page.
	/// </summary>
	public class FHHeadPanel : Panel {
		public FHHeadPanel() {
			this.BackgroundImage = GetLogo();
			this.Size = this.BackgroundImage.Size;
		}

		public Image GetLogo() {
			Bitmap logo = new Bitmap(190, 40);
			Graphics g = Graphics.FromImage(logo);
			g.Clear(System.Drawing.Color.White);
			Font name = new Font("Arial", 18, FontStyle.Bold);
			Font search = new Font("Arial", 9, FontStyle.Italic);
			g.FillEllipse(Brushes.SeaGreen, 2, 6, 28, 28);
			g.FillEllipse(Brushes.White, 10, 14, 12, 12);
			g.DrawString("MidaDor", name, Brushes.SeaGreen, 34, 4);
			g.DrawString("Search", search, Brushes.RoyalBlue, 138, 20);
			name.Dispose();
			search.Dispose();
			g.Dispose();
			return logo;
		}
	}
}
