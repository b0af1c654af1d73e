using System;
using System.Windows.Forms;

namespace Evbedex.GUI
{
	/// <summary>
	/// Warns, at once and modal, that this copy expires soon.
	/// </summary>
	public class TimeLockWarningForm : InformationForm
	{
		public TimeLockWarningForm(DateTime expDate) : base(
			"This copy of MidaDor Search expires on " + expDate.ToLongDateString() +
			".  After that date it can no longer be used.\r\n\r\nThe current version can be downloaded from " + TimeLock.DOWNLOAD_URL,
			"MidaDor Search Expires Soon")
		{
		}
	}
}
