/*
 * Copies a string to the clipboard and, when a clear delay is given, counts down on a one-shot
 * timer that re-arms itself every second. Each tick shows the remaining seconds through the host
 * control's message, and the clipboard is cleared once the deadline passes.
 * SetClipboardWithAutoclear starts the countdown, ClearClipboardWithAccess is the per-second timer
 * callback, and ClearClipboardFinally stops the timer and clears. MessageLock guards the timer,
 * the deadline and the message text, which the timer thread and the caller's thread both touch.
 */
using System;
using System.Threading;

namespace Telreria.TechClient
{
    public class ClearingClipboard
    {
        private RSKeyerClipper HostControl;
        private System.Threading.Timer? ClipboardClearTimer = null;
        /// <summary>
        /// DateTime.MinValue means no auto-clear is pending, and the timer callback then does
        /// nothing.
        /// </summary>
        private DateTime ClearAtTime;
        /// <summary>
        /// Prefix and suffix placed around the remaining seconds; SetClipboardWithAutoclear sets
        /// them on each copy, but a user-name copy keeps whatever the previous copy set.
        /// </summary>
        private string MessageBeforeSeconds = "Password Copied\n(Cleared in ";
        private string MessageAfterSeconds = "s)";
        private object MessageLock = new object();

        public ClearingClipboard(RSKeyerClipper hostControl)
        {
            HostControl = hostControl;
        }

        /// <summary>
        /// Clears only if the clipboard still holds the text this class put there, so anything
        /// copied since is left alone; with null contents it clears unconditionally. The timer is
        /// stopped and dropped first so no further tick follows.
        /// </summary>
        private void ClearClipboardFinally(object newContents)
        {
            if (ClipboardClearTimer != null)
            {
                ClipboardClearTimer.Change(Timeout.Infinite, Timeout.Infinite);
                ClipboardClearTimer.Dispose();
                ClipboardClearTimer = null;
            }
            try
            {
                if (newContents != null)
                {
                    if (System.Windows.Clipboard.ContainsText() && System.Windows.Clipboard.GetText() == (string)newContents)
                        System.Windows.Clipboard.Clear();
                }
                else
                    System.Windows.Clipboard.Clear();
            }
            catch (Exception e)
            {
                MainWindow.LogMessage("Exception encountered in ClearClipboardFinally: '" + e.Message + "'.", BasicLogger.LogLevels.Unspecified);
            }
        }
        public void CancelTimer()
        {
            // A due time of 0 makes the pending callback run at once rather than stopping it; that
            // run clears only if the deadline has already passed, otherwise it re-arms for another
            // second.
            ClipboardClearTimer?.Change(0, Timeout.Infinite);
        }
        private static string MessageBeforeSeconds_Password = "Password Copied\n(Cleared in ";
        private static string MessageAfterSeconds_Password = "s)";
        private static string MessageBeforeSeconds_OTP = "OTP Copied\n(Valid for ";
        private static string MessageAfterSeconds_OTP = "s)";

        /// <summary>
        /// Runs on a timer thread with the copied text as its state. For example, with a 30-second
        /// clear the first tick comes after one second, about 29 seconds remain, and the message
        /// reads "Password Copied" followed by "(Cleared in 29s)".
        /// </summary>
        private void ClearClipboardWithAccess(Object newContents)
        {
            string? newMessage = null;
            lock (MessageLock)
            {
                if (ClearAtTime != DateTime.MinValue)
                {
                    if (ClearAtTime < DateTime.Now)
                    {
                        // Clearing is handed to the host control's CallDispatched rather than done
                        // directly on this timer thread.
                        HostControl.CallDispatched(() =>
                        {
                            ClearClipboardFinally(newContents);
                        });
                        // Empty text tells the code below to blank the host's message.
                        newMessage = "";
                    }
                    else
                    {
                        TimeSpan ts = ClearAtTime.Subtract(DateTime.Now);
                        // Each tick re-arms the one-shot timer for one more second; a new timer is
                        // made only when none exists.
                        if (ClipboardClearTimer == null)
                        {
                            ClipboardClearTimer = new System.Threading.Timer(ClearClipboardWithAccess, newContents, 1000, Timeout.Infinite);
                            newMessage = MessageBeforeSeconds + ts.TotalSeconds.ToString("0") + MessageAfterSeconds;
                        }
                        else
                        {
                            ClipboardClearTimer.Change(1000, Timeout.Infinite);
                            newMessage = MessageBeforeSeconds + ts.TotalSeconds.ToString("0") + MessageAfterSeconds;
                        }
                    }
                }
            }
            // The message is set only after the lock is released.
            if (newMessage != null)
            {
                if (newMessage == "")
                {
                    HostControl.SetMessage("");
                }
                else
                {
                    HostControl.SetMessage(newMessage);
                }
            }
        }
        public void SetClipboardWithAutoclear(string newContents, int AutoClearSeconds = 0, Consts.GetWhat getWhat = Consts.GetWhat.UserName)
        {
            lock (MessageLock)
            {
                // An earlier countdown is stopped and the clipboard emptied before the new
                // contents go in.
                if (ClipboardClearTimer != null)
                {
                    ClipboardClearTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    ClipboardClearTimer.Dispose();
                    ClipboardClearTimer = null;
                    System.Windows.Clipboard.Clear();
                }
                if (getWhat == Consts.GetWhat.Password)
                {
                    MessageBeforeSeconds = MessageBeforeSeconds_Password;
                    MessageAfterSeconds = MessageAfterSeconds_Password;
                }
                else if (getWhat == Consts.GetWhat.OTP)
                {
                    MessageBeforeSeconds = MessageBeforeSeconds_OTP;
                    MessageAfterSeconds = MessageAfterSeconds_OTP;
                }
                //else default
                if (AutoClearSeconds > 0)
                {
                    // Zero or negative seconds leave the contents in place with no countdown;
                    // otherwise the first tick comes one second later, carrying the contents for
                    // the final comparison.
                    ClearAtTime = DateTime.Now.AddSeconds(AutoClearSeconds);
                    ClipboardClearTimer = new System.Threading.Timer(ClearClipboardWithAccess, newContents, 1000, Timeout.Infinite);
                }
                else
                {
                    ClearAtTime = DateTime.MinValue;
                }
                System.Windows.Clipboard.SetDataObject(newContents);
            }
        }
    }
}
