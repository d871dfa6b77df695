/*
 * Holds one usage record: its account and usage types, an Id that starts at -1, and whether it was
 * sent.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace Telreria.TechClient
{
    public class LogUsage
    {
        public bool Sent = false;
        public string AccountType = "";
        public int Id = -1;
        public string UsageType = "";
        public LogUsage()
        {
        }
    }
}
