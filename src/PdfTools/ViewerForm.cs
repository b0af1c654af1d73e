/*
 * An empty Windows Forms window with no controls or behavior of its own.
 */
using System.Windows.Forms;

namespace PdfTools
{
	public class ViewerForm : Form
	{
	}
}
