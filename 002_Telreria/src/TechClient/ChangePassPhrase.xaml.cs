/*
 * Collects a new passphrase and shows, in ErrorText, why it cannot be used. Every change to
 * NewPassword, and every change reported by the confirming control's primary entry, runs
 * CheckPassword. CheckPassword also reads whether the confirming entries match. OK closes with
 * true only when that check passes; Cancel clears NewPassword and closes with false.
 */
using Microsoft.Win32;
using Telreria.Events;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Telreria.TechClient
{
    /// <summary>
    /// Interaction logic for ChangePassPhrase.xaml
    /// </summary>
    public partial class ChangePassPhrase : Window
    {
        public string ErrorText
        {
            set { SetValue(ErrorTextProperty, value); }
            get => (string)GetValue(ErrorTextProperty);
        }

        public string NewPassword
        {
            set { SetValue(NewPasswordProperty, value); }
            get => (string)GetValue(NewPasswordProperty);
        }

        public static readonly DependencyProperty ErrorTextProperty = DependencyProperty.Register(nameof(ErrorText), typeof(string), typeof(ChangePassPhrase), new PropertyMetadata(""));
        public static readonly DependencyProperty NewPasswordProperty = DependencyProperty.Register(nameof(NewPassword), typeof(string), typeof(ChangePassPhrase), new PropertyMetadata("", PasswordPropertyChanged));

        /// <summary>
        /// Static change callback for NewPassword. It forwards the new value to the instance, so
        /// validation runs on every assignment, including the null set by Cancel.
        /// </summary>
        private static void PasswordPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            if (sender is ChangePassPhrase cpw) { cpw.CheckPassword((string)args.NewValue); }
        }

        public ChangePassPhrase()
        {
            InitializeComponent();
            Icon = (Application.Current as App).IconImage;
        }

        /// <summary>
        /// Checks run in order: empty value, then KeysAES.VerifyPPIsUsable, then the confirming
        /// control's match. A mismatch fails without a message, so ErrorText is blank when the only
        /// problem is that the entries differ.
        /// </summary>
        private bool CheckPassword(string currentValue)
        {
            if (string.IsNullOrEmpty(currentValue))
            {
                ErrorText = "An empty password is unusable.";
                return false;
            }

            if (!KeysAES.VerifyPPIsUsable(currentValue))
            {
                ErrorText = "This password is unusable; please try another.";
                return false;
            }

            if (!myConfirmingPassword.PasswordsMatch)
            {
                ErrorText = "";
                return false;
            }

            ErrorText = "";
            return true;
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // An empty NewPassword leaves the dialog open without changing ErrorText.
            if (!string.IsNullOrEmpty(NewPassword))
            {
                if (CheckPassword(NewPassword))
                {
                    DialogResult = true;
                }
            }
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            NewPassword = null;
            DialogResult = false;
        }

        private void myConfirmingPassword_PrimaryEntryPasswordChanged(object sender, EventArgs e)
        {
            // Validates the value carried by the event, not the NewPassword property.
            CheckPassword((e as PasswordChangedEventArgs).NewValue);
        }
    }
}
