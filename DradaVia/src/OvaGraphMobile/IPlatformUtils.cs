/*
 * Platform services the shared code calls through one interface: the app store, a stereo check,
 * the network indicator, cookies, location permission, screen orientation and the status bar
 * colour.
 */
using System.Net;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
  /// <summary>
  /// What each platform does for PlatformUtils.
  /// </summary>
  public interface IPlatformUtils
  {
    void ShowAppStore();
    bool GetStereoCapable();
    void SetNetworkActivity(bool active);
    void ClearCookieStore();
    void SetCookie(Cookie cookie);
    Task<bool> HasLocationPermission();
    Task<bool> ShouldShowLocationReason(string reason);
    Task<bool> RequestLocationPermission();
    void SetOrientationLandscape();
    void SetOrientationUnspecified();
    void SetStatusBarColor(Color color);
  }
}
