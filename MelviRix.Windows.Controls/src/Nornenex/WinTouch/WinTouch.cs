/*
 * Declares Windows touch and gesture interop values: gesture IDs, gesture-info flags, the touch
 * and gesture window message numbers, gesture configuration bits and a two-short point.
 */
using System;

namespace Nornenex.WinTouch
{
	// http://stackoverflow.com/questions/1167576/how-to-get-pointer-events-in-each-hwnd-in-c-sharp
	// http://msdn.microsoft.com/en-us/library/ms645553(v=VS.85).aspx
	// http://msdn.microsoft.com/en-us/library/dd358342(v=vs.85).aspx
	// http://msdn.microsoft.com/en-us/library/dd358343(v=vs.85).aspx

	public enum GestureId : int
	{
		/// <summary>
		/// Starts at 1 and counts up, so PressAndTap is 7.
		/// </summary>
		Begin = 1,
		End,
		Zoom,
		Pan,
		Rotate,
		TwoFingerTap,
		PressAndTap
	};

	/// <summary>
	/// Combinable bits; one gesture message can carry Begin and End together.
	/// </summary>
	[Flags]
	public enum GestureFlags : int
	{
		Begin = 0x1,
		Inertia = 0x2,
		End = 0x4
	};

	internal static class WindowMessage
	{
		public const int WM_TOUCH = 0x0240;
		public const int WM_GESTURE = 0x0119;
		public const int WM_GESTURENOTIFY = 0x011A;
	}

	public static class GestureConfigurationFlag
	{
		/// <summary>
		/// These bits take meaning from the gesture ID they go with, so several names share 0x1.
		/// </summary>
		public const int GC_ALLGESTURES                      = 0x00000001;
		public const int GC_ZOOM                             = 0x00000001;
		public const int GC_PAN                              = 0x00000001;
		public const int GC_PAN_WITH_SINGLE_FINGER_VERTICALLY   = 0x00000002;
		public const int GC_PAN_WITH_SINGLE_FINGER_HORIZONTALLY = 0x00000004;
		public const int GC_PAN_WITH_GUTTER                  = 0x00000008;
		public const int GC_PAN_WITH_INERTIA                 = 0x00000010;
		public const int GC_ROTATE                           = 0x00000001; // Not supported
		public const int GC_TWOFINGERTAP                     = 0x00000001; // Not supported
		public const int GC_PRESSANDTAP                      = 0x00000001; // Not supported
	}

	/// <summary>
	/// Two 16-bit coordinates, matching the Win32 POINTS layout.
	/// </summary>
	public struct Points
	{
		public short x;
		public short y;
	}
}
