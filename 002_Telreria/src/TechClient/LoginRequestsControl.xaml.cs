/*
 * Shows pending account-info requests in a sortable grid and lets the technician approve or deny
 * the selected one. RefreshAccountInfo fetches the list from the host through LoadRequests, wraps
 * each entry as a LoginRequestRow and resolves its managed account. It then swaps a fresh
 * dictionary into the view model, re-sorts, and flags the tab when new requests arrive while it is
 * out of view. Approving encrypts the matched managed account's user name and password for the
 * requester and posts the reply; denying posts a reply without credentials, and both then trigger
 * a refresh. Selection changes decide which buttons the view model enables.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MenuItem = System.Windows.Controls.MenuItem;
using TextBox = System.Windows.Controls.TextBox;
using Telreria.Unencrypted;
using System;
using System.Linq;

namespace Telreria.TechClient
{
	/// <summary>
	/// Adds the two flags that UpdateSelectedRowDependents sets from the selected row to the row
	/// collection held by the base view model.
	/// </summary>
	public class LoginRequestsControlViewModel : RSDataGridViewModel<LoginRequestRow>
	{
		private bool buttonsEnabled;
		/// <summary>
		/// True only while a row is selected; it is cleared first on every selection change.
		/// </summary>
		public bool ButtonsEnabled
		{
			get {
				return buttonsEnabled;
			}
			set {
				SetProperty(ref buttonsEnabled, value, nameof(ButtonsEnabled));
			}
		}

		private bool showDomainDetails = false;
		public bool ShowDomainDetails
		{
			get { return showDomainDetails; }
			set { SetProperty(ref showDomainDetails, value, nameof(ShowDomainDetails)); }
		}
	}

	public partial class LoginRequestsControl : RSDataGridInterface<LoginRequestRow>
	{
		/// <summary>
		/// Prefix for the option keys this tab saves, e.g. "LoginRequestsTab_SortColumn".
		/// </summary>
		protected override string OptionPrefix { get { return "LoginRequestsTab"; } }
		public LoginRequestsControlViewModel VM { get; set; }

		/// <summary>
		/// F5 runs this command; the constructor binds it to ButtonRefresh_Click, which reloads
		/// only while the control is visible.
		/// </summary>
		public static RoutedCommand Refresh = new RoutedCommand("Refresh", typeof (LoginRequestsControl),
			new InputGestureCollection(new InputGesture[]
			{
				new KeyGesture(Key.F5)
			}));

		/// <summary>
		/// Static, so every LoginRequestsControl instance serialises its dictionary swap on the
		/// same lock.
		/// </summary>
		private static object UnfilteredAccountInfoLock = new object();

		private static int DateComparator(LoginRequestRow x, LoginRequestRow y)
		{
			return x.Original.RequestCentralHostDateTime.CompareTo(y.Original.RequestCentralHostDateTime);
		}
		/// <summary>
		/// The column list is built after InitializeComponent because the DataGridColumn fields it
		/// references are assigned there. Saved options are loaded only once the list exists, since
		/// LoadOptionsFromPreviousExit works on it by reference.
		/// </summary>
		public LoginRequestsControl() : base()
		{
			// Created before InitializeComponent so VM is already set while the markup loads.
			VM = new LoginRequestsControlViewModel();
			InitializeComponent();


			// The default sort is by request date, compared on the original request's
			// RequestCentralHostDateTime. The same instance is placed in AccountInfoColumns, so
			// reference lookups against it match.
			DefaultSortColumn = new AccountInfoColumn<LoginRequestRow>() { column = DataGridColumnDateRequested, name = "Date Requested", comparator = (x, y) => AccountInfoColumn<LoginRequestRow>.DefaultCompare(x.Original.RequestCentralHostDateTime, y.Original.RequestCentralHostDateTime) };
			SortedColumn = DefaultSortColumn;
			AccountInfoColumns = new List<AccountInfoColumn<LoginRequestRow>>(new AccountInfoColumn<LoginRequestRow>[]
			{
				new AccountInfoColumn<LoginRequestRow>() { column = DataGridColumnStatus, name = "Status", comparator = (x, y) => AccountInfoColumn<LoginRequestRow>.DefaultCompare(x.Domain.Status, y.Domain.Status) },
				new AccountInfoColumn<LoginRequestRow>() { column = DataGridColumnName, name = "Name", comparator = (x, y) => AccountInfoColumn<LoginRequestRow>.DefaultCompare(x.Domain.Name, y.Domain.Name) },
				new AccountInfoColumn<LoginRequestRow>() { column = DataGridColumnMachineName, name = "Machine Name", comparator = (x, y) => AccountInfoColumn<LoginRequestRow>.DefaultCompare(x.Domain.MachineName, y.Domain.MachineName) },
				new AccountInfoColumn<LoginRequestRow>() { column = DataGridColumnFriendlyName, name = "FriendlyName", comparator = (x, y) => AccountInfoColumn<LoginRequestRow>.DefaultCompare(x.Domain.FriendlyName, y.Domain.FriendlyName) },
				new AccountInfoColumn<LoginRequestRow>() { column = DataGridColumnRmmName, name = "RmmName", comparator = (x, y) => AccountInfoColumn<LoginRequestRow>.DefaultCompare(x.Domain.RmmName, y.Domain.RmmName) },
				new AccountInfoColumn<LoginRequestRow>() { column = DataGridColumnUserName, name = "UserName", comparator = (x, y) => AccountInfoColumn<LoginRequestRow>.DefaultCompare(x.Domain.UserName, y.Domain.UserName) },
				DefaultSortColumn
			});
			CommandBindings.Add(new CommandBinding(Refresh, ButtonRefresh_Click));

			SetMessage();
			LoadOptionsFromPreviousExit();
			// Runs once with no selection, so the buttons start disabled.
			UpdateSelectedRowDependents();
		}

		/// <summary>
		/// Maps the grid column being sorted back to its AccountInfoColumn, falling back to
		/// DefaultSortColumn for a column not in the list. A column with no direction yet is saved
		/// as Ascending, and both values are then stored under the tab's option prefix.
		/// </summary>
		private void SaveSortColumn(DataGridColumn column)
		{
			SortedColumn = AccountInfoColumns.DefaultIfEmpty(DefaultSortColumn).FirstOrDefault((c) => c.column == column) ?? DefaultSortColumn;
			SortedDirection = column.SortDirection ?? ListSortDirection.Ascending;
			if (SortedColumn == null)
			{
				MainWindow.LogMessage($"SortedColumn invalid: {column} / {SortedColumn}.", BasicLogger.LogLevels.Debug);
				return;
			}
			MainWindow.Options.SetOption(OptionPrefix + "_SortDirection", (SortedDirection == ListSortDirection.Descending ? "Descending" : "Ascending"), true);
			MainWindow.Options.SetOption(OptionPrefix + "_SortColumn", SortedColumn.name, true);
		}

		public override void SaveSpecialOptions()
		{ }

		public override void SaveBeforeExit()
		{
			this.SaveBeforeExit<LoginRequestRow>(AccountInfoColumns);
		}

		protected override void LoadSortColumn()
		{
			this.LoadSortColumn(ref AccountInfoColumns, ref DefaultSortColumn, ref SortedColumn, ref SortedDirection);
		}

		protected override void LoadColumnIndexOption(DataGridColumn column, string name)
		{
			LoadColumnIndexOption(DataGridUsernamesPasswords, column, name);
		}

		protected override void LoadOptionsFromPreviousExit()
		{
			this.LoadOptionsFromPreviousExit<LoginRequestRow>(ref AccountInfoColumns);
		}

		protected override void LoadSpecialOptions()
		{ }

		/// <summary>
		/// Returns the host's request list, or an empty list when the connection check or the fetch
		/// throws; the parameter is not read.
		/// </summary>
		private List<RESTData.AccountInfoRequest> LoadRequests(int unused = -1)
		{
			MainWindow.LogMessage($"Run: LoginRequestsControl.LoadPasswords {DateTime.Now.ToLocalTime()}");

			List<RESTData.AccountInfoRequest> requests = new List<RESTData.AccountInfoRequest>();
			try
			{
				MainWindow.LogMessage("Account Requests Refreshing");
				MainWindow.TechIDHost.CheckConnection(log: true);
				requests = MainWindow.TechIDHost.login.GetRequestList(MainWindow.Keys.RSAWrapper);
			}
			catch (Exception e)
			{
				MainWindow.LogMessage("Failed loading Account Requests: " + e.Message + ".");
			}
			return requests;
		}

		/// <summary>
		/// Forces a refresh regardless of visibility, for when the tab is being shown.
		/// </summary>
		public void Showing()
		{
			RefreshAccountInfo(true);
		}

		/// <summary>
		/// Unless alwaysRefresh is true, a hidden control skips the whole refresh. The row
		/// dictionary is replaced wholesale rather than merged, so rows carry no state from one
		/// refresh to the next. Errors are logged and also shown in a message box.
		/// </summary>
		public override void RefreshAccountInfo(bool alwaysRefresh = false, int unused = -1)
		{
			MainWindow.LogMessage($"Run: LoginRequestsControl.RefreshAccountInfo {DateTime.Now.ToLocalTime()}");
			try
			{
				if (!alwaysRefresh && !IsVisible)
					return;
				MainWindow.LogMessage($"Refreshing Account Requests at {DateTime.Now.ToLocalTime()}");
				// Taken before the swap so that growth can be detected. For example, 2 rows before
				// and 3 after counts as news, while 3 before and 3 after does not, even if the
				// requests themselves changed.
				int priorCount = VM.AccountsDict.Count;
				lock (UnfilteredAccountInfoLock)
				{
					// LoadRequests returns an empty list when the host call throws, so a failed
					// fetch empties the grid rather than keeping the old rows.
					var requestsFromHost = LoginRequestRow.FromRestData(LoadRequests()).ToList();

					// ResolveManaged runs on every row while still inside the lock, before the
					// rows reach the view model.
					requestsFromHost.ForEach(request => request.ResolveManaged());

					VM.AccountsDict = new RSObservableDictionary<LoginRequestRow>(requestsFromHost);
				}

				SortDataGrid();
				MainWindow.LogMessage($"Done: LoginRequestsControl.RefreshAccountInfo with {VM.AccountsDict.Count} requests at {DateTime.Now.ToLocalTime()}");

				// Selects the first row only when there are rows and nothing is selected, so an
				// existing selection survives the refresh.
				if (VM.AccountsDict.Count > 0 && DataGridUsernamesPasswords.SelectedItem == null)
				{
					DataGridUsernamesPasswords.SelectedIndex = 0;
				}

				// An empty list clears the tab's news flag. A non-empty list raises it only when
				// the main window is inactive or another tab is selected, and the count grew.
				if( VM.AccountsDict.Count == 0 )
                {
					MainWindow.LoginRequestsTabHasNews(false);
                }
				else if ( !MainWindow.IsActive || MainWindow.MainTabControl.SelectedItem != MainWindow.LoginRequestsTab )
				{
					if (VM.AccountsDict.Count > priorCount)
						MainWindow.LoginRequestsTabHasNews(true);
				}
			}
			catch (Exception e)
			{
				MainWindow.LogMessage($"Error in LoginRequestsControl.RefreshAccountInfo: {e.Message} {e.StackTrace}.");
				MessageBox.Show("Error in AccountRequLoginRequestsControlstsControl.RefreshAccountInfo: " + e.Message + " " + e.StackTrace);
			}
		}

		public override void SetMessage(string message = "")
		{
			CallDispatched(Dispatcher, () => LabelRemainingSeconds.Text = message);
		}

		protected override void ResetAllButtonLabels()
		{ }

		protected override void SortDataGrid()
		{
			SortDataGrid(DataGridUsernamesPasswords, SortedColumn.column, ref SortedDirection, ref DefaultSortColumn.column);
		}

		/// <summary>
		/// Disables the buttons first and re-enables them only for a selected LoginRequestRow, so
		/// an empty or cleared selection leaves them off.
		/// </summary>
		private void UpdateSelectedRowDependents()
		{
			VM.ButtonsEnabled = false;
			LoginRequestRow? row = DataGridUsernamesPasswords.SelectedItem as LoginRequestRow;
			if (row is not null)
			{
				VM.ButtonsEnabled = true;
				VM.ShowDomainDetails = row.Domain.DomainId != row.ToDomain.DomainId;
			}
		}

		/// <summary>
		/// Needs a resolved managed account; without one the request is left untouched and nothing
		/// is sent. The requester's RequestPublicKey feeds a new RSA object, and its EncryptS
		/// output replaces the request's encrypted user name and password before the reply is
		/// posted with status approved.
		/// </summary>
		private void ApproveRequest(LoginRequestRow row)
		{
			if(row.ToManaged is null)
			{
				return;
			}
			RSA clientRSA = new RSA() { PublicKey = row.RequestPublicKey};
			// The original request object is modified in place and sent back as the reply.
			RESTData.AccountInfoRequest request = row.Original;
			request.EncryptedUserName = clientRSA.EncryptS(row.ToManaged.UserName);
			request.EncryptedPassword = clientRSA.EncryptS(row.ToManaged.Password);
			request.Status = Consts.AccountInfoRequestStatus.approved;
			MainWindow.TechIDHost.login.PutRequestReply(MainWindow.Keys.RSAWrapper, request);
			// Called without alwaysRefresh, so the list reloads only if the control is visible.
			RefreshAccountInfo();
		}

		/// <summary>
		/// Sends a denied reply for the row's original request; both encrypted fields carry a fixed
		/// literal instead of credentials.
		/// </summary>
		private void DenyRequest(LoginRequestRow row)
		{
			RESTData.AccountInfoRequest request = row.Original;
			request.EncryptedUserName = "nope";
			request.EncryptedPassword = "nope";
			request.Status = Consts.AccountInfoRequestStatus.denied;
			MainWindow.TechIDHost.login.PutRequestReply(MainWindow.Keys.RSAWrapper, request);
			RefreshAccountInfo();
		}

		protected override void ClearSearch(bool andApplyFilters)
		{ }

		protected override void ApplySearchFilters(bool clearWindowTitles = true)
		{ }

		private void ButtonRefresh_Click(object sender, RoutedEventArgs re)
		{
			RefreshAccountInfo();
		}

		private void DataGridUsernamesPasswords_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			UpdateSelectedRowDependents();
		}

		private void TelreriaSoftware_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			MainWindow.ToggleDarkMode();
		}

		/// <summary>
		/// Acts on the grid's current selection and does nothing when no LoginRequestRow is
		/// selected.
		/// </summary>
		private void ApproveRequest()
		{
			LoginRequestRow? row = DataGridUsernamesPasswords.SelectedItem as LoginRequestRow;
			if (row is not null)
			{
				ApproveRequest(row);
			}
		}
		private void DenyRequest()
		{
			LoginRequestRow? row = DataGridUsernamesPasswords.SelectedItem as LoginRequestRow;
			if (row is not null)
			{
				DenyRequest(row);
			}
		}

		private void ApproveRequest_Click(object sender, RoutedEventArgs e)
		{
			ApproveRequest();
		}

		private void DenyRequest_Click(object sender, RoutedEventArgs re)
		{
			DenyRequest();
		}
	}
}
