using System.Net;

using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;

using Xamarin.Essentials;

using DradaVia.Utils;

using DradaVia.OvaGraph;
using DradaVia.OvaGraphApi;
using DradaVia.OvaGraphApi.Models;

namespace DradaVia.OvaGraphMobile.Pages
{
    /// <summary>
    /// Web view of the cycle chart, logged in by seeding the session cookie rather than asking for
    /// credentials.
    /// </summary>
    public class ViewChartPage : ExtendedContentPage
    {
        FHCookieWebView m_webView;
        int m_cycleId;

        /// <summary>
        /// cycleId 0 shows no chart, a negative value means the latest cached reading's cycle, and
        /// a positive value is used as is.
        /// </summary>
        public ViewChartPage(Cookie loginCookie,int cycleId=0)
            : base()
        {
            Title = "View Chart";

            m_webView = new FHCookieWebView(true)
            {                
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            // enable android zoom controls which are off by default.
            m_webView.On<Xamarin.Forms.PlatformConfiguration.Android>().EnableZoomControls(true);
            m_webView.On<Xamarin.Forms.PlatformConfiguration.Android>().DisplayZoomControls(true);

            // if the login cookie was passed.  Configure it here.
            if (loginCookie != null)
            {
                // set up the cookie container if needed
                if (m_webView.Cookies == null)
                {
                    m_webView.Cookies = new CookieContainer();
                }

                // add the login cookie there.
                // this is how we haded off the session while still offering a webview
                // to allow our users to see the full featured website if they choose.
                m_webView.Cookies.Add(loginCookie);
            }

            m_cycleId = cycleId;
            // With no cached reading the id stays negative, so no Source is set and the page stays
            // blank.
            if(m_cycleId<0)
            {
                ReadingModel latestReading = ReadingsCacheJSON.GetLatestReading();
                if(latestReading!=null)
                {
                    m_cycleId = latestReading.CycleId;
                }
            }

            if(m_cycleId>0)
            {
                // just makle hardlinks here into the frontend rather than bothering with an API endpoint
                // this won't change.
                string chartUri = string.Format(Constants.OVAGRAPH_CHART_TEMPLATE, AppSettings.OvaGraph.UserId, m_cycleId);
                m_webView.Source = chartUri;
            }
            Content = m_webView;
        }
    }
}
