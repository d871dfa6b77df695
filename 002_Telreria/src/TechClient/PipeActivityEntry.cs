using System;
using System.IO.Pipes;
using System.Linq.Expressions;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Web;
using Telreria.Unencrypted;


namespace Telreria.TechClient
{
  public class PipeActivityEntry
  {
    /// <summary>
    /// Local time, not UTC, so entries are not comparable across time zones.
    /// </summary>
    public DateTime When { get; set; } = DateTime.Now; // local time
    public string Source { get; set; } = "Pipe";
    public string Client { get; set; } = "";
    public string Command { get; set; } = "";
    public string Item { get; set; } = "";
    public string Result { get; set; } = "";
    /// <summary>
    /// Duration of the handled command in milliseconds.
    /// </summary>
    public double ElapsedMs { get; set; }
    public string Details { get; set; } = "";
  }
}
