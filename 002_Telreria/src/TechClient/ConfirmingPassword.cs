/*
 * Keeps a passphrase field and its confirmation field in step with a single Password value.
 * Setting Password from outside copies the value into both fields, with the match check held off
 * until both are written. Editing either field re-checks the pair. Only when the two are equal is
 * the common value written back to Password and ErrorText cleared; a mismatch sets the warning
 * instead. Keystrokes in the primary entry are also relayed through PrimaryEntryPasswordChanged.
 */
using System;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;

namespace Telreria.TechClient
{
    public partial class ConfirmingPassword : UserControl
    {
        public static readonly string PasswordsDoNotMatchWarning = "Passwords do not match.";

        /// <summary>
        /// Starts true, matching the two fields' empty defaults.
        /// </summary>
        public static readonly DependencyProperty PasswordsMatchProperty =
            DependencyProperty.Register("PasswordsMatch", typeof(bool), typeof(ConfirmingPassword),
                new PropertyMetadata(true));

        public bool PasswordsMatch
        {
            get => (bool)GetValue(PasswordsMatchProperty);
            set => SetValue(PasswordsMatchProperty, value);
        }

        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.Register("Password", typeof(string), typeof(ConfirmingPassword),
                new PropertyMetadata("", PasswordPropertyChanged));

        public static readonly DependencyProperty PasswordEntryProperty =
            DependencyProperty.Register("PasswordEntry", typeof(string), typeof(ConfirmingPassword),
                new PropertyMetadata("", PasswordPropertiesChanged));

        public static readonly DependencyProperty PasswordConfirmationProperty =
            DependencyProperty.Register("PasswordConfirmation", typeof(string), typeof(ConfirmingPassword),
                new PropertyMetadata("", PasswordPropertiesChanged));

        public static readonly DependencyProperty ErrorTextProperty =
            DependencyProperty.Register("ErrorText", typeof(string), typeof(ConfirmingPassword),
                new PropertyMetadata(""));

        /// <summary>
        /// Raised whenever the primary Entry's PasswordChanged event fires.
        /// </summary>
        public event EventHandler PrimaryEntryPasswordChanged;

        /// <summary>
        /// When the Password dependency property changes, it should update
        /// the user fields.
        /// </summary>
        public string Password
        {
            get => (string)GetValue(PasswordProperty);
            set => SetValue(PasswordProperty, value);
        }
        /// <summary>
        /// True only inside InitPassword. It stops CheckPasswordsMatch while the two fields are
        /// written one after the other, so the new entry is never compared with the old
        /// confirmation.
        /// </summary>
        private bool IsInitializingPasswordProperty = false;

        private static void PasswordPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            if (sender is ConfirmingPassword confirmingPassword)
            {
                confirmingPassword.InitPassword((string)args.NewValue);
            }
        }

        private void InitPassword(string initialValue)
        {
            IsInitializingPasswordProperty = true;
            if (PasswordEntry != initialValue)
            {
                PasswordEntry = initialValue;
            }
            if (PasswordConfirmation != initialValue)
            {
                PasswordConfirmation = initialValue;
            }
            IsInitializingPasswordProperty = false;
            // One check after both fields hold the same value sets PasswordsMatch true and clears
            // ErrorText.
            CheckPasswordsMatch();
        }
        
        /// <summary>
        /// Entry and Confirmation should fire CheckPasswordsMatch.
        /// </summary>

        public string PasswordEntry 
        {
            get => (string)GetValue(PasswordEntryProperty);
            set => SetValue(PasswordEntryProperty, value);
        }

        public string PasswordConfirmation
        {
            get => (string)GetValue(PasswordConfirmationProperty);
            set => SetValue(PasswordConfirmationProperty, value);
        }

        private static void PasswordPropertiesChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            if (sender is ConfirmingPassword confirmingPassword)
            {
                confirmingPassword.CheckPasswordsMatch();
            }
        }

        public string ErrorText
        {
            get => (string)GetValue(ErrorTextProperty);
            set => SetValue(ErrorTextProperty, value);
        }

        private void CheckPasswordsMatch()
        {
            // Example: entry abc and confirmation ab give the mismatch warning and leave Password
            // unchanged; typing c into the confirmation makes them match, and Password becomes
            // abc.
            if (!IsInitializingPasswordProperty)
            {
                PasswordsMatch = (PasswordEntry == PasswordConfirmation);
                if (PasswordsMatch)
                {
                    this.ErrorText = "";
                    if (Password != PasswordEntry)
                    {
                        // Writing Password calls InitPassword, which finds both fields already
                        // equal, writes nothing and checks again; Password now equals
                        // PasswordEntry, so the cycle ends there.
                        Password = PasswordEntry;
                    }
                }
                else
                {
                    this.ErrorText = PasswordsDoNotMatchWarning;
                }
            }
        }
        public ConfirmingPassword()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Relay the inner Entry's PasswordChanged so parents can observe typing directly,
        /// rather than waiting for the DependencyProperty to round-trip through
        /// IsInitializingPasswordProperty and CheckPasswordsMatch.
        /// </summary>
        public void EntryPrimary_PasswordChanged(object sender, EventArgs e)
        {
            // The sender is this control rather than the inner entry; the event arguments pass
            // through unchanged.
            PrimaryEntryPasswordChanged?.Invoke(this, e);
        }
    }
}
