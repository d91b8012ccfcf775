// Stand-in for Xamarin.Forms.Platform.Android and for the phone's main thread (there is no screen
// here). Forms.Init gives Xamarin.Forms' core what a platform gives it: RuntimePlatform Android,
// one main thread that runs BeginInvokeOnMainThread, timers and animations in turn (the Looper),
// system resources, the app's own file store, and the renderers the app exports. Each page the app shows (main page, push,
// modal push) is printed as a line "Page shown: ...", gets the registered renderer of each of its
// elements created with the element-changed path run, and is sent Appearing; so is each alert
// and action sheet asked for, as "Alert: ..." and "Action sheet: ...". Answering them is the
// user's part.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(WebView), typeof(Xamarin.Forms.Platform.Android.WebViewRenderer))]
[assembly: ExportRenderer(typeof(Entry), typeof(Xamarin.Forms.Platform.Android.EntryRenderer))]

namespace Android.OS
{
    /// <summary>
    /// The main thread's message loop. Loop runs it on the calling thread until Quit.
    /// </summary>
    public sealed class Looper
    {
        private readonly object m_lock = new object();
        private readonly List<(long Due, long Order, Action Action)> m_queue = new List<(long, long, Action)>();
        private readonly System.Diagnostics.Stopwatch m_clock = System.Diagnostics.Stopwatch.StartNew();
        private long m_order;
        private bool m_quit;

        private Looper()
        {
        }

        public static Looper MainLooper { get; } = new Looper();

        public Thread Thread { get; private set; }

        public static void Loop()
        {
            MainLooper.Run();
        }

        /// <summary>
        /// Android refuses to quit its main looper. This one stops, and Run returns, leaving any
        /// queued actions unrun.
        /// </summary>
        public void Quit()
        {
            lock (m_lock)
            {
                m_quit = true;
                Monitor.PulseAll(m_lock);
            }
        }

        internal bool IsCurrentThread => Thread.CurrentThread == Thread;

        internal void Post(Action action, long delayMillis = 0)
        {
            lock (m_lock)
            {
                m_queue.Add((m_clock.ElapsedMilliseconds + delayMillis, m_order++, action));
                Monitor.PulseAll(m_lock);
            }
        }

        private void Run()
        {
            Thread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(this));
            while (true)
            {
                Action next;
                lock (m_lock)
                {
                    while (true)
                    {
                        if (m_quit)
                            return;
                        if (m_queue.Count > 0)
                        {
                            var first = m_queue.OrderBy(m => m.Due).ThenBy(m => m.Order).First();
                            long wait = first.Due - m_clock.ElapsedMilliseconds;
                            if (wait <= 0)
                            {
                                m_queue.Remove(first);
                                next = first.Action;
                                break;
                            }
                            Monitor.Wait(m_lock, (int)Math.Min(wait, int.MaxValue));
                        }
                        else
                        {
                            Monitor.Wait(m_lock);
                        }
                    }
                }
                try
                {
                    next();
                }
                catch (Exception e)
                {
                    // The error is logged and the loop goes on. On Android, an uncaught exception
                    // on the main thread ends the app.
                    Console.Error.WriteLine("E/AndroidRuntime: FATAL EXCEPTION: main\n{0}", e);
                }
            }
        }

        private sealed class LooperSynchronizationContext : SynchronizationContext
        {
            private readonly Looper m_looper;

            public LooperSynchronizationContext(Looper looper)
            {
                m_looper = looper;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                m_looper.Post(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (m_looper.IsCurrentThread)
                {
                    d(state);
                    return;
                }
                using (var done = new ManualResetEventSlim())
                {
                    m_looper.Post(() => { try { d(state); } finally { done.Set(); } });
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public class Handler
    {
        private readonly Looper m_looper;

        public Handler(Looper looper)
        {
            m_looper = looper;
        }

        public bool Post(Action action)
        {
            m_looper.Post(action);
            // Always true, where Android returns false once the looper is quitting. An action
            // posted after Quit is never run.
            return true;
        }
    }
}

namespace Xamarin.Forms
{
    public static class Forms
    {
        private static bool s_initialized;

        [Obsolete("Context is obsolete as of version 2.5. Please use a local context instead.")]
        public static Android.Content.Context Context { get; private set; }

        public static void Init(Android.Content.Context activity, Android.OS.Bundle bundle)
        {
#pragma warning disable CS0618
            Context = activity;
#pragma warning restore CS0618
            Android.App.Application.Context = activity;
            Device.PlatformServices = new StandInPlatformServices();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, StandInResourcesProvider>();
            // The platform's own renderers first, so the app's take their place where both exist.
            Registrar.RegisterRenderers(AppDomain.CurrentDomain.GetAssemblies()
                .OrderBy(a => a == typeof(Forms).Assembly ? 0 : 1)
                .SelectMany(a => a.GetCustomAttributes<ExportRendererAttribute>()).ToArray<HandlerAttribute>());
            if (s_initialized)
                return;
            s_initialized = true;
            MessagingCenter.Subscribe<Page, AlertArguments>(typeof(Forms), Page.AlertSignalName, (page, args) =>
                Console.WriteLine("Alert: {0}: {1} [{2}]", args.Title, args.Message, string.Join(" | ", new[] { args.Accept, args.Cancel }.Where(b => b != null))));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(typeof(Forms), Page.ActionSheetSignalName, (page, args) =>
                Console.WriteLine("Action sheet: {0} [{1}]", args.Title, string.Join(" | ", args.Buttons ?? Enumerable.Empty<string>())));
        }

        private sealed class StandInResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        private sealed class StandInPlatformServices : IPlatformServices
        {
            private static readonly Android.OS.Looper s_main = Android.OS.Looper.MainLooper;

            public bool IsInvokeRequired => !s_main.IsCurrentThread;

            /// <summary>
            /// Always light, where Android follows the system's night mode.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public string RuntimePlatform => Device.Android;

            public void BeginInvokeOnMainThread(Action action) => s_main.Post(action);

            public Ticker CreateTicker() => new LooperTicker();

            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

            public string GetHash(string input) => GetMD5Hash(input);

            public string GetMD5Hash(string input)
            {
                using (var md5 = System.Security.Cryptography.MD5.Create())
                    return string.Concat(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
            }

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Small: return 14;
                    case NamedSize.Medium: return 17;
                    case NamedSize.Large: return 22;
                    case NamedSize.Header: return 96;
                    case NamedSize.Title: return 24;
                    case NamedSize.Subtitle: return 16;
                    case NamedSize.Caption: return 12;
                    default: return 14;
                }
            }

            public Color GetNamedColor(string name) => Color.Default;

            /// <summary>
            /// The cancellation token is ignored, so such a request cannot be cancelled here.
            /// </summary>
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) =>
                new HttpClient().GetStreamAsync(uri);

            public IIsolatedStorageFile GetUserStoreForApplication() => new FolderStorage();

            /// <summary>
            /// Prints the URI instead of handing it to another app to open.
            /// </summary>
            public void OpenUriAction(Uri uri) => Console.WriteLine("Open URI: {0}", uri);

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                long delay = (long)interval.TotalMilliseconds;
                Action tick = null;
                tick = () => { if (callback()) s_main.Post(tick, delay); };
                s_main.Post(tick, delay);
            }

            public void QuitApplication() => s_main.Quit();

            /// <summary>
            /// Every element measures 0 by 0, since no native view is measured here.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
                new SizeRequest(new Size(0, 0));
        }

        /// <summary>
        /// The app's own files: the folder "isolated" in $DRADAVIA_DATA_DIR, or in ~/.dradavia.
        /// </summary>
        private sealed class FolderStorage : IIsolatedStorageFile
        {
            private static string PathOf(string path)
            {
                string root = Environment.GetEnvironmentVariable("DRADAVIA_DATA_DIR");
                if (string.IsNullOrEmpty(root))
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dradavia");
                return Path.Combine(Directory.CreateDirectory(Path.Combine(root, "isolated")).FullName, path);
            }

            public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(PathOf(path)));
            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(PathOf(path)));
            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(PathOf(path)));
            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(PathOf(path))));
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => Task.FromResult<Stream>(File.Open(PathOf(path), mode, access));
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(File.Open(PathOf(path), mode, access, share));
        }

        /// <summary>
        /// Animation frames, every 16 ms on the main thread while animations run.
        /// </summary>
        private sealed class LooperTicker : Ticker
        {
            private bool m_enabled;

            protected override void EnableTimer()
            {
                m_enabled = true;
                Device.StartTimer(TimeSpan.FromMilliseconds(16), () =>
                {
                    if (m_enabled)
                        SendSignals();
                    return m_enabled;
                });
            }

            protected override void DisableTimer()
            {
                m_enabled = false;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    using global::Android.Content;
    using AView = global::Android.Views.View;

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color self)
        {
            return new global::Android.Graphics.Color((int)(self.R * 255), (int)(self.G * 255), (int)(self.B * 255), (int)(self.A * 255));
        }
    }

    public interface IVisualElementRenderer : IRegisterable
    {
        VisualElement Element { get; }
        AView View { get; }
        void SetElement(VisualElement element);
    }

    public class FormsViewGroup : global::Android.Views.ViewGroup
    {
        public FormsViewGroup(Context context) : base(context)
        {
        }
    }

    public abstract class VisualElementRenderer<TElement> : FormsViewGroup, IVisualElementRenderer where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context) : base(context)
        {
        }

        public TElement Element { get; private set; }

        VisualElement IVisualElementRenderer.Element => Element;

        public AView View => this;

        public void SetElement(VisualElement element)
        {
            var oldElement = Element;
            if (oldElement != null)
                oldElement.PropertyChanged -= ElementPropertyChanged;
            Element = (TElement)element;
            if (Element != null)
                Element.PropertyChanged += ElementPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<TElement>(oldElement, Element));
        }

        private void ElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnElementPropertyChanged(sender, e);
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView>
        where TView : View where TNativeView : AView
    {
        protected ViewRenderer(Context context) : base(context)
        {
        }

        [Obsolete("This constructor is obsolete as of version 2.5. Please use ViewRenderer(Context) instead.")]
        protected ViewRenderer() : base(Forms.Context)
        {
        }

        public TNativeView Control { get; private set; }

        protected void SetNativeControl(TNativeView control)
        {
            Control = control;
            AddView(control);
        }
    }

    public class FormsEditText : global::Android.Widget.EditText
    {
        public FormsEditText(Context context) : base(context)
        {
        }
    }

    public abstract class EntryRendererBase<TControl> : ViewRenderer<Entry, TControl> where TControl : AView
    {
        protected EntryRendererBase(Context context) : base(context)
        {
        }

        protected abstract TControl CreateNativeControl();

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null && Control == null)
                SetNativeControl(CreateNativeControl());
        }
    }

    public class EntryRenderer : EntryRendererBase<FormsEditText>
    {
        public EntryRenderer(Context context) : base(context)
        {
        }

        protected override FormsEditText CreateNativeControl() => new FormsEditText(Context);
    }

    public class PickerRenderer : ViewRenderer<Picker, global::Android.Widget.EditText>
    {
        public PickerRenderer(Context context) : base(context)
        {
        }

        [Obsolete("This constructor is obsolete as of version 2.5. Please use PickerRenderer(Context) instead.")]
        public PickerRenderer()
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Picker> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null && Control == null)
                SetNativeControl(new global::Android.Widget.EditText(Context));
        }
    }

    /// <summary>
    /// Loads the element's URL source into the native web view, with the element's cookies for
    /// that URL put in the cookie manager first. The element hears Navigating before each load
    /// (and may cancel it) and Navigated when the page has finished.
    /// </summary>
    public class WebViewRenderer : ViewRenderer<WebView, global::Android.Webkit.WebView>
    {
        public WebViewRenderer(Context context) : base(context)
        {
        }

        protected internal IWebViewController ElementController => Element;

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null && Control == null)
            {
                SetNativeControl(new global::Android.Webkit.WebView(Context));
                Control.SetWebViewClient(new FormsWebViewClient(this));
            }
            Load();
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == WebView.SourceProperty.PropertyName)
                Load();
        }

        private void Load()
        {
            if (Control == null || !(Element?.Source is UrlWebViewSource source) || string.IsNullOrEmpty(source.Url))
                return;
            var navigating = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = source.Url }, source.Url);
            ElementController.SendNavigating(navigating);
            if (navigating.Cancel)
                return;
            if (Element.Cookies != null && Uri.TryCreate(source.Url, UriKind.Absolute, out Uri uri))
            {
                foreach (System.Net.Cookie cookie in Element.Cookies.GetCookies(uri))
                    global::Android.Webkit.CookieManager.Instance.SetCookie(source.Url, cookie.ToString());
            }
            Control.LoadUrl(source.Url);
        }

        private sealed class FormsWebViewClient : global::Android.Webkit.WebViewClient
        {
            private readonly WebViewRenderer m_renderer;

            public FormsWebViewClient(WebViewRenderer renderer)
            {
                m_renderer = renderer;
            }

            public override void OnPageFinished(global::Android.Webkit.WebView view, string url)
            {
                // Navigated always carries Success. OnReceivedError is not overridden, so the
                // element never hears of a failed load.
                m_renderer.ElementController?.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url, WebNavigationResult.Success));
            }
        }
    }

    /// <summary>
    /// The activity of a Xamarin.Forms app: LoadApplication shows its pages.
    /// </summary>
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        private PageDisplay m_display;

        protected void LoadApplication(Application application)
        {
            m_display = new PageDisplay(application);
            application.SendStart();
        }
    }

    public static class Platform
    {
        private static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer> s_renderers = new ConditionalWeakTable<VisualElement, IVisualElementRenderer>();

        public static IVisualElementRenderer GetRenderer(VisualElement element)
        {
            return s_renderers.TryGetValue(element, out var renderer) ? renderer : null;
        }

        /// <summary>
        /// Puts the element and each element below it on the platform, creating the registered
        /// renderer of each that has one.
        /// </summary>
        internal static void CreateRenderers(Element root)
        {
            if (root is VisualElement element)
                element.IsPlatformEnabled = true;
            if (root is VisualElement visual && GetRenderer(visual) == null)
            {
                Type handler = Registrar.Registered.GetHandlerType(visual.GetType());
                // Only an element whose type has a registered renderer gets one. An element with
                // none gets no renderer here, where Xamarin.Forms on Android falls back to a
                // default renderer.
                if (handler != null && typeof(IVisualElementRenderer).IsAssignableFrom(handler))
                {
                    // A renderer with a constructor taking a Context is given the activity passed
                    // to Forms.Init, so Init must run before any page is shown. Otherwise its
                    // parameterless constructor is used.
                    var ctor = handler.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(Context) }, null);
#pragma warning disable CS0618
                    var renderer = (IVisualElementRenderer)(ctor != null ? ctor.Invoke(new object[] { Forms.Context }) : Activator.CreateInstance(handler, true));
#pragma warning restore CS0618
                    s_renderers.Add(visual, renderer);
                    renderer.SetElement(visual);
                }
            }
            // Renderers are made for the whole tree at once, when a page is shown or an element is
            // added, rather than as views are laid out.
            foreach (var child in ((IElementController)root).LogicalChildren.ToList())
                CreateRenderers(child);
        }
    }

    /// <summary>
    /// Follows what the application shows: its main page, pages pushed on navigation pages and
    /// modal pages.
    /// </summary>
    internal sealed class PageDisplay
    {
        private readonly Application m_application;
        private readonly HashSet<Element> m_watched = new HashSet<Element>();
        private readonly HashSet<Page> m_navigations = new HashSet<Page>();

        public PageDisplay(Application application)
        {
            m_application = application;
            application.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage) && application.MainPage != null)
                    Show(application.MainPage);
            };
            application.ModalPushed += (s, e) =>
            {
                var stack = application.MainPage.Navigation.ModalStack;
                Disappear(stack.Count > 1 ? stack[stack.Count - 2] : application.MainPage);
                Show(e.Modal);
            };
            application.ModalPopped += (s, e) =>
            {
                Disappear(e.Modal);
                var stack = application.MainPage.Navigation.ModalStack;
                Show(stack.Count > 0 ? stack[stack.Count - 1] : application.MainPage);
            };
            if (application.MainPage != null)
                Show(application.MainPage);
        }

        private void Show(Page page)
        {
            Watch(page);
            Platform.CreateRenderers(page);
            Appear(page);
            var shown = Leaf(page);
            Console.WriteLine("Page shown: {0}{1}", shown.GetType().Name, string.IsNullOrEmpty(shown.Title) ? "" : " \"" + shown.Title + "\"");
        }

        private static Page Leaf(Page page)
        {
            while (true)
            {
                if (page is FlyoutPage flyout && flyout.Detail != null)
                    page = flyout.Detail;
                else if (page is IPageContainer<Page> container && container.CurrentPage != null && container.CurrentPage != page)
                    page = container.CurrentPage;
                else
                    return page;
            }
        }

        private static void Appear(Page page)
        {
            ((IPageController)page).SendAppearing();
            if (page is FlyoutPage flyout && flyout.Detail != null)
                Appear(flyout.Detail);
        }

        private static void Disappear(Page page)
        {
            ((IPageController)page).SendDisappearing();
            if (page is FlyoutPage flyout && flyout.Detail != null)
                Disappear(flyout.Detail);
        }

        /// <summary>
        /// Renderers for what is added later, and the pushes and pops of navigation pages.
        /// </summary>
        private void Watch(Element root)
        {
            if (!m_watched.Add(root))
                return;
            root.DescendantAdded += (s, e) =>
            {
                Platform.CreateRenderers(e.Element);
                WatchNavigation(e.Element);
            };
            WatchNavigation(root);
        }

        private void WatchNavigation(Element element)
        {
            if (element is NavigationPage navigation && m_navigations.Add(navigation))
            {
                navigation.Pushed += (s, e) =>
                {
                    var stack = navigation.Navigation.NavigationStack;
                    if (stack.Count > 1)
                        Disappear(stack[stack.Count - 2]);
                    Show(e.Page);
                };
                navigation.Popped += (s, e) =>
                {
                    Disappear(e.Page);
                    Show(navigation.CurrentPage);
                };
                navigation.PoppedToRoot += (s, e) => Show(navigation.CurrentPage);
            }
            if (element is FlyoutPage flyout && m_navigations.Add(flyout))
            {
                flyout.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(FlyoutPage.Detail) && flyout.Detail != null)
                        Show(flyout.Detail);
                };
            }
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
                WatchNavigation(child);
        }
    }
}
