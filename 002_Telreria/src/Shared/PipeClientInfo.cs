using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Telreria.Shared
{
    /// <summary>
    /// Who is on the other end of a pipe: the calling process, as shown in the Pipe Activity
    /// list. It only describes the caller; it grants nothing.
    /// </summary>
    public sealed class PipeClientInfo
    {
        public static readonly PipeClientInfo Unknown = new PipeClientInfo(0, "");

        public int ProcessId { get; }
        public string ProcessName { get; }

        public PipeClientInfo(int processId, string processName)
        {
            ProcessId = processId;
            ProcessName = processName ?? "";
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

        /// <summary>
        /// The process connected to a server pipe; Unknown when it can't be told (the process has
        /// already gone, or this is not Windows).
        /// </summary>
        internal static PipeClientInfo FromPipe(NamedPipeServerStream pipe)
        {
            if (!OperatingSystem.IsWindows()) { return Unknown; }
            try
            {
                if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out uint pid) || pid == 0) { return Unknown; }
                string name = "";
                try
                {
                    using var process = Process.GetProcessById((int)pid);
                    name = process.ProcessName;
                }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                return new PipeClientInfo((int)pid, name);
            }
            catch (Exception)
            {
                return Unknown;
            }
        }

        public override string ToString()
        {
            if (ProcessId == 0) { return "unknown"; }
            return string.IsNullOrEmpty(ProcessName) ? $"pid {ProcessId}" : $"{ProcessName} ({ProcessId})";
        }
    }
}
