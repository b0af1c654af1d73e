using System;

namespace Evbedex {
	/// <summary>
	/// Delegate for the forward button on the rtf box.
	/// </summary>
	public delegate void FwdEventHandler(object sender, EventArgs e);
}
