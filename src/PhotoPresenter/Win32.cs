/*
 * Declares P/Invoke bindings to three user32.dll functions that read or replace a window's stored
 * values and move, resize or reorder a window.
 */
using System;
using System.Runtime.InteropServices;

namespace PhotoPresenter
{
    // Win32 calls for the borderless, top-most slideshow window (user32.dll).
    public static class Win32
    {
        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        /// <summary>
        /// Takes a 32-bit value, so a style change is usually read with GetWindowLong, modified,
        /// then written back here.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// hWndInsertAfter chooses the window's z-order position; uFlags can tell the call to
        /// ignore the coordinates or size.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
    }
}
