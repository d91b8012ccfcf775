/*
 * Renders FHCookieWebView on Android through a WebView whose client passes native page loads to
 * the Forms element as Navigating and Navigated events. OnElementChanged attaches one
 * CustomWebViewClient, which is shared across element changes. When the element's AllowZoom is
 * set, it also turns on JavaScript and pinch zoom. The client keeps a back reference to the
 * renderer and reaches the element through its ElementController, so each navigation callback
 * checks both for null before raising events. LastUrlStarted ties the two start callbacks together
 * so that a link load raises Navigating once.
 */
using System;
using System.ComponentModel;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Webkit;

using DradaVia.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ARect = Android.Graphics.Rect;

[assembly: ExportRenderer(typeof(DradaVia.OvaGraphMobile.FHCookieWebView), typeof(DradaVia.OvaGraphMobile.Droid.CookieWebViewRenderer))]

namespace DradaVia.OvaGraphMobile.Droid
{
    public class CookieWebViewRenderer : WebViewRenderer
    {
        /// <summary>
        /// Keeps the Forms element's navigation events in step with the native WebView; the error
        /// callbacks only log and then defer to the base class.
        /// </summary>
        public class CustomWebViewClient : WebViewClient
        {
            CookieWebViewRenderer _renderer;
            /// <summary>
            /// URL for which Navigating was last sent, or null after a page finishes.
            /// ShouldOverrideUrlLoading sets it, so the OnPageStarted that follows for the same URL
            /// does not send a second Navigating. Loads that never pass through
            /// ShouldOverrideUrlLoading still get their event from OnPageStarted.
            /// </summary>
            string LastUrlStarted;

            public CustomWebViewClient(CookieWebViewRenderer renderer)
            {
                _renderer = renderer;
            }

            public override bool ShouldOverrideUrlLoading(Android.Webkit.WebView view, IWebResourceRequest request)
            {
                if (_renderer != null && _renderer.ElementController != null)
                {

                    WebNavigatingEventArgs e = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = request.Url.ToString() }, request.Url.ToString());
                    _renderer.ElementController.SendNavigating(e);
                    LastUrlStarted = request.Url.ToString();
                    // Returning e.Cancel lets a Navigating handler stop the load: true tells the
                    // WebView not to load the URL.
                    return e.Cancel;
                }
                // With no renderer or element, the base class makes the decision.
                return base.ShouldOverrideUrlLoading(view, request);
            }

            public override void OnPageStarted(Android.Webkit.WebView view, string url, Android.Graphics.Bitmap favicon)
            {
                base.OnPageStarted(view, url, favicon);
                if (_renderer != null && _renderer.ElementController != null)
                {
                    // Example: a link tap to page B sends Navigating from ShouldOverrideUrlLoading
                    // and stores B, so OnPageStarted(B) stays quiet, while a start for C sends its
                    // own event.
                    if (LastUrlStarted != url)
                    {
                        WebNavigatingEventArgs e = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url);
                        _renderer.ElementController.SendNavigating(e);
                        LastUrlStarted = url;
                    }
                }
            }

            public override void OnPageFinished(Android.Webkit.WebView view, string url)
            {
                base.OnPageFinished(view, url);
                if (_renderer != null && _renderer.ElementController != null)
                {
                    var source = new UrlWebViewSource
                    {
                        Url = url
                    };
                    // Every finished page is reported with WebNavigationResult.Success; the error
                    // overrides below do not change this.
                    var args = new WebNavigatedEventArgs(WebNavigationEvent.NewPage, source, url, WebNavigationResult.Success);
                    _renderer.ElementController.SendNavigated(args);
                }
                // Cleared even without an element, so loading the same URL again later raises
                // Navigating again.
                LastUrlStarted = null;
            }

            public override WebResourceResponse ShouldInterceptRequest(Android.Webkit.WebView view, IWebResourceRequest request)
            {
                return base.ShouldInterceptRequest(view, request);
            }

            public override void DoUpdateVisitedHistory(Android.Webkit.WebView view, string url, bool isReload)
            {
                base.DoUpdateVisitedHistory(view, url, isReload);
            }

            public void Msg(string msg)
            {
                // The TickCount prefix lets log lines from different callbacks be ordered in time.
                System.Console.WriteLine($"ANDROID COOKIE WEBVIEW RENDERER {System.Environment.TickCount}:{msg}");
            }

            public override void OnPageCommitVisible(Android.Webkit.WebView view, string url)
            {
                base.OnPageCommitVisible(view, url);
            }

            public override void OnReceivedError(Android.Webkit.WebView view, IWebResourceRequest request, WebResourceError error)
            {
                Msg("OnReceivedError");
                base.OnReceivedError(view, request, error);
            }

            public override void OnReceivedHttpError(Android.Webkit.WebView view, IWebResourceRequest request, WebResourceResponse errorResponse)
            {
                Msg("OnReceivedHttpError");
                base.OnReceivedHttpError(view, request, errorResponse);
            }

            public override bool OnRenderProcessGone(Android.Webkit.WebView view, RenderProcessGoneDetail detail)
            {
                Msg("OnRenderProcessGone");
                return base.OnRenderProcessGone(view, detail);
            }
        }

        /// <summary>
        /// Created on the first OnElementChanged and reused afterwards, so its LastUrlStarted
        /// carries over across element changes.
        /// </summary>
        CustomWebViewClient myWebViewClient;

        public CookieWebViewRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.WebView> e)
        {
            base.OnElementChanged(e);
            if (myWebViewClient == null)
            {
                myWebViewClient = new CustomWebViewClient(this);
            }
            var nWebView = NativeWebView;
            if (nWebView != null)
            {
                // Set on every element change because the native control may be a new one.
                nWebView.SetWebViewClient(myWebViewClient);

                // Zoom needs both the wide viewport and built-in zoom. DisplayZoomControls false
                // keeps pinch zoom but hides the on-screen zoom buttons, and JavaScript is enabled
                // only on this path.
                if (CookieWebView.AllowZoom)
                {
                    nWebView.Settings.JavaScriptEnabled = true;
                    nWebView.Settings.BuiltInZoomControls = true;
                    nWebView.Settings.DisplayZoomControls = false;
                    nWebView.Settings.UseWideViewPort = true;
                    nWebView.Settings.SetSupportZoom(true);
                }
            }
        }

        /// <summary>
        /// Returns the native vertical scroll offset in pixels, or -1 when no native control exists
        /// yet.
        /// </summary>
        private int HandleGetScrollPositionDelegate()
        {
            var nWebView = NativeWebView;
            if (nWebView != null)
            {
                return nWebView.ScrollY;
            }
            return -1;
        }

        /// <summary>
        /// Does nothing when no native control exists.
        /// </summary>
        private void HandleSetScrollPositionDelegate(int position)
        {
            var nWebView = NativeWebView;
            if (nWebView != null)
            {
                nWebView.ScrollY = position;
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
        }

        /// <summary>
        /// Null when the element is absent or is not an FHCookieWebView; OnElementChanged reads
        /// AllowZoom through it.
        /// </summary>
        public FHCookieWebView CookieWebView
        {
            get
            {
                return this.Element as FHCookieWebView;
            }
        }

        /// <summary>
        /// The Android WebView created by the base renderer, null before it exists.
        /// </summary>
        public Android.Webkit.WebView NativeWebView
        {
            get
            {
                return this.Control;
            }
        }
    }
}
