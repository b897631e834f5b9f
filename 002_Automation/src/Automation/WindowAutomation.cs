using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using App.Strings;
using Common.Log;
using WindowsInput;
using WindowsInput.Native;

namespace Automation
{
    internal static class WindowAutomation
    {
        /// <summary>
        /// This is a single-entry gate around individual input steps. It is not reentrant, so a
        /// method holding it must never call another method that also waits on it, or the thread
        /// blocks forever.
        /// </summary>
        private static readonly SemaphoreSlim _controlLock = new SemaphoreSlim(1, 1);
        private static readonly InputSimulator _inputSimulator = new InputSimulator();

        /// <summary>
        /// These handles are static state shared by every script run. The "active" handle is the
        /// window whose title matched, and the "target" handle is the top-level window that holds
        /// it. They are overwritten whenever a new window lookup runs.
        /// </summary>
        private static IntPtr _globallyActiveWindowHandle = IntPtr.Zero;
        private static IntPtr _globallyTargetWindowHandle = IntPtr.Zero;
        /// <summary>
        /// This holds modifiers queued by '^', '+' and '%' in typed text. It is consumed and
        /// cleared by the next ordinary character or key command, and it stays across commands
        /// until that happens.
        /// </summary>
        private static readonly List<VirtualKeyCode> _modKeysPressed = new List<VirtualKeyCode>();
        private static bool _slowMode;

        private static bool SlowMode
        {
            get { return _slowMode; }
            set { _slowMode = value; }
        }

        private static List<VirtualKeyCode> ModKeysPressed => _modKeysPressed;

        /// <summary>
        /// The pause after each simulated input is 30 ms normally and 300 ms while slow mode is on.
        /// </summary>
        private static int GetKeyDelay()
        {
            if (!SlowMode)
            {
                return 30;
            }

            return 300;
        }

        #region Exposed

        /// <summary>
        /// This finds the window by partial title, brings it forward and plays the command list. It
        /// returns false when the input is empty, the window is not found or cannot be activated,
        /// or any step throws. The cursor is always put back afterwards.
        /// </summary>
        public static bool RunWindowScript(string windowTitle, string commandList)
        {
            // The desktop graphics flag is switched on for the whole run and always switched off
            // in the finally block, even when a step fails.
            NativeHandles.SetDesktopWindowGraphics(true);

            // The cursor position is captured before any command moves the mouse, so that
            // ResetCursor can restore it at the end.
            var originalCursor = System.Windows.Forms.Cursor.Position;
            try
            {
                // This throws on an empty string, and the catch below turns that into a false
                // return. A null argument throws NullReferenceException here, which the same catch
                // also handles.
                if (windowTitle.Length <= 0)
                    throw new Exception(StringTable.GetText55());

                if (commandList.Length <= 0)
                    throw new Exception(StringTable.GetText56());

                Log.WriteInfoLog(StringTable.GetText57() + windowTitle + StringTable.GetText32());

                if (!GetGlobalWindowHandles(ref _globallyActiveWindowHandle, ref _globallyTargetWindowHandle,
                    windowTitle))
                {
                    Log.WriteInfoLog(StringTable.GetText58() + windowTitle + StringTable.GetText32());
                    return false;
                }

                // Commands are only played after the focus sequence has succeeded, so keystrokes
                // never go to whatever window happened to be in front.
                if (SetActiveWindow()) return ExecuteCommands(commandList);

                Log.WriteInfoLog(StringTable.GetText59() + windowTitle + StringTable.GetText32());
                return false;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText60());
                return false;
            }
            finally
            {
                ResetCursor(originalCursor);
                NativeHandles.SetDesktopWindowGraphics(false);
            }
        }

        /// <summary>
        /// This works like RunWindowScript, but it returns the last text captured by a result
        /// command, or null when the window cannot be found or activated or a step fails.
        /// </summary>
        public static string RunWindowScriptForResult(string windowTitle, string commandList)
        {
            NativeHandles.SetDesktopWindowGraphics(true);

            var originalCursor = System.Windows.Forms.Cursor.Position;
            try
            {
                if (windowTitle.Length <= 0)
                    throw new Exception(StringTable.GetText55());

                if (commandList.Length <= 0)
                    throw new Exception(StringTable.GetText61());

                Log.WriteInfoLog(StringTable.GetText57() + windowTitle + StringTable.GetText32());

                if (!GetGlobalWindowHandles(ref _globallyActiveWindowHandle, ref _globallyTargetWindowHandle,
                    windowTitle))
                {
                    Log.WriteInfoLog(StringTable.GetText58() + windowTitle + StringTable.GetText32());
                    return null;
                }

                // Only the clipboard-aware command set can produce a return value, and plain
                // RunWindowScript does not accept result commands.
                if (SetActiveWindow()) return ExecuteClipboardCommands(commandList);

                Log.WriteInfoLog(StringTable.GetText59() + windowTitle + StringTable.GetText32());
                return null;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText62());
                return null;
            }
            finally
            {
                ResetCursor(originalCursor);
                NativeHandles.SetDesktopWindowGraphics(false);
            }
        }

        /// <summary>
        /// The main windows of processes in the current session are polled up to 100 times, 100 ms
        /// apart, so the wait lasts about 10 seconds at most. The first title containing the text
        /// wins.
        /// </summary>
        public static bool ActivateWindowByTitle(string windowTitle, bool matchRequired)
        {
            _controlLock.Wait();
            try
            {
                if (windowTitle.Length <= 0)
                    throw new Exception(StringTable.GetText63());
                var sessId = Process.GetCurrentProcess().SessionId;
                var activatedWindow = IntPtr.Zero;
                var found = false;
                for (var attempts = 0; attempts < 100 && activatedWindow == IntPtr.Zero && !found; attempts++)
                {
                    foreach (var process in Process.GetProcesses())
                        if (process.SessionId == sessId && process.MainWindowTitle.Contains(windowTitle))
                        {
                            // When matchRequired is set, a window on another virtual desktop is
                            // only logged. It is still activated.
                            if (matchRequired && !NativeHandles.IsOnCurrentDesktop(process.MainWindowHandle))
                                Log.WriteErrorLog(StringTable.GetText64());

                            // If the window is already in the foreground, the method returns at
                            // once without sending any message.
                            if (
                                NativeHandles.IsWindowHandlerTheForegroundWindowHandle(process
                                    .MainWindowHandle)
                            ) //Already Set, done
                                return true;

                            // WM_ACTIVATEAPP is sent to the first match only; the break below
                            // stops the scan of the process list.
                            NativeHandles.SendMessage(process.MainWindowHandle, NativeHandles.WmActivateapp, 0, 0, 0, 0, 3);
                            activatedWindow = process.MainWindowHandle;
                            found = true;

                            break;
                        }

                    // The loop also sleeps after a successful find, so a successful call takes at
                    // least 100 ms.
                    Thread.Sleep(100);
                }

                return activatedWindow != IntPtr.Zero;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText65());
                return false;
            }
            finally
            {
                _controlLock.Release();
            }
        }

        /// <summary>
        /// A partial title is widened to the full main-window title of the first matching process,
        /// because FindWindow needs an exact title. If nothing matches, the partial text is passed
        /// as it stands and may find no window.
        /// </summary>
        public static bool RestoreWindowByTitle(string windowTitle)
        {
            _controlLock.Wait();
            try
            {
                if (windowTitle.Length <= 0)
                    throw new Exception(StringTable.GetText63());

                var sessId = Process.GetCurrentProcess().SessionId;
                foreach (var process in Process.GetProcesses())
                    if (process.SessionId == sessId && process.MainWindowTitle.Contains(windowTitle))
                    {
                        windowTitle = process.MainWindowTitle;
                        break;
                    }

                // FindWindow returns the first top-level window with exactly this title, and that
                // may be a different window from the process matched above.
                var handler = NativeHandles.FindWindow(IntPtr.Zero, windowTitle);
                NativeHandles.ShowWindow(handler, NativeHandles.ShowWindowCommands.Restore);
                return NativeHandles.SetForegroundWindow(handler);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText66());
                return false;
            }
            finally
            {
                _controlLock.Release();
            }
        }

        public static bool MinimizeWindowByTitle(string windowTitle)
        {
            _controlLock.Wait();
            try
            {
                if (windowTitle.Length <= 0)
                    throw new Exception(StringTable.GetText63());

                var sessId = Process.GetCurrentProcess().SessionId;
                foreach (var process in Process.GetProcesses())
                    if (process.SessionId == sessId && process.MainWindowTitle.Contains(windowTitle))
                    {
                        windowTitle = process.MainWindowTitle;
                        break;
                    }

                // This uses the same partial-title widening as RestoreWindowByTitle before
                // minimizing.
                return NativeHandles.ShowWindow(NativeHandles.FindWindow(IntPtr.Zero, windowTitle),
                    NativeHandles.ShowWindowCommands.ShowMinimized);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText67());
                return false;
            }
            finally
            {
                _controlLock.Release();
            }
        }

        /// <summary>
        /// With restore set, the window is raised to the top; otherwise the method only reports
        /// whether the window is on the current virtual desktop.
        /// </summary>
        public static bool CheckWindowByTitle(string windowTitle, bool restore = false)
        {
            _controlLock.Wait();
            try
            {
                if (windowTitle.Length <= 0)
                    throw new Exception(StringTable.GetText63());

                var sessId = Process.GetCurrentProcess().SessionId;
                foreach (var process in Process.GetProcesses())
                    if (process.SessionId == sessId && process.MainWindowTitle.Contains(windowTitle))
                    {
                        windowTitle = process.MainWindowTitle;
                        break;
                    }

                var handler = NativeHandles.FindWindow(IntPtr.Zero, windowTitle);
                if (restore)
                    return NativeHandles.BringWindowToTop(handler);

                return NativeHandles.IsOnCurrentDesktop(handler);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText67());
                return false;
            }
            finally
            {
                _controlLock.Release();
            }
        }

        /// <summary>
        /// This counts as success only when SetActiveWindow reports the current foreground window
        /// as the previously active one. The 500 ms pause gives the window time to take focus
        /// before input follows.
        /// </summary>
        public static bool ActivateWindowByHandle(IntPtr handle)
        {
            _controlLock.Wait();
            try
            {
                var windowTitle = GetWindowText(handle);
                var currentForegroundWindow = NativeHandles.GetForegroundWindow();
                if (NativeHandles.SetActiveWindow(handle) != currentForegroundWindow)
                    return false;

                Log.WriteInfoLog(StringTable.GetText68() + windowTitle + StringTable.GetText32());
                Thread.Sleep(500);
                return true;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText69());
                return false;
            }
            finally
            {
                _controlLock.Release();
            }
        }

        /// <summary>
        /// Several focus calls are chained here. The ALT key-up is sent so that no ALT state is
        /// left held before SwitchToWindow, and if the first switch fails the window is restored
        /// and minimized before one retry.
        /// </summary>
        public static bool ForceFocusWindow(IntPtr handle)
        {
            _controlLock.Wait();
            try
            {
                var windowTitle = GetWindowText(handle);
                if (NativeHandles.SetForegroundWindow(handle))
                    NativeHandles.ShowWindow(handle, NativeHandles.ShowWindowCommands.ShowMinimized);

                NativeHandles.SetActiveWindow(handle);
                _inputSimulator.Keyboard.KeyUp(VirtualKeyCode.MENU);
                var status = NativeHandles.SwitchToWindow(handle);
                if (!status)
                {
                    NativeHandles.ShowWindow(handle, NativeHandles.ShowWindowCommands.Restore);
                    NativeHandles.ShowWindow(handle, NativeHandles.ShowWindowCommands.ShowMinimized);
                    status = NativeHandles.SwitchToWindow(handle);
                }

                if (status)
                    Log.WriteInfoLog(StringTable.GetText70() + windowTitle + StringTable.GetText32());
                else
                    Log.WriteErrorLog(StringTable.GetText71() + windowTitle + StringTable.GetText72());

                return status;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText73());
                return false;
            }
            finally
            {
                _controlLock.Release();
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// This turns a window-relative point into the 0..65535 coordinate range that MoveMouseTo
        /// expects. It throws when the window rectangle cannot be read.
        /// </summary>
        private static Point CalculateAbsoluteCoordinatesFromRelative(IntPtr windowHandle,
            Point point)
        {
            if (!NativeHandles.GetWindowRect(windowHandle, out var rect))
                throw new Exception(StringTable.GetText74());

            var scale = NativeHandles.GetMonitorScaleFactor(Screen.FromHandle(windowHandle));
            // Relative offsets are multiplied by the monitor scale factor before being added to
            // the window rectangle. With a factor of 1.5, an offset of (100, 40) lands 150 and 60
            // pixels from the window's top-left corner.
            var scaledRelX = point.X * scale;
            var scaledRelY = point.Y * scale;
            var absoluteX = rect.Left + scaledRelX;
            var absoluteY = rect.Top + scaledRelY;

            // MoveMouseTo takes normalized coordinates where 0..65535 spans the primary screen, so
            // the pixel position is divided by the primary screen width and height. For example, x
            // = 960 on a 1920-wide primary screen gives 65535 * 0.5 + 1.5, which truncates to
            // 32769.
            var dX = (int) (65535f * (absoluteX / Screen.PrimaryScreen.Bounds.Width) + 1.5f);
            var dY = (int) (65535f * (absoluteY / Screen.PrimaryScreen.Bounds.Height) + 1.5f);
            return new Point(dX, dY);
        }

        /// <summary>
        /// This takes an absolute screen point, applies the scale factor of the monitor it lies on,
        /// and returns the same 0..65535 range.
        /// </summary>
        private static Point CalculateAbsoluteCoordinatesFromAbsoluteClientArea(Point point)
        {
            var screen = Screen.FromPoint(point);
            var scaleFactor = NativeHandles.GetMonitorScaleFactor(screen);

            // Only the part of the point past the origin of its own monitor is scaled; the monitor
            // origin is kept as it is. A point at x = 2020 on a monitor starting at 1920 with
            // factor 2 becomes 1920 + 100 * 2 = 2120.
            var localizedPointX = point.X - screen.Bounds.Left;
            var localizedPointY = point.Y - screen.Bounds.Top;
            var scaledPointX = screen.Bounds.Left + localizedPointX * scaleFactor;
            var scaledPointY = screen.Bounds.Top + localizedPointY * scaleFactor;

            // This uses the same normalization as the relative case: the primary screen spans
            // 0..65535, and 1.5 is added before the cast truncates the value.
            var dX = (int) (65535f * (scaledPointX / Screen.PrimaryScreen.Bounds.Width) +
                            1.5f);
            var dY = (int) (65535f * (scaledPointY / Screen.PrimaryScreen.Bounds.Height) +
                            1.5f);
            return new Point(dX, dY);
        }

        private static string GetWindowText(IntPtr handler)
        {
            // Titles longer than the buffer capacity are cut off. Surrounding whitespace is
            // trimmed, so the title checks used by the callers work on the trimmed text.
            var buff = new StringBuilder(string.Empty, 511);
            NativeHandles.GetWindowText(handler, buff, buff.Capacity);
            return buff.ToString().Trim();
        }

        /// <summary>
        /// This runs a click or double-click command. The double-click prefix is rewritten first,
        /// so the remaining text takes the same path as a single click. Parse errors are logged and
        /// not rethrown, so the script keeps going after a bad click command.
        /// </summary>
        private static void ExecuteActionAtCoordinates(string command)
        {
            // The lock is held for the whole click. The coordinate helpers called inside do not
            // take the lock, so there is no deadlock.
            _controlLock.Wait();
            try
            {
                if (string.IsNullOrEmpty(command))
                    throw new Exception(StringTable.GetText75());

                var isDoubleClickMouseAction = false;
                if (command.StartsWith(StringTable.GetText76()))
                {
                    isDoubleClickMouseAction = true;
                    command = command.Replace(StringTable.GetText76(), StringTable.GetText77());
                }

                if (command.StartsWith(StringTable.GetText78()))
                {
                    var coordinates = command.Replace(StringTable.GetText79(), string.Empty)
                        .Replace(StringTable.GetText80(), string.Empty)
                        .Replace(StringTable.GetText81(), string.Empty)
                        .Split(',');
                    // The relative form is measured from the target window's rectangle, not from
                    // the matched child window.
                    var point =
                        CalculateAbsoluteCoordinatesFromRelative(_globallyTargetWindowHandle,
                            new Point(int.Parse(coordinates[0]),
                                int.Parse(coordinates[1])));
                    Thread.Sleep(GetKeyDelay());
                    if (isDoubleClickMouseAction)
                        _inputSimulator.Mouse.MoveMouseTo(point.X, point.Y).LeftButtonDoubleClick();
                    else
                        _inputSimulator.Mouse.MoveMouseTo(point.X, point.Y).LeftButtonClick();
                    Thread.Sleep(GetKeyDelay());
                }
                else if (command.StartsWith(StringTable.GetText82()))
                {
                    var coordinates = command.Replace(StringTable.GetText82(), string.Empty)
                        .Replace(StringTable.GetText80(), string.Empty)
                        .Replace(StringTable.GetText81(), string.Empty)
                        .Split(',');
                    // The absolute form is measured in screen pixels and ignores the target
                    // window.
                    var point =
                        CalculateAbsoluteCoordinatesFromAbsoluteClientArea(new Point(
                            int.Parse(coordinates[0]),
                            int.Parse(coordinates[1])));
                    Thread.Sleep(GetKeyDelay());
                    if (isDoubleClickMouseAction)
                        _inputSimulator.Mouse.MoveMouseTo(point.X, point.Y)
                            .LeftButtonDoubleClick();
                    else
                        _inputSimulator.Mouse.MoveMouseTo(point.X, point.Y).LeftButtonClick();
                    Thread.Sleep(GetKeyDelay());
                }
                else
                {
                    throw new Exception(StringTable.GetText83() + command);
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText84());
            }
            finally
            {
                _controlLock.Release();
            }
        }

        /// <summary>
        /// The mouse is moved back to the position captured at the start. This runs in finally
        /// blocks, so an exception here would replace the original exception.
        /// </summary>
        private static void ResetCursor(Point originalCursor)
        {
            var point =
                CalculateAbsoluteCoordinatesFromAbsoluteClientArea(new Point(originalCursor.X,
                    originalCursor.Y));
            Thread.Sleep(GetKeyDelay());
            _inputSimulator.Mouse.MoveMouseTo(point.X, point.Y);
            Thread.Sleep(GetKeyDelay());
        }

        /// <summary>
        ///     Executes the given commands on the correct window
        /// </summary>
        private static bool ExecuteCommands(string commandListString)
        {
            try
            {
                var resetSlowMode = false;
                SlowMode = false;
                foreach (var command in GetCommands(commandListString))
                {
                    // Slow mode set by the previous command is flagged here, so it is reset once
                    // this command has run.
                    if (SlowMode)
                        resetSlowMode = true;

                    if (command.StartsWith(StringTable.GetText77()))
                    {
                        // The keyword is the first space-separated token after the closing marker
                        // has been removed, and it still includes the prefix the keyword strings
                        // are compared against.
                        var cmdText = command.Trim().Replace(StringTable.GetText80(), string.Empty).Split(' ')[0];
                        if (cmdText == StringTable.GetText85() || cmdText == StringTable.GetText86() ||
                            cmdText == StringTable.GetText87() || cmdText == StringTable.GetText88() ||
                            cmdText == StringTable.GetText89() || cmdText == StringTable.GetText90() ||
                            cmdText == StringTable.GetText91() || cmdText == StringTable.GetText92() ||
                            cmdText == StringTable.GetText93() || cmdText == StringTable.GetText94() ||
                            cmdText == StringTable.GetText95() || cmdText == StringTable.GetText96() ||
                            cmdText == StringTable.GetText97() || cmdText == StringTable.GetText98() ||
                            cmdText == StringTable.GetText99() || cmdText == StringTable.GetText100() ||
                            cmdText == StringTable.GetText101() || cmdText == StringTable.GetText102() ||
                            cmdText == StringTable.GetText103() || cmdText == StringTable.GetText104() ||
                            cmdText == StringTable.GetText105() || cmdText == StringTable.GetText108() ||
                            cmdText == StringTable.GetText109() || cmdText == StringTable.GetText110() ||
                            cmdText == StringTable.GetText111() || cmdText == StringTable.GetText113() ||
                            cmdText == StringTable.GetText117() || cmdText == StringTable.GetText118())
                        {
                            var (keyCode, count) = GetKeyInfo(command);
                            PressKeysWithModifiers(keyCode, count);
                        }
                        else if (cmdText == StringTable.GetText78() || cmdText == StringTable.GetText119() ||
                                 cmdText == StringTable.GetText120() || cmdText == StringTable.GetText114())
                        {
                            ExecuteActionAtCoordinates(command);
                        }
                        else if (cmdText == StringTable.GetText106())
                        {
                            HaltOnMessage();
                        }
                        else if (cmdText == StringTable.GetText107())
                        {
                            WaitTime(command);
                        }
                        else if (cmdText == StringTable.GetText112())
                        {
                            SlowMode = true;
                        }
                        else if (cmdText == StringTable.GetText115())
                        {
                            // Refocusing uses the target window. Its return value is ignored, and
                            // the pause gives focus time to settle.
                            ForceFocusWindow(_globallyTargetWindowHandle);
                            Thread.Sleep(500);
                        }
                        else if (cmdText == StringTable.GetText116())
                        {
                            SelectAllText();
                        }
                        else if (cmdText == StringTable.GetText121())
                        {
                            _inputSimulator.Keyboard.TextEntry(StringTable.GetText124());
                            Thread.Sleep(GetKeyDelay());
                        }
                        else if (cmdText == StringTable.GetText122())
                        {
                            _inputSimulator.Keyboard.TextEntry(StringTable.GetText125());
                            Thread.Sleep(GetKeyDelay());
                        }
                        else if (cmdText == StringTable.GetText123())
                        {
                            _inputSimulator.Keyboard.TextEntry(StringTable.GetText126());
                            Thread.Sleep(GetKeyDelay());
                        }
                        else
                        {
                            // An unknown keyword aborts the whole list; commands already run are
                            // not undone.
                            throw new Exception(StringTable.GetText127() + command);
                        }
                    }
                    else
                    {
                        CustomTypeText(command);
                    }

                    if (resetSlowMode)
                    {
                        SlowMode = false;
                        resetSlowMode = false;
                    }
                }

                Log.WriteInfoLog(StringTable.GetText128());
                return true;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText129());
                return false;
            }
        }

        /// <summary>
        /// This uses the same dispatch as ExecuteCommands plus result commands. Each result command
        /// overwrites the captured text, so only the last one is returned. An empty string is
        /// returned when no result command ran, and null when a step throws.
        /// </summary>
        private static string ExecuteClipboardCommands(string commandListString)
        {
            try
            {
                var resetSlowMode = false;
                var clipboardText = string.Empty;
                SlowMode = false;
                foreach (var command in GetCommands(commandListString))
                {
                    if (SlowMode)
                        resetSlowMode = true;

                    if (command.StartsWith(StringTable.GetText77()))
                    {
                        var cmdText = command.Trim().Replace(StringTable.GetText80(), string.Empty).Split(' ')[0];
                        if (cmdText == StringTable.GetText85() || cmdText == StringTable.GetText86() ||
                            cmdText == StringTable.GetText87() || cmdText == StringTable.GetText88() ||
                            cmdText == StringTable.GetText89() || cmdText == StringTable.GetText90() ||
                            cmdText == StringTable.GetText91() || cmdText == StringTable.GetText92() ||
                            cmdText == StringTable.GetText93() || cmdText == StringTable.GetText94() ||
                            cmdText == StringTable.GetText95() || cmdText == StringTable.GetText96() ||
                            cmdText == StringTable.GetText97() || cmdText == StringTable.GetText98() ||
                            cmdText == StringTable.GetText99() || cmdText == StringTable.GetText100() ||
                            cmdText == StringTable.GetText101() || cmdText == StringTable.GetText102() ||
                            cmdText == StringTable.GetText103() || cmdText == StringTable.GetText104() ||
                            cmdText == StringTable.GetText105() || cmdText == StringTable.GetText108() ||
                            cmdText == StringTable.GetText109() || cmdText == StringTable.GetText110() ||
                            cmdText == StringTable.GetText111() || cmdText == StringTable.GetText113() ||
                            cmdText == StringTable.GetText117() || cmdText == StringTable.GetText118())
                        {
                            var (keyCode, count) = GetKeyInfo(command);
                            PressKeysWithModifiers(keyCode, count);
                        }
                        else if (cmdText == StringTable.GetText78() || cmdText == StringTable.GetText119() ||
                                 cmdText == StringTable.GetText114() || cmdText == StringTable.GetText120())
                        {
                            ExecuteActionAtCoordinates(command);
                        }
                        else if (cmdText == StringTable.GetText106())
                        {
                            HaltOnMessage();
                        }
                        else if (cmdText == StringTable.GetText107())
                        {
                            WaitTime(command);
                        }
                        else if (cmdText == StringTable.GetText112())
                        {
                            SlowMode = true;
                        }
                        else if (cmdText == StringTable.GetText115())
                        {
                            ForceFocusWindow(_globallyTargetWindowHandle);
                            Thread.Sleep(500);
                        }
                        else if (cmdText == StringTable.GetText116())
                        {
                            SelectAllText();
                        }
                        else if (cmdText == StringTable.GetText121())
                        {
                            _inputSimulator.Keyboard.TextEntry(StringTable.GetText124());
                            Thread.Sleep(GetKeyDelay());
                        }
                        else if (cmdText == StringTable.GetText122())
                        {
                            _inputSimulator.Keyboard.TextEntry(StringTable.GetText125());
                            Thread.Sleep(GetKeyDelay());
                        }
                        else if (cmdText == StringTable.GetText123())
                        {
                            _inputSimulator.Keyboard.TextEntry(StringTable.GetText126());
                            Thread.Sleep(GetKeyDelay());
                        }
                        else if (cmdText == StringTable.GetText131())
                        {
                            RangeCsvCoordinatesToColumnRowCellExcel(command);
                        }
                        else if (cmdText == StringTable.GetText132())
                        {
                            RangeClick(command);
                        }
                        else if (cmdText == StringTable.GetText130())
                        {
                            // This returns the title of the matched window, not clipboard
                            // contents.
                            clipboardText = ClipboardText();
                        }
                        else if (cmdText == StringTable.GetText133())
                        {
                            clipboardText = RangeCsvCoordinatesToColumnExcel(command);
                        }
                        else if (cmdText == StringTable.GetText134())
                        {
                            // This captures the current selection through the copy routine in Ocr,
                            // not by image recognition.
                            clipboardText = CopiedText();
                        }
                        else if (cmdText == StringTable.GetText135())
                        {
                            clipboardText = CopiedTextBetween(command);
                        }
                        else if (cmdText == StringTable.GetText136())
                        {
                            clipboardText = RangeCoordinatesOcr(command);
                        }
                        else if (cmdText == StringTable.GetText137())
                        {
                            clipboardText = RangeCsvCoordinatesToExcel(command);
                        }
                        else
                        {
                            // As in ExecuteCommands, an unknown keyword aborts the list; here it
                            // returns null.
                            throw new Exception(StringTable.GetText138() + command);
                        }
                    }
                    else
                    {
                        CustomTypeText(command);
                    }

                    if (resetSlowMode)
                    {
                        SlowMode = false;
                        resetSlowMode = false;
                    }
                }

                return clipboardText;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText139());
            }

            return null;
        }

        /// <summary>
        /// Prefix and closing markers are rewritten into a separator before splitting, so each
        /// command becomes its own entry. Empty entries are dropped, and an empty list runs nothing
        /// and succeeds.
        /// </summary>
        private static IEnumerable<string> GetCommands(string commandListString)
        {
            commandListString = commandListString.Replace(StringTable.GetText77(), StringTable.GetText140())
                .Replace(StringTable.GetText80(), StringTable.GetText141());
            return commandListString.Split(
                new[] {StringTable.GetText142()},
                StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        private static string ClipboardText()
        {
            try
            {
                return GetWindowText(_globallyActiveWindowHandle);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText143());
                return null;
            }
        }

        /// <summary>
        /// The arguments are two comma-separated markers. The text between them is cut from the
        /// matched window's title. A missing comma throws IndexOutOfRange, which is logged and
        /// returned as null.
        /// </summary>
        private static string RangeCsvCoordinatesToColumnExcel(string command)
        {
            try
            {
                command = command.Replace(StringTable.GetText144(), string.Empty)
                    .Replace(StringTable.GetText80(), string.Empty);
                var split = command.Split(',');
                var startText = split[0];
                var endText = split[1];
                return GetTextBetweenTwoStrings(GetWindowText(_globallyActiveWindowHandle), startText, endText);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText145());
                return null;
            }
        }

        private static string CopiedText()
        {
            try
            {
                return Ocr();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText146());
                return null;
            }
        }

        /// <summary>
        /// This is the same as CopiedText, but the copied selection is cut between two
        /// comma-separated markers.
        /// </summary>
        private static string CopiedTextBetween(string command)
        {
            try
            {
                command = command.Replace(StringTable.GetText147(), string.Empty)
                    .Replace(StringTable.GetText80(), string.Empty);
                var split = command.Split(',');
                var startText = split[0];
                var endText = split[1];
                return GetTextBetweenTwoStrings(Ocr(), startText, endText);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText148());
                return null;
            }
        }

        /// <summary>
        /// The arguments are two "x,y" corners, relative to the target window, separated by a
        /// space. That region is captured and read with OCR.
        /// </summary>
        private static string RangeCoordinatesOcr(string command)
        {
            try
            {
                command = command.Replace(StringTable.GetText149(), string.Empty)
                    .Replace(StringTable.GetText80(), string.Empty)
                    .Replace(StringTable.GetText150(), StringTable.GetText151()).Trim();
                var split = command.Split(' ');
                var coordOne = split[0].Trim().Split(',');
                var coordTwo = split[1].Trim().Split(',');
                var pt1 = new Point(int.Parse(coordOne[0]), int.Parse(coordOne[1]));
                var pt2 = new Point(int.Parse(coordTwo[0]), int.Parse(coordTwo[1]));
                var image = DesktopInterface.SystemInteraction.Ocr.WindowRelativeClip(_globallyTargetWindowHandle, pt1, pt2);
                var output = DesktopInterface.SystemInteraction.Ocr.GetTextFromImage(image);
                return output;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText152());
                return null;
            }
        }

        /// <summary>
        /// The argument is split into at most three parts: two corners and then "start,end". The
        /// third part keeps any further spaces, so markers may contain spaces but not commas.
        /// </summary>
        private static string RangeCsvCoordinatesToExcel(string command)
        {
            try
            {
                command = command.Replace(StringTable.GetText153(), string.Empty)
                    .Replace(StringTable.GetText80(), string.Empty);
                var splitI = command.Split(new[] {' '}, 3);
                var splitII = splitI[0].Split(',');
                var splitIII = splitI[1].Split(',');
                var splitIV = splitI[2].Split(',');
                var startText = splitIV[0];
                var endText = splitIV[1];
                var achieved = GetTextBetweenTwoStrings(
                    DesktopInterface.SystemInteraction.Ocr.GetTextFromImage(
                        DesktopInterface.SystemInteraction.Ocr.WindowRelativeClip(
                            _globallyTargetWindowHandle,
                            new Point(int.Parse(splitII[0]),
                                int.Parse(splitII[1])),
                            new Point(int.Parse(splitIII[0]),
                                int.Parse(splitIII[1])))), startText, endText);
                return achieved;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText154());
                return null;
            }
        }

        /// <summary>
        ///     Returns a string result that matches the text between two given strings
        /// </summary>
        private static string GetTextBetweenTwoStrings(string resultSet, string textBefore,
            string textAfter)
        {
            // Null markers are treated as empty, so either one can be left out.
            textBefore = textBefore ?? string.Empty;
            textAfter = textAfter ?? string.Empty;

            if (string.IsNullOrEmpty(textBefore) && string.IsNullOrEmpty(textAfter))
                throw new Exception(StringTable.GetText155());

            if (!string.IsNullOrEmpty(textBefore) && !resultSet.Contains(textBefore))
                throw new Exception(StringTable.GetText156());

            if (!string.IsNullOrEmpty(textAfter) && !resultSet.Contains(textAfter))
                throw new Exception(StringTable.GetText157());

            if (!string.IsNullOrEmpty(textAfter) && resultSet.Contains(textAfter) &&
                string.IsNullOrEmpty(textBefore))
            {
                var indexOfEndText = resultSet.IndexOf(textAfter, StringComparison.Ordinal);
                return resultSet.Substring(0, indexOfEndText).Trim();
            }

            if (!string.IsNullOrEmpty(textBefore) && resultSet.Contains(textBefore) &&
                string.IsNullOrEmpty(textAfter))
            {
                var indexOfStartText = resultSet.IndexOf(textBefore, StringComparison.Ordinal) +
                                       textBefore.Length;
                return resultSet.Substring(indexOfStartText).Trim();
            }
            else
            {
                // The end marker is searched only after the start marker. If it occurs only
                // earlier in the text, IndexOf returns -1 and Substring throws.
                var indexOfStartText = resultSet.IndexOf(textBefore, StringComparison.Ordinal) +
                                       textBefore.Length;
                var note = resultSet.Substring(indexOfStartText);
                var indexOfEndText = note.IndexOf(textAfter, StringComparison.Ordinal);
                return resultSet.Substring(indexOfStartText, indexOfEndText).Trim();
            }
        }

        /// <summary>
        /// The current clipboard text is saved, the clipboard is cleared, Ctrl+C is sent, and the
        /// method waits up to 4 s for text to appear. The saved text is put back afterwards, but
        /// only if it was not blank. An empty string is returned when nothing was copied.
        /// </summary>
        private static string Ocr()
        {
            string exists = null;
            try
            {
                exists = GetClipboardText();
                var result = string.Empty;

                // Clearing first ensures that text found afterwards comes from this copy and not
                // from older clipboard contents.
                ClearClipboardData();
                SetClipboardData();

                if (EmptyClipboard(4000))
                    result = GetClipboardText();

                return result;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText158());
                return string.Empty;
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(exists))
                    SetThenSleepForPaste(exists);
            }
        }

        private static string GetClipboardText()
        {
            try
            {
                var originalText = string.Empty;
                // Clipboard access needs an STA thread, so each clipboard operation runs on a
                // short-lived STA thread and the caller blocks on Join.
                var thread = new Thread(() =>
                {
                    try
                    {
                        originalText = Clipboard.GetText();
                    }
                    catch (Exception ex)
                    {
                        Log.LogException(ex, StringTable.GetText159());
                    }
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Priority = ThreadPriority.Highest;
                thread.Start();
                thread.Join();
                return originalText;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText159());
                return string.Empty;
            }
        }

        private static void ClearClipboardData()
        {
            try
            {
                var thread = new Thread(() =>
                {
                    try
                    {
                        Clipboard.Clear();
                    }
                    catch (Exception ex)
                    {
                        Log.LogException(ex, StringTable.GetText160());
                    }
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Priority = ThreadPriority.Highest;
                thread.Start();
                thread.Join();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText160());
            }
        }

        private static bool ClipboardContainsText()
        {
            try
            {
                var result = false;
                var thread = new Thread(() =>
                {
                    try
                    {
                        result = Clipboard.ContainsText();
                    }
                    catch (Exception ex)
                    {
                        Log.LogException(ex, StringTable.GetText161());
                    }
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Priority = ThreadPriority.Highest;
                thread.Start();
                thread.Join();
                return result;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText161());
                return false;
            }
        }

        /// <summary>
        /// This polls every 200 ms until the clipboard holds text or the delay has run out. The
        /// default of 4000 allows up to 20 polls. It returns whether text is present after the
        /// wait, not whether the clipboard is empty.
        /// </summary>
        private static bool EmptyClipboard(int delay = 4000)
        {
            try
            {
                var index = 0;
                var threadA = new Thread(() =>
                {
                    try
                    {
                        while (!ClipboardContainsText() && index < delay)
                        {
                            Thread.Sleep(200);
                            index += 200;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.LogException(ex, StringTable.GetText162());
                    }
                });
                threadA.SetApartmentState(ApartmentState.STA);
                threadA.Priority = ThreadPriority.Highest;
                threadA.Start();
                threadA.Join();
                return ClipboardContainsText();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText162());
                return false;
            }
        }

        private static void SetThenSleepForPaste(string value)
        {
            try
            {
                if (string.IsNullOrEmpty(value)) return;
                var thread = new Thread(() =>
                {
                    try
                    {
                        Clipboard.SetText(value);
                    }
                    catch (Exception ex)
                    {
                        Log.LogException(ex, StringTable.GetText163());
                    }
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Priority = ThreadPriority.Highest;
                thread.Start();
                thread.Join();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText163());
            }
        }

        private static void SetClipboardData()
        {
            _controlLock.Wait();
            try
            {
                _inputSimulator.Keyboard.ModifiedKeyStroke(VirtualKeyCode.CONTROL,
                    VirtualKeyCode.VK_C);
            }
            finally
            {
                _controlLock.Release();
            }
        }

        /// <summary>
        /// This selects the current line from Home to Shift+End and deletes it.
        /// </summary>
        private static void HaltOnMessage()
        {
            _controlLock.Wait();
            try
            {
                _inputSimulator.Keyboard.KeyPress(VirtualKeyCode.HOME);
                _inputSimulator.Keyboard.KeyDown(VirtualKeyCode.SHIFT);
                _inputSimulator.Keyboard.KeyPress(VirtualKeyCode.END);
                _inputSimulator.Keyboard.KeyUp(VirtualKeyCode.SHIFT);
                _inputSimulator.Keyboard.KeyPress(VirtualKeyCode.DELETE);
                Thread.Sleep(GetKeyDelay());
            }
            finally
            {
                _controlLock.Release();
            }
        }

        /// <summary>
        /// The default is 1 second when the command is exactly the bare keyword; otherwise the
        /// number of whole seconds is parsed. A non-number throws, and the lock stays held for the
        /// whole sleep.
        /// </summary>
        private static void WaitTime(string command)
        {
            _controlLock.Wait();
            try
            {
                var time = 1;
                // TryParse sets time to 0 on failure, but the throw prevents that value from being
                // used.
                if (command != StringTable.GetText164() && !int.TryParse(command.Replace(StringTable.GetText107(), string.Empty).Replace(StringTable.GetText80(), string.Empty).Trim(), out time))
                    throw new Exception(StringTable.GetText165());
                Thread.Sleep(time * 1000);
            }
            finally
            {
                _controlLock.Release();
            }
        }

        private static void SelectAllText()
        {
            _controlLock.Wait();
            try
            {
                _inputSimulator.Keyboard.KeyPress(VirtualKeyCode.HOME);
                _inputSimulator.Keyboard.KeyDown(VirtualKeyCode.SHIFT);
                _inputSimulator.Keyboard.KeyPress(VirtualKeyCode.END);
                _inputSimulator.Keyboard.KeyUp(VirtualKeyCode.SHIFT);
                Thread.Sleep(GetKeyDelay());
            }
            finally
            {
                _controlLock.Release();
            }
        }

        /// <summary>
        /// This drags from the first to the second absolute screen point. The button is held
        /// between two moves, and a pause after each step lets the target window register the drag.
        /// </summary>
        private static void RangeCsvCoordinatesToColumnRowCellExcel(string command)
        {
            try
            {
                command = command.Replace(StringTable.GetText166(), string.Empty)
                    .Replace(StringTable.GetText80(), string.Empty)
                    .Replace(StringTable.GetText150(), StringTable.GetText151()).Trim();
                var split = command.Split(' ');
                var coordOne = split[0].Trim().Split(',');
                var coordTwo = split[1].Trim().Split(',');
                var pt1 = new Point(int.Parse(coordOne[0]), int.Parse(coordOne[1]));
                var pt2 = new Point(int.Parse(coordTwo[0]), int.Parse(coordTwo[1]));
                var pt1Result =
                    CalculateAbsoluteCoordinatesFromAbsoluteClientArea(pt1);
                var pt2Result =
                    CalculateAbsoluteCoordinatesFromAbsoluteClientArea(pt2);
                Thread.Sleep(GetKeyDelay());
                _inputSimulator.Mouse.MoveMouseTo(pt1Result.X, pt1Result.Y).LeftButtonDown();
                Thread.Sleep(GetKeyDelay());
                _inputSimulator.Mouse.MoveMouseTo(pt2Result.X, pt2Result.Y);
                Thread.Sleep(GetKeyDelay());
                _inputSimulator.Mouse.LeftButtonUp();
                Thread.Sleep(GetKeyDelay());
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText167());
            }
        }

        /// <summary>
        /// This is the same drag as above, but the two points are relative to the target window.
        /// </summary>
        private static void RangeClick(string command)
        {
            try
            {
                command = command.Replace(StringTable.GetText168(), string.Empty)
                    .Replace(StringTable.GetText80(), string.Empty)
                    .Replace(StringTable.GetText150(), StringTable.GetText151()).Trim();
                var split = command.Split(' ');
                var coordOneSplit = split[0].Trim().Split(',');
                var coordTwoSplit = split[1].Trim().Split(',');
                var pt1 = new Point(int.Parse(coordOneSplit[0]), int.Parse(coordOneSplit[1]));
                var pt2 = new Point(int.Parse(coordTwoSplit[0]), int.Parse(coordTwoSplit[1]));
                var point1 =
                    CalculateAbsoluteCoordinatesFromRelative(_globallyTargetWindowHandle,
                        pt1);
                var point2 =
                    CalculateAbsoluteCoordinatesFromRelative(_globallyTargetWindowHandle,
                        pt2);
                Thread.Sleep(GetKeyDelay());
                _inputSimulator.Mouse.MoveMouseTo(point1.X, point1.Y).LeftButtonDown();
                Thread.Sleep(GetKeyDelay());
                _inputSimulator.Mouse.MoveMouseTo(point2.X, point2.Y);
                Thread.Sleep(GetKeyDelay());
                _inputSimulator.Mouse.LeftButtonUp();
                Thread.Sleep(GetKeyDelay());
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText167());
            }
        }

        /// <summary>
        /// Queued modifiers are applied to every repeat and then cleared once, so "^" followed by a
        /// key pressed 3 times sends Ctrl+key three times.
        /// </summary>
        private static void PressKeysWithModifiers(VirtualKeyCode virtualKeyCode, int count = 1)
        {
            _controlLock.Wait();
            try
            {
                if (ModKeysPressed.Count > 0)
                {
                    for (var i = 0; i < count; i++)
                    {
                        _inputSimulator.Keyboard.ModifiedKeyStroke(ModKeysPressed, virtualKeyCode);
                        Thread.Sleep(GetKeyDelay());
                    }

                    ModKeysPressed.Clear();
                }
                else
                {
                    for (var i = 0; i < count; i++)
                    {
                        _inputSimulator.Keyboard.KeyPress(virtualKeyCode);
                        Thread.Sleep(GetKeyDelay());
                    }
                }
            }
            finally
            {
                _controlLock.Release();
            }
        }

        /// <summary>
        /// The characters '^', '+' and '%' queue Ctrl, Shift and Alt for the next character instead
        /// of typing them, and a newline presses Enter. A modified character must be mappable by
        /// GetCharacterVirtualKeyCode or the method throws; unmodified characters are typed as
        /// Unicode text.
        /// </summary>
        private static void CustomTypeText(string text)
        {
            _controlLock.Wait();
            try
            {
                foreach (var character in text.ToList())
                    switch (character)
                    {
                        case '^':
                            ModKeysPressed.Add(VirtualKeyCode.CONTROL);
                            break;
                        case '+':
                            ModKeysPressed.Add(VirtualKeyCode.SHIFT);
                            break;
                        case '%':
                            ModKeysPressed.Add(VirtualKeyCode.MENU);
                            break;
                        case '\n':
                            _inputSimulator.Keyboard.KeyPress(VirtualKeyCode.RETURN);
                            Thread.Sleep(GetKeyDelay());
                            break;
                        default:
                            if (ModKeysPressed.Count > 0)
                            {
                                _inputSimulator.Keyboard.ModifiedKeyStroke(ModKeysPressed,
                                    GetCharacterVirtualKeyCode(character));
                                ModKeysPressed.Clear();
                            }
                            else
                            {
                                _inputSimulator.Keyboard.TextEntry(character);
                            }

                            Thread.Sleep(GetKeyDelay());
                            break;
                    }
            }
            finally
            {
                _controlLock.Release();
            }
        }

        /// <summary>
        /// The format is a key name optionally followed by a repeat count. More than one space
        /// throws, and a count that is not a number throws from int.Parse. Several names map to the
        /// same key, such as BACK and DELETE.
        /// </summary>
        private static (VirtualKeyCode, int) GetKeyInfo(string command)
        {
            command = command.Trim().Replace(StringTable.GetText77(), string.Empty)
                .Replace(StringTable.GetText80(), string.Empty);
            var details = command.Split(' ').ToList();
            // Split always returns at least one element, so this branch never runs.
            if (details.Count == 0)
                throw new Exception(StringTable.GetText169());

            if (details.Count > 2)
                throw new Exception(StringTable.GetText170());

            var occurrences = details.Count == 1 ? 1 : int.Parse(details[1]);

            var key = details[0];
            if (key == StringTable.GetText171())
                return (VirtualKeyCode.F1, occurrences);
            if (key == StringTable.GetText172())
                return (VirtualKeyCode.F2, occurrences);
            if (key == StringTable.GetText173())
                return (VirtualKeyCode.F3, occurrences);
            if (key == StringTable.GetText174())
                return (VirtualKeyCode.F4, occurrences);
            if (key == StringTable.GetText175())
                return (VirtualKeyCode.F5, occurrences);
            if (key == StringTable.GetText176())
                return (VirtualKeyCode.F6, occurrences);
            if (key == StringTable.GetText177())
                return (VirtualKeyCode.F7, occurrences);
            if (key == StringTable.GetText178())
                return (VirtualKeyCode.F8, occurrences);
            if (key == StringTable.GetText179())
                return (VirtualKeyCode.F9, occurrences);
            if (key == StringTable.GetText180())
                return (VirtualKeyCode.BACK, occurrences);
            if (key == StringTable.GetText181())
                return (VirtualKeyCode.UP, occurrences);
            if (key == StringTable.GetText182())
                return (VirtualKeyCode.F10, occurrences);
            if (key == StringTable.GetText183())
                return (VirtualKeyCode.F11, occurrences);
            if (key == StringTable.GetText184())
                return (VirtualKeyCode.F12, occurrences);
            if (key == StringTable.GetText185())
                return (VirtualKeyCode.TAB, occurrences);
            if (key == StringTable.GetText186())
                return (VirtualKeyCode.END, occurrences);
            if (key == StringTable.GetText187())
                return (VirtualKeyCode.DELETE, occurrences);
            if (key == StringTable.GetText188())
                return (VirtualKeyCode.ESCAPE, occurrences);
            if (key == StringTable.GetText189())
                return (VirtualKeyCode.RETURN, occurrences);
            if (key == StringTable.GetText190())
                return (VirtualKeyCode.SPACE, occurrences);
            if (key == StringTable.GetText191())
                return (VirtualKeyCode.RIGHT, occurrences);
            if (key == StringTable.GetText192())
                return (VirtualKeyCode.HOME, occurrences);
            if (key == StringTable.GetText193())
                return (VirtualKeyCode.BACK, occurrences);
            if (key == StringTable.GetText194())
                return (VirtualKeyCode.DOWN, occurrences);
            if (key == StringTable.GetText195())
                return (VirtualKeyCode.LEFT, occurrences);
            if (key == StringTable.GetText196())
                return (VirtualKeyCode.DELETE, occurrences);
            if (key == StringTable.GetText197())
                return (VirtualKeyCode.BACK, occurrences);
            if (key == StringTable.GetText198())
                return (VirtualKeyCode.NUMLOCK, occurrences);

            throw new Exception(StringTable.GetText199());
        }

        /// <summary>
        /// Letters are matched case-insensitively. The OEM codes are the positions of US-layout
        /// keys, so with a modifier held the result depends on the keyboard layout. Unlisted
        /// characters throw.
        /// </summary>
        private static VirtualKeyCode GetCharacterVirtualKeyCode(char character)
        {
            switch (char.ToUpper(character))
            {
                case 'A':
                    return VirtualKeyCode.VK_A;
                case 'B':
                    return VirtualKeyCode.VK_B;
                case 'C':
                    return VirtualKeyCode.VK_C;
                case 'D':
                    return VirtualKeyCode.VK_D;
                case 'E':
                    return VirtualKeyCode.VK_E;
                case 'F':
                    return VirtualKeyCode.VK_F;
                case 'G':
                    return VirtualKeyCode.VK_G;
                case 'H':
                    return VirtualKeyCode.VK_H;
                case 'I':
                    return VirtualKeyCode.VK_I;
                case 'J':
                    return VirtualKeyCode.VK_J;
                case 'K':
                    return VirtualKeyCode.VK_K;
                case 'L':
                    return VirtualKeyCode.VK_L;
                case 'M':
                    return VirtualKeyCode.VK_M;
                case 'N':
                    return VirtualKeyCode.VK_N;
                case 'O':
                    return VirtualKeyCode.VK_O;
                case 'P':
                    return VirtualKeyCode.VK_P;
                case 'Q':
                    return VirtualKeyCode.VK_Q;
                case 'R':
                    return VirtualKeyCode.VK_R;
                case 'S':
                    return VirtualKeyCode.VK_S;
                case 'T':
                    return VirtualKeyCode.VK_T;
                case 'U':
                    return VirtualKeyCode.VK_U;
                case 'V':
                    return VirtualKeyCode.VK_V;
                case 'W':
                    return VirtualKeyCode.VK_W;
                case 'X':
                    return VirtualKeyCode.VK_X;
                case 'Y':
                    return VirtualKeyCode.VK_Y;
                case 'Z':
                    return VirtualKeyCode.VK_Z;
                case '0':
                    return VirtualKeyCode.VK_0;
                case '1':
                    return VirtualKeyCode.VK_1;
                case '2':
                    return VirtualKeyCode.VK_2;
                case '3':
                    return VirtualKeyCode.VK_3;
                case '4':
                    return VirtualKeyCode.VK_4;
                case '5':
                    return VirtualKeyCode.VK_5;
                case '6':
                    return VirtualKeyCode.VK_6;
                case '7':
                    return VirtualKeyCode.VK_7;
                case '8':
                    return VirtualKeyCode.VK_8;
                case '9':
                    return VirtualKeyCode.VK_9;
                case '-':
                    return VirtualKeyCode.OEM_MINUS;
                case '=':
                    return VirtualKeyCode.OEM_PLUS;
                case ';':
                    return VirtualKeyCode.OEM_1;
                case '/':
                    return VirtualKeyCode.OEM_2;
                case '`':
                    return VirtualKeyCode.OEM_3;
                case '[':
                    return VirtualKeyCode.OEM_4;
                case '\\':
                    return VirtualKeyCode.OEM_5;
                case ']':
                    return VirtualKeyCode.OEM_6;
                case '\'':
                    return VirtualKeyCode.OEM_7;
                case ',':
                    return VirtualKeyCode.OEM_COMMA;
                case '.':
                    return VirtualKeyCode.OEM_PERIOD;
                default:
                    throw new Exception(StringTable.GetText200());
            }
        }

        /// <summary>
        /// The lookup has two passes. It first checks visible top-level windows, then the visible
        /// children of each one. A child match keeps its top-level window as the target and the
        /// child as the active handle. The globals are cleared first, so a failed lookup leaves
        /// both handles zero.
        /// </summary>
        private static bool GetGlobalWindowHandles(ref IntPtr activeWindowHandle, ref IntPtr targetWindowHandle, string windowTitle)
        {
            try
            {
                _globallyActiveWindowHandle = IntPtr.Zero;
                _globallyTargetWindowHandle = IntPtr.Zero;

                var windows = new ArrayList();
                NativeHandles.EnumerateDesktopWindows(NativeHandles.IsVisibleApplicationWindow, windows);
                var visibleWindowHandles = windows.Cast<IntPtr>().ToList();

                /* Lets see if we can find it without searching sub windows at all */
                foreach (var visibleWindowHandle in visibleWindowHandles)
                    try
                    {
                        var windowHandleTitle = GetWindowText(visibleWindowHandle);

                        /* Some windows will return an empty string so we need to account for that */
                        if (string.IsNullOrEmpty(windowHandleTitle))
                            continue;

                        /* This will match any partial name but will find the first match */
                        if (!windowHandleTitle.Contains(windowTitle))
                            continue;

                        targetWindowHandle = visibleWindowHandle;
                        activeWindowHandle = visibleWindowHandle;
                        return true;
                    }
                    catch
                    {
                    }

                /* If we did not find it yet, lets do one more try with the deeper recursive child method */
                foreach (var visibleWindowHandle in visibleWindowHandles)
                {
                    var windowList = new ArrayList();
                    NativeHandles.EnumerateDesktopWindows(visibleWindowHandle, NativeHandles.IsVisibleApplicationWindow,
                        windowList);
                    var windowHandleCandidates = windowList.Cast<IntPtr>().ToList();

                    foreach (var windowHandleCandidate in windowHandleCandidates)
                        try
                        {
                            var windowHandleTitle = GetWindowText(windowHandleCandidate);

                            /* Some windows will return an empty string so we need to account for that */
                            if (string.IsNullOrEmpty(windowHandleTitle))
                                continue;

                            /* This will match any partial name but will find the first match */
                            if (!windowHandleTitle.Contains(windowTitle))
                                continue;

                            targetWindowHandle = visibleWindowHandle;
                            activeWindowHandle = windowHandleCandidate;
                            return true;
                        }
                        catch
                        {
                        }
                }

                return false;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText201());
                return false;
            }
        }

        /// <summary>
        /// Either handle is filled in from the other when only one is set. The active window must
        /// be on the current virtual desktop. The target is force-focused, then the active handle
        /// is activated, falling back to the target handle.
        /// </summary>
        private static bool SetActiveWindow()
        {
            try
            {
                if (_globallyActiveWindowHandle != IntPtr.Zero &&
                    _globallyTargetWindowHandle == IntPtr.Zero)
                    _globallyTargetWindowHandle = _globallyActiveWindowHandle;
                else if (_globallyTargetWindowHandle != IntPtr.Zero &&
                         _globallyActiveWindowHandle == IntPtr.Zero)
                    _globallyActiveWindowHandle = _globallyTargetWindowHandle;
                else if (_globallyTargetWindowHandle == IntPtr.Zero &&
                         _globallyActiveWindowHandle == IntPtr.Zero)
                    throw new Exception(StringTable.GetText202());

                var targetWindowTitle = GetWindowText(_globallyTargetWindowHandle);
                var activeWindowTitle = GetWindowText(_globallyActiveWindowHandle);

                if (!NativeHandles.IsOnCurrentDesktop(_globallyActiveWindowHandle))
                {
                    Log.WriteInfoLog(StringTable.GetText203() + activeWindowTitle + StringTable.GetText204() +
                                     targetWindowTitle + StringTable.GetText205());
                    return false;
                }

                Log.WriteInfoLog(StringTable.GetText206() + targetWindowTitle + StringTable.GetText207() +
                                 activeWindowTitle + StringTable.GetText208() +
                                 _globallyTargetWindowHandle.ToString(StringTable.GetText209()) +
                                 StringTable.GetText210() +
                                 _globallyActiveWindowHandle.ToString(StringTable.GetText209()) +
                                 StringTable.GetText32());

                if (!ForceFocusWindow(_globallyTargetWindowHandle))
                {
                    Log.WriteErrorLog(StringTable.GetText211());
                    return false;
                }

                if (ActivateWindowByHandle(_globallyActiveWindowHandle))
                    return true;

                Log.WriteWarningLog(StringTable.GetText212() + activeWindowTitle + StringTable.GetText32());

                if (ActivateWindowByHandle(_globallyTargetWindowHandle))
                    return true;

                Log.WriteErrorLog(StringTable.GetText213() + targetWindowTitle +
                                  StringTable.GetText214() + activeWindowTitle + StringTable.GetText32());
                return false;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, StringTable.GetText215());
                return false;
            }
        }

        #endregion
    }
}
