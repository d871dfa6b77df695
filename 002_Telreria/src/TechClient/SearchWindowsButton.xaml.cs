/*
 * Wraps a button and re-raises its click as this control's own Click event, with the control as
 * sender. It also carries an IsWindowSearchActive attached flag that defaults to false and is only
 * stored here.
 */
namespace Telreria.TechClient;

public partial class SearchWindowsButton : UserControl
{
    public static readonly DependencyProperty IsWindowSearchActiveProperty =
        DependencyProperty.RegisterAttached("IsWindowSearchActive", typeof(bool), typeof(SearchWindowsButton), new PropertyMetadata(false));
    public static bool GetIsWindowSearchActive(DependencyObject obj) => (bool)obj.GetValue(IsWindowSearchActiveProperty);
    public static void SetIsWindowSearchActive(DependencyObject obj, bool value)
    {
        obj.SetValue(IsWindowSearchActiveProperty, value);
    }

    public event EventHandler Click;

    public SearchWindowsButton()
    {
        InitializeComponent();
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        // Subscribers receive the control, not the inner button, as sender, along with the
        // original routed event arguments.
        Click?.Invoke(this, e);
    }
}
