using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using IngenicoLibrary;
using Localization;
using RBA_SDK;
using Xunit;

namespace Tests.Codec
{
    /// <summary>
    /// TerminalLibrary driven as TerminalSession drives it (callbacks, Connect, Online, then the
    /// host's answer), on the RBA_SDK stand-in playing the card scripts under Scripts/.
    /// </summary>
    [Collection("Terminal")]
    public class TerminalLibraryTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so these fields never carry over between
        /// tests. The collection runs its tests one at a time, which the process-wide script
        /// variable set in Start relies on.
        /// </summary>
        private readonly TerminalLibrary terminal = new TerminalLibrary();
        private readonly string script = Path.GetTempFileName();
        private readonly List<string> calls = new List<string>();
        private string[] card;
        private string chipTags;
        private string verification;
        private string signature;
        private Dictionary<string, string> declined;

        public TerminalLibraryTests()
        {
            // What TerminalSession's handlers do that the library depends on, and a record of each call.
            terminal.SetProcessingExceptionCallback(exception => Record("error " + exception.Message));
            terminal.SetConnectedCallback(() => Record("connected"));
            terminal.SetConnectionFailedCallback(error => Record("connection failed " + error));
            terminal.SetDisconnectedCallback(() => Record("disconnected"));
            terminal.SetTransactionCanceledCallback(tags => Record("canceled"));
            terminal.SetTransDeclinedByChipCallback((data, isTap) => { declined = data; Record("declined " + isTap); });
            terminal.SetMsrCardWaitingOnAmountCallback((type, counter, account) => Record("swiped"));
            terminal.SetAmountRejectedCallback(() => Record("amount rejected"));
            terminal.SetSignatureRequestedCallback(() => { terminal.RequestingSignature = true; Record("signature requested"); });
            terminal.SetSignatureStringCapturedCallback(image => { signature = image; Record("signature"); });
            terminal.SetEmvCardInsertedCallback(() => { terminal.ChipCardReaderStatus = StringTable.CachedText128(); Record("inserted"); });
            terminal.SetEmvCardRemovedCallback(() => { terminal.ChipCardReaderStatus = StringTable.CachedText17(); Record("removed"); });
            terminal.SetEmvCardReadCallback((id, label, number, expiry, first, last) => { card = new[] { first, last }; Record("chip read"); });
            // The chip-read-error test expects the swipe part of its script to follow this error,
            // with the terminal reset here first.
            terminal.SetEmvCardReadErrorCallback(retry => { Record("read error " + retry); terminal.HardReset(false); });
            // The method and tags are kept for the approval, decline and signature calls the tests
            // make after authorization is requested.
            terminal.SetEmvChipCardDataCapturedCallback((s7, s8, method, type, tags, f6, f7, f8) => { verification = method; chipTags = tags; return true; });
            terminal.SetEmvChipCardAuthResultRequestedCallback(() => Record("authorization requested"));
            terminal.SetMsrAuthRequestedCallback((block, ksn, track1, track2, mode, service, serial, pos, number, first, last, expiry, fallback, tags) =>
            {
                // Order is number, expiry, first name, last name, fallback reason; the fallback
                // test reads index 4.
                card = new[] { number, expiry, first, last, fallback };
                Record("swipe authorization requested");
            });
        }

        public void Dispose()
        {
            // This also runs for tests that never called Start.
            terminal.Disconnect();
            terminal.Dispose();
            File.Delete(script);
        }

        [Fact]
        public void ConnectsAndReportsItsStatus()
        {
            Start();

            Assert.Equal(StringTable.CachedText22(), terminal.GetConnectionStatus(3));
            Assert.Equal(StringTable.CachedText112(), terminal.TerminalName);
            terminal.Disconnect();
            // The status is read only after the disconnected callback has fired.
            Await("disconnected");
            Assert.Equal(StringTable.CachedText21(), terminal.GetConnectionStatus(3));
        }

        [Fact]
        public void ConnectRefusesAPortOfAnotherKind()
        {
            // Prefixing the port name that Start uses gives a port of another kind. The refusal
            // must leave the status at disconnected.
            Assert.Throws<Exception>(() => terminal.Connect("X" + StringTable.CachedText26()));
            Assert.Equal(StringTable.CachedText21(), terminal.GetConnectionStatus(3));
        }

        [Fact]
        public void ChipPaymentIsApproved()
        {
            Start("chip.txt");
            terminal.Online();
            Await("authorization requested");

            // As TerminalSession.ProcessChipApproval answers an approval.
            terminal.SendEmvAuthApproved(chipTags);
            // An empty result means no signature was taken for the verification method the chip
            // reported.
            Assert.Equal(string.Empty, terminal.CaptureSignatureAndShowApproved(verification, false));
            Assert.Equal(new[] { "JOHN", "DOE" }, card);
            Assert.Equal(StringTable.CachedText130(), terminal.EntryMode);
            Assert.Equal(StringTable.CachedText55(), terminal.RbaSdk.GetParam(PARAMETER_ID.PARAM_TICKET_LINES));
        }

        [Fact]
        public void ChipPaymentReportsItsContactlessKernelVersion()
        {
            Start("chip.txt");
            terminal.Online();
            Await("authorization requested");

            // As TerminalSession.KernelVersion reads it for a chip entry; this application id
            // matches none of the library's own patterns, so the terminal's answer is taken.
            Assert.Equal("3.1", terminal.ContactlessKernelVersion);
        }

        [Fact]
        public void HostsChipTagsReachTheCard()
        {
            // A three-byte tag (DF8129) with two bytes of value, after the authorization code.
            terminal.SendEmvAuthApproved("DF812902ABCD");
            // The first tag read back is the authorization code, so the host's tag comes second.
            terminal.RbaSdk.GetTagParam(MESSAGE_ID.MESSAGE_EMV_UPDATE_TAGS, out _);
            Assert.Equal(0xDF8129, terminal.RbaSdk.GetTagParam(MESSAGE_ID.MESSAGE_EMV_UPDATE_TAGS, out var value));
            Assert.Equal(new byte[] { 0xAB, 0xCD }, value);
        }

        [Fact]
        public void SwipedPaymentIsApprovedWithItsSignature()
        {
            Start("swipe.txt", "signature.txt");
            terminal.Online();
            Await("swipe authorization requested");
            // The fallback reason is empty because this swipe did not follow a failed chip read.
            Assert.Equal(new[] { "4111111111111111", "2512", "JOHN", "DOE", string.Empty }, card);

            // As TerminalSession.ProcessMsrAuthorization answers an approval.
            var captured = terminal.SendMsrAuthApproved();
            // The signature field is set by the callback, so wait for it before comparing it with
            // the returned capture.
            Await("signature");
            Assert.NotEmpty(captured);
            Assert.Equal(signature, captured);
            Assert.Equal(StringTable.CachedText55(), terminal.RbaSdk.GetParam(PARAMETER_ID.PARAM_TICKET_LINES));
        }

        [Fact]
        public void SignatureOfOneStraightLineIsCaptured()
        {
            Start("signature-line.txt");
            terminal.Online();

            // As TerminalSession.PromptForSignature asks for a signature on its own.
            Assert.NotEmpty(terminal.PromptForSignature(true));
        }

        [Fact]
        public void ShownTextReplacesTheTextShownBefore()
        {
            terminal.DisplayMessage("PLEASE WAIT");
            terminal.DisplayMessage("THANK YOU");
            Assert.Equal("THANK YOU", terminal.RbaSdk.GetParam(PARAMETER_ID.PARAM_TICKET_LINES));
        }

        [Fact]
        public void ChipPaymentIsDeclined()
        {
            Start("chip.txt", "chip-declined.txt");
            terminal.Online();
            Await("authorization requested");

            // As TerminalSession.ProcessChipApproval answers a decline.
            terminal.DeclinedMessageAndBeep();
            terminal.SendEmvAuthDeclined(chipTags);
            // False because the card was inserted, not tapped.
            Await("declined False");
            Assert.Equal("4111111111111111", declined[StringTable.CachedText753()]);
            Assert.Equal("2512", declined[StringTable.CachedText754()]);
            Assert.Equal(StringTable.CachedText56(), terminal.RbaSdk.GetParam(PARAMETER_ID.PARAM_TICKET_LINES));
        }

        [Fact]
        public void ChipReadErrorIsRetriedBySwipeWithItsFallbackReason()
        {
            Start("chip-read-error.txt", "swipe.txt");
            terminal.Online();
            Await("swipe authorization requested");

            Assert.Contains("read error True", calls);
            Assert.Equal(StringTable.CachedText179(), card[4]);
        }

        private static string Data(string name, [CallerFilePath] string source = "")
        {
            // CallerFilePath is fixed at compile time, so scripts are found beside this source
            // file rather than the build output.
            return Path.Combine(Path.GetDirectoryName(source), "Scripts", name);
        }

        /// <summary>
        /// Writes the terminal's script followed by the given parts and connects to it.
        /// </summary>
        private void Start(params string[] parts)
        {
            // terminal.txt always comes first, then the parts in order. They are joined with no
            // separator, so each script must end its own last line.
            File.WriteAllText(script, string.Concat(new[] { "terminal.txt" }.Concat(parts).Select(part => File.ReadAllText(Data(part)))));
            // The variable is process-wide and must be set before Connect.
            Environment.SetEnvironmentVariable("RBA_CARD_SCRIPT", script);
            terminal.Connect(StringTable.CachedText26() + "1");
            Await("connected");
        }

        private void Record(string call)
        {
            lock (calls)
            {
                calls.Add(call);
                // Callbacks can arrive on other threads. PulseAll wakes every waiter, and each one
                // rechecks for its own call.
                Monitor.PulseAll(calls);
            }
        }

        private void Await(string call)
        {
            lock (calls)
            {
                // The list is never cleared, so a call recorded before Await started is still
                // found. The loop rechecks after every wake, since pulses come for any call.
                while (!calls.Contains(call))
                {
                    // A 30 s timeout fails the test and lists every call received so far.
                    Assert.True(Monitor.Wait(calls, 30000), call + " did not come: " + string.Join(", ", calls));
                }
            }
        }
    }
}
