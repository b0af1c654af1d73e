using System;
using System.Windows.Forms;

namespace Evbedex.GUI
{
	/// <summary>
	/// Says that this copy has expired; TimeLock runs it before it stops the program.
	/// </summary>
	public class TimeLockExpiredForm : InformationForm
	{
		public TimeLockExpiredForm(DateTime expDate)
		{
			this.Text = "MidaDor Search Has Expired";
			this.ShowText = "This copy of MidaDor Search expired on " + expDate.ToLongDateString() +
				" and can no longer be used.\r\n\r\nThe current version can be downloaded from " + TimeLock.DOWNLOAD_URL;
		}
	}
}
