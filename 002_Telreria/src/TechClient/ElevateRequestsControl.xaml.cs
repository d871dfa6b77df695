/*
 * Shows pending elevation requests fetched from the host in a sortable grid and lets the
 * technician approve or deny the selected one. RefreshAccountInfo loads the list through
 * LoadRequests, swaps in a new VM.AccountsDict under a static lock, re-sorts the grid, and
 * compares the old and new counts to decide whether to notify or to blink the tab. Approving or
 * denying sets the status on the row's underlying request, posts the reply and refreshes. Sort
 * column, direction and column order are saved and restored through MainWindow.Options under the
 * "ElevateRequestsTab" prefix.
 */
using static Telreria.Consts;
using Telreria.Unencrypted;
using static Telreria.RESTData;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telreria.TechClient;

/// <summary>
/// Interaction logic for ElevateRequestsControl.xaml
/// </summary>
public partial class ElevateRequestsControl : RSDataGridInterface<ElevateRequestRow>
{
	/// <summary>
	/// Bound in the constructor to the same handler as the refresh button, so pressing F5 refreshes
	/// the list.
	/// </summary>
	public static readonly RoutedCommand Refresh = new("Refresh", typeof(ElevateRequestsControl), new InputGestureCollection() { new KeyGesture(Key.F5) });

	/// <summary>
	/// Static, so it is shared by every instance: the first refresh sends a startup count
	/// notification, and later refreshes notify per arrival.
	/// </summary>
	private static bool initialized = false;
	/// <summary>
	/// Static lock held while VM.AccountsDict is replaced with the freshly loaded requests.
	/// </summary>
	private static object UnfilteredAccountInfoLock = new();

	public ElevateRequestsControlViewModel VM { get; set; }

	private static int DateComparator(LoginRequestRow x, LoginRequestRow y)
	{
		return x.Original.RequestCentralHostDateTime.CompareTo(y.Original.RequestCentralHostDateTime);
	}

	public ElevateRequestsControl()
	{
		VM = new ElevateRequestsControlViewModel();

        InitializeComponent();
        // The default sort is by host request time. It is also the last entry of
        // AccountInfoColumns, so SaveSortColumn can match it like any other column.
        DefaultSortColumn = new AccountInfoColumn<ElevateRequestRow>
        {
            column = DataGridColumnMinutesAgo,
            name = "DateRequested",
            comparator = (x, y) => AccountInfoColumn<ElevateRequestRow>.DefaultCompare(x.RequestCentralHostDateTime, y.RequestCentralHostDateTime)
        };
        SortedColumn = DefaultSortColumn;
        AccountInfoColumns =
        [
            new AccountInfoColumn<ElevateRequestRow> { column = DataGridColumnUserName, name = nameof(ElevateRequestRow.UserName), comparator = (x, y) => AccountInfoColumn<ElevateRequestRow>.DefaultCompare(x.UserName, y.UserName) },
            new AccountInfoColumn<ElevateRequestRow> { column = DataGridColumnMachineName, name = "MachineName", comparator = (x, y) => AccountInfoColumn<ElevateRequestRow>.DefaultCompare(x.Domain.MachineName, y.Domain.MachineName) },
            new AccountInfoColumn<ElevateRequestRow> { column = DataGridColumnReason, name = nameof(ElevateRequestRow.Reason), comparator = (x, y) => AccountInfoColumn<ElevateRequestRow>.DefaultCompare(x.Reason, y.Reason) },
            DefaultSortColumn
        ];

        CommandBindings.Add(new CommandBinding(Refresh, ButtonRefresh_Click));
		SetMessage("");

		// Must come after AccountInfoColumns is built, because the saved options are applied to
		// that list.
		LoadOptionsFromPreviousExit();

		// Nothing is selected yet, so this starts with the approve and deny buttons disabled.
		UpdateSelectedRowDependents();
	}

	private void SaveSortColumn(DataGridColumn column)
	{
		// Finds the known column that owns the clicked grid column. An unknown column falls back
		// to DefaultSortColumn.
		SortedColumn = AccountInfoColumns.DefaultIfEmpty(DefaultSortColumn).FirstOrDefault(c => c.column == column) ?? DefaultSortColumn;
        // A column with no sort direction yet is treated as ascending.
        SortedDirection = column.SortDirection ?? ListSortDirection.Ascending;

		if (SortedColumn is null)
		{
			Telreria.TechClient.MainWindow.LogMessage($"SortedColumn invalid: {column} / {SortedColumn}.", BasicLogger.LogLevels.Debug);
			return;
		}

		MainWindow.Options.SetOption(OptionPrefix + "_SortDirection", SortedDirection == ListSortDirection.Descending ? "Descending" : "Ascending", true);
		MainWindow.Options.SetOption(OptionPrefix + "_SortColumn", SortedColumn.name, true);
	}

	protected override string OptionPrefix { get { return "ElevateRequestsTab"; } }

	public override void SaveSpecialOptions()
	{
    }

    public override void SaveBeforeExit()
    {
        SaveBeforeExit(AccountInfoColumns);
	}

    protected override void LoadSortColumn()
	{
        LoadSortColumn(ref AccountInfoColumns, ref DefaultSortColumn, ref SortedColumn, ref SortedDirection);
	}

    protected override void LoadColumnIndexOption(DataGridColumn column, string name)
    {
        LoadColumnIndexOption(DataGridUsernamesPasswords, column, name);
	}

	protected override void LoadOptionsFromPreviousExit()
	{
        LoadOptionsFromPreviousExit(ref AccountInfoColumns);
	}

	protected override void LoadSpecialOptions()
	{
	}

	private List<ElevateRequest> LoadRequests()
	{
		MainWindow.LogMessage($"Run: ElevateRequestsControl.LoadPasswords {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);
		List<ElevateRequest> requests = [];
		try
		{
			MainWindow.LogMessage("Elevate Requests Refreshing", BasicLogger.LogLevels.Unspecified);
            // The connection is checked before fetching. Any exception from the check or the fetch
            // is logged, and an empty list is returned.
            MainWindow.TechIDHost.CheckConnection(true);
            requests = MainWindow.TechIDHost.elevate.GetRequestList(MainWindow.Keys.RSAWrapper);
		}
		catch (Exception e)
		{
			MainWindow.LogMessage(@"Failed loading Account Requests: " + e.Message + @".", BasicLogger.LogLevels.Unspecified);
		}

		// On failure the list is empty, so an initialized control clears its notifications and
		// stops blinking, as if no requests were pending.
		return requests;
	}

	public void Showing()
	{
		RefreshAccountInfo(true);
	}

	public override void RefreshAccountInfo(bool alwaysRefresh = false, int unused = -1)
	{
		MainWindow.LogMessage($"Run: ElevateRequestsControl.RefreshAccountInfo {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);
		try
		{
			// Hidden controls skip the reload unless forced. Showing forces it.
			if (!(alwaysRefresh || IsVisible))
				return;

            MainWindow.LogMessage($"Refreshing Elevate Requests at {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);

			// Taken before the dictionary is replaced so growth can be detected below.
			var origCount = VM.AccountsDict.Count;

			lock (UnfilteredAccountInfoLock)
			{
                VM.AccountsDict = new(ElevateRequestRow.FromRestData(LoadRequests()));
			}

            SortDataGrid();
			MainWindow.LogMessage($"Done: ElevateRequestsControl.RefreshAccountInfo with {VM.AccountsDict.Count} requests at {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);

			// show the new requests notification if any are added in the current update.
			var changed = VM.AccountsDict.Count > origCount && (!MainWindow.IsActive || MainWindow.MainTabControl.SelectedItem != MainWindow.ElevateRequestsTab);

			// Only count growth counts as a change. For example, 3 to 4 notifies, but one request
			// approved and another arriving leaves 3 to 3 and sends nothing. A rise also notifies
			// only if the window is inactive or another tab is selected.
			if (!ElevateRequestsControl.initialized)
			{
				if (VM.AccountsDict.Count > 0)
				{
					MainWindow.BlinkElevateRequestsTab(true);
					if (!MainWindow.IsActive)
						NotificationDispatcher.Default.NotifyStartupPendingElevateRequestCount(VM.AccountsDict.Count);
				}

				ElevateRequestsControl.initialized = true;
			}
			else if (changed)
			{
                // The entry enumerated last is treated as the newly arrived request.
                var lastEntry = VM.AccountsDict.Last();
				NotificationDispatcher.Default.NotifyElevateRequestArrival(lastEntry.Value);

				MainWindow.BlinkElevateRequestsTab(true);
			}
			else if (VM.AccountsDict.Count == 0)
			{
				// Runs only once the list is empty. A drop to a nonzero count leaves existing
				// notifications and blinking as they are.
				NotificationDispatcher.Default.ClearElevateNotifications();
				MainWindow.BlinkElevateRequestsTab(false);
			}
		}
		catch (Exception ex)
		{
			MainWindow.LogMessage($"Error in ElevateRequestsControl.RefreshAccountInfo: {ex.Message} {ex.StackTrace}.", BasicLogger.LogLevels.Unspecified);
			// Besides the log, the error and stack trace are shown in a message box.
			MessageBox.Show(@"Error in ElevateRequestsControl.RefreshAccountInfo: " + ex.Message + @" " + ex.StackTrace);
		}
	}

	public override void SetMessage(string message = @"")
	{
		// Marshals the label update onto this control's dispatcher so it can be called from any
		// thread.
		CallDispatched
		(
			Dispatcher,
			() => LabelRemainingSeconds.Text = message
		);
	}

	protected override void ResetAllButtonLabels()
	{
	}

	protected override void SortDataGrid()
	{
		// Sorts by the saved column and direction. The direction and the default column are passed
		// by reference to the shared helper.
		SortDataGrid(DataGridUsernamesPasswords, SortedColumn.column, ref SortedDirection, ref DefaultSortColumn.column);
	}

	private void UpdateSelectedRowDependents()
	{
		if (DataGridUsernamesPasswords.SelectedItem is ElevateRequestRow)
		{
			VM.ButtonsEnabled = true;
		}
		else
		{
			VM.ButtonsEnabled = false;
		}
	}

	private void ApproveRequest(ElevateRequestRow row)
	{
		var request = row.Original;
		// The status is set on the row's original request object before it is posted. The refresh
		// that follows reloads the list from the host, but only while the control is visible.
		request.Status = ElevateRequestStatus.approved;
		MainWindow.TechIDHost.elevate.PostRequestReply(MainWindow.Keys.RSAWrapper, request);

		RefreshAccountInfo();
    }

	private void DenyRequest(ElevateRequestRow row)
	{
        var request = row.Original;
		request.Status = ElevateRequestStatus.denied;
        MainWindow.TechIDHost.elevate.PostRequestReply(MainWindow.Keys.RSAWrapper, request);

        RefreshAccountInfo();
    }

	protected override void ClearSearch(bool andApplyFilters)
	{
	}

	protected override void ApplySearchFilters(bool clearWindowTitles = true)
	{
	}

	private void ButtonRefresh_Click(object sender, RoutedEventArgs re)
	{
		RefreshAccountInfo();
	}

	private void DataGridUsernamesPasswords_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		UpdateSelectedRowDependents();
	}

	private void TelreriaSoftware_MouseDoubleClick(object sender, System.Windows.Input.MouseEventArgs e)
	{
		// Double-clicking this element toggles the main window's dark mode.
		MainWindow.ToggleDarkMode();
	}

	private void ApproveRequest()
	{
		// Does nothing when no request row is selected.
		if (DataGridUsernamesPasswords.SelectedItem is ElevateRequestRow row)
		{
			ApproveRequest(row);
		}
	}

	private void DenyRequest()
	{
		if (DataGridUsernamesPasswords.SelectedItem is ElevateRequestRow row)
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

	public void ShowItemByKey(int key)
	{
		// Selects and scrolls to the request with this key. An unknown key is only logged at
		// Debug, and the selection is left unchanged.
		if (VM.AccountsDict.TryGetValue(key, out var output))
		{
			DataGridUsernamesPasswords.SelectedItem = output;
			DataGridUsernamesPasswords.ScrollIntoView(output);
		}
		else
		{
			Telreria.TechClient.MainWindow.LogMessage($"Error: Id not found attempting to open Elevate request by '{key}'.", BasicLogger.LogLevels.Debug);
		}
	}
}
