using System;

namespace Evbedex {
	/// <summary>
	/// Delegate for when the view menu items are clicked.
	/// </summary>
	public delegate void ViewEventHandler(object sender, EventArgs e);
}
