// Stand-in for the InputSimulator package (WindowsInput), which NuGet does not serve: only the
// members the desktop helper calls, sending input through user32's SendInput as on Windows.
using System.Collections.Generic;
using System.Linq;
using WindowsInput.Native;

namespace WindowsInput
{
    /// <summary>
    /// Sends key presses. Every call returns the simulator so that calls can be chained.
    /// </summary>
    public class KeyboardSimulator
    {
        public KeyboardSimulator KeyDown(VirtualKeyCode keyCode)
        {
            NativeMethods.Send(NativeMethods.Key(keyCode, false));
            return this;
        }

        public KeyboardSimulator KeyUp(VirtualKeyCode keyCode)
        {
            NativeMethods.Send(NativeMethods.Key(keyCode, true));
            return this;
        }

        public KeyboardSimulator KeyPress(VirtualKeyCode keyCode)
        {
            NativeMethods.Send(NativeMethods.Key(keyCode, false), NativeMethods.Key(keyCode, true));
            return this;
        }

        public KeyboardSimulator ModifiedKeyStroke(VirtualKeyCode modifierKeyCode, VirtualKeyCode keyCode)
        {
            return ModifiedKeyStroke(new[] { modifierKeyCode }, keyCode);
        }

        /// <summary>
        /// The modifiers go down in order, the key is pressed, and the modifiers come up in
        /// reverse order, all in one SendInput call.
        /// </summary>
        public KeyboardSimulator ModifiedKeyStroke(IEnumerable<VirtualKeyCode> modifierKeyCodes, VirtualKeyCode keyCode)
        {
            var modifiers = modifierKeyCodes.ToList();
            var inputs = modifiers.Select(modifier => NativeMethods.Key(modifier, false)).ToList();
            inputs.Add(NativeMethods.Key(keyCode, false));
            inputs.Add(NativeMethods.Key(keyCode, true));
            inputs.AddRange(Enumerable.Reverse(modifiers).Select(modifier => NativeMethods.Key(modifier, true)));
            NativeMethods.Send(inputs.ToArray());
            return this;
        }

        /// <summary>
        /// Each character is sent as a Unicode key down and up, whatever the keyboard layout.
        /// </summary>
        public KeyboardSimulator TextEntry(string text)
        {
            NativeMethods.Send(text.SelectMany(character => new[]
            {
                NativeMethods.Character(character, false),
                NativeMethods.Character(character, true)
            }).ToArray());
            return this;
        }

        public KeyboardSimulator TextEntry(char character)
        {
            return TextEntry(character.ToString());
        }
    }
}
