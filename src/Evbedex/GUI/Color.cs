/*
 * Colour choices 0 to 3; within Evbedex.GUI, Color means this enum, not System.Drawing.Color.
 */
using System.Drawing;

namespace Evbedex.GUI {
	public enum Color {
		Red = 0,
		Black = 1,
		Blue = 2,
		Green = 3
	}
}
