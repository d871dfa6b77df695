/*
 * Shows one managed account taken from the shared ItemsManaged list and lets the user toggle JIT,
 * extend JIT or force a password rotation. Each command sends its request to the central host,
 * marks the list entry IsChanged so the list page refreshes it, reloads this view and starts a
 * polling loop. The loop (ScheduleUpdate then UpdateStatus) refetches the account on a background
 * task, waiting 15 seconds before every attempt except the first. It stops once the server's
 * status or encrypted password differs from the local copy, or after MaxUpdates fetches.
 * StopOtherTasks ends the loop by pushing the shared attempt counter past the limit.
 */
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls;
using static Telreria.RESTData;
using Telreria.Unencrypted;
using System;
using System.Linq;
using System.Threading.Tasks;
using Command = Microsoft.Maui.Controls.Command;

namespace Telreria.TechClient.Mobile.ViewModels;
public class ManagedAccountDetailsViewModel : AccountDetailsViewModel<UnencryptedManagedAccount>
{
    bool JITcanExtend = false;
    const int MaxUpdates = 10;
    /// <summary>
    /// Shared by every polling loop this instance starts; UpdateStatus stops at values above
    /// MaxUpdates and resets to 0 after the last unsuccessful fetch.
    /// </summary>
    int updateAttempts = 0;

    public Command ToggleJITEnabled { get; }
    public Command JITExtend { get; }
    public Command ForcePasswordRotation { get; }

    public bool JITCanExtend { get => JITcanExtend; set => SetProperty(ref JITcanExtend, value); }

    public ManagedAccountDetailsViewModel()
    {
        ToggleJITEnabled = new Command(OnToggleJITEnabled);
        JITExtend = new Command(OnJITExtend);
        ForcePasswordRotation = new Command(OnForcePasswordRotation);
    }

    protected async override void LoadItem(bool postUsage = false)
    {
        // Id is matched against DomainId, so the view always shows the instance held in the shared
        // list, which the commands below modify directly.
        var credential = App.AppViewModel.ItemsManaged.FirstOrDefault(item => item.DomainId == Id);
        if (credential != null)
        {
            Account = credential;
            HasSecondFactor = !string.IsNullOrEmpty(Account.SecondFactor);
            // This is a prefix test, so any status whose text begins with the jit_enable value
            // also allows extending.
            JITCanExtend = Account.Status.StartsWith(Consts.AccountStatus.jit_enable);
            if (postUsage) Account.PostUsage("view mobile");
            RunTimer(true);
        }
        else
        {
            // No matching entry means the account is gone from the list, so the user is sent back
            // to the managed accounts page.
            await Shell.Current.GoToAsync("///Managed");
        }
    }
    /// <summary>
    /// The null account case yields "Enable"; both enabled and enabling read as "Disable", matching
    /// the choice made in OnToggleJITEnabled.
    /// </summary>
    public string JITEnableStatus => (Account?.Status == Consts.AccountStatus.jit_enable || Account?.Status == Consts.AccountStatus.jit_enabling) ? "Disable" : "Enable";

    private void ScheduleUpdate()
    {
        // UpdateStatus runs on a thread-pool task, so the 15 second delays do not block the UI
        // thread.
        Task.Run(UpdateStatus);
    }

    private async void UpdateStatus()
    {
        if (Account == null) return;
        if (updateAttempts > MaxUpdates) return;

        // Trace of one loop: the first call (counter 0) fetches at once, and calls 2 to 10 each
        // wait 15 seconds. After the tenth unchanged fetch the counter is reset to 0, so one loop
        // spans about 135 seconds at most.
        if (updateAttempts > 0) await Task.Delay(15000);

        updateAttempts++;
        _ = Account.Status;
        _ = Account.Password;
        // ContinueWith turns a faulted or cancelled fetch into null, so a network error counts as
        // "no change" and leads to another attempt instead of throwing.
        var updatedItem = await App.AppViewModel.CentralHost.tech.GetAccountInfoAsync(Account.DomainId, App.AppViewModel.Keys.RSAWrapper)
            .ContinueWith(t => t.IsCompletedSuccessfully ? t.Result.FirstOrDefault() : default);
        // Account is the list entry itself, so after a toggle it holds the transitional status;
        // any different status from the server counts as a change.
        if (updatedItem != null && 
            (updatedItem.Status != Account.Status || updatedItem.EncryptedPassword != Account.EncryptedPassword))
        {
            // Update the item in the list
            var index = App.AppViewModel.ItemsManaged.FindIndex(item => item.DomainId == Id);
            if (index != -1)
            {
                // The list entry is updated in place, and LoadItem then re-reads it so the flags
                // derived from status and second factor are recomputed.
                App.AppViewModel.ItemsManaged[index].UpdateData(updatedItem);
                App.AppViewModel.ItemsManaged[index].IsChanged = true;
                LoadItem();
                OnPropertyChanged("Account");
            }
        }
        else if (updateAttempts < MaxUpdates)
        {
            ScheduleUpdate();
        }
        else
        {
            updateAttempts = 0;
        }
    }
    private void OnJITExtend()
    {
        if (Account == null) return;
        var index = App.AppViewModel.ItemsManaged.FindIndex(item => item.DomainId == Account.DomainId);
        if (index == -1) return;
        App.AppViewModel.CentralHost.tech.PostAccountRequest(Account.DomainId, Consts.AccountStatus.jit_enable, App.AppViewModel.Keys.RSAWrapper);
        App.AppViewModel.ItemsManaged[index].IsChanged = true;
        LoadItem();
        OnPropertyChanged("Account");
        ScheduleUpdate();
    }
    private void OnToggleJITEnabled()
    {
        if (Account == null) return;
        var index = App.AppViewModel.ItemsManaged.FindIndex(item => item.DomainId == Account.DomainId);
        if (index == -1) return;
        // Example: a status of jit_enabling gives a request of jit_disable and a transitional
        // status of jit_disabling; any other status gives jit_enable and jit_enabling.
        var newStatus = Account.Status == Consts.AccountStatus.jit_enable || Account.Status == Consts.AccountStatus.jit_enabling
            ? Consts.AccountStatus.jit_disable
            : Consts.AccountStatus.jit_enable;
        var transitionalStatus = newStatus == Consts.AccountStatus.jit_enable ? Consts.AccountStatus.jit_enabling : Consts.AccountStatus.jit_disabling;
        App.AppViewModel.CentralHost.tech.PostAccountRequest(Account.DomainId, newStatus, App.AppViewModel.Keys.RSAWrapper);
        // The transitional status is shown until polling sees the server's own status replace it.
        App.AppViewModel.ItemsManaged[index].Status = transitionalStatus;
        App.AppViewModel.ItemsManaged[index].IsChanged = true;
        LoadItem();
        OnPropertyChanged("Account");
        ScheduleUpdate();
    }

    public override void StopOtherTasks()
    {
        // Any UpdateStatus that has not yet passed its first check returns immediately because the
        // counter now exceeds MaxUpdates.
        updateAttempts = MaxUpdates + 1;
    }

    private void OnForcePasswordRotation()
    {
        if (Account == null) return;
        var index = App.AppViewModel.ItemsManaged.FindIndex(item => item.DomainId == Account.DomainId);
        if (index == -1) return;
        App.AppViewModel.CentralHost.tech.ForcePasswordRotation(App.AppViewModel.Keys.RSAWrapper, Account.DomainId);
        // The local flag shows that a rotation is pending; polling then watches for the encrypted
        // password to change.
        App.AppViewModel.ItemsManaged[index].ForcePasswordRotationRequest = true;
        App.AppViewModel.ItemsManaged[index].IsChanged = true;
        LoadItem();
        OnPropertyChanged("Account");
        ScheduleUpdate();
    }
}
