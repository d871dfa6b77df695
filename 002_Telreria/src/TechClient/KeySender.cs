using System;
using System.Linq;
using System.Threading;
using WindowsInput;
using WindowsInput.Native;


namespace Telreria.TechClient
{
  public class KeySender
  {
    readonly MainWindow MainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;
    readonly RSKeyerClipper HostControl;
    Thread KeySenderThread = null;
    /// <summary>
    /// Created anew on each SetSendKeys; ResetSendKeys cancels and disposes it.
    /// </summary>
    CancellationTokenSource KeySenderCancellationTokenSource = null;
    volatile bool EnterBetween = false;
    /// <summary>
    /// Volatile because the UI thread writes these values while the sender thread reads them.
    /// </summary>
    volatile string UserNameToSend = "";
    volatile string PasswordToSend = "";
    /// <summary>
    /// -1 means idle; a positive value is the countdown in seconds, and 0 means it is time to type.
    /// </summary>
    volatile int CurrentSecondsRemaining = -1;

    public KeySender(RSKeyerClipper hostControl)
    {
      HostControl = hostControl;
    }

    void SetMessage(string message = "")
    {
      HostControl.SetMessage(message);
    }

    void ResetAllButtonTexts()
    {
      HostControl.ResetAllButtonTexts();
    }


    public void CancelSend()
    {
      ResetSend();
    }

    public void ResetSend()
    {
      ResetSendKeys();
    }

    /// <summary>
    /// Runs on its own thread with the CancellationToken passed as the start object; a null object
    /// exits at once.
    /// </summary>
    void KeySenderFunction(object obj)
    {
      if (obj == null) return;
      CancellationToken ct = (CancellationToken)obj;
      try
      {
        // Set once at start, so the 10 s limit counts from thread start rather than from when this
        // window gained focus.
        DateTime startTime = DateTime.Now;
        WaitingMessage wm = new WaitingMessage();
        while (CurrentSecondsRemaining > 0 && !ct.IsCancellationRequested)
        {
          // While this window holds focus the countdown pauses and polls every 150 ms; after 10 s
          // in total it sets -1 so the loop exits and nothing is sent.
          if (MainWindow.CachedIsActive && MainWindow.StartCountDownOnFocusChange)
          {
            SetMessage(wm.Message);
            if (ct.IsCancellationRequested) break;
            ct.WaitHandle.WaitOne(new TimeSpan(0, 0, 0, 0, 150));
            if ((DateTime.Now - startTime).TotalSeconds > 10)
            {
              CurrentSecondsRemaining = -1;
              SetMessage("Aborting");//ensure sending cancels eventually
            }
          }
          else
          {
            SetMessage(CurrentSecondsRemaining.ToString());
            CurrentSecondsRemaining--;
            if (ct.IsCancellationRequested) break;
            ct.WaitHandle.WaitOne(new TimeSpan(0, 0, 1));
          }
        }
        // Only a countdown that reached exactly 0 sends; a reset to -1 or a focus timeout skips
        // sending.
        if (CurrentSecondsRemaining == 0 && !ct.IsCancellationRequested)
        {
          if (MainWindow.CachedIsActive)
          {
            SetMessage("Aborting");
          }
          else
          {
            SetMessage("Sending...");
            InputSimulator InputSim = new InputSimulator();
            // Each step rechecks cancellation and the counter, so ResetSendKeys from another
            // thread stops typing between fields.
            if (!ct.IsCancellationRequested && (CurrentSecondsRemaining == 0) && (UserNameToSend.Length > 0))
            {
              if (!InputSimulatorHelper.SendTextAsKeyStrokes(InputSim, UserNameToSend, MainWindow))
              {
                SetMessage("Aborted");
                return;
              }
            }
            // send tabs etc...
            if (!ct.IsCancellationRequested && (CurrentSecondsRemaining == 0) && (UserNameToSend.Length > 0) && (PasswordToSend.Length > 0))
            {
              if (EnterBetween)
              {
                InputSimulatorHelper.SendKey(InputSim, VirtualKeyCode.RETURN);
                // After Enter, waits 20 tab delays (1 s at the 50 ms default) so the next page can
                // load before the password is typed; cancellation ends the wait early.
                for (int i = 0; i < 20; ++i)
                {
                  if (ct.IsCancellationRequested) break;
                  InputSimulatorHelper.KeyBoardTabDelay(InputSim);
                }
              }
              else
              {
                InputSimulatorHelper.SendKey(InputSim, VirtualKeyCode.TAB);
                InputSimulatorHelper.KeyBoardTabDelay(InputSim);
              }
            }
            if (!ct.IsCancellationRequested && (CurrentSecondsRemaining == 0) && (PasswordToSend.Length > 0))
            {
              if (!InputSimulatorHelper.SendTextAsKeyStrokes(InputSim, PasswordToSend, MainWindow))
              {
                SetMessage("Aborted");
                return;
              }
            }
            // Enter submits only when both fields were typed; sending a single field leaves the
            // form unsubmitted.
            if (!ct.IsCancellationRequested && (CurrentSecondsRemaining == 0) && (UserNameToSend.Length > 0) && (PasswordToSend.Length > 0))
            {
              InputSimulatorHelper.SendKey(InputSim, VirtualKeyCode.RETURN);
            }
            SetMessage("...Sent");
          }
        }
        if (!ct.IsCancellationRequested)
          ct.WaitHandle?.WaitOne(new TimeSpan(0, 0, 0, 0, 250));
        if (!ct.IsCancellationRequested)
        {
          SetMessage("");
          ResetAllButtonTexts();
        }
      }
      catch (Exception ex)
      {
        // Exceptions are only logged, so a failure mid-send leaves the message and buttons as they
        // were.
        MainWindow.LogMessage("KeySenderFunction encountered an exception: '" + ex.Message + "'.", BasicLogger.LogLevels.Debug);
      }

    }

    void ResetSendKeys()
    {
      if (KeySenderThread != null)
      {
        CurrentSecondsRemaining = -1;
        KeySenderCancellationTokenSource?.Cancel();
        // Waits at most 250 ms; a thread still sleeping in a keystroke delay keeps running after
        // the references are cleared.
        KeySenderThread.Join(new TimeSpan(0, 0, 0, 0, 250));
        KeySenderThread = null;
        KeySenderCancellationTokenSource?.Dispose();
        KeySenderCancellationTokenSource = null;
        SetMessage();
      }
      UserNameToSend = "";
      PasswordToSend = "";
      CurrentSecondsRemaining = -1;
    }

    public void SetSendKeys(string[] credentials, bool enterBetween = false)
    {
      // Expects at least two elements, user then password; fewer throws IndexOutOfRangeException.
      SetSendKeys(credentials[0], credentials[1], enterBetween);
    }

    public void SetSendKeys(string user, string password, bool enterBetween = false)
    {
      UserNameToSend = user;
      PasswordToSend = password;
      EnterBetween = enterBetween;

      // The fields and counter must be set before the thread starts, because the thread reads them
      // straight away.
      CurrentSecondsRemaining = MainWindow.Options.GetOptionInt("SendDelay");
      // Only the per-key delay is taken from options; the tab delay keeps its current value.
      InputSimulatorHelper.SetKeyboardDelay(MainWindow.Options.GetOptionInt("KeyboardDelay"));
      KeySenderCancellationTokenSource = new CancellationTokenSource();
      KeySenderThread = new Thread(KeySenderFunction);
      KeySenderThread.Start(KeySenderCancellationTokenSource.Token);
    }
  }
}
