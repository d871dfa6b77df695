/*
 * Holds the bindable state for an account grid: the rows, the current selection, the search text
 * and placeholder, and flags the view uses to enable credential actions or show panels. Every
 * setter goes through ViewModelBase.SetProperty, so a change notification is raised only when the
 * stored value actually differs.
 */
using Telreria.Unencrypted;
using System.Windows;

namespace Telreria.TechClient
{
    public class RSDataGridViewModel<RowClass> : ViewModelBase where RowClass : IdRow
    {
        /// <summary>
        /// Looked up from Application.Current on every access, so it always reflects the current
        /// main window, which must be a MainWindow.
        /// </summary>
        public static MainWindow MainWindow => (MainWindow)Application.Current.MainWindow;

        private RSObservableDictionary<RowClass> accountsDict = new RSObservableDictionary<RowClass>();
        public RSObservableDictionary<RowClass> AccountsDict
        {
            get { return accountsDict; }
            // This setter reports only a replacement of the whole dictionary, not changes to its
            // contents.
            set { SetProperty(ref accountsDict, value); }
        }

        private RowClass? selectedAccount;
        public RowClass? SelectedAccount
        {
            get { return selectedAccount; }
            set { SetProperty(ref selectedAccount, value); }
        }

        /// <summary>
        /// Starts at -1 rather than null.
        /// </summary>
        private int? selectedAccountId = -1;
        public int? SelectedAccountId
        {
            get { return selectedAccountId; }
            set { SetProperty(ref selectedAccountId, value); }
        }

        private string searchText = "";
        public string SearchText
        {
            get { return searchText; }
            set { SetProperty(ref searchText, value); }
        }

        private string searchBoxPlaceholderText = "";
        public string SearchBoxPlaceholderText
        {
            get { return searchBoxPlaceholderText; }
            set { SetProperty(ref searchBoxPlaceholderText, value); }
        }


        private bool passwordItemsEnabled = false;
        public bool PasswordItemsEnabled
        {
            get { return passwordItemsEnabled; }
            set { SetProperty(ref passwordItemsEnabled, value); }
        }
        private bool userNameItemsEnabled = false;
        public bool UserNameItemsEnabled
        {
            get { return userNameItemsEnabled; }
            set { SetProperty(ref userNameItemsEnabled, value); }
        }

        private bool hasSecondFactor = false;
        public bool HasSecondFactor
        {
            get { return hasSecondFactor; }
            set { SetProperty(ref hasSecondFactor, value); }
        }

        private bool hasNote = false;
        public bool HasNote
        {
            get { return hasNote; }
            set { SetProperty(ref hasNote, value); }
        }

        private bool infoIsCached = false;
        public bool InfoIsCached
        {
            get { return infoIsCached; }
            set { SetProperty(ref infoIsCached, value); }
        }

        private bool isOnline = false;
        public bool IsOnline
        {
            get { return isOnline; }
            set { SetProperty(ref isOnline, value); }
        }

        private bool showAccountDetails = false;
        public bool ShowAccountDetails
        {
            // Reads true only while the flag is set and MainWindow reports the passphrase as
            // confirmed. A change in confirmation alone raises no notification here, since
            // SetProperty fires only when the stored flag changes; ModelChanged refreshes all
            // bindings.
            get { return showAccountDetails && MainWindow.IsPassPhraseConfirmed(); }
            set { SetProperty(ref showAccountDetails, value); }
        }

        private bool showAccountNote = false;
        public bool ShowAccountNote
        {
            get { return showAccountNote; }
            set { SetProperty(ref showAccountNote, value); }
        }
        
        private bool showRowDetails = false;
        public bool ShowRowDetails
        {
            get { return showRowDetails; }
            set { SetProperty(ref showRowDetails, value); }
        }

        private bool showOneTimeShare = false;
        public bool ShowOneTimeShare
        {
            get { return showOneTimeShare; }
            set { SetProperty(ref showOneTimeShare, value); }
        }

        private bool showPasswordExport = false;
        public bool ShowPasswordExport
        {
            get { return showPasswordExport; }
            set { SetProperty(ref showPasswordExport, value); }
        }
    }
}
