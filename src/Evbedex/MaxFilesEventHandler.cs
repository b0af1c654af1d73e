using System;

namespace Evbedex {
	/// <summary>
	/// EventHandler for when the file limit has been reached.
	/// </summary>
	public delegate void MaxFilesEventHandler(bool Registered);
}
