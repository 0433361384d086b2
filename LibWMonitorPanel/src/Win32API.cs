using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MelviRix.Monitor
{
    /// <summary>
    /// user32 calls WPicturePanel uses to capture the window of a viewer program (Windows only).
    /// </summary>
    public static class Win32API
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, ref RECT rect);

        [DllImport("user32.dll")]
        public static extern bool PrintWindow(IntPtr hWnd, IntPtr hdcBlt, int nFlags);
    }

    /// <summary>
    /// Finds a top-level window by its title (Windows only).
    /// </summary>
    public static class WindowHelper
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindowW")]
        private static extern IntPtr FindWindowNative(string className, string windowName);

        /// <summary>IntPtr.Zero when no window has this title.</summary>
        public static IntPtr FindWindow(string title)
        {
            return FindWindowNative(null, title);
        }
    }

    /// <summary>
    /// Drops a file onto a window as Explorer does, by posting WM_DROPFILES (Windows only).
    /// </summary>
    public static class DragDropAPI
    {
        private const uint WM_DROPFILES = 0x0233;
        private const uint GMEM_MOVEABLE = 0x0002;
        private const uint GMEM_ZEROINIT = 0x0040;

        [StructLayout(LayoutKind.Sequential)]
        private struct DROPFILES
        {
            public int pFiles;
            public int x;
            public int y;
            public int fNC;
            public int fWide;
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The window owns the memory once the message is posted; it is freed here only when
        /// posting fails.
        /// </summary>
        public static bool DropFile(IntPtr hwnd, string filePath)
        {
            int headerSize = Marshal.SizeOf(typeof(DROPFILES));
            byte[] names = Encoding.Unicode.GetBytes(filePath + "\0\0");
            IntPtr hMem = GlobalAlloc(GMEM_MOVEABLE | GMEM_ZEROINIT, (UIntPtr)(uint)(headerSize + names.Length));
            if (hMem == IntPtr.Zero) return false;
            IntPtr p = GlobalLock(hMem);
            Marshal.StructureToPtr(new DROPFILES { pFiles = headerSize, fWide = 1 }, p, false);
            Marshal.Copy(names, 0, IntPtr.Add(p, headerSize), names.Length);
            GlobalUnlock(hMem);
            if (PostMessage(hwnd, WM_DROPFILES, hMem, IntPtr.Zero)) return true;
            GlobalFree(hMem);
            return false;
        }
    }
}
