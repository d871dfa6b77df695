/*
 * Frames strings on a stream as a 4-byte length prefix followed by UTF-8 bytes: Io has blocking
 * readers and writers, and IoAsync has async readers that apply the same length limit.
 * WinPrivilege enables a named privilege on the current process token through Win32 calls. Both
 * readers loop until a whole frame has arrived, so a frame split across several reads is put back
 * together. A stream that ends early raises EndOfStreamException instead of returning partial
 * data. The integer prefix is written and read with BitConverter, so both ends use the machine's
 * byte order.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;


namespace Telreria.Shared

{
  internal static class Io
  {
    public static void ReadExact(Stream s, Span<byte> buf)
    {
      int readSoFar = 0;
      // Read may return fewer bytes than asked for, so this loops and fills the remaining slice; a
      // zero return means the stream ended partway through a frame.
      while (readSoFar < buf.Length)
      {
        int n = s.Read(buf.Slice(readSoFar));
        if (n <= 0) throw new EndOfStreamException();
        readSoFar += n;
      }
    }
    public static int ReadInt32(Stream s)
    {
      Span<byte> b = stackalloc byte[4];
      ReadExact(s, b);
      // BitConverter uses the machine's byte order, the same order WriteInt32 writes with, so
      // prefixes match when both ends share an architecture.
      return BitConverter.ToInt32(b);
    }

    public static void WriteInt32(Stream s, int v)
    {
      var b = BitConverter.GetBytes(v);
      s.Write(b, 0, b.Length);
    }
    public static string ReadUtf8(Stream s, int maxBytes)
    {
      int len = ReadInt32(s);
      // The prefix is checked before the buffer is allocated, so a bad prefix cannot force a large
      // allocation; with maxBytes 1024, a prefix of 2000 or -1 throws before any body bytes are
      // read.
      if (len < 0 || len > maxBytes) throw new IOException("Invalid length.");
      var buf = new byte[len];
      ReadExact(s, buf);
      return System.Text.Encoding.UTF8.GetString(buf);
    }
    public static void WriteUtf8(Stream s, string text, int maxBytes)
    {
      // A null text is sent as a zero-length frame, which ReadUtf8 returns as an empty string.
      var b = System.Text.Encoding.UTF8.GetBytes(text ?? "");
      // The size check runs before the prefix is written, so an oversized payload leaves the
      // stream untouched.
      if (b.Length > maxBytes) throw new ArgumentException($"Payload too large (>{maxBytes} bytes).");
      WriteInt32(s, b.Length);
      s.Write(b, 0, b.Length);
      // Flush pushes out the whole frame so it is not left sitting in a buffer while the reader
      // waits.
      s.Flush();
    }
  }
  internal static class IoAsync
  {
    public static async Task ReadExactAsync(Stream s, Memory<byte> buf, CancellationToken ct)
    {
      int off = 0;
      while (off < buf.Length)
      {
        // The token is passed to each chunk read, so cancellation can interrupt a frame partway
        // through.
        int n = await s.ReadAsync(buf[off..], ct).ConfigureAwait(false);
        if (n <= 0) throw new EndOfStreamException();
        off += n;
      }
    }
    public static async Task<int> ReadInt32Async(Stream s, CancellationToken ct)
    {
      // A heap array replaces the stackalloc span used by ReadInt32, because a stack span cannot
      // live across an await.
      var b = new byte[4];
      await ReadExactAsync(s, b, ct).ConfigureAwait(false);
      return BitConverter.ToInt32(b, 0);
    }
    public static async Task<string> ReadUtf8Async(Stream s, int maxBytes, CancellationToken ct)
    {
      int len = await ReadInt32Async(s, ct).ConfigureAwait(false);
      if (len < 0 || len > maxBytes) throw new IOException("Invalid length.");
      var buf = new byte[len];
      await ReadExactAsync(s, buf, ct).ConfigureAwait(false);
      return System.Text.Encoding.UTF8.GetString(buf);
    }
  }
  internal static class WinPrivilege
  {
    // Constants from Windows SDK (ntlsa / winnt)
    private const uint TOKEN_ADJUST_PRIVILEGES = 0x00000020;
    private const uint TOKEN_QUERY = 0x00000008;
    private const uint SE_PRIVILEGE_ENABLED = 0x00000002;
    private const int ERROR_NOT_ALL_ASSIGNED = 1300; // The token does NOT have the privilege

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr h, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? sys, string name, out LUID luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES newState,
                                                     uint blen, IntPtr prev, IntPtr retLen);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr h);

    [StructLayout(LayoutKind.Sequential)] private struct LUID { public uint LowPart; public int HighPart; }
    [StructLayout(LayoutKind.Sequential)] private struct TOKEN_PRIVILEGES { public uint PrivilegeCount; public LUID_AND_ATTRIBUTES Privileges; }
    [StructLayout(LayoutKind.Sequential)] private struct LUID_AND_ATTRIBUTES { public LUID Luid; public uint Attributes; }

    /// <summary>
    /// Enables the specified privilege on the current process token.
    /// Returns true if enabled; false if not present/insufficient rights.
    /// </summary>
    public static bool Enable(string priv)
    {
      // If opening the token fails, the method returns before the try block, so there is no handle
      // to close.
      if (!OpenProcessToken(System.Diagnostics.Process.GetCurrentProcess().Handle,
                            TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out IntPtr token))
        return false;

      try
      {
        if (!LookupPrivilegeValue(null, priv, out LUID luid))
          return false;

        // One entry with the enabled flag set, matching the single LUID_AND_ATTRIBUTES held inline
        // in TOKEN_PRIVILEGES.
        var tp = new TOKEN_PRIVILEGES
        {
          PrivilegeCount = 1,
          Privileges = new LUID_AND_ATTRIBUTES { Luid = luid, Attributes = SE_PRIVILEGE_ENABLED }
        };

        // The previous state is not requested, so its buffer length is 0 and both output pointers
        // are null.
        bool ok = AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
        // AdjustTokenPrivileges may return true but not enable the privilege unless ERROR_SUCCESS
        return ok && Marshal.GetLastWin32Error() != ERROR_NOT_ALL_ASSIGNED;
      }
      finally
      {
        // The token is closed on every path once it has been opened, including the early false
        // return from a failed lookup.
        CloseHandle(token);
      }
    }
  }
}
