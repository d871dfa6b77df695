// Stands in for the WindowsInput package (not served): key presses sent to the foreground window
// with user32 SendInput.
using System.Runtime.InteropServices;
using WindowsInput.Native;

namespace WindowsInput
{
    public interface IKeyboardSimulator
    {
        IKeyboardSimulator KeyDown(VirtualKeyCode keyCode);
        IKeyboardSimulator KeyUp(VirtualKeyCode keyCode);
        IKeyboardSimulator KeyPress(VirtualKeyCode keyCode);
    }

    public class KeyboardSimulator : IKeyboardSimulator
    {
        private const uint INPUT_KEYBOARD = 1;
        private const uint KEYEVENTF_KEYUP = 0x0002;

        [StructLayout(LayoutKind.Sequential)]
        private struct KEYBDINPUT
        {
            public ushort wVk;
            public ushort wScan;
            public uint dwFlags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MOUSEINPUT
        {
            public int dx;
            public int dy;
            public uint mouseData;
            public uint dwFlags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        // The union is as large as its largest member (MOUSEINPUT), so SendInput accepts cbSize.
        [StructLayout(LayoutKind.Explicit)]
        private struct InputUnion
        {
            [FieldOffset(0)] public MOUSEINPUT mi;
            [FieldOffset(0)] public KEYBDINPUT ki;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct INPUT
        {
            public uint type;
            public InputUnion u;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

        private static INPUT KeyInput(VirtualKeyCode keyCode, uint flags)
        {
            return new INPUT
            {
                type = INPUT_KEYBOARD,
                u = new InputUnion { ki = new KEYBDINPUT { wVk = (ushort)keyCode, dwFlags = flags } }
            };
        }

        private static void Send(params INPUT[] inputs)
        {
            if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>()) != inputs.Length)
            {
                throw new InvalidOperationException("SendInput failed (error " + Marshal.GetLastWin32Error() + ").");
            }
        }

        public IKeyboardSimulator KeyDown(VirtualKeyCode keyCode)
        {
            Send(KeyInput(keyCode, 0));
            return this;
        }

        public IKeyboardSimulator KeyUp(VirtualKeyCode keyCode)
        {
            Send(KeyInput(keyCode, KEYEVENTF_KEYUP));
            return this;
        }

        public IKeyboardSimulator KeyPress(VirtualKeyCode keyCode)
        {
            Send(KeyInput(keyCode, 0), KeyInput(keyCode, KEYEVENTF_KEYUP));
            return this;
        }
    }
}
