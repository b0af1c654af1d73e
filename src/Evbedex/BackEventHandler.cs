using System;

namespace Evbedex {
	/// <summary>
	/// Delegate for the back button on the rtf box.
	/// </summary>
	public delegate void BackEventHandler(object sender, EventArgs e);
}
