/*
 * Pairs the mobile app with a desktop setup through a scanned QR code. A barcode holding a
 * MobileShareRequestKey points the central host at the given host and client guid. The share
 * response is then fetched by name, its UserData is decrypted with the share key using AES-256,
 * and the result is stored through Keys before navigating to About with a Login flag. BeScanning
 * and ContactingCH drive the page state, and any failure is reported through ErrorText.
 */
using System;
using System.Linq;

using Microsoft.Maui.Controls;

using ZXing.Net.Maui;
using static Telreria.RESTData;
using Telreria;

namespace Telreria.TechClient.Mobile.ViewModels;

public class SetupViewModel : ViewModelBase
{
    bool beScanning = true;
    bool contactingCH = false;
    string errorText = "";

    public BarcodeReaderOptions ReadOptions { get; private set; } = new BarcodeReaderOptions
    {
        AutoRotate = false,
        TryHarder = false,
        Multiple = false
    };

    public bool BeScanning { get => beScanning; set => SetProperty(ref beScanning, value); }
    public bool ContactingCH { get => contactingCH; set => SetProperty(ref contactingCH, value); }
    public string ErrorText { get => errorText; set => SetProperty(ref errorText, value); }

    public SetupViewModel()
    {
    }

    public void HandleBarcodeResults(BarcodeResult[] results)
    {
        var result = results.FirstOrDefault();
        // Only the first result is used, and the substring test filters out unrelated codes before
        // the JSON parse is attempted.
        if (result == null || !result.Value.Contains("ClientGuid")) return;
        var msrk = JSON.TryDeserialize<MobileShareRequestKey>(result.Value);
        if (msrk != null) HandleMobileShareRequestKey(msrk);
    }

    public async void HandleMobileShareRequestKey(MobileShareRequestKey msrk)
    {
        BeScanning = false;
        ContactingCH = true;
        var guid = msrk.ClientGuid.ToString();
        // The guid is set on both Keys and the central host before Setup is called with the host
        // from the code.
        App.AppViewModel.Keys.ClientGuid = guid;
        // Only the concrete CentralHost type can be configured here; any other instance only gets
        // an error message.
        if (App.AppViewModel.CentralHost is CentralHost ch)
        {
            ch.ClientGuid = guid;
            ch.Setup(msrk.Host);
            try
            {
                var response = ch.tech.GetMobileShareResponse(msrk.Name);
                // An empty payload stops contact and restarts scanning so the user can scan again.
                if (response.UserData == "")
                {
                    ErrorText = "Response UserData is empty.";
                    ContactingCH = false;
                    BeScanning = true;
                    return;
                }
                ContactingCH = false;
                // When parsing fails, TryDeserialize falls back to the supplied empty UserData,
                // and the ClientGuid check below treats that case as a decoding error.
                var ud = JSON.TryDeserialize(CryptoEngineAES256.Decrypt(response.UserData, msrk.MobileShareKey), new UserData());
                if (string.IsNullOrEmpty(ud.ClientGuid))
                {
                    // Unlike the empty-payload case, this path and the save failure below leave
                    // BeScanning false.
                    ErrorText = "Error decoding user data.";
                    return;
                }
                if (!await App.AppViewModel.Keys.SetRandomPPAndSave(ud))
                {
                    ErrorText = $"Failed to save UserData to system.";
                    return;
                }
                App.AppViewModel.CheckIfHasKeys();
                await Shell.Current.GoToAsync("///About", new ShellNavigationQueryParameters { { "Login", true } });
            }
            catch (Exception ex)
            {
                // An exception message containing "NotFound" is treated as a missing share
                // request; any other exception shows its message and restarts scanning.
                if (ex.Message.Contains("NotFound")) ErrorText = "Request not found; please restart the process on the desktop.";
                else ErrorText = $"An exception occurred while trying to find user data on the server; please close the app and try again. Exception: '{ex.Message}'" ;
                ContactingCH = false;
                BeScanning = true;
            }
        }
        else ErrorText = "CentralHost was not properly set up; please restart the application and try again.";
    }
}
