/*
 * A password entry control that keeps its Password dependency property and the inner
 * PasswordEntryBox in step in both directions, and can show the value as plain text. A value set
 * from outside is pushed into the box under a guard flag. Typing in the box updates Password and
 * raises PasswordChanged. Revealing the text raises PasswordViewed before ShowPassword is set.
 */
using Telreria.Events;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telreria.TechClient
{
    public partial class ShowablePassword
    {
        /// <summary>
        /// Declared above the registration because static initializers run in textual order;
        /// otherwise the metadata would get a null callback.
        /// </summary>
        static readonly System.Windows.PropertyChangedCallback PasswordPropertyChangedCallback = PasswordPropertyChanged;

        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register(nameof(Password), typeof(string), typeof(ShowablePassword), new PropertyMetadata("", PasswordPropertyChangedCallback));
        public static readonly DependencyProperty IsEditableProperty = DependencyProperty.Register(nameof(IsEditable), typeof(bool), typeof(ShowablePassword), new PropertyMetadata(true));
        public static readonly DependencyProperty ShowPasswordProperty = DependencyProperty.Register(nameof(ShowPassword), typeof(bool), typeof(ShowablePassword), new PropertyMetadata(false));

        private static void PasswordPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            if (sender is ShowablePassword spb) { spb.InitPassword((string)args.NewValue); }
        }

        public string Password
        {
            set { SetValue(PasswordProperty, value); }
            get => (string)GetValue(PasswordProperty);
        }

        public event EventHandler PasswordChanged;

        bool IsInitializingPasswordProperty;

        /// <summary>
        /// Skips the write when the box already holds the value, which is the case when the change
        /// began with typing. The flag makes the box's change handler ignore this programmatic
        /// write, so PasswordChanged is raised only for typed edits.
        /// </summary>
        private void InitPassword(string initialValue)
        {
            if (this.PasswordEntryBox.Password != initialValue)
            {
                this.IsInitializingPasswordProperty = true;

                this.PasswordEntryBox.Password = initialValue;

                this.IsInitializingPasswordProperty = false;
            }
        }

        public event EventHandler PasswordViewed;

        public bool IsEditable
        {
            set { SetValue(IsEditableProperty, value); }
            get => (bool)GetValue(IsEditableProperty);
        }

        public bool ShowPassword
        {
            set { SetValue(ShowPasswordProperty, value); }
            get => (bool)GetValue(ShowPasswordProperty);
        }
        public ShowablePassword()
        {
            InitializeComponent();
        }

        private void ShowPlainText(object sender, MouseButtonEventArgs e)
        {
            // PasswordViewed is raised on every reveal, even if the text is already shown.
            this.PasswordViewed?.Invoke(this, EventArgs.Empty);
            ShowPassword = true;
        }

        private void HidePlainText(object sender, MouseButtonEventArgs e)
        {
            ShowPassword = false;
        }

        private void PasswordValueChanged(object sender, RoutedEventArgs e)
        {
            if (!IsInitializingPasswordProperty)
            {
                // Setting Password fires InitPassword, which finds the box already equal and does
                // nothing, so the update does not loop.
                Password = PasswordEntryBox.Password;
                PasswordChanged?.Invoke(this, new PasswordChangedEventArgs(Password));
            }
        }
    }
}
