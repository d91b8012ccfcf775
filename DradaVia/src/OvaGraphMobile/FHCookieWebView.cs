/*
 * Extends WebView with zoom and fit-to-site flags, and reads and writes a scroll position through
 * delegates assigned from outside the class.
 */
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    public class FHCookieWebView : WebView
    {
        public delegate int GetScrollPositionDelegate();
        public delegate void SetScrollPositionDelegate(int position);

        public bool ScaleSiteToFit { get; set; }
        public bool AllowZoom { get; set; }

        public GetScrollPositionDelegate GetScrollPosition;
        public SetScrollPositionDelegate SetScrollPosition;

        public FHCookieWebView(bool allowZoom = true)
        {
            ScaleSiteToFit = true;
            AllowZoom = allowZoom;
        }

        /// <summary>
        /// Returns -1 when no getter delegate is assigned; setting it with no setter delegate does
        /// nothing.
        /// </summary>
        public int ScrollPosition
        {
            get
            {
                if (GetScrollPosition == null)
                {
                    return -1;
                }

                return GetScrollPosition();
            }
            set
            {
                SetScrollPosition?.Invoke(value);
            }
        }
    }
}
