/*
 * Mouse buttons as combinable bit flags, each a distinct power of two.
 */
namespace CommonWindows.HelperCode {
	using System;

	[Flags]
	public enum MouseButtonType : int {
		Left = 1048576,
		None = 0,
		Right = 2097152,
		Middle = 4194304,
		XButton1 = 8388608,
		XButton2 = 16777216,
	}
}
