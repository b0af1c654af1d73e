using System;

namespace Evbedex {
	/// <summary>
	/// Delegate for sending messages back to the main window froma backgroud thread.
	/// </summary>
	/// <param name="Info">The message to send to the main window.</param>
	/// <param name="CloseForm">True if the background thread is requesting the main window to close the yellow warning dialog box.</param>
	public delegate void MoveInfoEventHandler(string Info, bool CloseForm);
}
