/*
 * A WPF user control whose dependency properties let a host supply a data grid, two lists of side
 * buttons, three commands and a search string, all stored in the WPF property system through
 * GetValue and SetValue. Its code-behind handles only two events: a click that clears the search
 * text, and a logo double-click that runs the theme swap command.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telreria.TechClient
{
    /// <summary>
    /// Interaction logic for PasswordsControlFrame.xaml
    /// </summary>
    public partial class PasswordsControlFrame : UserControl
    {
        public PasswordsControlFrame()
        {
            // Loads the control's XAML and hooks up the named handlers such as SearchX_Click and
            // LogoDoubleClick, so it must run before the visual tree is used.
            InitializeComponent();
        }

        #region Properties

        /// <summary>
        /// No change callback is registered, so setting MainGrid only stores the value; the default
        /// grid is created once, when the property is registered.
        /// </summary>
        public static readonly DependencyProperty MainGridProperty = DependencyProperty.Register(
          nameof(MainGrid),
          typeof(DataGrid),
          typeof(PasswordsControlFrame),
          new PropertyMetadata(new DataGrid()));

        public static readonly DependencyProperty SideButtonsOnTopProperty = DependencyProperty.Register(
          nameof(SideButtonsOnTop),
          typeof(List<Button>),
          typeof(PasswordsControlFrame),
          new PropertyMetadata(new List<Button>()));

        public static readonly DependencyProperty SideButtonsOnBottomProperty = DependencyProperty.Register(
          nameof(SideButtonsOnBottom),
          typeof(List<Button>),
          typeof(PasswordsControlFrame),
          new PropertyMetadata(new List<Button>()));

        /// <summary>
        /// The three command properties have no default metadata, so they read as null until a host
        /// sets or binds them.
        /// </summary>
        public static readonly DependencyProperty RefreshCommandProperty = DependencyProperty.Register(
          nameof(RefreshCommand),
          typeof(ICommand),
          typeof(PasswordsControlFrame));

        public static readonly DependencyProperty ThemeSwapCommandProperty = DependencyProperty.Register(
          nameof(ThemeSwapCommand),
          typeof(ICommand),
          typeof(PasswordsControlFrame));

        public static readonly DependencyProperty SearchWindowsCommandProperty = DependencyProperty.Register(
          nameof(SearchWindowsCommand),
          typeof(ICommand),
          typeof(PasswordsControlFrame));

        /// <summary>
        /// The empty-string default means SearchText starts empty rather than null.
        /// </summary>
        public static readonly DependencyProperty SearchTextProperty = DependencyProperty.Register(
          nameof(SearchText),
          typeof(string),
          typeof(PasswordsControlFrame),
          new PropertyMetadata(""));

        /// <summary>
        /// These wrappers only forward to GetValue and SetValue; XAML bindings write the dependency
        /// property directly and bypass them, so extra logic added here would not run for bound
        /// updates.
        /// </summary>
        public DataGrid MainGrid
        {
            get => (DataGrid)GetValue(MainGridProperty);
            set => SetValue(MainGridProperty, value);
        }

        public List<Button> SideButtonsOnTop
        {
            get => (List<Button>)GetValue(SideButtonsOnTopProperty);
            set => SetValue(SideButtonsOnTopProperty, value);
        }

        public List<Button> SideButtonsOnBottom
        {
            get => (List<Button>)GetValue(SideButtonsOnBottomProperty);
            set => SetValue(SideButtonsOnBottomProperty, value);
        }

        public ICommand RefreshCommand
        {
            get => (ICommand)GetValue(RefreshCommandProperty);
            set => SetValue(RefreshCommandProperty, value);
        }

        public ICommand ThemeSwapCommand
        {
            get => (ICommand)GetValue(ThemeSwapCommandProperty);
            set => SetValue(ThemeSwapCommandProperty, value);
        }

        public ICommand SearchWindowsCommand
        {
            get => (ICommand)GetValue(SearchWindowsCommandProperty);
            set => SetValue(SearchWindowsCommandProperty, value);
        }

        public string SearchText
        {
            get => (string)GetValue(SearchTextProperty);
            set => SetValue(SearchTextProperty, value);
        }
        #endregion

        private void SearchX_Click(object sender, RoutedEventArgs e)
        {
            // Writing through the dependency property sends the cleared value to anything bound to
            // SearchText, such as a two-way bound search box.
            SearchText = string.Empty;
        }

        private void LogoDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The null-conditional call makes the double-click do nothing when no command was
            // supplied; otherwise the control itself is passed as the command parameter.
            ThemeSwapCommand?.Execute(this);
        }
    }
}
