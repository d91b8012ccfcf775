/*
 * Static front for device features such as the app store, stereo support, the network indicator,
 * cookies, location permission, orientation and the status bar. Calls go to the IPlatformUtils
 * implementation that the Xamarin.Forms DependencyService resolves once. Keeping the screen awake
 * is the exception: it is set directly through Xamarin.Essentials.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using System.Net;

namespace DradaVia.OvaGraphMobile
{
  public static class PlatformUtils
  {
    private static IPlatformUtils m_interface = DependencyService.Get<IPlatformUtils>();

    public static void SetKeepAwake(bool stayAwake)
    {
      DeviceDisplay.KeepScreenOn = stayAwake;
    }

    public static void ShowAppStore()
    {
      m_interface.ShowAppStore();
    }

    public static bool GetStereoCapable()
    {
      return m_interface.GetStereoCapable();
    }

    public static void SetNetworkActivity(bool active)
    {
      m_interface.SetNetworkActivity(active);
    }

    public static void ClearCookieStore()
    {
      m_interface.ClearCookieStore();
    }

    public static void SetCookie(Cookie cookie)
    {
      m_interface.SetCookie(cookie);
    }

    public static Task<bool> HasLocationPermission()
    {
      return m_interface.HasLocationPermission();
    }

    public static Task<bool> ShouldShowLocationReason(string reason)
    {
      return m_interface.ShouldShowLocationReason(reason);
    }

    /// <summary>
    /// Synchronous wrapper that runs the platform request on the thread pool and blocks the caller
    /// until it completes; a failure surfaces from Wait as an AggregateException.
    /// RequestLocationPermissionAsync returns the same task without blocking.
    /// </summary>
    public static bool RequestLocationPermission()
    {
      var permissionBackgroundTask = Task.Run(async () => {
        return await m_interface.RequestLocationPermission();
      });
      permissionBackgroundTask.Wait();
      return permissionBackgroundTask.Result;
    }

    public static Task<bool> RequestLocationPermissionAsync()
    {
      return m_interface.RequestLocationPermission();
    }

    public static void SetOrientationLandscape()
    {
      m_interface.SetOrientationLandscape();
    }

    public static void SetOrientationUnspecified()
    {
      m_interface.SetOrientationUnspecified();
    }

    public static void SetStatusBarColor(Color color)
    {
      m_interface.SetStatusBarColor(color);
    }
  }
}
