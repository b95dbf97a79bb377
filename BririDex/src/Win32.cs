/*
 * Declares the two user32 calls used to place a window in device pixels, and the sequential POINT
 * struct they exchange.
 */
using System;
using System.Windows;
using System.Runtime.InteropServices;

namespace BririDex
{
    static class Win32
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;

            public POINT(int x, int y)
            {
                X = x;
                Y = y;
            }
            /// <summary>
            /// Rounds each coordinate to the nearest integer, with ties to even, so 2.5 becomes 2.
            /// </summary>
            public POINT(Point pt)
            {
                X = Convert.ToInt32(pt.X);
                Y = Convert.ToInt32(pt.Y);
            }
        }
        [DllImport("user32.dll", EntryPoint = "ClientToScreen")]
        internal static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);

        [DllImport("user32.dll", EntryPoint = "MoveWindow")]
        internal static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);
    }
}
