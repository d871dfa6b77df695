using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Telreria.Unencrypted;

namespace Telreria.TechClient
{
  /// <summary>
  /// Host UI for a KeySender; SetMessage and ResetAllButtonTexts get called from the sender's
  /// worker thread.
  /// </summary>
  public abstract class RSKeyerClipper : UserControl
  {
    public abstract void SetMessage(string message = "");
    public abstract void ResetAllButtonTexts();
    public abstract void CallDispatched(Action CallMe);

    /// <summary>
    /// Default: returns null, meaning no account is selected.
    /// </summary>
    public virtual UnencryptedAccount GetSelectedAccount()
    {
      return null;
    }

    public virtual List<BrowserCandidate> GetMatchesBySite(string pageUrl)
    {
      return new List<BrowserCandidate>();
    }
  }
}
