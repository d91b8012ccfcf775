using System.Net;
using System.Net.Http;

namespace DradaVia.OvaGraphApi
{
	public static class ApiExtensions
	{
		/// <summary>
		/// Upon receiving a authentication response from the PHPSESSID we can
		/// create a cookie collection object from the HttpResponseMessage to
		/// retrieve as is the case with the 'Login' method.
		/// </summary>
		/// <param name="response"></param>
		/// <returns></returns>
		public static CookieCollection ReadCookies(this HttpResponseMessage response)
		{
			// Cookies are set and read back against the request's URI, so domain and path rules
			// come from the request. This needs RequestMessage to be present on the response.
			var requestUri = response.RequestMessage.RequestUri;
			CookieContainer cookieContainer = new CookieContainer();
			// TryGetValues avoids an exception when no Set-Cookie header is present; with none, an
			// empty collection is returned.
			if (response.Headers.TryGetValues("set-cookie", out var setCookieHeaderValues))
			{
				foreach (var item in setCookieHeaderValues)
				{
					// Each header value is passed on its own, so a reply carrying several cookies
					// keeps all of them.
					cookieContainer.SetCookies(requestUri, item);
				}
			}
			return cookieContainer.GetCookies(requestUri);
		}
	}
}
