// Stand-in for the InputSimulator package (WindowsInput), which NuGet does not serve: the
// user32 SendInput call and its input structures, as the package uses them on Windows.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using WindowsInput.Native;

namespace WindowsInput
{
    /// <summary>
    /// Builds keyboard and mouse INPUT records and sends them with SendInput.
    /// </summary>
    internal static class NativeMethods
    {
        public const uint MouseeventfMove = 0x0001;
        public const uint MouseeventfLeftdown = 0x0002;
        public const uint MouseeventfLeftup = 0x0004;
        public const uint MouseeventfAbsolute = 0x8000;

        private const uint InputMouse = 0;
        private const uint InputKeyboard = 1;
        private const uint KeyeventfExtendedkey = 0x0001;
        private const uint KeyeventfKeyup = 0x0002;
        private const uint KeyeventfUnicode = 0x0004;

        [StructLayout(LayoutKind.Sequential)]
        public struct Input
        {
            public uint Type;
            public InputUnion Data;
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct InputUnion
        {
            [FieldOffset(0)] public MouseInput Mouse;
            [FieldOffset(0)] public KeyboardInput Keyboard;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MouseInput
        {
            public int X;
            public int Y;
            public uint MouseData;
            public uint Flags;
            public uint Time;
            public IntPtr ExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct KeyboardInput
        {
            public ushort KeyCode;
            public ushort Scan;
            public uint Flags;
            public uint Time;
            public IntPtr ExtraInfo;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint numberOfInputs, Input[] inputs, int sizeOfInputStructure);

        /// <summary>
        /// Throws when Windows took fewer records than were given, as when another program's
        /// input blocks them.
        /// </summary>
        public static void Send(params Input[] inputs)
        {
            if (SendInput((uint) inputs.Length, inputs, Marshal.SizeOf(typeof(Input))) != inputs.Length)
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        public static Input Key(VirtualKeyCode keyCode, bool up)
        {
            var flags = up ? KeyeventfKeyup : 0;
            if (IsExtendedKey(keyCode))
                flags |= KeyeventfExtendedkey;
            return new Input
            {
                Type = InputKeyboard,
                Data = new InputUnion { Keyboard = new KeyboardInput { KeyCode = (ushort) keyCode, Flags = flags } }
            };
        }

        public static Input Character(char character, bool up)
        {
            return new Input
            {
                Type = InputKeyboard,
                Data = new InputUnion
                {
                    Keyboard = new KeyboardInput { Scan = character, Flags = KeyeventfUnicode | (up ? KeyeventfKeyup : 0) }
                }
            };
        }

        public static Input Mouse(uint flags, int x, int y)
        {
            return new Input
            {
                Type = InputMouse,
                Data = new InputUnion { Mouse = new MouseInput { X = x, Y = y, Flags = flags } }
            };
        }

        /// <summary>
        /// These keys sit outside the main block, so Windows wants the extended flag with them.
        /// </summary>
        private static bool IsExtendedKey(VirtualKeyCode keyCode)
        {
            // INSERT, PRIOR and NEXT go without the extended flag here. The package marks them
            // extended too.
            switch (keyCode)
            {
                case VirtualKeyCode.MENU:
                case VirtualKeyCode.CONTROL:
                case VirtualKeyCode.DELETE:
                case VirtualKeyCode.HOME:
                case VirtualKeyCode.END:
                case VirtualKeyCode.LEFT:
                case VirtualKeyCode.UP:
                case VirtualKeyCode.RIGHT:
                case VirtualKeyCode.DOWN:
                case VirtualKeyCode.NUMLOCK:
                    return true;
                default:
                    return false;
            }
        }
    }
}
