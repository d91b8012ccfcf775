/*
 * Fetches posts and media from a REST site's wp/v2 endpoints and deserializes the JSON with
 * Newtonsoft. InitRoot must be called first, because both fetch methods throw if the root is
 * empty. Every request goes through GetAsync, which lazily creates one HttpClient and then shares
 * it across all calls. The post overloads all funnel into the four-argument GetPostListAsync. That
 * method builds the query string, then retries failed or unparseable requests with growing delays.
 * GetMediaAsync makes a single attempt and lets HTTP errors propagate.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DradaVia.OvaGraphMobile;
using DradaVia.Utils;
using Newtonsoft.Json;

namespace DradaVia.OvaGraphMobile
{
    public static class TcoyfRestV2
    {
        public enum Category
        {
            Unspecified = 0,
            Tip,
            Tangent
        }

        public static class Constants
        {
            public const string TCOYF_ROOT = "https://www.tcoyf.com/wp-json/";
        }

        public enum SortOrder
        {
            Unspecifed = 0,
            Ascending,
            Descending
        }

        /// <summary>
        /// The root is joined directly to paths such as "wp/v2/posts", so it needs a trailing slash
        /// for the URL to be well-formed.
        /// </summary>
        private static string m_apiRoot;
        /// <summary>
        /// This client is created on the first request and then reused by every later one.
        /// </summary>
        private static HttpClient _httpClient;

        public static void InitRoot(string apiRoot)
        {
            m_apiRoot = apiRoot;
        }

        
        /// <summary>
        /// Unlike the post list, media is fetched once with no retry. A non-success status throws
        /// out of EnsureSuccessStatusCode. A 2xx other than 200 passes that check but skips the 200
        /// test, so the method returns null.
        /// </summary>
        public static async Task<MediaModel> GetMediaAsync(string id)
        {
            if (string.IsNullOrEmpty(m_apiRoot))
            {
                throw new Exception("Api Root Not Initialized");
            }

            string targetUrl = string.Format("{0}wp/v2/media/{1}", m_apiRoot, id);

            MediaModel retval = null;
            using(var response = await GetAsync(targetUrl).ConfigureAwait(true))
            {
                response.EnsureSuccessStatusCode();

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    string content = await response.Content.ReadAsStringAsync().ConfigureAwait(true);

                    retval = JsonConvert.DeserializeObject<MediaModel>(content);
                }
            }

            return retval;
        }

        /// <summary>
        /// Asks for one post in descending date order and returns the first element, or null when
        /// the list is empty or the fetch failed.
        /// </summary>
        public static async Task<PostModel> GetLatestPostAsync()
        {
            var postList = await GetPostListAsync(DateTime.MinValue, Category.Unspecified, SortOrder.Descending, 1).ConfigureAwait(true);

            if (postList == null || postList.Count == 0)
            {
                return null;
            }
            return postList[0];
        }

        public static Task<List<PostModel>> GetPostListAsync(SortOrder sort, int max_count = -1)
        {
            return GetPostListAsync(DateTime.MinValue, Category.Unspecified, sort, max_count);
        }

        public static Task<List<PostModel>> GetPostListAsync(Category category, SortOrder sort)
        {
            return GetPostListAsync(DateTime.MinValue, category, sort, -1);
        }

        /// <summary>
        /// DateTime.MinValue acts as "no date filter". A max_count of zero or less falls back to
        /// 100 per page.
        /// </summary>
        public static async Task<List<PostModel>> GetPostListAsync(DateTime afterDate, Category category, SortOrder sort, int max_count)
        {
            if (string.IsNullOrEmpty(m_apiRoot))
            {
                throw new Exception("Api Root Not Initialized");
            }

            string targetUrl = m_apiRoot + "wp/v2/posts";

            // Create the properties
            List<string> propertyList = new List<string>();

            if (afterDate > DateTime.MinValue)
            {
                // The "s" format writes the date in sortable yyyy-MM-ddTHH:mm:ss form, with no
                // time zone.
                propertyList.Add(string.Format("after={0:s}", afterDate));
            }

            // Only Ascending and Descending add an order parameter, so Unspecifed leaves ordering
            // to the server.
            if (sort != SortOrder.Unspecifed)
            {
                string sortOrderString = null;
                switch (sort)
                {
                    case SortOrder.Ascending:
                        sortOrderString = "asc";
                        break;
                    case SortOrder.Descending:
                        sortOrderString = "desc";
                        break;
                }
                if (!string.IsNullOrEmpty(sortOrderString))
                {
                    propertyList.Add(string.Format("order={0}", sortOrderString));
                }
            }

            // default to OrderBy Date
            propertyList.Add(string.Format("orderby={0}", "date"));


            // Fetch
            if (max_count > 0)
            {
                // With sort Descending and max_count 1, the finished URL is root +
                // "wp/v2/posts?order=desc&orderby=date&per_page=1".
                propertyList.Add(string.Format("per_page={0}", max_count));
            }
            else
            {
                propertyList.Add(string.Format("per_page={0}", 100));
            }


            // Assembled the final url
            if (propertyList.Count > 0)
            {
                // The orderby and per_page entries are always added, so the list is never empty
                // and the query string is always appended.
                targetUrl += "?";
                for (int index = 0; index < propertyList.Count; index++)
                {
                    if (index > 0)
                    {
                        targetUrl += "&";
                    }
                    targetUrl += propertyList[index];
                }
            }

            List<PostModel> retval = null;
            // The loop runs until a list parses or five attempts are used. retry++ compares before
            // incrementing, so the checks go 0, 1, 2, 3 (continue) and then 4 (stop). Attempts
            // three to five first wait retry × 1500 ms, that is 3000, 4500 and 6000 ms. A response
            // body of "null" also deserializes to null and triggers a retry.
            int retry = 0;

            do
            {
                if (retry > 1)
                {
                    await Task.Delay(retry * 1500).ConfigureAwait(true);
                }

                try
                {
                    using (var response = await GetAsync(targetUrl).ConfigureAwait(true))
                    {
                        response.EnsureSuccessStatusCode();

                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            string content = await response.Content.ReadAsStringAsync().ConfigureAwait(true);

                            // Parse failures are logged with the raw body and counted as a failed
                            // attempt, like a failed request.
                            try
                            {
                                retval = JsonConvert.DeserializeObject<List<PostModel>>(content);
                                AppDebug.Info("TCOYF Query Results: {0} Posts", retval == null ? 0 : retval.Count);
                            }
                            catch
                            {
                                AppDebug.Info("TCOYF Query Exception: [{0}]", content);
                                retval = null;
                            }
                        }
                    }
                }
                catch
                {
                    retval = null;
                }
            } while (retval == null && retry++ <= 3);



            return retval;
        }

        /// <summary>
        /// Every request goes through here, so the shared client is always created before use and
        /// each URL is logged.
        /// </summary>
        private static async Task<HttpResponseMessage> GetAsync(string requestUrl)
        {
            EnsureInit();

            AppDebug.Info("WordPressRestV2:GetAsync - {0}", requestUrl);
            return await _httpClient.GetAsync(requestUrl).ConfigureAwait(true);
        }

        private static void EnsureInit()
        {
            if (_httpClient == null)
            {
                _httpClient = new HttpClient(new HttpClientHandler());
            }
        }
    }
}
