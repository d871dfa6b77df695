/*
 * Works out how the current keyboard layout turns virtual keys into characters, by typing
 * simulated keystrokes into this window's own text box and recording which character appears.
 * Start launches a worker thread that resets the helper's custom key mappings, presses each listed
 * key plain and with Shift, then tries fixed modifier combinations for characters still missing.
 * After every keystroke the worker blocks on the UI thread to read the box into a shared static
 * field, and records a mapping only when exactly one character resulted. On finishing it marshals
 * EndThread to the UI thread, which reports characters that are still unmapped and closes the
 * dialog. If the window loses activation at any point, the run stops, because the keystrokes would
 * go to another window.
 */
#region using

using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Threading;
using WindowsInput;
using WindowsInput.Native;

using System.Collections.Generic;

#endregion

namespace Telreria.TechClient
{
    public partial class InputMapping : Window
    {
        #region custom events


        #endregion

        #region custom data

        /// <summary>
        /// Worker thread and its token source; both are created together in ButtonStart_Click and
        /// released together in EndThread or Button_Click.
        /// </summary>
        private Thread? KeySenderThread = null;
        private CancellationTokenSource? KeySenderCancellationTokenSource = null;
        /// <summary>
        /// While true, WndProc lets key messages through so the simulated keys produce characters
        /// in the text box.
        /// </summary>
        private bool mapping = false;
        /// <summary>
        /// Mirrors window activation through the Activated and Deactivated handlers; the worker and
        /// CheckForCharAs stop sending keys once it turns false.
        /// </summary>
        private bool Cached_Active = true;
        /// <summary>
        /// Cooperative stop flag, read by the worker between keystrokes and cleared from the UI
        /// thread.
        /// </summary>
        private bool run = true;
        /// <summary>
        /// Last text read from the box by SaveText on the UI thread; the worker reads it only after
        /// its Dispatcher.Invoke returns, so it always sees the value for its latest keystroke.
        /// </summary>
        private static string text = "";
        private static int current = 0;

        /// <summary>
        /// Keys probed in order by the worker, each one plain and then with Shift; there are 73
        /// entries.
        /// </summary>
        private List<VirtualKeyCode> keycodes = new List<VirtualKeyCode>() { 
            VirtualKeyCode.BACK,
            VirtualKeyCode.SPACE,
            VirtualKeyCode.VK_0,
            VirtualKeyCode.VK_1,
            VirtualKeyCode.VK_2,
            VirtualKeyCode.VK_3,
            VirtualKeyCode.VK_4,
            VirtualKeyCode.VK_5,
            VirtualKeyCode.VK_6,
            VirtualKeyCode.VK_7,
            VirtualKeyCode.VK_8,
            VirtualKeyCode.VK_9,
            VirtualKeyCode.VK_A,
            VirtualKeyCode.VK_B,
            VirtualKeyCode.VK_C,
            VirtualKeyCode.VK_D,
            VirtualKeyCode.VK_E,
            VirtualKeyCode.VK_F,
            VirtualKeyCode.VK_G,
            VirtualKeyCode.VK_H,
            VirtualKeyCode.VK_I,
            VirtualKeyCode.VK_J,
            VirtualKeyCode.VK_K,
            VirtualKeyCode.VK_L,
            VirtualKeyCode.VK_M,
            VirtualKeyCode.VK_N,
            VirtualKeyCode.VK_O,
            VirtualKeyCode.VK_P,
            VirtualKeyCode.VK_Q,
            VirtualKeyCode.VK_R,
            VirtualKeyCode.VK_S,
            VirtualKeyCode.VK_T,
            VirtualKeyCode.VK_U,
            VirtualKeyCode.VK_V,
            VirtualKeyCode.VK_W,
            VirtualKeyCode.VK_X, 
            VirtualKeyCode.VK_Y, 
            VirtualKeyCode.VK_Z, 
            VirtualKeyCode.MULTIPLY, 
            VirtualKeyCode.ADD, 
            VirtualKeyCode.SEPARATOR, 
            VirtualKeyCode.SUBTRACT, 
            VirtualKeyCode.DIVIDE, 
            VirtualKeyCode.OEM_1, 
            VirtualKeyCode.OEM_2, 
            VirtualKeyCode.OEM_3, 
            VirtualKeyCode.OEM_4,
            VirtualKeyCode.OEM_5, 
            VirtualKeyCode.OEM_6, 
            VirtualKeyCode.OEM_7, 
            VirtualKeyCode.OEM_8, 
            VirtualKeyCode.OEM_102, 
            VirtualKeyCode.OEM_PLUS, 
            VirtualKeyCode.OEM_COMMA, 
            VirtualKeyCode.OEM_MINUS, 
            VirtualKeyCode.OEM_PERIOD, 
            VirtualKeyCode.PROCESSKEY, 
            VirtualKeyCode.CRSEL, 
            VirtualKeyCode.EXSEL, 
            VirtualKeyCode.EREOF, 
            VirtualKeyCode.PA1, 
            VirtualKeyCode.OEM_CLEAR, 
            VirtualKeyCode.NUMPAD0,
            VirtualKeyCode.NUMPAD1,
            VirtualKeyCode.NUMPAD2, 
            VirtualKeyCode.NUMPAD3, 
            VirtualKeyCode.NUMPAD4, 
            VirtualKeyCode.NUMPAD5,
            VirtualKeyCode.NUMPAD6,
            VirtualKeyCode.NUMPAD7,
            VirtualKeyCode.NUMPAD8,
            VirtualKeyCode.NUMPAD9,
            VirtualKeyCode.DECIMAL
        };


        #endregion

        #region constructor / loader

        public InputMapping()
        {
            this.InitializeComponent();


            // Reads the icon from the running App instance, so the window must be created inside
            // that application.
            Icon = ((App)Application.Current).IconImage;

            Activated += InputMapping_Activated;
            Deactivated += InputMapping_Deactivated;
            SourceInitialized += InputMapping_SourceInitialized;
          
            // Sizes the window to 250 units plus the system title bar height.
            Height = 250 + SystemParameters.CaptionHeight;
        }

        /// <summary>
        /// The native window handle exists only once the source is initialized, so the message hook
        /// can't be attached in the constructor.
        /// </summary>
        private void InputMapping_SourceInitialized(object? sender, EventArgs e)
        {
            var helper = new WindowInteropHelper(this);
            HwndSource.FromHwnd(helper.Handle).AddHook(new HwndSourceHook(WndProc));
        }

        /// <summary>
        /// Sees key messages before WPF does; wParam is the virtual-key code of the key.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == 0x100 || msg == 0x101) //key down, key up
            {
                int keycode = (int)wParam;
                // Outside a run the key is shown as its numeric code and marked handled, so WPF
                // never processes it and no character is typed; during a run the message goes on
                // so the text box receives the character.
                if (!mapping)
                {
                    InputTextBox.Text = $"KeyCode: {keycode}";
                    handled = true;
                }
                else
                {
                    handled = false;
                }
            }
            return IntPtr.Zero;
        }

        private void InputMapping_Deactivated(object? sender, EventArgs e)
        {
            Cached_Active = false;
        }

        private void InputMapping_Activated(object? sender, EventArgs e)
        {
            Cached_Active = true;
        }

        /// <summary>
        /// Starts a run; re-clicking while a worker is alive would replace the thread and token
        /// fields without stopping the earlier worker.
        /// </summary>
        private void ButtonStart_Click(object sender, RoutedEventArgs e)
        {
            mapping = true;
            run = true;
            // Two SaveText calls per listed key plus 10; with 73 keys the maximum is 156.
            ProgressBarKeys.Maximum = keycodes.Count*2 + 10;
            ProgressBarKeys.Value = current = 0;
            KeySenderCancellationTokenSource = new CancellationTokenSource();
            KeySenderThread = new Thread(new ParameterizedThreadStart(KeySenderFunction));
            KeySenderThread.Start(KeySenderCancellationTokenSource.Token);
        }

        /// <summary>
        /// Empties the box and gives it keyboard focus so the next simulated keystroke lands in it.
        /// </summary>
        public void ClearText()
        {
            InputTextBox.Text = "";
            InputTextBox.Focus();
        }

        /// <summary>
        /// Post-increment: the bar shows the count before this call, so the first call sets 0 and
        /// leaves current at 1.
        /// </summary>
        public void SaveText()
        {
            text = InputTextBox.Text;
            ProgressBarKeys.Value = current++;
        }

        /// <summary>
        /// Runs on the UI thread, posted by the worker when it finishes; it clears run, waits up to
        /// 500 ms, then cancels and waits another 500 ms before dropping the thread and disposing
        /// the token source.
        /// </summary>
        public void EndThread()
        {
            run = false;
            if (KeySenderThread != null)
            {
                KeySenderThread.Join(500); // Wait for the thread to complete

                if (KeySenderThread.ThreadState != ThreadState.Stopped)
                {
                    KeySenderCancellationTokenSource?.Cancel();
                    KeySenderThread.Join(500); // Wait for the thread to complete
                }

                // Thread is now finished so set thread to null so we can start again
                KeySenderThread = null;
                KeySenderCancellationTokenSource?.Dispose();
                KeySenderCancellationTokenSource = null;
            }

            // If focus was lost the results are incomplete, so the dialog stays open for a new run
            // instead of closing.
            if (!Cached_Active)
            {
                 MessageBox.Show("Focus changed during keyboard mapping. Please startup over and don't change focus until the search finishes.");
                 return;
            }

            InputSimulator input_sim = new InputSimulator();
            PasswordGenerator pg = new PasswordGenerator(16, false, true, 5, "");
            // Adds backslash and space to the generator's character set; every one of these must
            // end up with a mapping.
            string allChars = pg.AllPossibleCharacters + "\\ ";
            string notMapped = "";
            foreach (var c in allChars)
            {
                VirtualKeyCode kc; 
                bool Shift, Ctrl, Alt, AltGr, Space;
                // Collects each character with no recorded mapping, e.g. if "~" and "|" failed,
                // notMapped is "~|".
                if (!InputSimulatorHelper.GetCustomKeyMapping(input_sim, c.ToString(), out kc, out Shift, out Ctrl, out Alt, out AltGr, out Space))
                {
                    notMapped += c;
                }
            }
            if (notMapped != "")
            {
                MessageBox.Show("No key found for \"" + notMapped + "\" please reset key mapping and contact support@vendor.example");
            }

            // Setting DialogResult closes the window when it was opened with ShowDialog and
            // returns true to the caller.
            this.DialogResult = true;
        }

        /// <summary>
        /// Runs on the worker thread; the parameter is the boxed CancellationToken passed to
        /// Thread.Start, and a null argument throws before any key is sent.
        /// </summary>
        public void KeySenderFunction(object? obj)
        {
            if (obj == null)
            {
                throw new ArgumentException("Argument to KeySender function was not a Cancellation Token.");
            }
            CancellationToken cancellationToken = (CancellationToken)obj;

            InputSimulator input_sim = new InputSimulator();
            // Clears earlier mappings so the run builds the table from scratch and CheckForCharAs
            // only skips characters found in this run.
            InputSimulatorHelper.ResetCustomKeyMappings();
            // Stops before each key if run is cleared, the token is cancelled or the window is no
            // longer active.
            foreach (VirtualKeyCode keycode in keycodes)
            {
                if (!run)
                {
                    break;
                }
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                if (!Cached_Active) 
                { 
                    break; 
                }
                // Clearing is posted asynchronously; the keyboard delay that follows gives the UI
                // thread time to empty the box before the key arrives.
                this.Dispatcher.BeginInvoke(() =>
                {
                    ClearText();
                });
                InputSimulatorHelper.KeyBoardDelay(input_sim);
                InputSimulatorHelper.SendKey(input_sim, keycode);
                InputSimulatorHelper.KeyBoardDelay(input_sim);
                // This call waits for SaveText to update text on the UI thread before it is read
                // below.
                this.Dispatcher.Invoke(() =>
                {
                    SaveText();
                });
                InputSimulatorHelper.KeyBoardDelay(input_sim);
                // Only a single resulting character is recorded; a key that produces nothing, such
                // as Backspace in an empty box, or several characters is skipped. Pressing VK_A on
                // a typical layout yields "a" and records VK_A without modifiers.
                if (text.Length == 1)
                {
                    InputSimulatorHelper.SetCustomKeyMapping(input_sim, keycode, false, false, false, false, false, text);
                }
                if (!run)
                {
                    break;
                }
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                this.Dispatcher.BeginInvoke(() =>
                {
                    ClearText();
                });
                InputSimulatorHelper.KeyBoardDelay(input_sim);
                InputSimulatorHelper.SendShiftKey(input_sim, keycode);
                InputSimulatorHelper.KeyBoardDelay(input_sim);
                this.Dispatcher.Invoke(() =>
                {
                    SaveText();
                });
                InputSimulatorHelper.KeyBoardDelay(input_sim);
                // Same check for the shifted pass, so VK_A with Shift yielding "A" records VK_A
                // with the shift flag set.
                if (text.Length == 1)
                {
                    InputSimulatorHelper.SetCustomKeyMapping(input_sim, keycode, true, false, false, false, false, text);
                }
            }
            // Each group tries modifier combinations for characters the plain and shifted passes
            // may not have found; within and across groups the first combination that yields the
            // expected character wins, because CheckForCharAs skips characters already mapped.
            if (run && !cancellationToken.IsCancellationRequested)
            {
                //Ctrl+Alt
                CheckForCharAs(input_sim, VirtualKeyCode.VK_Q, false, true, true, false, false, "@");
                CheckForCharAs(input_sim, VirtualKeyCode.OEM_7, false, true, true, false, true, "^");
                CheckForCharAs(input_sim, VirtualKeyCode.OEM_2, false, true, true, false, true, "`");
                CheckForCharAs(input_sim, VirtualKeyCode.VK_8, false, true, true, false, false, "[");
                CheckForCharAs(input_sim, VirtualKeyCode.VK_9, false, true, true, false, false, "]");
                CheckForCharAs(input_sim, VirtualKeyCode.VK_7, false, true, true, false, false, "{");
                CheckForCharAs(input_sim, VirtualKeyCode.VK_0, false, true, true, false, false, "}");
                CheckForCharAs(input_sim, VirtualKeyCode.OEM_1, false, true, true, false, false, "~");
                CheckForCharAs(input_sim, VirtualKeyCode.OEM_PLUS, false, true, true, false, false, "\\");
                CheckForCharAs(input_sim, VirtualKeyCode.OEM_102, false, true, true, false, false, "|");
            }

            if (run && !cancellationToken.IsCancellationRequested)
            {
                CheckForCharAs(input_sim, VirtualKeyCode.VK_2, false, false, false, true, false, "@");
                CheckForCharAs(input_sim, VirtualKeyCode.OEM_4, false, false, false, false, true, "^");
                CheckForCharAs(input_sim, VirtualKeyCode.OEM_102, false, false, false, true, false, "\\");
                CheckForCharAs(input_sim, VirtualKeyCode.OEM_102, true, false, false, true, false, "|");
                CheckForCharAs(input_sim, VirtualKeyCode.OEM_6, false, false, false, true, true, "~");
                CheckForCharAs(input_sim, VirtualKeyCode.OEM_5, false, false, false, true, true, "`");
                CheckForCharAs(input_sim, VirtualKeyCode.OEM_COMMA, false, false, false, true, false, "<");
                CheckForCharAs(input_sim, VirtualKeyCode.OEM_PERIOD, false, false, false, true, false, ">");
            }

            //Ctrl_Alt_Right (no shift)
            if (run && !cancellationToken.IsCancellationRequested)
            {
                CheckForCharAs(input_sim, VirtualKeyCode.VK_7, false, false, false, true, false, "{");
                CheckForCharAs(input_sim, VirtualKeyCode.VK_8, false, false, false, true, false, "}");
                CheckForCharAs(input_sim, VirtualKeyCode.VK_9, false, false, false, true, false, "[");
                CheckForCharAs(input_sim, VirtualKeyCode.VK_0, false, false, false, true, false, "]");
                CheckForCharAs(input_sim, VirtualKeyCode.OEM_7, false, false, false, true, false, "|");
                CheckForCharAs(input_sim, VirtualKeyCode.OEM_4, false, false, false, true, true, "`");
                CheckForCharAs(input_sim, VirtualKeyCode.OEM_7, false, false, false, true, false, "\\");
            }

            if (run && !cancellationToken.IsCancellationRequested)
            {
                CheckForCharAs(input_sim, VirtualKeyCode.VK_4, false, false, false, true, false, "$");
                CheckForCharAs(input_sim, VirtualKeyCode.OEM_1, true, false, false, false, true, "^");
                CheckForCharAs(input_sim, VirtualKeyCode.OEM_1, false, false, false, true, true, "~");
                CheckForCharAs(input_sim, VirtualKeyCode.OEM_4, true, false, false, false, true, "`");
                CheckForCharAs(input_sim, VirtualKeyCode.OEM_4, false, false, false, true, false, "|");
            }

            // Posted even after an early stop, so EndThread always runs once the worker ends and
            // decides between reporting focus loss and checking coverage.
            this.Dispatcher.BeginInvoke(() =>
            {
                EndThread();
            });
        }

        /// <summary>
        /// Sends one key with the given modifiers and records it only when the box then holds
        /// exactly the expected character; unlike the main loop, a different single character is
        /// rejected.
        /// </summary>
        public void CheckForCharAs(InputSimulator input_sim,
                                   VirtualKeyCode keycode,
                                   bool shift,
                                   bool ctrl,
                                   bool alt,
                                   bool altgr,
                                   bool space,
                                   string character,
                                   bool debug_stop = false)
        {
            if (!Cached_Active)
            {
                return;
            }
            VirtualKeyCode kc;
            bool Shift, Ctrl, Alt, AltGr, Space;
            // A character that already has a mapping is left as is and no keys are sent.
            if (!InputSimulatorHelper.GetCustomKeyMapping(input_sim, character, out kc, out Shift, out Ctrl, out Alt, out AltGr, out Space))
            {
                this.Dispatcher.BeginInvoke(() =>
                {
                    ClearText();
                });

                InputSimulatorHelper.KeyBoardDelay(input_sim);
                // Modifiers are pressed in the order Shift, Ctrl, Alt, AltGr and released in
                // reverse below, each with a delay, so no modifier stays held after the key.
                if (shift)
                {
                    InputSimulatorHelper.ShiftDown(input_sim);
                    InputSimulatorHelper.KeyBoardDelay(input_sim);
                }
                if (ctrl)
                {
                    InputSimulatorHelper.CtrlDown(input_sim);
                    InputSimulatorHelper.KeyBoardDelay(input_sim);
                }
                if (alt)
                {
                    InputSimulatorHelper.AltDown(input_sim);
                    InputSimulatorHelper.KeyBoardDelay(input_sim);
                }
                if (altgr)
                {
                    InputSimulatorHelper.AltGrDown(input_sim);
                    InputSimulatorHelper.KeyBoardDelay(input_sim);
                }

                InputSimulatorHelper.SendKey(input_sim, keycode);
                InputSimulatorHelper.KeyBoardDelay(input_sim);

                if (altgr)
                {
                    InputSimulatorHelper.AltGrUp(input_sim);
                    InputSimulatorHelper.KeyBoardDelay(input_sim);
                }
                if (alt)
                {
                    InputSimulatorHelper.AltUp(input_sim);
                    InputSimulatorHelper.KeyBoardDelay(input_sim);
                }
                if (ctrl)
                {
                    InputSimulatorHelper.CtrlUp(input_sim);
                    InputSimulatorHelper.KeyBoardDelay(input_sim);
                }
                if (shift)
                {
                    InputSimulatorHelper.ShiftUp(input_sim);
                    InputSimulatorHelper.KeyBoardDelay(input_sim);
                }

                // With the space flag, a Space press follows the combination, and the flag is
                // stored with the mapping so later replay sends it too.
                if (space)
                {
                    InputSimulatorHelper.SendKey(input_sim, VirtualKeyCode.SPACE);
                    InputSimulatorHelper.KeyBoardDelay(input_sim);
                }
                this.Dispatcher.Invoke(() =>
                {
                    SaveText();
                });
                InputSimulatorHelper.KeyBoardDelay(input_sim);
                if (debug_stop)
                {
                    debug_stop = false; //just here so you can use a breakpoint to catch it.
                }
                if (text.Length == 1 && text == character)
                {
                    InputSimulatorHelper.SetCustomKeyMapping(input_sim, keycode, shift, ctrl, alt, altgr, space, text);
                }
            }
        }

        /// <summary>
        /// Cancel: stops the worker the same way EndThread does, then loads the helper's key
        /// mapping again, since the worker began by resetting it, and closes the dialog with false.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            run = false;

            if (KeySenderThread != null)
            {
                KeySenderThread.Join(500); // Wait for the thread to complete

                if (KeySenderThread.ThreadState != ThreadState.Stopped)
                {
                    KeySenderCancellationTokenSource?.Cancel();
                    KeySenderThread.Join(500); // Wait for the thread to complete
                }

                // Thread is now finished
                KeySenderThread = null;
                KeySenderCancellationTokenSource?.Dispose();
                KeySenderCancellationTokenSource = null;
            }

            InputSimulatorHelper.LoadCustomKeyMapping();

            this.DialogResult = false;
        }

        private void Window_FocusableChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            
        }

        #endregion
    }
}
