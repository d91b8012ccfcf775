// Stand-in for Android.Views, Android.Widget and Android.Webkit: the widgets the Android head
// builds, with only the members it calls. What a finger does on a real phone is a method here:
// NumberPicker.ScrollTo and TimePicker.ScrollTo turn a wheel and raise the change event, as a
// swipe would. The web view fetches nothing: each URL it is asked to load is reported to its
// client as started, then finished, on the main thread. The cookie manager keeps its cookies.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Android.Views
{
    public enum DescendantFocusability { BeforeDescendants, AfterDescendants, BlockDescendants }

    public enum TextAlignment { Inherit, Gravity, TextStart, TextEnd, Center, ViewStart, ViewEnd }

    [Flags]
    public enum GravityFlags { Center = 17, FillVertical = 112 }

    public class View : Java.Lang.Object
    {
        public View(Content.Context context)
        {
            Context = context;
        }

        public Content.Context Context { get; }
        public TextAlignment TextAlignment { get; set; }
        /// <summary>
        /// Nothing here sets it, so it is always false. On Android it reports whether the view
        /// holds focus.
        /// </summary>
        public bool IsFocused { get; private set; }
        public int ScrollY { get; set; }
    }

    public abstract class ViewGroup : View
    {
        private readonly List<View> m_children = new List<View>();

        protected ViewGroup(Content.Context context) : base(context)
        {
        }

        public DescendantFocusability DescendantFocusability { get; set; }

        public int ChildCount => m_children.Count;

        public void AddView(View child)
        {
            m_children.Add(child);
        }

        public View GetChildAt(int index)
        {
            return m_children[index];
        }
    }

    public class GestureDetector : Java.Lang.Object
    {
    }
}

namespace Android.Widget
{
    using Android.Content;
    using Android.Views;

    public enum Orientation { Horizontal = 0, Vertical = 1 }

    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
        }

        public string Text { get; set; }
        public GravityFlags Gravity { get; set; }

        /// <summary>
        /// Empty: the size is not kept. Android applies it to the text.
        /// </summary>
        public void SetTextSize(Util.ComplexUnitType unit, float size)
        {
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }

        public void SelectAll()
        {
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }

        public Orientation Orientation { get; set; }

        public void SetVerticalGravity(GravityFlags verticalGravity)
        {
        }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context)
        {
        }
    }

    /// <summary>
    /// A wheel of values MinValue..MaxValue; setting Value clamps it to that range.
    /// </summary>
    public class NumberPicker : LinearLayout
    {
        private int m_value;
        private string[] m_displayedValues;

        public NumberPicker(Context context) : base(context)
        {
        }

        public class ValueChangeEventArgs : EventArgs
        {
            public ValueChangeEventArgs(NumberPicker picker, int oldVal, int newVal)
            {
                Picker = picker;
                OldVal = oldVal;
                NewVal = newVal;
            }

            public NumberPicker Picker { get; }
            public int OldVal { get; }
            public int NewVal { get; }
        }

        public event EventHandler<ValueChangeEventArgs> ValueChanged;

        public int MinValue { get; set; }
        public int MaxValue { get; set; }
        public bool WrapSelectorWheel { get; set; }

        public int Value
        {
            get { return m_value; }
            // Always clamps, even with WrapSelectorWheel set; with wrapping on, Android wraps a
            // value below MinValue to MaxValue and one above MaxValue to MinValue. Changing
            // MinValue or MaxValue later leaves the value as it is here, where Android moves it
            // into the new range.
            set { m_value = Math.Max(MinValue, Math.Min(MaxValue, value)); }
        }

        public void SetDisplayedValues(string[] displayedValues)
        {
            m_displayedValues = displayedValues;
        }

        public string[] GetDisplayedValues()
        {
            return m_displayedValues;
        }

        /// <summary>
        /// The user turns the wheel to newValue.
        /// </summary>
        public void ScrollTo(int newValue)
        {
            int oldValue = Value;
            Value = newValue;
            if (Value != oldValue)
                ValueChanged?.Invoke(this, new ValueChangeEventArgs(this, oldValue, Value));
        }
    }

    public class TimePicker : FrameLayout
    {
        public TimePicker(Context context) : base(context)
        {
        }

        public class TimeChangedEventArgs : EventArgs
        {
            public TimeChangedEventArgs(TimePicker view, int hourOfDay, int minute)
            {
                View = view;
                HourOfDay = hourOfDay;
                Minute = minute;
            }

            public TimePicker View { get; }
            public int HourOfDay { get; }
            public int Minute { get; }
        }

        public event EventHandler<TimeChangedEventArgs> TimeChanged;

        public Java.Lang.Integer CurrentHour { get; set; } = new Java.Lang.Integer(0);
        public Java.Lang.Integer CurrentMinute { get; set; } = new Java.Lang.Integer(0);

        /// <summary>
        /// The user turns the wheels to the time given.
        /// </summary>
        public void ScrollTo(int hourOfDay, int minute)
        {
            CurrentHour = new Java.Lang.Integer(hourOfDay);
            CurrentMinute = new Java.Lang.Integer(minute);
            TimeChanged?.Invoke(this, new TimeChangedEventArgs(this, hourOfDay, minute));
        }
    }
}

namespace Android.Webkit
{
    public interface IValueCallback
    {
    }

    public interface IWebResourceRequest
    {
        Net.Uri Url { get; }
    }

    public class WebResourceResponse : Java.Lang.Object
    {
    }

    public class WebResourceError : Java.Lang.Object
    {
    }

    public class RenderProcessGoneDetail : Java.Lang.Object
    {
    }

    /// <summary>
    /// Cookies by host; a URL given without a scheme is read as http.
    /// </summary>
    public abstract class CookieManager : Java.Lang.Object
    {
        public static CookieManager Instance { get; } = new CookieStore();

        public abstract void SetCookie(string url, string value);
        public abstract string GetCookie(string url);
        public abstract void RemoveAllCookies(IValueCallback callback);

        [Obsolete]
        public void RemoveAllCookie()
        {
            RemoveAllCookies(null);
        }

        private sealed class CookieStore : CookieManager
        {
            private readonly Dictionary<string, Dictionary<string, string>> m_cookies = new Dictionary<string, Dictionary<string, string>>();

            /// <summary>
            /// Only the exact host is matched, so a cookie set for one host is not returned for its
            /// subdomains. Android applies domain matching.
            /// </summary>
            private static string HostOf(string url)
            {
                if (!url.Contains("://"))
                    url = "http://" + url.TrimStart('.');
                return new Uri(url).Host;
            }

            public override void SetCookie(string url, string value)
            {
                // Any Domain, Path or Expires attribute is dropped at the first ';', where Android
                // honours them.
                string pair = value.Split(';')[0];
                int eq = pair.IndexOf('=');
                string name = eq < 0 ? pair.Trim() : pair.Substring(0, eq).Trim();
                lock (m_cookies)
                {
                    string host = HostOf(url);
                    if (!m_cookies.TryGetValue(host, out var cookies))
                        m_cookies[host] = cookies = new Dictionary<string, string>();
                    cookies[name] = pair.Trim();
                }
            }

            public override string GetCookie(string url)
            {
                lock (m_cookies)
                {
                    return m_cookies.TryGetValue(HostOf(url), out var cookies) && cookies.Count > 0
                        ? string.Join("; ", cookies.Values) : null;
                }
            }

            /// <summary>
            /// The callback is never called, where Android runs it once the cookies are gone.
            /// </summary>
            public override void RemoveAllCookies(IValueCallback callback)
            {
                lock (m_cookies)
                {
                    m_cookies.Clear();
                }
            }
        }
    }

    public abstract class WebSettings : Java.Lang.Object
    {
        public bool JavaScriptEnabled { get; set; }
        public bool BuiltInZoomControls { get; set; }
        public bool DisplayZoomControls { get; set; }
        public bool UseWideViewPort { get; set; }

        public void SetSupportZoom(bool support)
        {
        }

        internal sealed class Default : WebSettings
        {
        }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => false;
        public virtual void OnPageStarted(WebView view, string url, Graphics.Bitmap favicon) { }
        public virtual void OnPageFinished(WebView view, string url) { }
        public virtual WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request) => null;
        public virtual void DoUpdateVisitedHistory(WebView view, string url, bool isReload) { }
        public virtual void OnPageCommitVisible(WebView view, string url) { }
        public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error) { }
        public virtual void OnReceivedHttpError(WebView view, IWebResourceRequest request, WebResourceResponse errorResponse) { }
        public virtual bool OnRenderProcessGone(WebView view, RenderProcessGoneDetail detail) => false;
    }

    public class WebView : Views.ViewGroup
    {
        private WebViewClient m_client = new WebViewClient();

        public WebView(Content.Context context) : base(context)
        {
        }

        public WebSettings Settings { get; } = new WebSettings.Default();

        public string Url { get; private set; }

        public void SetWebViewClient(WebViewClient client)
        {
            m_client = client;
        }

        /// <summary>
        /// Fetches nothing: the client hears that the page started and finished loading.
        /// </summary>
        public void LoadUrl(string url)
        {
            Url = url;
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                m_client.OnPageStarted(this, url, null);
                m_client.OnPageFinished(this, url);
            });
        }
    }
}

namespace AndroidX.Core.Content
{
    /// <summary>
    /// Every permission is granted here.
    /// </summary>
    public class ContextCompat
    {
        public static Android.Content.PM.Permission CheckSelfPermission(Android.Content.Context context, string permission)
        {
            return Android.Content.PM.Permission.Granted;
        }
    }
}

namespace AndroidX.Core.App
{
    public class ActivityCompat : AndroidX.Core.Content.ContextCompat
    {
        /// <summary>
        /// Empty: no dialog appears, and the activity's permission-result callback is never called
        /// as it would be on Android.
        /// </summary>
        public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode)
        {
        }

        /// <summary>
        /// A granted permission needs no reason shown.
        /// </summary>
        public static bool ShouldShowRequestPermissionRationale(Android.App.Activity activity, string permission)
        {
            return false;
        }
    }
}

namespace Plugin.CurrentActivity
{
    public interface ICurrentActivity
    {
        Android.App.Activity Activity { get; }
        Android.Content.Context AppContext { get; }
        void Init(Android.App.Activity activity, Android.OS.Bundle bundle);
    }

    public static class CrossCurrentActivity
    {
        public static ICurrentActivity Current { get; } = new CurrentActivity();

        private sealed class CurrentActivity : ICurrentActivity
        {
            public Android.App.Activity Activity { get; private set; }
            public Android.Content.Context AppContext => Android.App.Application.Context;

            public void Init(Android.App.Activity activity, Android.OS.Bundle bundle)
            {
                Activity = activity;
            }
        }
    }
}
