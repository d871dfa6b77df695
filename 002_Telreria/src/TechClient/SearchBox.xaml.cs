/*
 * A search box that raises TextChanged only after input pauses for SearchDelay milliseconds, or at
 * once when the delay is 0. Edits in the inner text box and key presses both go through
 * OnSearchTextChange, which restarts a one-shot timer whose callback raises the event. Setting
 * Text from code sets IgnoreTextChanges first, so the next change notification is skipped instead
 * of being reported as a search. The attached properties store layout values with defaults. Clicks
 * on the X and focus on the text box are forwarded as XClicked and SearchGotFocus.
 */
using System.Windows.Input;

namespace Telreria.TechClient;

public partial class SearchBox : UserControl
{
    /// <summary>
    /// Margin and padding values are stored as comma-separated strings, for example "0,0,10,0",
    /// rather than as Thickness values. The code here only stores them.
    /// </summary>
    public static readonly DependencyProperty GlassMarginProperty = DependencyProperty.RegisterAttached("GlassMargin", typeof(string), typeof(SearchBox), new PropertyMetadata("0,0,10,0"));
    public static readonly DependencyProperty XMarginProperty = DependencyProperty.RegisterAttached("XMargin", typeof(string), typeof(SearchBox), new PropertyMetadata("0,0,0,0"));
    public static readonly DependencyProperty TextBoxStyleProperty = DependencyProperty.RegisterAttached("TextBoxStyle", typeof(Style), typeof(SearchBox));
    public static readonly DependencyProperty TextBoxFontSizeProperty = DependencyProperty.RegisterAttached("TextBoxFontSize", typeof(int), typeof(SearchBox), new PropertyMetadata(16));
    public static readonly DependencyProperty TextBoxHeightProperty = DependencyProperty.RegisterAttached("TextBoxHeight", typeof(int), typeof(SearchBox), new PropertyMetadata(45));
    public static readonly DependencyProperty LensHeightProperty = DependencyProperty.RegisterAttached("LensHeight", typeof(int), typeof(SearchBox), new PropertyMetadata(20));
    public static readonly DependencyProperty XHeightProperty = DependencyProperty.RegisterAttached("XHeight", typeof(int), typeof(SearchBox), new PropertyMetadata(26));
    public static readonly DependencyProperty TextBoxMarginProperty = DependencyProperty.RegisterAttached("TextBoxMargin", typeof(string), typeof(SearchBox), new PropertyMetadata("0,10,0,10"));
    public static readonly DependencyProperty TextBoxPaddingProperty = DependencyProperty.RegisterAttached("TextBoxPadding", typeof(string), typeof(SearchBox), new PropertyMetadata("10,0,0,0"));
    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.RegisterAttached("PlaceholderText", typeof(string), typeof(SearchBox), new PropertyMetadata(""));
    /// <summary>
    /// Unlike the layout values above, this is a normal instance dependency property. It defaults
    /// to 150 ms, and a value of 0 turns off the delay.
    /// </summary>
    public static readonly DependencyProperty SearchDelayProperty = DependencyProperty.Register("SearchDelay", typeof(int), typeof(SearchBox), new PropertyMetadata(150));
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        "Text",
        typeof(string),
        typeof(SearchBox),
        new PropertyMetadata(""));

    public static string GetGlassMargin(DependencyObject obj) => (string)obj.GetValue(GlassMarginProperty);

    public static void SetGlassMargin(DependencyObject obj, string value)
    {
        obj.SetValue(GlassMarginProperty, value);
    }

    public static string GetXMargin(DependencyObject obj) => (string)obj.GetValue(XMarginProperty);

    public static void SetXMargin(DependencyObject obj, string value)
    {
        obj.SetValue(XMarginProperty, value);
    }

    public static Style GetTextBoxStyle(DependencyObject obj) => (Style)obj.GetValue(TextBoxStyleProperty);

    public static void SetTextBoxStyle(DependencyObject obj, Style value)
    {
        obj.SetValue(TextBoxStyleProperty, value);
    }

    public static int GetTextBoxFontSize(DependencyObject obj) => (int)obj.GetValue(TextBoxFontSizeProperty);

    public static void SetTextBoxFontSize(DependencyObject obj, int value)
    {
        obj.SetValue(TextBoxFontSizeProperty, value);
    }

    public static int GetTextBoxHeight(DependencyObject obj) => (int)obj.GetValue(TextBoxHeightProperty);

    public static void SetTextBoxHeight(DependencyObject obj, int value)
    {
        obj.SetValue(TextBoxHeightProperty, value);
    }

    public static int GetLensHeight(DependencyObject obj) => (int)obj.GetValue(LensHeightProperty);

    public static void SetLensHeight(DependencyObject obj, int value)
    {
        obj.SetValue(LensHeightProperty, value);
    }

    public static int GetXHeight(DependencyObject obj) => (int)obj.GetValue(XHeightProperty);

    public static void SetXHeight(DependencyObject obj, int value)
    {
        obj.SetValue(XHeightProperty, value);
    }

    public static string GetTextBoxMargin(DependencyObject obj) => (string)obj.GetValue(TextBoxMarginProperty);

    public static void SetTextBoxMargin(DependencyObject obj, string value)
    {
        obj.SetValue(TextBoxMarginProperty, value);
    }

    public static string GetTextBoxPadding(DependencyObject obj) => (string)obj.GetValue(TextBoxPaddingProperty);

    public static void SetTextBoxPadding(DependencyObject obj, string value)
    {
        obj.SetValue(TextBoxPaddingProperty, value);
    }

    public static string GetPlaceholderText(DependencyObject obj) => (string)obj.GetValue(PlaceholderTextProperty);

    public static void SetPlaceholderText(DependencyObject obj, string value)
    {
        obj.SetValue(PlaceholderTextProperty, value);
    }

    public int SearchDelay
    {
        get => (int)GetValue(SearchDelayProperty);
        set => SetValue(SearchDelayProperty, value);
    }

    /// <summary>
    /// The timer is created disabled, with an infinite due time and period, and only
    /// OnSearchTextChange arms it. Its callback runs on a thread-pool thread, so when a delay is
    /// set, TextChanged handlers run off the UI thread.
    /// </summary>
    protected readonly System.Threading.Timer SearchUpdateTimer;

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set
        {
            // The flag is raised before SetValue so that the change notification caused by this
            // assignment is consumed in OnSearchTextChange and is not treated as typing.
            IgnoreTextChanges = true;
            SetValue(TextProperty, value);
        }
    }

    /// <summary>
    /// This field is public, so callers can also suppress exactly one upcoming change notification.
    /// </summary>
    public bool IgnoreTextChanges;

    public event EventHandler TextChanged;
    public event EventHandler SearchGotFocus;
    public event EventHandler XClicked;
    
    public SearchBox()
    {
        InitializeComponent();
        SearchUpdateTimer = new System.Threading.Timer(TriggerTextChanged, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
    }

    private void OnSearchTextChange()
    {
        // Only one notification is dropped each time the flag is set, because the flag is cleared
        // here as it is consumed.
        if(IgnoreTextChanges)
        {
            IgnoreTextChanges = false;
            return;
        }
        if (SearchDelay == 0)
        {
            // With no delay, the event is raised synchronously on the thread that reported the
            // change.
            TriggerTextChanged();
        }
        else
        {
            // Stopping the timer and then re-arming it restarts the countdown. For example, typing
            // "abc" quickly with the default of 150 ms raises TextChanged once, 150 ms after the
            // last change.
            SearchUpdateTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            SearchUpdateTimer?.Change(SearchDelay, System.Threading.Timeout.Infinite);
        }
    }

    void TextBoxSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        OnSearchTextChange();
    }

    /// <summary>
    /// The optional state parameter lets this method serve as the timer's callback and also be
    /// called directly with no arguments.
    /// </summary>
    void TriggerTextChanged(object state = null)
    {
        TextChanged?.Invoke(this, EventArgs.Empty);
    }

    void SearchX_Click(object sender, RoutedEventArgs e)
    {
        XClicked?.Invoke(this, e);
    }

    void TextBoxSearch_GotFocus(object sender, RoutedEventArgs e)
    {
        SearchGotFocus?.Invoke(this, e);
    }

    /// <summary>
    /// Key presses also restart the delay, even for keys that leave the text unchanged, such as
    /// arrows. If IgnoreTextChanges is set, a key press consumes it as well.
    /// </summary>
    private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        OnSearchTextChange();
    }
}
