extern alias automation;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using automation::App.Strings;
using automation::Automation;
using WindowsInput.Native;
using Xunit;

namespace Tests.Automation
{
    /// <summary>
    /// The window-script rules that need no window, played through WindowAutomation's own private
    /// steps with the scripts written in StringTable's placeholders.
    /// </summary>
    public class ScriptParserTests
    {
        private static object Call(string method, params object[] arguments)
        {
            try
            {
                return typeof(WindowAutomation).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, arguments);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the inner exception with its stack, so Assert.Throws sees the method's
                // own exception type and not TargetInvocationException.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                // Never reached; it only satisfies the rule that every path must return or throw.
                throw;
            }
        }

        private static string Command(string keyword, string arguments = "")
        {
            // Every command ends with the same closing text, and lists are split on it.
            return keyword + arguments + StringTable.GetText80();
        }

        [Fact]
        public void ListSplitsIntoTextAndCommands()
        {
            var wait = Command(StringTable.GetText107(), " 2");

            // Repeated commands stay separate entries, and the text around them stays whole,
            // spaces included.
            Assert.Equal(new[] { "ab", wait, wait, "c d" }, Call("GetCommands", "ab" + wait + wait + "c d"));
        }

        [Fact]
        public void KeyCommandGivesKeyAndCount()
        {
            var f1 = StringTable.GetText77() + StringTable.GetText171();

            Assert.Equal((VirtualKeyCode.F1, 3), Call("GetKeyInfo", Command(f1, " 3")));
            // A bare key command counts once.
            Assert.Equal((VirtualKeyCode.F1, 1), Call("GetKeyInfo", Command(f1)));
            // More than one count fails with its own message; a count that is no number fails in
            // parsing with FormatException.
            Assert.Equal(StringTable.GetText170(), Assert.Throws<Exception>(() => Call("GetKeyInfo", Command(f1, " 2 3"))).Message);
            Assert.Throws<FormatException>(() => Call("GetKeyInfo", Command(f1, " x")));
            Assert.Equal(StringTable.GetText199(),
                Assert.Throws<Exception>(() => Call("GetKeyInfo", Command(StringTable.GetText77() + "x"))).Message);
        }

        [Fact]
        public void WaitTakesWholeSecondsAndOneWhenBare()
        {
            var watch = Stopwatch.StartNew();
            Call("WaitTime", Command(StringTable.GetText107()));
            // A bare wait lasts one second; the upper bound allows for scheduling delays.
            Assert.InRange(watch.ElapsedMilliseconds, 900, 5000);

            // A zero wait is allowed, and the other tests use it to stay quick.
            Call("WaitTime", Command(StringTable.GetText107(), " 0"));
            Assert.Equal(StringTable.GetText165(),
                Assert.Throws<Exception>(() => Call("WaitTime", Command(StringTable.GetText107(), " x"))).Message);
        }

        [Fact]
        public void UnknownKeywordFailsTheList()
        {
            var wait = Command(StringTable.GetText107(), " 0");
            var unknown = Command(StringTable.GetText77() + "x");

            Assert.True((bool) Call("ExecuteCommands", wait));
            // One unknown command fails the whole list, even though the wait before it ran.
            Assert.False((bool) Call("ExecuteCommands", wait + unknown));
            // The clipboard variant returns empty text on success with nothing copied, and null on
            // failure.
            Assert.Equal(string.Empty, Call("ExecuteClipboardCommands", wait));
            Assert.Null(Call("ExecuteClipboardCommands", wait + unknown));
        }

        [Fact]
        public void SlowModeLastsForTheNextCommand()
        {
            var slow = Command(StringTable.GetText112());

            Call("ExecuteCommands", slow);
            // Slow mode raises the key delay to 300 ms for one following command only; after that
            // it is back to 30.
            Assert.Equal(300, Call("GetKeyDelay"));
            Call("ExecuteCommands", slow + Command(StringTable.GetText107(), " 0"));
            Assert.Equal(30, Call("GetKeyDelay"));
        }

        [Fact]
        public void TextBetweenMarkers()
        {
            string Between(string before, string after) =>
                (string) Call("GetTextBetweenTwoStrings", "Name: Ann Lee Balance: 12", before, after);

            Assert.Equal("Ann Lee", Between("Name:", "Balance:"));
            // A null end marker reads to the end of the text, and an empty start marker reads from
            // its start. Both null, or a start marker not found, fail with their own messages.
            Assert.Equal("12", Between("Balance:", null));
            Assert.Equal("Name: Ann Lee", Between(string.Empty, "Balance:"));
            Assert.Equal(StringTable.GetText155(), Assert.Throws<Exception>(() => Between(null, null)).Message);
            Assert.Equal(StringTable.GetText156(), Assert.Throws<Exception>(() => Between("Age:", null)).Message);
        }

        [Fact]
        public void ModifiedCharactersMapToUsLayoutKeys()
        {
            Assert.Equal(VirtualKeyCode.VK_A, Call("GetCharacterVirtualKeyCode", 'a'));
            // Keys follow the US layout, so '/' is OEM_2; '~' is refused with its own message.
            Assert.Equal(VirtualKeyCode.OEM_2, Call("GetCharacterVirtualKeyCode", '/'));
            Assert.Equal(StringTable.GetText200(),
                Assert.Throws<Exception>(() => Call("GetCharacterVirtualKeyCode", '~')).Message);
        }
    }
}
