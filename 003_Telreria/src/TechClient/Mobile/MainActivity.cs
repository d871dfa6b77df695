/*
 * Defines the Android launcher activity for the MAUI app, which handles the listed configuration
 * changes itself instead of being recreated, and gives the fingerprint plugin a way to find the
 * current activity.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Plugin.Fingerprint;

namespace Telreria.TechClient.Mobile
{
    /*
     * Root cause: Android fingerprint prompts are completely broken if you don't do this
     * Address: https://github.com/xamarin/xamarin-android/issues/8724
     */
    [Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
    public class MainActivity : MauiAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // The resolver returns this activity, which the plugin needs to show its prompt.
            CrossFingerprint.SetCurrentActivityResolver(() => this);
        }
    }
}
