/*
 * Runs a WPF dialog for viewing, creating or editing one tech account credential. The constructor
 * makes two copies of the passed account: OriginalAccount stays fixed for comparison, and
 * EditedAccount collects the result. Fields are loaded into dependency properties for the XAML to
 * bind to. OK validates these values and writes them into EditedAccount before closing with true.
 * Cancel and the Closing handler share three flags so that unsaved changes are confirmed once.
 * Copy handlers put values on the clipboard and, for entries with a nonzero Id, report the usage
 * through MainWindow.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Telreria.Unencrypted;
using MessageBox = System.Windows.MessageBox;

namespace Telreria.TechClient;

public partial class EditTechPassword : NoMinMaxWindow
{
	/// <summary>
	/// Set by Cancel when the user declines to abandon changes. While it is true, the Closing
	/// handler blocks the close without prompting again.
	/// </summary>
	private bool PreventClosing = false;
	/// <summary>
	/// Set just before OK assigns DialogResult true, so the Closing event that follows passes
	/// without the abandon prompt.
	/// </summary>
	private bool OkPressed = false;
	private bool CancelConfirmed = false;
	private MainWindow MainWindow;
	public bool IsEditing
	{
		get { return (bool)GetValue(IsEditingProperty); }
		set { SetValue(IsEditingProperty, value); }
	}
	public string PasswordValue
	{
		get { return (string)GetValue(PasswordValueProperty); }
		set { SetValue(PasswordValueProperty, value); }
	}
	public string OldPassword
	{
		get { return (string)GetValue(OldPasswordProperty); }
		set { SetValue(OldPasswordProperty, value); }
	}
	public string SecondFactorValue
	{
		get { return (string)GetValue(SecondFactorValueProperty); }
		set { SetValue(SecondFactorValueProperty, value); }
	}
	/// <summary>
	/// Static callback required by PropertyMetadata; it forwards to the instance method on the
	/// window whose SecondFactorValue changed.
	/// </summary>
	private static void SecondFactorPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
	{
		(sender as EditTechPassword)?.SecondFactorChanged((string)args.NewValue, (string)args.OldValue);
	}
	public string EntryName
	{
		get { return (string)GetValue(EntryNameProperty); }
		set { SetValue(EntryNameProperty, value); }
	}
	public string SiteValue
	{
		get { return (string)GetValue(SiteValueProperty); }
		set { SetValue(SiteValueProperty, value); }
	}
	public string DescriptionValue
	{
		get { return (string)GetValue(DescriptionValueProperty); }
		set { SetValue(DescriptionValueProperty, value); }
	}

	public string UserNameValue
	{
		get { return (string)GetValue(UserNameValueProperty); }
		set { SetValue(UserNameValueProperty, value); }
	} 
	public string NoteValue
	{
		get { return (string)GetValue(NoteValueProperty); }
		set { SetValue(NoteValueProperty, value); }
	}


	public string ErrorText
	{
		get { return (string)GetValue(ErrorTextProperty); }
		set { SetValue(ErrorTextProperty, value); }
	}
	public bool IsOTPCopyable
	{
		get { return (bool)GetValue(IsOTPCopyableProperty); }
		set { SetValue(IsOTPCopyableProperty, value); }
	}
	public bool IsNewOTPCopyable
	{
		get { return (bool)GetValue(IsNewOTPCopyableProperty); }
		set { SetValue(IsNewOTPCopyableProperty, value); }
	}
	public bool IsReadOnly
	{
		get { return (bool)GetValue(IsReadOnlyProperty); }
		set { SetValue(IsReadOnlyProperty, value); }
	}
	public bool IsOnline
	{
		get { return (bool)GetValue(IsOnlineProperty); }
		set { SetValue(IsOnlineProperty, value); }
	}
	public bool IsNewPassword
	{
		get { return (bool)GetValue(IsNewPasswordProperty); }
		set { SetValue(IsNewPasswordProperty, value); }
	}
	/// <summary>
	/// Reflects whether the stored secret can produce a code, independent of any edits in the text
	/// box.
	/// </summary>
	private void CheckOTPCopyable()
    {
		IsOTPCopyable = OTPAuth.ValidateOTPUri(OriginalAccount?.SecondFactor);
	}
	private void CheckNewOTPCopyable()
	{
		IsNewOTPCopyable = OTPAuth.ValidateOTPUri(SecondFactorValue);
	}
	public static readonly DependencyProperty IsEditingProperty =
		DependencyProperty.Register("IsEditing", typeof(bool), typeof(EditTechPassword), new PropertyMetadata(false));
	public static readonly DependencyProperty PasswordValueProperty =
		DependencyProperty.Register("PasswordValue", typeof(string), typeof(EditTechPassword), new PropertyMetadata(""));
	public static readonly DependencyProperty OldPasswordProperty =
		DependencyProperty.Register("OldPassword", typeof(string), typeof(EditTechPassword), new PropertyMetadata(""));
	/// <summary>
	/// Must be declared above SecondFactorValueProperty: static initializers run in textual order,
	/// and Register would otherwise receive a null callback.
	/// </summary>
	private static PropertyChangedCallback SecondFactorChangedCallback = new PropertyChangedCallback(SecondFactorPropertyChanged);
	public static readonly DependencyProperty SecondFactorValueProperty =
		DependencyProperty.Register("SecondFactorValue", typeof(string), typeof(EditTechPassword), new PropertyMetadata("", SecondFactorChangedCallback));
	public static readonly DependencyProperty EntryNameProperty =
		DependencyProperty.Register("EntryName", typeof(string), typeof(EditTechPassword), new PropertyMetadata(""));
	public static readonly DependencyProperty SiteValueProperty =
		DependencyProperty.Register("SiteValue", typeof(string), typeof(EditTechPassword), new PropertyMetadata(""));
	public static readonly DependencyProperty DescriptionValueProperty =
		DependencyProperty.Register("DescriptionValue", typeof(string), typeof(EditTechPassword), new PropertyMetadata(""));
	public static readonly DependencyProperty UserNameValueProperty =
		DependencyProperty.Register("UserNameValue", typeof(string), typeof(EditTechPassword), new PropertyMetadata(""));
	public static readonly DependencyProperty NoteValueProperty =
		DependencyProperty.Register("NoteValue", typeof(string), typeof(EditTechPassword), new PropertyMetadata(""));
	public static readonly DependencyProperty ErrorTextProperty =
		DependencyProperty.Register("ErrorText", typeof(string), typeof(EditTechPassword), new PropertyMetadata(""));
	public static readonly DependencyProperty IsOTPCopyableProperty =
		DependencyProperty.Register("IsOTPCopyable", typeof(bool), typeof(EditTechPassword), new PropertyMetadata(false));
	public static readonly DependencyProperty IsNewOTPCopyableProperty =
		DependencyProperty.Register("IsNewOTPCopyable", typeof(bool), typeof(EditTechPassword), new PropertyMetadata(false));
	public static readonly DependencyProperty IsReadOnlyProperty =
		DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(EditTechPassword), new PropertyMetadata(false));
	/// <summary>
	/// Defaults to true. The constructor and OK overwrite it with a live connection check.
	/// </summary>
	public static readonly DependencyProperty IsOnlineProperty =
		DependencyProperty.Register("IsOnline", typeof(bool), typeof(EditTechPassword), new PropertyMetadata(true));
	public static readonly DependencyProperty IsNewPasswordProperty =
		DependencyProperty.Register("IsNewPassword", typeof(bool), typeof(EditTechPassword), new PropertyMetadata(false));
	public UnencryptedTechAccount OriginalAccount { get; private set; }
	public UnencryptedTechAccount EditedAccount { get; private set; }
	/// <summary>
	/// Property assignments come before InitializeComponent, so the bound controls start with the
	/// account's values. The focus calls at the end need the named controls, so they come after it.
	/// </summary>
	public EditTechPassword(UnencryptedTechAccount originalAccount, bool isEditing = true, bool isReadOnly = false, bool startOnNote = false)
	{
		this.Closing += EditTechPassword_Closing;
		MainWindow = (MainWindow)Application.Current.MainWindow;
		IsReadOnly = isReadOnly;
		IsOnline = MainWindow.TechIDHost.CheckConnection(false);
		// A TechPasswordId of zero marks an account not yet stored.
		IsNewPassword = originalAccount.TechPasswordId == 0;
		IsEditing = isEditing;
		// EditedAccount must exist before SecondFactorValue is set below, because a change to that
		// property runs SecondFactorChanged, which writes into EditedAccount.
		OriginalAccount = new (originalAccount);
		EditedAccount = new (OriginalAccount);
        EntryName = OriginalAccount.Name;
		SiteValue = OriginalAccount.Site;
        DescriptionValue = OriginalAccount.Description;
        UserNameValue = OriginalAccount.UserName;
        OldPassword = OriginalAccount.Password;
        SecondFactorValue = OriginalAccount.SecondFactor;
		NoteValue = OriginalAccount.Note;
		// Called explicitly because the change callback fires only when the value differs from the
		// "" default. With an empty secret it never runs.
		CheckOTPCopyable();
		CheckNewOTPCopyable();
		InitializeComponent();
		Icon = ((App)Application.Current).IconImage;
		if (startOnNote)
		{
			Tabs.SelectedItem = NoteTab;
			NoteTextBox.Focus();
		}
		else
		{
			PasswordField.Focus();
		}
	}
	/// <summary>
	/// Builds an empty new account that is not being edited and is not read-only, then opens on the
	/// password field.
	/// </summary>
	public EditTechPassword() : this(new UnencryptedTechAccount() { TechPasswordId = 0, UserName = "", Password = "", SecondFactor = "", Note = "" }, false, false, false) { }
	/// <summary>
	/// Keeps EditedAccount.SecondFactor in step with the text box, so CopyNewOTP can produce a code
	/// before OK is pressed.
	/// </summary>
	private void SecondFactorChanged(string newValue, string oldValue)
	{
		EditedAccount.SecondFactor = SecondFactorValue;
		CheckOTPCopyable();
		CheckNewOTPCopyable();
	}
	/// <summary>
	/// The steps run in order: read-only check, no-change check, connectivity check, password
	/// match, OTP validity, then the copy into EditedAccount. Each failing check except the first
	/// two returns and leaves the dialog open.
	/// </summary>
	private void OK(object sender, RoutedEventArgs e)
	{
		(sender as Button)?.Focus();
		// A read-only dialog closes with false and never compares or saves anything.
		if (IsReadOnly)
		{
			DialogResult = false;
			return;
		}
		// If nothing differs, EditedAccount is replaced with a blank account and the result is
		// false, the same outcome as a confirmed cancel.
		if (!AccountDetailsChanged())
		{
			PreventClosing = false;
			EditedAccount = new();
			DialogResult = false;
			return;
		}

		// The connection is checked again here because it may have dropped since the dialog
		// opened.
		IsOnline = MainWindow.TechIDHost.CheckConnection(false);
		if (!IsOnline)
		{
			return;
		}
		if (!PasswordField.PasswordsMatch)
		{
			return;
		}
		// An empty second factor is allowed and clears it. Any other value must pass OTP URI
		// validation.
		if (SecondFactorValue != "" && !OTPAuth.ValidateOTPUri(SecondFactorValue))
		{
			ErrorText = "OTP uri or secret is invalid.";
			return;
		}
		EditedAccount.Name = EntryName;
		EditedAccount.Site = SiteValue;
		EditedAccount.Description = DescriptionValue;
		EditedAccount.UserName = UserNameValue;
		EditedAccount.Note = NoteValue;
		// An empty password box means "keep the old password". For example, editing only the note
		// saves OriginalAccount.Password unchanged.
		if (!string.IsNullOrEmpty(PasswordValue))
		{
			EditedAccount.Password = PasswordValue;
		}
		else
		{
			EditedAccount.Password = OriginalAccount.Password;
		}
		EditedAccount.SecondFactor = SecondFactorValue;
		// The timestamp uses local time.
		EditedAccount.LastChanged = DateTime.Now;
		PreventClosing = false;
		OkPressed = true;
		DialogResult = true;
	}
	/// <summary>
	/// Returns true at the first field that differs from OriginalAccount. An empty PasswordValue is
	/// not a change, matching the keep-old rule in OK.
	/// </summary>
	private bool AccountDetailsChanged()
	{
		if (OriginalAccount.UserName != UserNameValue)
		{
			return true;
		}
		if (!string.IsNullOrEmpty(PasswordValue))
		{
			if (OriginalAccount.Password != PasswordValue)
			{
				return true;
			}
		}
		if (OriginalAccount.SecondFactor != SecondFactorValue)
		{
			return true;
		}
		if (OriginalAccount.Name != EntryName)
		{
			return true;
		}
		if (OriginalAccount.Site != SiteValue)
		{
			return true;
		}
		if (OriginalAccount.Description != DescriptionValue)
		{
			return true;
		}
		if (OriginalAccount.Note != NoteValue)
		{
			return true;
		}
		return false;
	}
	/// <summary>
	/// Three paths. After OK or a confirmed cancel the close proceeds. A previous refusal blocks
	/// it. Otherwise Cancel runs its prompt and decides.
	/// </summary>
	private void EditTechPassword_Closing(object? sender, CancelEventArgs e)
	{
		if (OkPressed || CancelConfirmed)
		{
			return;
		}
		if (PreventClosing)
		{
			e.Cancel = true;
			return;
		}
		// Cancel may show the abandon prompt. Its answer, stored in PreventClosing, then decides
		// whether this close is cancelled.
		Cancel(CancelButton, new RoutedEventArgs());
		e.Cancel = PreventClosing;
	}
	private void Cancel(object sender, RoutedEventArgs e)
	{
		CancelButton.Focus();
		// The prompt appears only when something changed. Answering No keeps the dialog open with
		// the edits intact.
		if (AccountDetailsChanged() && MessageBox.Show("Abandon changes to this credential?", "Cancel Edits?", MessageBoxButton.YesNo) == MessageBoxResult.No)
		{
			PreventClosing = true;
			return;
		}
		PreventClosing = false;
		// EditedAccount is replaced with a blank account so the caller does not receive partial
		// edits.
		EditedAccount = new();
		// Setting DialogResult closes the window, which raises Closing again; CancelConfirmed
		// lets that second pass through without calling Cancel once more.
		CancelConfirmed = true;
		DialogResult = false;
	}

	private void ButtonSuggest_Click(object sender, RoutedEventArgs e)
	{
		// Replaces the whole password, whereas ButtonPlus8_Click appends to the current value.
		PasswordValue = PasswordGenerator.SuggestRandomPassword(16);
	}
	private void ButtonPlus8_Click(object sender, RoutedEventArgs e)
	{
		PasswordValue += PasswordGenerator.SuggestRandomPassword(8);
	}
	private void CopyNewOTP(object sender, RoutedEventArgs e)
    {
		// Usage is reported only for entries with a nonzero Id. Copies made in a new, unsaved
		// entry are not reported.
		if (OriginalAccount.Id != 0)
		{
			MainWindow.PostUsage(OriginalAccount, Consts.UsageType.CopyOTP);
		}
		// Copies the code from the edited secret, which SecondFactorChanged keeps on EditedAccount.
		Clipboard.SetDataObject(EditedAccount.OTPCode);
	}
	private void CopyOldOTP(object sender, RoutedEventArgs e)
	{
		if (OriginalAccount.Id != 0)
		{
			MainWindow.PostUsage(OriginalAccount, Consts.UsageType.CopyOTP);
		}
		// Uses the stored secret's code, not the one being edited.
		Clipboard.SetDataObject(OriginalAccount?.OTPCode);
	}
	private void CopyNewSecret(object sender, RoutedEventArgs e)
	{
		// Usage is reported only while the text box still holds the stored secret. A newly typed
		// secret is not counted as use of the saved one.
		if (OriginalAccount.Id != 0 && OriginalAccount.SecondFactor == SecondFactorValue)
		{
			MainWindow.PostUsage(OriginalAccount, Consts.UsageType.CopyOTPSecret);
		}
		Clipboard.SetDataObject(SecondFactorValue);
	}
	private void CopyOldSecret(object sender, RoutedEventArgs e)
	{
		if (OriginalAccount.Id != 0 && OriginalAccount.SecondFactor == SecondFactorValue)
		{
			MainWindow.PostUsage(OriginalAccount, Consts.UsageType.CopyOTPSecret);
		}
		Clipboard.SetDataObject(OriginalAccount.SecondFactor);
	}
	private void CopyPasswordNew(object sender, RoutedEventArgs e)
	{
		if (OriginalAccount.Id != 0)
		{
			MainWindow.PostUsage(OriginalAccount, Consts.UsageType.CopyPass);
		}
		// Copies the raw entry from the password control rather than PasswordValue.
		Clipboard.SetDataObject(PasswordField.PasswordEntry);
	}
	private void CopyPasswordConfirmation(object sender, RoutedEventArgs e)
	{
		if (OriginalAccount.Id != 0)
		{
			MainWindow.PostUsage(OriginalAccount, Consts.UsageType.CopyPass);
		}
		Clipboard.SetDataObject(PasswordField.PasswordConfirmation);
	}
	private void CopyOld(object sender, RoutedEventArgs e)
	{
		if (OriginalAccount.Id != 0)
		{
			MainWindow.PostUsage(OriginalAccount, Consts.UsageType.CopyPass);
		}
		Clipboard.SetDataObject(OldPassword);
	}
	private void CaptureMFAQR(object sender, RoutedEventArgs e)
	{
		// Clearing first makes the following assignment a change even when GrabQR returns the
		// current value, so SecondFactorChanged runs and the copyable flags are recomputed.
		SecondFactorValue = "";
		SecondFactorValue = OTPAuth.GrabQR();
	}
	/// <summary>
	/// Revealing the password is reported as a view, under the same nonzero Id rule as the copy
	/// handlers.
	/// </summary>
	private void ShowablePassword_PasswordViewed(object sender, EventArgs e)
	{
		if (OriginalAccount.Id != 0)
		{
			MainWindow.PostUsage(OriginalAccount, Consts.UsageType.ViewPass);
		}
	}

	/// <summary>
	/// Copies of the plain text fields, here and below, are not reported as usage.
	/// </summary>
	private void CopyName(object sender, RoutedEventArgs e)
	{
		Clipboard.SetDataObject(EntryName);
	}

	private void CopySite(object sender, RoutedEventArgs e)
	{
		Clipboard.SetDataObject(SiteValue);
	}

	private void CopyDescription(object sender, RoutedEventArgs e)
	{
		Clipboard.SetDataObject(DescriptionValue);
	}

	private void CopyUserName(object sender, RoutedEventArgs e)
	{
		Clipboard.SetDataObject(UserNameValue);
	}

	private void CopyNote(object sender, RoutedEventArgs e)
	{
		Clipboard.SetDataObject(NoteValue);
	}
}
