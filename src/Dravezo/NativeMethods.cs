/*
 * Declares a Win32 message-queue check through P/Invoke, with a struct that mirrors the native
 * message record.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Drawing;

namespace Solnevex.Dravezo
{

	public static class NativeMethods
	{

		[DllImport("User32.dll", CharSet=CharSet.Auto)]
		[SuppressUnmanagedCodeSecurity]
		public static extern bool PeekMessage(out Message msg, IntPtr hWnd, uint messageFilterMin, uint messageFilterMax, uint flags);


		/// <summary>
		/// Field order and types must match the native layout, because the marshaller fills the
		/// struct in place.
		/// </summary>
		public struct Message
		{
		    public IntPtr hWnd;
		    public uint msg;

		    public IntPtr wParam;
		    public IntPtr lParam;

		    public uint time;
		    public Point p;
		}
    }
}
