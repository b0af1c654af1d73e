/*
 * Three toolbar display choices, numbered 0 to 2 in declared order.
 */
namespace Evbedex.GUI {
	public enum ToolBarDisplayMode {
		IconsAndText = 0,
		Icons = 1,
		Text = 2
	}
}
