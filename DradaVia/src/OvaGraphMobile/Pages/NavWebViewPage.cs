/*
 * Hosts a web view page that can carry a login cookie, fills its toolbar from a caller-supplied
 * query and filters each navigation the web view raises. The Navigating handler sends links that
 * Utility.IsInternalLink rejects to the system launcher and cancels them in the view. It rewrites
 * internal links through UrlComponents, cancelling and re-navigating whenever the URL changed, and
 * TargetUri applies the same rewrites when a page is set from code. Navigating and Navigated share
 * m_lastNavigatedBasePage and the busy indicator: a page load shows the indicator and the
 * completed navigation hides it, while fragment jumps and ajax URLs don't show it. The back button
 * and a back fly menu step through the web view history.
 */
using DradaVia.Utils;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using WebView = Xamarin.Forms.WebView;

namespace DradaVia.OvaGraphMobile.Pages
{
    public class NavWebViewPage : ExtendedContentPage
    {
        #region Types
        public enum ToolbarItemPosition
        {
            Unknown,
            Before,
            Mid,
            After
        }
        /// <summary>
        /// The constructor calls this once per position, in the order Before, Mid, After, and adds
        /// the returned items to the toolbar. A null array adds nothing.
        /// </summary>
        public delegate ToolbarItem[] ToolbarItemDelegate(WebView sender, ToolbarItemPosition itemPosition);
        /// <summary>
        /// Receives the rewritten URI of an external link just before it is opened with the system
        /// launcher.
        /// </summary>
        public delegate void ExternalLinkDelegate(WebView sender, Uri uri);
        #endregion

        #region Member Variables
        private WebView m_webView;
        private ActivityIndicator m_busyIndicator;
        private ToolbarItem[] m_beforeItems;
        private ToolbarItem[] m_midItems;
        private ToolbarItem[] m_afterItems;
        /// <summary>
        /// URL of the last completed navigation with its fragment removed, used to tell fragment
        /// jumps from new page loads. It is null until the first Navigated.
        /// </summary>
        private string m_lastNavigatedBasePage;
        private FlyMenuOptions[] _backFlyMenu, _fwdFlyMenu;
        #endregion

        #region Properties
        public ToolbarItemDelegate ToolbarItemQuery { get; set; }

        public string TargetUri
        {
            get
            {
                // Null when the source is not a URL source.
                return (m_webView.Source as UrlWebViewSource)?.Url;
            }
            set
            {
                // The value goes through the same source-tracking and chart-pop rewrites as tapped
                // internal links, so code and link navigation produce the same URLs.
                var parts = new UrlComponents(value);
                parts.AdjustSourceTracking();
                parts.AddChartPopIfNeeded();
                m_webView.Source = parts.ToString();
            }
        }
        #endregion

        #region Construction
        public NavWebViewPage(System.Net.Cookie loginCookie, bool showNav = true, ToolbarItemDelegate itemQuery = null, ExternalLinkDelegate externalLink = null)
        {
            ExternalLinkDelegate externalLinkNotify = externalLink;

            m_webView = new WebView()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            if (loginCookie != null)
            {
                // Cookies may be null on a new WebView, so a container is created before the login
                // cookie is added. With no cookie, the property is left alone.
                if (m_webView.Cookies == null)
                    m_webView.Cookies = new System.Net.CookieContainer();

                m_webView.Cookies.Add(loginCookie);
            }

            m_webView.PropertyChanged += async (sender, e) =>
            {
                // The back fly menu is shown only while the view has history to go back to;
                // otherwise the menu is cleared with null.
                if (e.PropertyName == "CanGoBack")
                {
                    if (m_webView.CanGoBack)
                        await SetFlyMenu(null, _backFlyMenu);
                    else
                        await SetFlyMenu(null, null);
                }
            };

            m_webView.Navigated += async (sender, e) =>
            {
                // Splitting at '#' keeps the part before the fragment; for example, P#top becomes
                // P.
                m_lastNavigatedBasePage = e.Url.Split('#')[0];
                PlatformUtils.SetNetworkActivity(false);
                await SetBusy(false);
            };

            m_webView.Navigating += async (sender, e) =>
            {
                AppDebug.Info("Navigating: {0}:{1}", e.NavigationEvent, e.Url);

                var parts = new UrlComponents(e.Url);
                // External links never load in the view. The navigation is cancelled, the caller's
                // delegate is notified first, and then the URI opens through the
                // Xamarin.Essentials Launcher.
                if (!Utility.IsInternalLink(parts))
                {
                    parts.AdjustSourceTracking();
                    var parsedUri = new Uri(parts.ToString());
                    externalLinkNotify?.Invoke(m_webView, parsedUri);
                    e.Cancel = true;
                    await Launcher.OpenAsync(parsedUri);
                }
                else
                {
                    // Each rewrite returns true when it changed the URL. Any change cancels this
                    // navigation and loads the rewritten URL instead, which raises Navigating
                    // again for the new address.
                    if (parts.AdjustSourceTracking())
                        e.Cancel = true;

                    if (parts.AddChartPopIfNeeded())
                        e.Cancel = true;

                    if(e.Cancel)
                        (sender as WebView).Source = parts.ToString();
                }

                // Busy is shown only for navigations that go ahead and load a new page. A fragment
                // jump on the last page (P#x after P) is skipped, as is any URL containing "ajax"
                // in any letter case. Before the first Navigated the base is null, so the tested
                // prefix is just "#".
                if (!e.Cancel && !e.Url.StartsWith(m_lastNavigatedBasePage + "#") && !e.Url.ToLower().Contains("ajax"))
                {
                    PlatformUtils.SetNetworkActivity(true);
                    await SetBusy(true);
                }
            };

            if (itemQuery != null)
            {
                // itemQuery runs once per position, in Before, Mid, After order, so toolbar items
                // appear in that order.
                m_beforeItems = itemQuery(m_webView, ToolbarItemPosition.Before);
                if (m_beforeItems != null)
                {
                    foreach (var x in m_beforeItems)
                        ToolbarItems.Add(x);
                }
            }

            if (itemQuery != null)
            {
                m_midItems = itemQuery(m_webView, ToolbarItemPosition.Mid);
                if (m_midItems != null)
                {
                    foreach (var x in m_midItems)
                        ToolbarItems.Add(x);
                }
            }

            if (itemQuery != null)
            {
                m_afterItems = itemQuery(m_webView, ToolbarItemPosition.After);
                if (m_afterItems != null)
                {
                    foreach (var x in m_afterItems)
                        ToolbarItems.Add(x);
                }
            }

            _backFlyMenu = new FlyMenuOptions[]
            {
                new FlyMenuOptions()
                {
                    // The back button is 80 by 80 at half the alpha of the active button colour.
                    // Its can-execute follows CanGoBack.
                    BackgroundColor = ColorPalette.GetCurrentColor(ColorType.ButtonActiveBackground).MultiplyAlpha(0.5),
                    Icon = "icon_back.png",
                    Command = new Command(() => { m_webView.GoBack(); }, () => { return m_webView.CanGoBack; }),
                    Height = 80,
                    Width = 80
                }
            };

            _fwdFlyMenu = new FlyMenuOptions[]
            {
                new FlyMenuOptions()
                {
                    BackgroundColor = ColorPalette.GetCurrentColor(ColorType.ButtonActiveBackground).MultiplyAlpha(0.5),
                    Icon = "icon_forward.png",
                    Command = new Command(() => { m_webView.GoForward(); }, () => { return m_webView.CanGoForward; })
                }
            };

            // Starts visible, so it shows from construction until the first Navigated hides it.
            m_busyIndicator = new ActivityIndicator()
            {
                BackgroundColor = Color.FromRgba(0, 0, 0, 0.35),
                Color = Color.White,
                IsEnabled = true,
                IsRunning = true,
                IsVisible = true,
                InputTransparent = true,
            };

            var relativeLayout = new RelativeLayout();
            // The web view fills the whole layout. The indicator added next is drawn over it
            // across the full width, with its top a quarter of the way down and a height of a
            // tenth of the page; for an 800-high page that is a top of 200 and a height of 80.
            relativeLayout.Children.Add(m_webView,
                                        Constraint.RelativeToParent(parent =>
                                        {
                                            return 0;
                                        }),
                                        Constraint.RelativeToParent(parent =>
                                        {
                                            return 0;
                                        }),
                                        Constraint.RelativeToParent(parent =>
                                        {
                                            return parent.Width;
                                        }),
                                        Constraint.RelativeToParent(parent =>
                                        {
                                            return parent.Height;
                                        })
                                       );

            relativeLayout.Children.Add(m_busyIndicator,
                                          Constraint.RelativeToParent(parent =>
                                          {
                                              return 0;
                                          }),
                                          Constraint.RelativeToParent(parent =>
                                          {
                                              return parent.Height / 4;
                                          }),
                                          Constraint.RelativeToParent(parent =>
                                          {
                                              return parent.Width;
                                          }),
                                          Constraint.RelativeToParent(parent =>
                                          {
                                              return parent.Height / 10;
                                          })
                                         );

            Content = relativeLayout;


            // Android-only settings that enable zooming and show the on-screen zoom controls.
            m_webView.On<Android>().EnableZoomControls(true);
            m_webView.On<Android>().DisplayZoomControls(true);
        }
        #endregion

        #region Event Handling
        /// <summary>
        /// Does nothing when the indicator is already in the requested state, so repeated calls
        /// from Navigating and Navigated don't restart the fade. Showing sets opacity to 0 and an
        /// upward offset of the indicator's own height, then fades in over 250 ms. Hiding fades out
        /// over 250 ms before hiding, so the indicator stays laid out during the fade.
        /// </summary>
        public async System.Threading.Tasks.Task SetBusy(bool busy)
        {
            if (m_busyIndicator.IsVisible != busy)
            {
                if (busy)
                {
                    m_busyIndicator.TranslationY = -m_busyIndicator.Height;
                    m_busyIndicator.Opacity = 0;
                    m_busyIndicator.IsVisible = true;
                    await m_busyIndicator.FadeTo(1, 250);
                }
                else
                {
                    await m_busyIndicator.FadeTo(0, 250);
                    m_busyIndicator.IsVisible = false;
                }
            }
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Consumes the back press while the web view has history. Otherwise it runs the base
        /// handling and returns false, whatever the base returned.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (m_webView.CanGoBack)
            {
                m_webView.GoBack();
                return true;
            }
            else
            {
                base.OnBackButtonPressed();
            }

            return false;
        }
        #endregion
    }
}
