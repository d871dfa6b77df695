// Stands in for the WindowsInput package (not served): the InputSimulator entry point the desktop
// client creates to type credentials into other windows.
namespace WindowsInput
{
    public class InputSimulator
    {
        public IKeyboardSimulator Keyboard { get; } = new KeyboardSimulator();
    }
}
