/*
 * Reads the tick count of the last user input through the user32 GetLastInputInfo call and turns
 * it into idle time in milliseconds or whole minutes.
 */
using System;
using System.Runtime.InteropServices;

namespace Telreria.TechClient
{
    /// <summary>
    /// The user32 LASTINPUTINFO structure: its size, and the tick count of the last input.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    public class IdleTimeFinder
    {
        [DllImport("User32.dll", EntryPoint = "GetLastInputInfo")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
        [System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "GetLastError")]
        private static extern uint GetLastError();
        /// <summary>
        /// Milliseconds since the last input; unsigned subtraction stays correct when the tick
        /// count wraps past its 32-bit range. The call's result is not checked here.
        /// </summary>
        public static uint GetIdleTime()
        {
            LASTINPUTINFO lastInPut = new LASTINPUTINFO();
            // cbSize must hold the structure's size before the call.
            lastInPut.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(lastInPut);
            GetLastInputInfo(ref lastInPut);
            return ((uint)Environment.TickCount - lastInPut.dwTime);
        }
        public static uint GetIdleMinutes()
        {
            // Integer division drops the remainder, so 119999 ms gives 1 minute.
            return (GetIdleTime() / 60000u);
        }
        public static long GetLastInputTime()
        {
            LASTINPUTINFO lastInPut = new LASTINPUTINFO();
            lastInPut.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(lastInPut);
            // On failure, throws with the GetLastError number as the message text.
            if (!GetLastInputInfo(ref lastInPut))
            {
                throw new Exception(GetLastError().ToString());
            }
            return lastInPut.dwTime;
        }
    }
}
