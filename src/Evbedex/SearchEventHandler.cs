using System;

namespace Evbedex {
	/// <summary>
	/// EventHandler for when a search event is recieved.
	/// </summary>
	public delegate void SearchEventHandler(object sender, SearchEventArgs SearchInfo);
}
