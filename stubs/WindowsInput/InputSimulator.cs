// Stand-in for the InputSimulator package (WindowsInput), which NuGet does not serve: only the
// members the desktop helper calls, sending input through user32's SendInput as on Windows.
namespace WindowsInput
{
    /// <summary>
    /// Gives the keyboard and the mouse simulator.
    /// </summary>
    public class InputSimulator
    {
        public KeyboardSimulator Keyboard { get; } = new KeyboardSimulator();

        public MouseSimulator Mouse { get; } = new MouseSimulator();
    }
}
