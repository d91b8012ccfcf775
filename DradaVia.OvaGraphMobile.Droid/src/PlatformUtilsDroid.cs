/*
 * Implements IPlatformUtils for Android: a screen wake lock, the app store page, the WebView
 * cookie store, coarse location permission and activity orientation. The wake lock is static and
 * created on first use, so all instances share one lock. SetCookie depends on ClearCookieStore,
 * emptying the store before it writes its one cookie. Permission and orientation calls go through
 * the current activity tracked by the CrossCurrentActivity plugin, so they need an activity to
 * exist.
 */
using System;
using System.Net;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using Java.Lang;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Debug = System.Diagnostics.Debug;
using Android.Views.Animations;
using AndroidX.Core.Content;
using AndroidX.Core.App;
using static Android.Manifest;
using static Android.Resource;

namespace DradaVia.OvaGraphMobile.Droid
{
    public class PlatformUtilsDroid : IPlatformUtils
    {
        /// <summary>
        /// Shared by every instance; created on the first SetKeepAwake call and kept for the life
        /// of the process.
        /// </summary>
        static Android.OS.PowerManager.WakeLock _wakeLock;
        const string TAG = "DradaVia.OvaGraphMobile.Droid.PlatformUtilsDroid";
        const string STORE_ID = "com.dradavia.ovagraph";

        public bool GetStereoCapable()
        {
            return true;
        }

        public void SetKeepAwake(bool stayAwake )
        {
            if (_wakeLock == null)
            {
                var powerManager = Android.App.Application.Context.GetSystemService(Android.Content.Context.PowerService) as Android.OS.PowerManager;
                // ScreenBright keeps the screen on and bright while the lock is held; TAG names
                // the lock.
                _wakeLock = powerManager.NewWakeLock(Android.OS.WakeLockFlags.ScreenBright, TAG);
            }

            if (stayAwake)
            {
                // Keep awake
                if (_wakeLock != null && _wakeLock.IsHeld == false)
                {
                    _wakeLock.Acquire();
                }
            }
            else
            {
                // Relax
                if (_wakeLock != null && _wakeLock.IsHeld == true)
                {
                    _wakeLock.Release();
                }
            }
        }

        public void ShowAppStore()
        {
            try
            {
                Intent i;
                i = new Intent(Intent.ActionView, Android.Net.Uri.Parse("market://details?id=" + STORE_ID));
                Xamarin.Forms.Forms.Context.StartActivity(i);
            }
            catch (System.Exception e)
            {
                // Any failure, such as no app handling the market scheme, is only written to the
                // console.
                System.Console.WriteLine("Exception in ShowAppStore: {0}", e);
            }
        }

        public void SetNetworkActivity(bool active)
        {
            // No-Op
        }

        public void ClearCookieStore()
        {
            // Any exception is swallowed, so callers get no signal of failure.
            try
            {
                // On Lollipop and later the clear runs asynchronously with no callback; older
                // versions use the deprecated call.
                if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
                {
                    Android.Webkit.CookieManager.Instance.RemoveAllCookies(null);
                }
                else
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    Android.Webkit.CookieManager.Instance.RemoveAllCookie();
                }
            }
            catch
            {

                // no-op
            }
        }

        public void SetCookie(Cookie cookie)
        {
            // Clears the whole store first, then writes one name=value cookie for the cookie's
            // domain; a null cookie only clears.
            ClearCookieStore();
            if (cookie != null)
            {
                Android.Webkit.CookieManager.Instance.SetCookie(cookie.Domain, string.Format("{0}={1}", cookie.Name, cookie.Value));
            }
        }

        public Task<bool> HasLocationPermission()
        {
            // Checks coarse location only, on a thread-pool thread.
            return Task.Run(() =>
            {
                return ContextCompat.CheckSelfPermission(Plugin.CurrentActivity.CrossCurrentActivity.Current.AppContext, Android.Manifest.Permission.AccessCoarseLocation) == Android.Content.PM.Permission.Granted;
            });
        }

        public Task<bool> ShouldShowLocationReason(string reason)
        {
            // Returns Android's rationale flag for coarse location from the current activity.
            return Task.FromResult(ActivityCompat.ShouldShowRequestPermissionRationale(Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity, Android.Manifest.Permission.AccessCoarseLocation));
        }

        public Task<bool> RequestLocationPermission()
        {
            return Task.Run(() =>
            {
                // If permission is already granted, returns true without asking.
                if (ContextCompat.CheckSelfPermission(Plugin.CurrentActivity.CrossCurrentActivity.Current.AppContext, Android.Manifest.Permission.AccessCoarseLocation) == Android.Content.PM.Permission.Granted)
                {
                    return true;
                }
                else
                {
                    // Asks for both coarse and fine location with request code 0, then returns
                    // whatever the next coarse check reports.
                    ActivityCompat.RequestPermissions(Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity, new string[] { Android.Manifest.Permission.AccessCoarseLocation, Android.Manifest.Permission.AccessFineLocation }, 0);
                    if (ContextCompat.CheckSelfPermission(Plugin.CurrentActivity.CrossCurrentActivity.Current.AppContext, Android.Manifest.Permission.AccessCoarseLocation) == Android.Content.PM.Permission.Granted)
                    {
                        return true;
                    }
                    return false;
                }
            });
        }

        public void SetOrientationLandscape()
        {
            // Forces landscape on the current activity until SetOrientationUnspecified lets the
            // system choose again.
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.RequestedOrientation = Android.Content.PM.ScreenOrientation.Landscape;
        }

        public void SetOrientationUnspecified()
        {
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.RequestedOrientation = Android.Content.PM.ScreenOrientation.Unspecified;
        }

        public void SetStatusBarColor(Xamarin.Forms.Color color)
        {
            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                color.ToAndroid();
            }
        }
    }
}
