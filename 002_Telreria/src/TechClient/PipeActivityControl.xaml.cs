using System.Collections.ObjectModel;
using System.Text;

namespace Telreria.TechClient;

/// <summary>
/// Log-window tab showing named-pipe client requests. Keeps the most recent 
/// <see cref="MaxEntries"/> entries and supports manual clearing/copying.
/// </summary>
public partial class PipeActivityControl : UserControl
{
    public const int MaxEntries = 500;

    /// <summary>
    /// Newest entry first; the grid binds to this collection.
    /// </summary>
    public ObservableCollection<PipeActivityEntry> Entries { get; } = new();

    public bool HasEntries => Entries.Count > 0;

    public PipeActivityControl()
    {
        InitializeComponent();
        UpdateCount();
    }

    /// <summary>Adds a request to the top of the list, trimming the oldest entries.</summary>
    public void Add(PipeActivityEntry entry)
    {
        if (entry == null) return;
        // The collection is bound to the grid, so changes are marshalled onto the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => Add(entry));
            return;
        }
        Entries.Insert(0, entry);
        // Drops from the end, which holds the oldest entries, until at most MaxEntries remain.
        while (Entries.Count > MaxEntries)
            Entries.RemoveAt(Entries.Count - 1);
        UpdateCount();
    }

    /// <summary>Clears all entries</summary>
    public void Clear()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(Clear);
            return;
        }
        Entries.Clear();
        UpdateCount();
    }

    private void UpdateCount()
    {
        // Guards against being called before the named elements exist.
        if (LabelCount == null) return;
        LabelCount.Text = Entries.Count == 1 ? "1 request" : $"{Entries.Count} requests";
    }

    /// <summary>All entries formatted as tab-separated text (for the clipboard button)</summary>
    public string AsText()
    {
        var sb = new StringBuilder();
        // Column order matches the grid, with Details, otherwise shown only as a row tooltip,
        // added last.
        sb.AppendLine("Time\tRequest\tItem\tResult\tRequested By\tTook (ms)\tDetails");
        foreach (var e in Entries)
            sb.AppendLine($"{e.When:G}\t{e.Command}\t{e.Item}\t{e.Result}\t{e.Client}\t{e.ElapsedMs:F0}\t{e.Details}");
        return sb.ToString();
    }

    private void ButtonCopy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard access can fail when another process holds it, so errors are logged
            // instead of thrown.
            Clipboard.SetDataObject(AsText(), true);
        }
        catch (Exception ex)
        {
            MainWindow.LogMessage($"Error copying external access list to clipboard: {ex}", BasicLogger.LogLevels.Error);
        }
    }

    private void ButtonClear_Click(object sender, RoutedEventArgs e)
    {
        Clear();
    }

}
