// Stand-in for the InputSimulator package (WindowsInput), which NuGet does not serve: only the
// members the desktop helper calls, sending input through user32's SendInput as on Windows.
namespace WindowsInput
{
    /// <summary>
    /// Sends mouse moves and left-button clicks. Every call returns the simulator so that calls
    /// can be chained.
    /// </summary>
    public class MouseSimulator
    {
        /// <summary>
        /// The coordinates are normalized: 0..65535 spans the primary screen on each axis.
        /// </summary>
        public MouseSimulator MoveMouseTo(double absoluteX, double absoluteY)
        {
            NativeMethods.Send(NativeMethods.Mouse(NativeMethods.MouseeventfMove | NativeMethods.MouseeventfAbsolute,
                (int) absoluteX, (int) absoluteY));
            return this;
        }

        public MouseSimulator LeftButtonDown()
        {
            NativeMethods.Send(NativeMethods.Mouse(NativeMethods.MouseeventfLeftdown, 0, 0));
            return this;
        }

        public MouseSimulator LeftButtonUp()
        {
            NativeMethods.Send(NativeMethods.Mouse(NativeMethods.MouseeventfLeftup, 0, 0));
            return this;
        }

        public MouseSimulator LeftButtonClick()
        {
            return LeftButtonDown().LeftButtonUp();
        }

        public MouseSimulator LeftButtonDoubleClick()
        {
            return LeftButtonClick().LeftButtonClick();
        }
    }
}
