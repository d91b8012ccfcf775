/*
 * Talks to a remote REST service for a device: it creates accounts, logs in, and reads and writes
 * user, device, cycle and reading records. Every member is static and shares one HttpClient, and
 * EnsureInit resets that client's cookies before each request so that only the supplied session
 * cookie goes out. Account creation, login and the username and email lookups sign their URL with
 * an HMAC-SHA256 token. The token's key is built from a timestamp, ApiKey and a device hash, which
 * the shared PublicKey HMAC computes over ParentDevice. The other calls rely instead on the
 * session cookie that LoginAsync returns, and Init hands the server address to Constants, from
 * which every request URL is read. Outgoing models are flattened into key/value dictionaries
 * inside a collection envelope and serialised with Json.NET, and replies come back through the
 * matching FromKeyValueDictionary converters, with most failures turned into null results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DradaVia.OvaGraphApi.Models;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DradaVia.OvaGraphApi.Utility;
using System.Net;
using DradaVia.OvaGraphApi.Enums;

namespace DradaVia.OvaGraphApi {
    /// <summary>
    /// All members are static, so the security settings, the shared hash and the HTTP client are
    /// process-wide. Every request passes through PostAsync or GetAsync, which get their client
    /// from EnsureInit and apply the timeout race.
    /// </summary>
    public class OvaGraphRestInterface {

        public const string UPLOAD_PROTOCOL_VERSION = "4.0.1";
        /// <summary>
        /// Timeouts are in milliseconds, so 15000 is fifteen seconds. The value is only a default;
        /// QueryDeviceDescription passes 5000 to GetAsync instead.
        /// </summary>
        private const int DEFAULT_GET_TIMEOUT = 15000;
        /// <summary>
        /// Same fifteen-second default for POST requests. No caller shown here overrides it, so
        /// every POST waits at most this long before PostAsync throws.
        /// </summary>
        private const int DEFAULT_POST_TIMEOUT = 15000;

        #region REST Security

        /// <summary>
        /// ParentDevice goes into the {"_dt":"..."} payload that the shared hash signs and into the
        /// "p" query parameter. QueryDeviceDescription also parses it as an integer device type.
        /// </summary>
        public static string ParentDevice { get; set; }

        /// <summary>
        /// ApiKey is joined into the per-request HMAC key, after the timestamp and before the
        /// device hash. None of the requests built here send it as a parameter, so the server must
        /// already hold the same value to check the token.
        /// </summary>
        public static string ApiKey { get; set; }

        /// <summary>
        /// Backing field for PublicKey. Its text is sent unencoded as the "key" parameter of every
        /// signed request.
        /// </summary>
        private static string s_publicKey;
        /// <summary>
        /// One keyed hash object reused by every signed call. A null value means no PublicKey is
        /// set, and the signed calls check for that before locking on it.
        /// </summary>
        private static PCLCrypto.CryptographicHash s_publicHash;
        /// <summary>
        /// Setting the key rebuilds the shared HMAC-SHA256 object keyed with the UTF-8 bytes of the
        /// key. A null or empty key leaves the hash null, and then every signed call returns null
        /// or false without sending anything.
        /// </summary>
        public static string PublicKey {
            get { return s_publicKey; }
            set {
                s_publicKey = value;
                // Cleared first so that setting a null or empty key drops the hash built from the
                // previous key instead of leaving it in place.
                s_publicHash = null;
                if (!string.IsNullOrEmpty(s_publicKey)) {
                    s_publicHash = PCLCrypto.WinRTCrypto.MacAlgorithmProvider
                                    .OpenAlgorithm(PCLCrypto.MacAlgorithm.HmacSha256)
                                    .CreateHash(System.Text.Encoding.UTF8.GetBytes(s_publicKey));
                }
            }
        }

        /// <summary>
        /// Sends a POST and returns the raw response, which the caller must dispose. Non-success
        /// statuses come back as ordinary responses; only a missing client or a timeout throws from
        /// here.
        /// </summary>
        private static async Task<HttpResponseMessage> PostAsync(string requestUrl, string requestData,
                                        string contentType, System.Net.Cookie loginCookie = null,
                                        int timeoutMs = DEFAULT_POST_TIMEOUT) {

            HttpResponseMessage httpResponse = null;
            // EnsureInit expires the client's cookies for the request's host and adds loginCookie,
            // so the cookie state must be set up before the request starts.
            HttpClient httpClient = EnsureInit(requestUrl, loginCookie);
            if (httpClient == null) {
                throw new Exception("EnsureInit returned null client.");
            }

            // The content is disposed when this block ends, which is after the response has
            // arrived or the timeout has fired.
            using (var httpContent = new StringContent(requestData, Encoding.UTF8, contentType)) {

                // The token is passed to PostAsync so that the timeout branch can abort the
                // pending request instead of leaving it running.
                var cancel = new System.Threading.CancellationTokenSource();

                Task<HttpResponseMessage> postTask = httpClient.PostAsync(requestUrl, httpContent, cancel.Token);
                Task timeoutTask = Task.Delay(timeoutMs);

                // The request is raced against a plain delay. On timeout the request is cancelled
                // and an exception is thrown, so a null response is never returned from a timeout.
                if (await Task.WhenAny(new[] { postTask, timeoutTask }) == postTask) {
                    // By this point the task has finished, so Result does not block. If the
                    // request failed, Result throws an AggregateException that wraps the HTTP
                    // error, and the callers' general catch clauses receive that wrapper.
                    httpResponse = postTask.Result;
                } else {
                    cancel.Cancel();
                    throw new Exception(string.Format("Response Timed Out From Server"));
                }
            }

            return httpResponse;
        }

        /// <summary>
        /// GET counterpart of PostAsync, with the same client setup, cookie handling and timeout
        /// race. The caller owns and disposes the returned response.
        /// </summary>
        private static async Task<HttpResponseMessage> GetAsync(string requestUrl, System.Net.Cookie loginCookie = null, int timeoutMs = DEFAULT_GET_TIMEOUT) {

            HttpResponseMessage httpResponse = null;
            HttpClient httpClient = EnsureInit(requestUrl, loginCookie);
            if (httpClient == null) {
                throw new Exception("EnsureInit returned null client.");
            }

            var cancel = new System.Threading.CancellationTokenSource();

            Task<HttpResponseMessage> getTask = httpClient.GetAsync(requestUrl, cancel.Token);
            Task timeoutTask = Task.Delay(timeoutMs);

            // Whichever task finishes first wins. If the timeout wins, the GET is cancelled and an
            // exception is thrown, so a null response is never returned.
            if (await Task.WhenAny(new[] { getTask, timeoutTask }) == getTask) {
                httpResponse = getTask.Result;
            } else {
                cancel.Cancel();
                throw new Exception(string.Format("Response Timed Out From Server"));
            }
            return httpResponse;
        }

        /// <summary>
        /// Every URL used below is read from Constants, so this has to run before any request is
        /// built.
        /// </summary>
        public static void Init(string serverUrl) {
            Constants.Init(serverUrl);
        }

        public static string ServerUrl { get { return Constants.ServerUrl; } }

        public static string ServerAbrev { get { return Constants.ServerAbrev; } }

        /// <summary>
        /// Created lazily on the first request and kept for the life of the process. It is never
        /// disposed or replaced.
        /// </summary>
        private static HttpClient _httpClient;
        /// <summary>
        /// The handler owns the CookieContainer that EnsureInit edits, so the cookies follow this
        /// single instance.
        /// </summary>
        private static HttpClientHandler _httpHandler;
        /// <summary>
        /// Returns the shared client after resetting the cookies for the request's host. Every
        /// request path calls this once per request.
        /// </summary>
        private static HttpClient EnsureInit(string requestUrl, 
                                             System.Net.Cookie loginCookie = null) {

            // One handler and client are shared by all calls, so every request uses one cookie
            // container. Because of this, concurrent requests with different cookies can overwrite
            // each other's cookie.
            if (_httpHandler == null) {
                _httpHandler = new HttpClientHandler();
                _httpClient = new HttpClient(_httpHandler);
            }

            // Cookies are scoped to scheme, host and port only. Any cookie left from an earlier
            // call is expired before the new login cookie is added, so at most the cookie passed
            // in is sent.
            var uri = new Uri(new Uri(requestUrl).GetComponents(UriComponents.Host | 
                                                                UriComponents.Port | 
                                                                UriComponents.Scheme | 
                                                                UriComponents.UserInfo, 
                                                                UriFormat.Unescaped));
            // Each cookie that the container returns for the reduced address is marked expired. A
            // login cookie left over from an earlier call is therefore not sent with a request
            // that passes a different cookie or none at all.
            foreach (System.Net.Cookie c in _httpHandler.CookieContainer.GetCookies(uri)) {
                c.Expired = true;
            }
            // The cookie is stored under the reduced address built above. Calls that pass null,
            // such as the username and email lookups, are sent with no session cookie.
            if (loginCookie != null) {
                _httpHandler.CookieContainer.Add(uri, loginCookie);
            }

            if (_httpClient == null) {
                throw new Exception("EnsureInit null client error");
            }

            return _httpClient;
        }

        #endregion

        /*
         *  User Functions
         */
        #region User

        /// <summary>
        /// User Functions
        /// </summary>
        public async static Task<bool> CreateUserAsync(string userName, string password, string email, 
                                           string first, string last) {

            // Appended to Constants.OVAGRAPH_API_URL. The result is the exact URL string that the
            // token below signs.
            const string HANDLER = "account.xml";

            // Stays false unless the server answers 200. A 201 or any other 2xx status passes
            // EnsureSuccessStatusCode but still returns false.
            var retval = false;

            // gin up url
            string strUrl = Constants.OVAGRAPH_API_URL + HANDLER;

            // build data string
            string strData = "{\"_dt\":\"" + ParentDevice + "\"}";

            // generate public security hash (hmac of _dt)
            if (s_publicHash == null) {
                // Without a PublicKey nothing is sent and false is returned. Callers cannot tell
                // this case apart from a non-200 success status.
                return retval;
            }
            // Under the lock that GenerateCredsString takes, so that Append and GetValueAndReset
            // run back to back and the digest covers only this payload.
            byte[] bearray;
            lock (s_publicHash) {
                s_publicHash.Append(System.Text.Encoding.UTF8.GetBytes(strData));
                bearray = s_publicHash.GetValueAndReset();
            }
            // Each digest byte becomes two lowercase hex digits, so the 32-byte HMAC gives a
            // 64-character string. GenerateCredsString builds the same text with a StringBuilder.
            string deviceHashHex = "";
            for (int i = 0; i < bearray.Length; i++) {
                deviceHashHex += bearray[i].ToString("x2");
            }

            // generate token hmac
            string strOut = strUrl;
            // This is the number of seconds since 1970 in UTC. The cast to int keeps it to whole
            // seconds, so it fits in the "t" parameter and in the HMAC key.
            string strTimestamp = ((int) (DateTime.UtcNow - Convert.ToDateTime("1970-01-01 00:00:00")).TotalSeconds).ToString();
            // The key is the plain concatenation of its parts. For a timestamp "12345", an ApiKey
            // "K" and a device hash "ab12..." it is "12345Kab12...". The server must join the
            // parts in the same order to reproduce the token.
            string strSalt = strTimestamp + ApiKey + deviceHashHex;
            PCLCrypto.MacAlgorithmProvider algorithm = PCLCrypto.WinRTCrypto.MacAlgorithmProvider.OpenAlgorithm(PCLCrypto.MacAlgorithm.HmacSha256);
            // A fresh HMAC is used here instead of s_publicHash, because its key changes with
            // every timestamp. It signs strOut while that is still the bare URL with no query
            // string.
            PCLCrypto.CryptographicHash hash = algorithm.CreateHash(System.Text.Encoding.UTF8.GetBytes(strSalt));
            // This path signs the URL as built, without the UrlDecode step that
            // GenerateCredsString applies. The handler path holds no encoded characters, so both
            // paths give the same signed text.
            hash.Append(System.Text.Encoding.UTF8.GetBytes(strOut));
            byte[] code = hash.GetValueAndReset();
            // Same URL-safe Base64 transform as in GenerateCredsString: '+' becomes '-', '/'
            // becomes '_', and the padding is dropped, giving a 43-character token.
            string hmac = Convert.ToBase64String(code);
            hmac = hmac.Replace('+', '-');
            hmac = hmac.Replace('/', '_');
            hmac = hmac.Replace("=", "");


            // The same timestamp and token go in both the query string and the form body. Both
            // must come from the single HMAC computed just above.
            strOut += "?key=" + PublicKey + "&t=" + strTimestamp + "&tok="+hmac + "&p=" + ParentDevice;
            // Each user-supplied field is URL-encoded, so "a b&c" is sent as "a+b%26c". PublicKey
            // and the token are added unencoded; the token needs no encoding because it uses only
            // URL-safe characters.
            strData = "user=" + WebUtility.UrlEncode(userName) +
                           "&pass=" + WebUtility.UrlEncode(password) +
                           "&mail=" + WebUtility.UrlEncode(email) +
                      "&first=" + WebUtility.UrlEncode(first) +
                       "&last=" + WebUtility.UrlEncode(last) +
                       "&key=" + PublicKey +
                       "&t=" + strTimestamp +
                       "&tok=" + hmac;
            try {
                // A timeout, a network failure or a non-2xx status all end in the catch below.
                // There they are rethrown wrapped, so this method throws rather than returning
                // false for them.
                using (HttpResponseMessage response = await PostAsync(strOut, strData, "application/x-www-form-urlencoded")) {
                    response.EnsureSuccessStatusCode();

                    if (response.StatusCode == System.Net.HttpStatusCode.OK) {
                        var responseString = await response.Content.ReadAsStringAsync();
                        retval = true;
                    }
                }
            } catch (Exception ex) {
                // The original failure stays available as InnerException. Callers need it to tell
                // a timeout apart from an HTTP error status.
                throw new Exception("CreateUserAsync Error", ex);
            }

            return retval;
        }

        /// <summary>
        /// Returns null for empty credentials or a missing PublicKey, and throws a wrapped
        /// exception for a timeout, a network failure, a non-2xx status or a body that is not XML.
        /// On a 200 answer it returns the user name, the password and, when one matches, the
        /// session cookie.
        /// </summary>
        public static async Task<OvaGraphLoginInfo> LoginAsync(string username, string password) {

            const string HANDLER = "account/login.xml";
            OvaGraphLoginInfo retval = null;

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password)) {
                return retval;
            }

            // get from static url variable
            string url = Constants.OVAGRAPH_API_URL;

            // build data string
            string strData = "{\"_dt\":\"" + ParentDevice + "\"}";

            // generate public security hash (hmac of _dt)
            if (s_publicHash == null) {
                return null;
            }
            // The lock keeps another thread from appending to the shared hash between Append and
            // GetValueAndReset, as in CreateUserAsync.
            byte[] bearray;
            lock (s_publicHash) {
                s_publicHash.Append(System.Text.Encoding.UTF8.GetBytes(strData));
                bearray = s_publicHash.GetValueAndReset();
            }
            string deviceHashHex = "";
            for (int i = 0; i < bearray.Length; i++) {
                deviceHashHex += bearray[i].ToString("x2");
            }

            // generate token hmac
            string strOut = url + HANDLER;
            // The timestamp is whole seconds in UTC. The same string goes into the HMAC key and
            // the "t" parameter, so both use one value.
            string strTimestamp = ((int) (DateTime.UtcNow - Convert.ToDateTime("1970-01-01 00:00:00")).TotalSeconds).ToString();
            string strSalt = strTimestamp + ApiKey + deviceHashHex;
            PCLCrypto.MacAlgorithmProvider algorithm = PCLCrypto.WinRTCrypto.MacAlgorithmProvider.OpenAlgorithm(PCLCrypto.MacAlgorithm.HmacSha256);
            PCLCrypto.CryptographicHash hash = algorithm.CreateHash(System.Text.Encoding.UTF8.GetBytes(strSalt));
            hash.Append(System.Text.Encoding.UTF8.GetBytes(strOut));
            byte[] code = hash.GetValueAndReset();
            string hmac = Convert.ToBase64String(code);
            hmac = hmac.Replace('+', '-');
            hmac = hmac.Replace('/', '_');
            hmac = hmac.Replace("=", "");


            // The query carries the signature, and the credentials travel in the POST body only.
            strOut += "?tok=" + hmac + "&key=" + PublicKey + "&t=" + strTimestamp + "&p=" + ParentDevice;
            // Only the two credentials go in the body, URL-encoded. Unlike CreateUserAsync, the
            // key, timestamp and token are not repeated here.
            string strLoginData = "username=" + WebUtility.UrlEncode(username) +
                             "&password=" + WebUtility.UrlEncode(password);
            try {
                using HttpResponseMessage response = await PostAsync( strOut, strLoginData, "application/x-www-form-urlencoded");
                // A non-2xx status throws here. The outer catch then wraps the error, so a
                // rejected login surfaces as an exception, not as null.
                response.EnsureSuccessStatusCode();
                if (response.StatusCode == System.Net.HttpStatusCode.OK) {
                    // The password is kept in plain text on the returned login info, alongside the
                    // user name.
                    retval = new OvaGraphLoginInfo();
                    retval.UserName = username;
                    retval.Password = password;
                    // Login is the only call here that reads XML. The other endpoints reply with
                    // JSON collections.
                    var xdoc = System.Xml.Linq.XDocument.Load(await response.Content.ReadAsStreamAsync());
                    try {
                        // The session cookie is matched by its "name=value" text, built from the
                        // session_name and sessid fields of the XML body. If no cookie matches,
                        // Cookie stays unset and a login info without a session is still returned.
                        string sessid = string.Format("{0}={1}", xdoc.Root.Element("session_name").Value, xdoc.Root.Element("sessid").Value);
                        // The cookies come from the response, not from the shared CookieContainer.
                        // Their "name=value" text is compared with the session fields, and the
                        // first match becomes the login cookie.
                        foreach (System.Net.Cookie ck in response.ReadCookies()) {
                            if (ck.ToString() == sessid) {
                                retval.Cookie = ck;
                                try {
                                    // session_expires is read as a Unix timestamp in seconds. If
                                    // it fails to parse, the cookie keeps the expiry the server
                                    // gave it.
                                    retval.Cookie.Expires = DateUtility.DateTimeFromTimestamp(Convert.ToInt32(xdoc.Root.Element("session_expires").Value));
                                } catch {
                                    // unable to set or parse expiration date
                                }
                                // Stops at the first match, so a later cookie with the same text
                                // is ignored.
                                break;
                            }
                        }
                    } catch {
                        // unable to extract session
                    }
                    // Reached for any 200 answer, even when the session fields were missing and no
                    // cookie was found.
                    return retval;
                }
            } catch (Exception ex) {
                throw new Exception(string.Format("LoginAsync Exception at {0}", url), ex);
            }
            // Only reachable for a 2xx status other than 200, which gives null without throwing.
            return null;
        }

        /// <summary>
        /// Builds the signed query string that the lookups append after '?', without the leading
        /// '?'. Passing t fixes the timestamp; leaving it null or empty uses the current UTC
        /// second. The caller must have checked that s_publicHash is not null.
        /// </summary>
        private static string GenerateCredsString(string url, string t = null) {

            byte[] bearray;
            string deviceHashHex = string.Empty;
            // s_publicHash is one shared incremental hash object. Append and GetValueAndReset must
            // run as a pair without another thread appending in between, or both digests come out
            // wrong. The lock throws if PublicKey was never set, so callers check s_publicHash for
            // null first.
            lock (s_publicHash) {
                // The doubled braces are literal braces in string.Format. A ParentDevice of "7"
                // gives {"_dt":"7"}, the same bytes that CreateUserAsync and LoginAsync hash by
                // concatenation. A null ParentDevice becomes an empty string in both forms.
                string strData = string.Format("{{\"_dt\":\"{0}\"}}", ParentDevice);
                s_publicHash.Append(System.Text.Encoding.UTF8.GetBytes(strData));
                bearray = s_publicHash.GetValueAndReset();

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < bearray.Length; i++) {
                    // Lowercase two-digit hex per byte, so a 32-byte digest gives 64 characters.
                    sb.AppendFormat("{0:x2}", bearray[i]);
                }
                deviceHashHex = sb.ToString();
            }

            if (string.IsNullOrEmpty(t)) {
                // Seconds since the Unix epoch in UTC, truncated to a whole number by the int
                // cast.
                t = ((int) (DateTime.UtcNow - Convert.ToDateTime("1970-01-01 00:00:00")).TotalSeconds).ToString();
            }

            // The HMAC key is the timestamp, then the API key, then the hex device hash, joined
            // with no separators. The message is the URL-decoded request URL without its query
            // string. Any change to this order or encoding changes the token the server must
            // recompute.
            PCLCrypto.CryptographicHash hash = PCLCrypto.WinRTCrypto.MacAlgorithmProvider.OpenAlgorithm(PCLCrypto.MacAlgorithm.HmacSha256).CreateHash(System.Text.Encoding.UTF8.GetBytes(t + ApiKey + deviceHashHex));
            // The URL is signed in decoded form even though the caller encoded the username into
            // it. An encoded name such as "a%40b" is therefore signed as "a@b".
            hash.Append(System.Text.Encoding.UTF8.GetBytes(WebUtility.UrlDecode(url)));
            // This turns standard Base64 into the URL-safe alphabet and drops the padding. A
            // 32-byte SHA-256 MAC gives 44 Base64 characters, which become 43 once the single '='
            // is removed.
            var hmac = Convert.ToBase64String(hash.GetValueAndReset()).Replace('+', '-').Replace('/', '_').Replace("=", "");

            // The parameters come in the fixed order tok, key, t, p. None of them are URL-encoded,
            // so a PublicKey or ParentDevice containing '&' or '=' would run into the next
            // parameter.
            return "tok=" + hmac + "&key=" + PublicKey + "&t=" + t + "&p=" + ParentDevice;
        }

        /// <summary>
        /// Any failure, a missing key or an empty name gives false. A true result therefore needs a
        /// successful query with at least one account parsed.
        /// </summary>
        public async static Task<bool> UsernameExistsAsync(string username) {

            var alist = await LookupUsername(username);
            // Null from a failed lookup counts as "does not exist", the same as an empty list.
            return alist != null && alist.Count > 0;
        }

        /// <summary>
        /// Returns null for an empty name, a missing PublicKey, a non-200 status or any exception.
        /// Otherwise it returns the accounts parsed from the reply, which can be an empty list.
        /// </summary>
        public async static Task<List<AccountDescription>> LookupUsername(string username) {

            if (string.IsNullOrEmpty(username)) { return null; }
            if (s_publicHash == null) {
                return null;
            }

            // Input UrlEncoded
            string url = string.Format(Constants.OVAGRAPH_QUERYUSERNAME_TEMPLATE, WebUtility.UrlEncode(username));
            // Signed before the '?' is added, so the token covers only the path part of the URL.
            string creds = GenerateCredsString(url);

            var urlAll = url + "?" + creds;


            try {
                // No cookie is passed, so EnsureInit expires any session cookie for this host and
                // the lookup is authorised by the token alone.
                using (var response = await GetAsync(urlAll)) {
                    if (response.StatusCode == HttpStatusCode.OK) {
                        var responseString = await response.Content.ReadAsStringAsync();
                        // The JSON envelope is deserialised into OvaGraphTransfer. A reply that
                        // does not fit throws and is swallowed below, giving null.
                        OvaGraphTransfer transfer = JsonConvert.DeserializeObject<OvaGraphTransfer>(responseString);
                        return AccountDescriptionListFromResponse(transfer);
                    }
                }
            } catch (HttpRequestException) {
            } catch (Exception) {
            }
            return null;
        }

        /// <summary>
        /// Same flow as LookupUsername, keyed by email address. It returns null on empty input, a
        /// missing key, a non-200 status or any error.
        /// </summary>
        public async static Task<List<AccountDescription>> LookupEmail(string email) {

            if (string.IsNullOrEmpty(email)) { return null; }
            if (s_publicHash == null) {
                return null;
            }

            // Input UrlEncoded
            string url = string.Format(Constants.OVAGRAPH_QUERYEMAIL_TEMPLATE, WebUtility.UrlEncode(email));
            string creds = GenerateCredsString(url);

            var urlAll = url + "?" + creds;


            try {
                // Sent without a session cookie and authorised by the appended token.
                using (var response = await GetAsync(urlAll)) {
                    if (response.StatusCode == HttpStatusCode.OK) {
                        var responseString = await response.Content.ReadAsStringAsync();
                        OvaGraphTransfer transfer = JsonConvert.DeserializeObject<OvaGraphTransfer>(responseString);
                        return AccountDescriptionListFromResponse(transfer);
                    }
                }
            } catch (HttpRequestException) {
            } catch (Exception) {
            }
            return null;
        }

        /// <summary>
        /// Returns null when the envelope, the collection or the items are missing. It returns an
        /// empty list when items exist but none yield an account.
        /// </summary>
        private static List<AccountDescription> AccountDescriptionListFromResponse(OvaGraphTransfer response) {

            if (response != null && response.Collection != null && response.Collection.Items != null) {

                List<AccountDescription> retval = new List<AccountDescription>();

                foreach (OvaGraphCollectionItem item in response.Collection.Items) {
                    if (item != null) {
                        // Each item is passed with its result, which the converter reads to skip
                        // "not found" entries.
                        AccountDescription desc = AccountDescriptionFromKeyValueDictionary(item.Data, item.Result);
                        if (desc != null) {
                            retval.Add(desc);
                        }
                    }
                }
                return retval;
            }
            return null;
        }

        /// <summary>
        /// Converts one lookup item into an account. The result object must not be null whenever
        /// the data is present.
        /// </summary>
        private static AccountDescription AccountDescriptionFromKeyValueDictionary(Dictionary<string, object> dictValues, OvaGraphCollectionItemResult result) {

            AccountDescription retval = null;

            if (dictValues != null) {
                // An item whose result value is "not found", in any letter case, produces no
                // account. If the item has no result object, this line throws.
                if (result.Value.ToLower() != "not found") {

                    retval = new AccountDescription();
                    if (retval != null) {
                        try {
                            // A conversion error ends the loop but keeps the fields already set.
                            // The partial account is still returned and added to the list.
                            foreach (KeyValuePair<string, object> pair in dictValues) {
                                if (pair.Value != null) {

                                    switch (pair.Key) {
                                        case "email":
                                            retval.Email = Convert.ToString(pair.Value);
                                            break;
                                        case "username":
                                            retval.Username = Convert.ToString(pair.Value);
                                            break;
                                        case "access":
                                            // The "access" value must be convertible to int. A
                                            // non-numeric string throws and stops the loop.
                                            retval.LastLogin = Convert.ToInt32(pair.Value);
                                            break;
                                        default:
                                            break;
                                    }
                                }
                            }

                        } catch (Exception) {
                        }
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Any non-null dictionary yields a description, even one with none of the known keys, in
        /// which case all properties keep their defaults.
        /// </summary>
        private static DeviceDescription DeviceDescriptionFromKeyValueDictionary(Dictionary<string, object> dictValues) {

            DeviceDescription retval = null;

            if (dictValues != null) {
                retval = new DeviceDescription();
                if (retval != null) {
                    try {

                        foreach (KeyValuePair<string, object> pair in dictValues) {
                            if (pair.Value != null) {

                                switch (pair.Key) {
                                    case "type":
                                        // "type" must convert to int. A failure stops the loop and
                                        // returns the fields set so far.
                                        retval.Type = Convert.ToInt32(pair.Value);
                                        break;
                                    case "name":
                                        retval.Name = Convert.ToString(pair.Value);
                                        break;
                                    case "version":
                                        retval.Version = Convert.ToString(pair.Value);
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }

                    } catch (Exception) {
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Returns null for a missing envelope or items. A null item or null Data is skipped.
        /// </summary>
        private static List<DeviceDescription> DeviceDescriptionListFromResponse(OvaGraphTransfer response) {

            if (response != null && response.Collection != null && response.Collection.Items != null) {

                List<DeviceDescription> retval = new List<DeviceDescription>();

                foreach (OvaGraphCollectionItem item in response.Collection.Items) {
                    if (item != null) {
                        DeviceDescription desc = DeviceDescriptionFromKeyValueDictionary(item.Data);
                        if (desc != null) {
                            retval.Add(desc);
                        }
                    }
                }
                return retval;
            }
            return null;
        }

        /// <summary>
        /// Fetches the full list of device descriptions and picks the one whose Type equals
        /// ParentDevice. It returns null when ParentDevice is not numeric, on any failure, or when
        /// no entry matches.
        /// </summary>
        public async static Task<DeviceDescription> QueryDeviceDescription() {

            int devType;
            // ParentDevice must be a numeric device type. If it is not, no query is sent.
            if (! int.TryParse(ParentDevice, out devType)) {
                return null;
            }

            string url = Constants.OVAGRAPH_DEVICE_VERSIONS_URL;

            try {
                // This call uses a shorter 5-second timeout and sends no cookie.
                using (var response = await GetAsync( url, null, 5000)) {
                    if (response.StatusCode == HttpStatusCode.OK) {
                        var responseString = await response.Content.ReadAsStringAsync();
                        OvaGraphTransfer transfer = JsonConvert.DeserializeObject<OvaGraphTransfer>(responseString);
                        List<DeviceDescription> devList = DeviceDescriptionListFromResponse(transfer);
                        if (devList != null) {
                            foreach (DeviceDescription desc in devList) {
                                // The first matching entry wins. No null check is needed here,
                                // because the list builder never adds null.
                                if (desc.Type == devType) return desc;
                            }
                        }
                    }
                }
            } catch (HttpRequestException) {
            } catch (Exception) {
            }
            return null;
        }

        /// <summary>
        /// Parses the custom_data_types JSON. Malformed JSON makes JToken.Parse throw, and
        /// UserFromKeyValueDictionary turns that into a failure of the whole user parse. A
        /// top-level value that is not an object yields an empty model.
        /// </summary>
        private static CustomDataTypeModel CustomDataTypeFromString(string json) {
            const string CUSTOM_CHART_KEY = "custom_chart_fields";
            const string MOBILE_APP_KEY = "mobile_app_data";

            var jsonData = JToken.Parse(json);
            CustomDataTypeModel customDataType = new CustomDataTypeModel();
            if (jsonData.Type == JTokenType.Object) {
                foreach (JProperty p in jsonData.Children<JProperty>()) {
                    JToken valueToken = p.Value;
                    switch (p.Name) {
                        case CUSTOM_CHART_KEY:
                            // ToObject throws if the value does not fit CustomChartFieldListModel,
                            // so a bad chart field also fails the whole user parse.
                            customDataType.CustomChartFields = valueToken.ToObject<CustomChartFieldListModel>();
                            break;

                        case MOBILE_APP_KEY:
                            // A non-object value, such as an array or a string, is ignored and
                            // MobileAppData keeps its default.
                            if (valueToken.Type == JTokenType.Object) {
                                customDataType.MobileAppData = valueToken.ToObject<Dictionary<string, object>>();
                            }
                            break;
                    }
                }
            }
            return customDataType;
        }

        #region Alert_Reading

        /// <summary>
        /// Never returns null. Malformed JSON gives an empty list, because the catch swallows the
        /// error and the list is returned as it stands.
        /// </summary>
        private static List<AlertModel> AlertListFromString(string json) {
            List<AlertModel> alerts = new List<AlertModel>();
            try {
                // Each element must be a JSON object. An array of arrays or of numbers fails here
                // and leaves the list empty.
                var list = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(json);
                if (list != null) {
                    foreach (Dictionary<string, object> dict in list) {
                        AlertModel alert = AlertFromKeyValueDictionary(dict);
                        if (alert != null) {
                            alerts.Add(alert);
                        }
                    }
                }
            } catch {
            }
            return alerts;
        }

        /// <summary>
        /// Returns an alert for any non-null dictionary. Numeric fields go through int.Parse on
        /// their text, so 7 and "7" both give 7, while "7a" throws and stops the loop with the
        /// earlier fields kept.
        /// </summary>
        private static AlertModel AlertFromKeyValueDictionary(Dictionary<string, object> dictValues) {

            AlertModel retval = null;

            if (dictValues != null) {
                retval = new AlertModel();
                if (retval != null) {
                    try {

                        foreach (KeyValuePair<string, object> pair in dictValues) {
                            if (pair.Value != null) {

                                switch (pair.Key) {
                                    // "email" is matched only so that it is ignored. The alert has
                                    // no field for it.
                                    case "email":
                                        break;
                                    case "id":
                                        retval.Id = int.Parse(Convert.ToString(pair.Value));
                                        break;
                                    case "title":
                                        retval.Title = Convert.ToString(pair.Value);
                                        break;
                                    case "body":
                                        retval.Body = Convert.ToString(pair.Value);
                                        break;
                                    case "cycle_id":
                                        retval.CycleId = int.Parse(Convert.ToString(pair.Value));
                                        break;
                                    case "day_id":
                                        retval.DayId = int.Parse(Convert.ToString(pair.Value));
                                        break;
                                    case "expiration":
                                        retval.Expiration = Convert.ToString(pair.Value);
                                        break;
                                    case "type":
                                        retval.Type = Convert.ToString(pair.Value);
                                        break;
                                    case "link":
                                        retval.Link = Convert.ToString(pair.Value);
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    } catch (Exception) {

                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Maps "cid" to Id and "name" to Author. "status", "created" and "changed" are parsed as
        /// ints from their text, and a failure ends the loop with a partial comment.
        /// </summary>
        private static CommentDescription CommentFromKeyValueDictionary(Dictionary<string, object> dictValues) {

            CommentDescription retval = null;

            if (dictValues != null) {
                retval = new CommentDescription();
                if (retval != null) {
                    try {

                        foreach (KeyValuePair<string, object> pair in dictValues) {
                            if (pair.Value != null) {

                                switch (pair.Key) {
                                    case "cid":
                                        retval.Id = int.Parse(Convert.ToString(pair.Value));
                                        break;
                                    case "name":
                                        retval.Author = Convert.ToString(pair.Value);
                                        break;
                                    case "subject":
                                        retval.Subject = Convert.ToString(pair.Value);
                                        break;
                                    case "status":
                                        retval.Status = int.Parse(Convert.ToString(pair.Value));
                                        break;
                                    case "created":
                                        retval.Created = int.Parse(Convert.ToString(pair.Value));
                                        break;
                                    case "changed":
                                        retval.Changed = int.Parse(Convert.ToString(pair.Value));
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    } catch (Exception) {

                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Same contract as AlertListFromString: always a list, empty when the JSON cannot be
        /// parsed.
        /// </summary>
        private static List<CommentDescription> CommentListFromString(string json) {
            List<CommentDescription> comments = new List<CommentDescription>();
            try {
                var list = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(json);
                if (list != null) {
                    foreach (Dictionary<string, object> dict in list) {
                        CommentDescription comment = CommentFromKeyValueDictionary(dict);
                        if (comment != null) {
                            comments.Add(comment);
                        }
                    }
                }
            } catch {
            }
            return comments;
        }

        /// <summary>
        /// Builds one node with its nested comments. The node id is kept as a string, while
        /// "timestamp" and "uid" are parsed as ints.
        /// </summary>
        private static CommentableNodeDescription NodeFromKeyValueDictionary(Dictionary<string, object> dictValues) {

            CommentableNodeDescription retval = null;

            if (dictValues != null) {
                retval = new CommentableNodeDescription();
                if (retval != null) {
                    try {

                        foreach (KeyValuePair<string, object> pair in dictValues) {
                            if (pair.Value != null) {

                                switch (pair.Key) {
                                    case "nid":
                                        retval.Id = Convert.ToString(pair.Value);
                                        break;
                                    case "title":
                                        retval.Title = Convert.ToString(pair.Value);
                                        break;
                                    case "timestamp":
                                        retval.Timestamp = int.Parse(Convert.ToString(pair.Value));
                                        break;
                                    case "type":
                                        retval.Type = Convert.ToString(pair.Value);
                                        break;
                                    case "uid":
                                        retval.AuthorId = int.Parse(Convert.ToString(pair.Value));
                                        break;
                                    case "comments":
                                        // The nested value is turned back into JSON text and
                                        // parsed again. CommentListFromString swallows its own
                                        // errors, so bad comments give an empty list rather than
                                        // ending this loop.
                                        retval.Comments = CommentListFromString(Convert.ToString(pair.Value));
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    } catch (Exception) {

                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Returns a list in every case. Parse failures give an empty list, and dictionaries that
        /// are null are skipped.
        /// </summary>
        private static List<CommentableNodeDescription> NodeListFromString(string json) {
            List<CommentableNodeDescription> nodes = new List<CommentableNodeDescription>();
            try {
                var list = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(json);
                if (list != null) {
                    foreach (Dictionary<string, object> dict in list) {
                        CommentableNodeDescription node = NodeFromKeyValueDictionary(dict);
                        if (node != null) {
                            nodes.Add(node);
                        }
                    }
                }
            } catch {
            }
            return nodes;
        }

        #endregion

        /// <summary>
        /// Maps a user dictionary onto UserModel. Nested values such as current_cycle, roles and
        /// alerts arrive as JSON objects, which Convert.ToString turns back into JSON text for a
        /// second parse.
        /// </summary>
        private static UserModel UserFromKeyValueDictionary(Dictionary<string, object> dictValues) {

            UserModel retval = null;

            if (dictValues != null) {
                retval = new UserModel();
                if (retval != null) {
                    try {

                        foreach (KeyValuePair<string, object> pair in dictValues) {
                            if (pair.Value != null) {

                                switch (pair.Key) {
                                    case "uid":
                                        retval.Id = Convert.ToString(pair.Value);
                                        break;
                                    case "name":
                                        retval.Username = Convert.ToString(pair.Value);
                                        break;
                                    case "mail":
                                        retval.Email = Convert.ToString(pair.Value);
                                        break;
                                    case "first_name":
                                        retval.First = Convert.ToString(pair.Value);
                                        break;
                                    case "last_name":
                                        retval.Last = Convert.ToString(pair.Value);
                                        break;
                                    case "picture_url":
                                        retval.Avatar = Convert.ToString(pair.Value);
                                        break;
                                    case "temperature_units":
                                        retval.TemperatureUnits = Convert.ToString(pair.Value);
                                        break;
                                    case "current_cycle":
                                        if (pair.Value != null) {
                                            // The nested object is deserialised into
                                            // CycleSummaryModel. Invalid JSON throws, and the
                                            // catch below rethrows, so the whole user query fails.
                                            string valueString = Convert.ToString(pair.Value);
                                            retval.CycleSummary = JsonConvert.DeserializeObject<CycleSummaryModel>(valueString);
                                        }
                                        break;
                                    case "recent_activity":
                                        // NodeListFromString and AlertListFromString catch their
                                        // own parse errors. A bad recent_activity or alerts value
                                        // therefore leaves an empty list and does not abort the
                                        // user parse.
                                        retval.RecentActivity = NodeListFromString(Convert.ToString(pair.Value));
                                        break;
                                    case "alerts":
                                        retval.Alerts = AlertListFromString(Convert.ToString(pair.Value));
                                        break;
                                    case "roles":
                                        if (pair.Value != null) {
                                            string valueString = Convert.ToString(pair.Value);
                                            // Expects a JSON array of strings. Any other shape
                                            // throws and fails the user parse.
                                            retval.Roles = JsonConvert.DeserializeObject<List<string>>(valueString);
                                        }
                                        break;
                                    case "custom_data_types":
                                        // Malformed custom data throws inside
                                        // CustomDataTypeFromString. The catch below then turns it
                                        // into a failure of the user parse.
                                        retval.CustomDataTypes = CustomDataTypeFromString(Convert.ToString(pair.Value));
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }

                    } catch (Exception ex) {
                        // Unlike the other parsers, a bad user field makes the whole query throw
                        // instead of returning a partial model. QueryUserAsync then rethrows the
                        // error unless quiet is set.
                        throw new Exception("Exception Parsing UserModel", ex);
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Returns null when the envelope or items are missing, or when no item has Data.
        /// </summary>
        private static UserModel UserFromResponse(OvaGraphTransfer response) {

            if (response != null && response.Collection != null && response.Collection.Items != null) {
                // Only the first item that yields a user is returned, and any later items are
                // ignored.
                foreach (OvaGraphCollectionItem item in response.Collection.Items) {
                    if (item != null) {
                        UserModel user = UserFromKeyValueDictionary(item.Data);
                        if (user != null) {
                            return user;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the logged-in user with the session cookie. It returns null with no cookie or a
        /// non-200 status. Timeouts, network errors and parse errors are rethrown wrapped, unless
        /// quiet is true, in which case they give null.
        /// </summary>
        public async static Task<UserModel> QueryUserAsync(System.Net.Cookie loginCookie, bool quiet = false) {

            string url = Constants.OVAGRAPH_USER_ACTION_URL;

            // Without a cookie nothing is sent, because this endpoint depends on the session.
            if (loginCookie == null) {
                return null;
            }
            try {
                using (var response = await GetAsync(url, loginCookie)) {
                    if (response.StatusCode == HttpStatusCode.OK) {
                        var responseString = await response.Content.ReadAsStringAsync();
                        OvaGraphTransfer transfer = JsonConvert.DeserializeObject<OvaGraphTransfer>(responseString);
                        return UserFromResponse(transfer);
                    }
                }
            } catch (Exception ex) {
                if (!quiet) {
                    throw new Exception("Exception in QueryUserAsync", ex);
                }
            }
            return null;
        }

        /// <summary>
        /// The user must not be null, since CustomDataTypes is read directly. UserToCollectionItem
        /// checks for null before calling here.
        /// </summary>
        public static Dictionary<string, object> UserToKeyValueDictionary(UserModel user) {
            Dictionary<string, object> retval = new Dictionary<string, object>();
            // Only the custom data types are sent back when a user is updated.
            retval.Add("custom_data_types", user.CustomDataTypes);
            return retval;
        }

        /// <summary>
        /// Returns null for a null user. UpdateUserModelAsync then sends nothing.
        /// </summary>
        private static OvaGraphCollectionItem UserToCollectionItem(UserModel user) {
            OvaGraphCollectionItem retval = null;
            if (user != null) {
                retval = new OvaGraphCollectionItem();

                retval.Data = UserToKeyValueDictionary(user);
            }
            return retval;
        }

        /// <summary>
        /// Saves the user's custom data types and returns the user as the server echoes it back. It
        /// returns null with no cookie, a null user, a non-2xx status, an unparsable reply or any
        /// exception.
        /// </summary>
        public async static Task<UserModel> UpdateUserModelAsync(UserModel user, System.Net.Cookie loginCookie) {

            if (loginCookie == null) {
                return null;
            }

            // Gin up container and items
            OvaGraphTransfer xfer = new OvaGraphTransfer();
            xfer.Collection = new OvaGraphCollection();
            xfer.Collection.Items = new List<OvaGraphCollectionItem>();

            // Add items
            OvaGraphCollectionItem item = UserToCollectionItem(user);
            if (item != null) {
                item.Action = "save";
                xfer.Collection.Items.Add(item);
            }

            // Send if items
            if (xfer.Collection.Items.Count > 0) {
                // Json.NET keeps null properties by default, so the body looks like
                // {"collection":{"items":[{"data":{...},"links":null,"action":"save","result":null,"notes":null}]}}.
                string transferData = JsonConvert.SerializeObject(xfer);


                string url = Constants.OVAGRAPH_USER_ACTION_URL;

                try {
                    using (var response = await PostAsync(url, transferData, "application/json", loginCookie)) {
                        // A non-2xx status throws here, and the catch below swallows it, giving
                        // null.
                        response.EnsureSuccessStatusCode();

                        if (response.StatusCode == System.Net.HttpStatusCode.OK) {

                            var responseString = await response.Content.ReadAsStringAsync();
                            OvaGraphTransfer transfer = JsonConvert.DeserializeObject<OvaGraphTransfer>(responseString);
                            return UserFromResponse(transfer);
                        }
                    }
                } catch (HttpRequestException) {
                } catch (Exception) {
                }
            }
            return null;
        }
        #endregion

        #region Device

        /// <summary>
        /// Only "id" and "type" are read, and both are kept as strings. Any non-null dictionary
        /// yields a model.
        /// </summary>
        private static DeviceModel DeviceFromKeyValueDictionary(Dictionary<string, object> dictValues) {

            DeviceModel retval = null;

            if (dictValues != null) {
                retval = new DeviceModel();
                if (retval != null) {
                    try {

                        foreach (KeyValuePair<string, object> pair in dictValues) {
                            if (pair.Value != null) {

                                switch (pair.Key) {
                                    case "id":
                                        retval.Id = Convert.ToString(pair.Value);
                                        break;
                                    case "type":
                                        retval.Type = Convert.ToString(pair.Value);
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }

                    } catch (Exception) {
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Returns null for a missing envelope or items, and otherwise a list that skips null
        /// items.
        /// </summary>
        private static List<DeviceModel> DeviceListFromResponse(OvaGraphTransfer response) {

            if (response != null && response.Collection != null && response.Collection.Items != null) {

                List<DeviceModel> retval = new List<DeviceModel>();

                foreach (OvaGraphCollectionItem item in response.Collection.Items) {
                    if (item != null) {
                        DeviceModel model = DeviceFromKeyValueDictionary(item.Data);
                        if (model != null) {
                            retval.Add(model);
                        }
                    }
                }
                return retval;
            }
            return null;
        }

        /// <summary>
        /// Lists the user's devices using the session cookie. It returns null with no cookie, a
        /// non-200 status or any error.
        /// </summary>
        public async static Task<List<DeviceModel>> QueryDevicesAsync(System.Net.Cookie loginCookie) {

            string url = Constants.OVAGRAPH_DEVICES_ACTION_URL;

            if (loginCookie == null) {
                return null;
            }
            try {
                using (var response = await GetAsync(url, loginCookie)) {
                    if (response.StatusCode == HttpStatusCode.OK) {
                        var responseString = await response.Content.ReadAsStringAsync();
                        OvaGraphTransfer transfer = JsonConvert.DeserializeObject<OvaGraphTransfer>(responseString);
                        return DeviceListFromResponse(transfer);
                    }
                }
            } catch (HttpRequestException) {
            } catch (Exception) {
            }
            return null;
        }

        /// <summary>
        /// The device must not be null. Type and Id are sent as stored, including null values.
        /// </summary>
        public static Dictionary<string, object> DeviceToKeyValueDictionary(DeviceModel device) {
            Dictionary<string, object> retval = new Dictionary<string, object>();
            retval.Add("type", device.Type);
            retval.Add("id", device.Id);
            return retval;
        }

        private static OvaGraphCollectionItem DeviceToCollectionItem(DeviceModel device) {
            OvaGraphCollectionItem retval = null;
            if (device != null) {
                retval = new OvaGraphCollectionItem();

                retval.Data = DeviceToKeyValueDictionary(device);
            }
            return retval;
        }

        /// <summary>
        /// Unknown covers a null or empty result and any result text that none of the cases match.
        /// </summary>
        public enum PairResult { Unknown, Success, DeviceInUse, DeviceNotFound, Failure };
        /// <summary>
        /// The match ignores letter case, so "IN_USE" gives DeviceInUse, while "ok" or "failed"
        /// gives Unknown.
        /// </summary>
        private static PairResult PairResultFromResult(string result) {
            var retval = PairResult.Unknown;
            if (!string.IsNullOrEmpty(result)) {
                switch (result.ToLower()) {
                    case "success":
                        retval = PairResult.Success;
                        break;
                    case "not_found":
                        retval = PairResult.DeviceNotFound;
                        break;
                    case "in_use":
                        retval = PairResult.DeviceInUse;
                        break;
                    case "pairing_failed":
                        retval = PairResult.Failure;
                        break;
                    default:
                        retval = PairResult.Unknown;
                        break;
                }
            }
            return retval;
        }

        /// <summary>
        /// One entry is added per item that carries a result, in the order the server returned
        /// them. An empty items list gives an empty list, not null.
        /// </summary>
        private static List <PairResult> PairResultListFromResponse(OvaGraphTransfer response) {

            if (response != null && response.Collection != null && response.Collection.Items != null) {

                List<PairResult> retval = new List<PairResult>();
                foreach (OvaGraphCollectionItem item in response.Collection.Items) {
                    // Items without a result are skipped, so the list can be shorter than the list
                    // of devices that was sent.
                    if (item != null && item.Result != null) {
                        retval.Add(PairResultFromResult(item.Result.Value));
                    }
                }
                return retval;
            }
            return null;
        }

        /// <summary>
        /// Sends every device as a "pair" item in one POST and returns the per-item outcomes. It
        /// returns null with no cookie, no items to send, a non-2xx status or any error. The
        /// devices list must not be null, because it is looped over outside the try.
        /// </summary>
        public async static Task<List<PairResult>> PairDevicesAsync(IList<DeviceModel> devices, System.Net.Cookie loginCookie) {

            if (loginCookie == null) {
                return null;
            }

            // Gin up container and items
            OvaGraphTransfer xfer = new OvaGraphTransfer();
            xfer.Collection = new OvaGraphCollection();
            xfer.Collection.Items = new List<OvaGraphCollectionItem>();

            // Add items
            foreach (DeviceModel device in devices) {
                // Null entries in the list are skipped, so they add no item.
                OvaGraphCollectionItem item = DeviceToCollectionItem(device);
                if (item != null) {
                    item.Action = "pair";
                    xfer.Collection.Items.Add(item);
                }
            }
            // Send if items
            if (xfer.Collection.Items.Count > 0) {
                string transferData = JsonConvert.SerializeObject(xfer);


                string url = Constants.OVAGRAPH_DEVICES_ACTION_URL;

                try {
                    using (var response = await PostAsync(url, transferData, "application/json", loginCookie)) {
                        response.EnsureSuccessStatusCode();

                        if (response.StatusCode == System.Net.HttpStatusCode.OK) {

                            var responseString = await response.Content.ReadAsStringAsync();
                            OvaGraphTransfer transfer = JsonConvert.DeserializeObject<OvaGraphTransfer>(responseString);
                            return PairResultListFromResponse(transfer);
                        }
                    }
                } catch (HttpRequestException) {
                } catch (Exception) {
                }
            }
            return null;
        }
        #endregion

        #region Cycle

        /// <summary>
        /// Flattens a cycle for a save or delete request. The start date is sent as "yyyy-MM-dd",
        /// so a DateBegin with a time of day sends only its date part.
        /// </summary>
        public static Dictionary<string, object> CycleToKeyValueDictionary(CycleModel cycle) {
            Dictionary<string, object> retval = new Dictionary<string, object>();
            retval.Add("d", cycle.DateBegin.ToString("yyyy-MM-dd"));
            // A cycle with a non-positive id is sent without "id", so the server takes it as a new
            // cycle.
            if (cycle.Id > 0) {
                retval.Add("id", cycle.Id);
            }
            // MedsStart and UserCycleLength are always sent, zero included, unlike id and mro.
            retval.Add("ms", cycle.MedsStart);
            retval.Add("cl", cycle.UserCycleLength);
            // A RevisedOvulation of zero or less is sent as an explicit null rather than being
            // left out.
            if (cycle.RevisedOvulation > 0) {
                retval.Add("mro", cycle.RevisedOvulation);
            }
            else {
                retval.Add("mro", null);
            }
            // The flag is sent as 1 or 0.
            retval.Add("exclude", (cycle.ExcludeFromAverage ? 1 : 0));
            // The notes text passes through JsonEscape, so blank notes go out as null.
            retval.Add("notes", JsonEscape(cycle.Notes));
            return retval;
        }

        /// <summary>
        /// A null cycle yields null, and the request builders skip it.
        /// </summary>
        private static OvaGraphCollectionItem CycleToCollectionItem(CycleModel cycle) {
            OvaGraphCollectionItem retval = null;
            if (cycle != null) {
                retval = new OvaGraphCollectionItem();

                retval.Data = CycleToKeyValueDictionary(cycle);
            }
            return retval;
        }

        /// <summary>
        /// Refills the given list from comma-separated integers. A null list is left alone, and
        /// null or empty text leaves the list cleared.
        /// </summary>
        private static void InitListFromString(List<int> list, string csv) {
            if (list != null) {
                list.Clear();
                if (!string.IsNullOrEmpty(csv)) {
                    // This accepts text such as "[12, 15,x]", which yields 12 and 15. Brackets are
                    // blanked out and tokens that are not integers are skipped.
                    var parts = csv.Replace('[', ' ').Replace(']', ' ').Split(',');
                    if (parts != null) {
                        foreach (var part in parts) {
                            int i;
                            // Trimming also strips newlines, so JSON array text like "[\n  4,\n
                            // 9\n]" yields 4 and 9.
                            if (int.TryParse(part.Trim(), out i)) {
                                list.Add(i);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds a cycle from a reply item. "d" is parsed as local time, and "id" accepts a
        /// number or a numeric string.
        /// </summary>
        private static CycleModel CycleFromKeyValueDictionary(Dictionary<string, object> dictValues) {

            CycleModel retval = null;

            // Both "d" and "id" are required. If either is missing or fails to parse, the item is
            // skipped rather than returned half built.
            if (dictValues != null && dictValues.ContainsKey("d") && dictValues.ContainsKey("id")) {
                retval = new CycleModel();
                try {
                    retval.DateBegin = DateTime.Parse(Convert.ToString(dictValues["d"]), null, System.Globalization.DateTimeStyles.AssumeLocal);
                    retval.Id = Convert.ToInt32(dictValues["id"]);
                } catch {
                    retval = null;
                }

                if (retval != null) {
                    try {
                        // Any field that throws ends the loop but keeps the fields set so far. The
                        // cycle is still returned with its later fields left at their defaults.
                        foreach (KeyValuePair<string, object> pair in dictValues) {
                            if (pair.Value != null) {

                                // "id" and "d" were already parsed above, and "ic" is not read for
                                // cycles, so all three are passed over.
                                switch (pair.Key) {
                                    case "id":
                                        break;
                                    case "ic":
                                        break;
                                    case "d":
                                        break;
                                    case "de":
                                        // "de" is parsed with default styles and no AssumeLocal,
                                        // so its Kind can differ from DateBegin's.
                                        retval.DateEnd = DateTime.Parse(Convert.ToString(pair.Value));
                                        break;
                                    case "ms":
                                        retval.MedsStart = Convert.ToInt32(pair.Value);
                                        break;
                                    case "cl":
                                        retval.UserCycleLength = Convert.ToInt32(pair.Value);
                                        break;
                                    case "cn":
                                        retval.CycleNumber = Convert.ToInt32(pair.Value);
                                        break;
                                    case "mro":
                                        retval.RevisedOvulation = Convert.ToInt32(pair.Value);
                                        break;
                                    case "exclude":
                                        // Any non-zero value counts as true, so 2 and -1 both
                                        // exclude the cycle.
                                        retval.ExcludeFromAverage = (Convert.ToInt32(pair.Value) != 0);
                                        break;
                                    case "cycle_days":
                                        // ReadingIdList must already exist on the new model; if it
                                        // is null, nothing is filled in.
                                        InitListFromString(retval.ReadingIdList, Convert.ToString(pair.Value));
                                        break;
                                    case "notes":
                                        retval.Notes = Convert.ToString(pair.Value);
                                        break;
                                    case "cu":
                                        // Same non-zero rule as "exclude".
                                        retval.IsCurrent = (Convert.ToInt32(pair.Value) != 0);
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    } catch (Exception) {

                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Items missing "d" or "id", or failing to parse them, are dropped, so the list can be
        /// shorter than the reply.
        /// </summary>
        private static List<CycleModel> CycleListFromResponse(OvaGraphTransfer response) {

            if (response != null && response.Collection != null && response.Collection.Items != null) {

                List<CycleModel> retval = new List<CycleModel>();

                foreach (OvaGraphCollectionItem item in response.Collection.Items) {
                    if (item != null) {
                        CycleModel model = CycleFromKeyValueDictionary(item.Data);
                        if (model != null) {
                            retval.Add(model);
                        }
                    }
                }
                return retval;
            }
            return null;
        }

        /// <summary>
        /// Saves every cycle in one POST and returns the cycles the server sends back. It returns
        /// null with no cookie, no items, a non-2xx status or any error. The cycles sequence must
        /// not be null.
        /// </summary>
        public async static Task<List<CycleModel>> UpdateCyclesInList(IEnumerable<CycleModel> cycles,
            System.Net.Cookie loginCookie) {

            if (loginCookie == null) {
                return null;
            }

            List<CycleModel> retval = null;

            // Gin up container and items
            OvaGraphTransfer xfer = new OvaGraphTransfer();
            xfer.Collection = new OvaGraphCollection();
            xfer.Collection.Items = new List<OvaGraphCollectionItem>();

            // Add items
            foreach (CycleModel cycle in cycles) {
                // Each item carries the full cycle data with action "save". Items without an "id"
                // are the ones the server takes as new.
                OvaGraphCollectionItem item = CycleToCollectionItem(cycle);
                if (item != null) {
                    item.Action = "save";
                    xfer.Collection.Items.Add(item);
                }
            }
            // Send if items
            if (xfer.Collection.Items.Count > 0) {
                string transferData = JsonConvert.SerializeObject(xfer);


                string url = Constants.OVAGRAPH_CYCLES_ACTION_URL;

                try {
                    using (var response = await PostAsync(url, transferData, "application/json", loginCookie)) {
                        response.EnsureSuccessStatusCode();

                        if (response.StatusCode == System.Net.HttpStatusCode.OK) {
                            var responseString = await response.Content.ReadAsStringAsync();
                            OvaGraphTransfer transfer = JsonConvert.DeserializeObject<OvaGraphTransfer>(responseString);
                            retval = CycleListFromResponse(transfer);

                        }
                    }
                } catch (HttpRequestException) {
                } catch (Exception) {
                }
            }
            return retval;
        }

        #endregion

        #region Cycle_Query
        /// <summary>
        /// Sends the full data of each cycle with action "delete". Unlike the other writes, it does
        /// not check loginCookie, so with a null cookie the POST goes out with no session cookie.
        /// </summary>
        public async static Task<List<CycleModel>> DeleteCyclesInList(IEnumerable<CycleModel> cycles,
            System.Net.Cookie loginCookie) {

            List<CycleModel> retval = null;

            // Gin up container and items
            OvaGraphTransfer xfer = new OvaGraphTransfer();
            xfer.Collection = new OvaGraphCollection();
            xfer.Collection.Items = new List<OvaGraphCollectionItem>();

            // Add items
            foreach (CycleModel cycle in cycles) {
                OvaGraphCollectionItem item = CycleToCollectionItem(cycle);
                if (item != null) {
                    item.Action = "delete";
                    xfer.Collection.Items.Add(item);
                }
            }
            // Send if items
            if (xfer.Collection.Items.Count > 0) {
                string transferData = JsonConvert.SerializeObject(xfer);


                string url = Constants.OVAGRAPH_CYCLES_ACTION_URL;

                try {
                    using (var response = await PostAsync(url, transferData, "application/json", loginCookie)) {
                        // A non-2xx status throws, and the catch below swallows it, leaving null.
                        response.EnsureSuccessStatusCode();

                        if (response.StatusCode == System.Net.HttpStatusCode.OK) {
                            var responseString = await response.Content.ReadAsStringAsync();
                            OvaGraphTransfer transfer = JsonConvert.DeserializeObject<OvaGraphTransfer>(responseString);
                            retval = CycleListFromResponse(transfer);
                        }
                    }
                } catch (HttpRequestException) {
                } catch (Exception) {
                }
            }
            return retval;
        }


        /// <summary>
        /// Fetches the cycles between two dates, capped by maxRecords. It returns null for a
        /// MinValue date, no cookie, a non-200 status or any error.
        /// </summary>
        public async static Task<List<CycleModel>> QueryCyclesForDateSpanAsync(DateTime dateFrom, DateTime dateTo, System.Net.Cookie loginCookie, int maxRecords = Constants.DEFAULT_MAX_RECORDS) {

            List<CycleModel> retval = null;

            // Both dates are formatted as "yyyy-MM-dd" and maxRecords as a plain integer, filling
            // the three placeholders of the template in that order.
            string strQueryUrl = string.Format(Constants.OVAGRAPH_QUERYCYCLES_TEMPLATE, dateFrom.ToString("yyyy-MM-dd"), dateTo.ToString("yyyy-MM-dd"), maxRecords);

            // The URL is built before this check, but nothing is sent for a MinValue date.
            if (DateTime.MinValue == dateFrom.Date || DateTime.MinValue == dateTo.Date) {
                return null;
            }

            if (loginCookie == null) {
                return null;
            }

            try {
                using (var response = await GetAsync(strQueryUrl, loginCookie)) {
                    if (response.StatusCode == HttpStatusCode.OK) {
                        var responseString = await response.Content.ReadAsStringAsync();
                        OvaGraphTransfer transfer = JsonConvert.DeserializeObject<OvaGraphTransfer>(responseString);
                        return CycleListFromResponse(transfer);
                    }
                }
            } catch (HttpRequestException) {
            } catch (Exception) {
            }
            return retval;
        }

        #endregion

        #region Reading

        /// <summary>
        /// Reading Functions
        /// </summary>
        /// 

        private static Dictionary<string, object> ReadingToKeyValueDictionary(ReadingModel reading, TempType CorF) {
            // Builds the "data" of one reading. CorF selects both the key for the basal value and
            // the unit passed to the temperature converter.
            Dictionary<string, object> retval = new Dictionary<string, object>();
            retval.Add("d", reading.Date.ToString("yyyy-MM-dd"));
            // The cycle day is always sent, even zero or negative, and the reader on the way back
            // requires it.
            retval.Add("cd", reading.CycleDay);
            // The id is sent only when it is positive. Without an id the server takes the item as
            // a new record.
            if (reading.Id > 0) {
                retval.Add("id", reading.Id);
            }
            // The cycle link is sent only for a positive CycleId. Otherwise the key is left out,
            // not nulled.
            if (reading.CycleId > 0) {
                retval.Add("ic", reading.CycleId);
            }
            // A value of zero or less counts as no reading. Both "or" and "ot" are then sent as
            // null so that the server clears them.
            if (reading.OralReading != null && reading.OralReading.Value > 0) {
                retval.Add("or", reading.OralReading.Value);
                // A time later than MinValue is sent as unquoted "HH:mm", so a reading at 7:05 pm
                // sends "19:05".
                if (reading.OralReading.Time > DateTime.MinValue) {
                    retval.Add("ot", FormatTimeForRestApi(reading.OralReading.Time, false));
                }
                else {
                    retval.Add("ot", null);
                }
            }
            else {
                retval.Add("or", null);
                retval.Add("ot", null);
            }
            if (reading.VaginalReading != null && reading.VaginalReading.Value > 0) {
                retval.Add("vr", reading.VaginalReading.Value);
                if (reading.VaginalReading.Time > DateTime.MinValue) {
                    retval.Add("vt", FormatTimeForRestApi(reading.VaginalReading.Time, false));
                }
                else {
                    retval.Add("vt", null);
                }
            }
            else {
                retval.Add("vr", null);
                retval.Add("vt", null);
            }
            // Enum values go out through the Constants lookup tables, so the wire codes are set by
            // those tables rather than by the enum values.
            retval.Add("f", Constants.RestApiKeys_FertilityCode.GetValueFromEnum(reading.Color));
            string tempDesignator;
            // A TempType other than C or F throws here. In UpdateReadingsInList that happens while
            // the items are built, outside the try, so the exception reaches the caller.
            switch(CorF) {
                case TempType.C:
                    tempDesignator = "bc";
                    break;

                case TempType.F:
                    tempDesignator = "bf";
                    break;

                default:
                    throw new Exception("TempType Not Supported");
            }

            // The basal value goes out under "bc" or "bf" to match CorF. When there is no reading,
            // the value and its time are both sent as explicit nulls.
            if (reading.BasalReading != null && reading.BasalReading.Value > 0) {
                retval.Add(tempDesignator, TemperatureUtility.ConvertToTempTypeIfNecessary(reading.BasalReading.Value, CorF));
                if (reading.BasalReading.Time > DateTime.MinValue) {
                    retval.Add("bt", FormatTimeForRestApi(reading.BasalReading.Time, false));
                }
                else {
                    retval.Add("bt", null);
                }
            }
            else {
                retval.Add("bt", null);
                retval.Add(tempDesignator, null);
            }
            // "bx" is always sent, whether or not a basal value exists.
            retval.Add("bx", Constants.RestApiKeys_TrinaryOneZero.GetValueFromEnum(reading.BasalExclude));
            retval.Add("cm", Constants.RestApiKeys_CervicalFluid.GetValueFromEnum(reading.CervicalFluid));
            retval.Add("vs", Constants.RestApiKeys_VaginalSensation.GetValueFromEnum(reading.VaginalSensation));
            retval.Add("cp", Constants.RestApiKeys_CervicalPosition.GetValueFromEnum(reading.CervicalPosition));
            retval.Add("co", Constants.RestApiKeys_CervicalOpening.GetValueFromEnum(reading.CervicalOpening));
            retval.Add("cf", Constants.RestApiKeys_CervicalSoftness.GetValueFromEnum(reading.CervicalSoftness));
            retval.Add("ok", Constants.RestApiKeys_TrinaryOneNegativeOne.GetValueFromEnum(reading.OpkTest));
            retval.Add("hp", Constants.RestApiKeys_TrinaryOneNegativeOne.GetValueFromEnum(reading.PregnancyTest));
            retval.Add("it", Constants.RestApiKeys_TrinaryOneZero.GetValueFromEnum(reading.Intercourse));
            retval.Add("fu", Constants.RestApiKeys_TrinaryOneZero.GetValueFromEnum(reading.FrequentUrination));
            retval.Add("br", Constants.RestApiKeys_TrinaryOneZero.GetValueFromEnum(reading.BreastTenderness));
            retval.Add("mo", Constants.RestApiKeys_TrinaryOneZero.GetValueFromEnum(reading.MorningSickness));
            retval.Add("op", Constants.RestApiKeys_TrinaryOneZero.GetValueFromEnum(reading.OvulatoryPain));
            retval.Add("me", Constants.RestApiKeys_Menstruation.GetValueFromEnum(reading.Menstruation));
            retval.Add("ft", Constants.RestApiKeys_FerningTest.GetValueFromEnum(reading.FerningTest));
            // Medications and diagnostic tests go out as single comma-joined strings of their
            // codes.
            retval.Add("rx", Constants.RestApiKeys_Medications.GetValueListFromEnumList(reading.Medications, ','));
            retval.Add("te", Constants.RestApiKeys_DiagnosticTests.GetValueListFromEnumList(reading.DiagnosticTests, ','));
            // JsonEscape trims the notes and returns null for blank text, so whitespace-only notes
            // are sent as null.
            string sp = JsonEscape(reading.Notes);
            if (string.IsNullOrEmpty(sp)) {
                retval.Add("sp", null);
            }
            else {
                retval.Add("sp", sp);
            }
            // CustomData is added as an object, and Json.NET serialises it as nested JSON.
            retval.Add("cu", reading.CustomData);
            return retval;
        }

        /// <summary>
        /// A null reading yields null, and the callers skip it.
        /// </summary>
        private static OvaGraphCollectionItem ReadingToCollectionItem(ReadingModel reading, TempType CorF) {
            OvaGraphCollectionItem retval = null;
            if (reading != null) {
                retval = new OvaGraphCollectionItem();

                retval.Data = ReadingToKeyValueDictionary(reading, CorF);
            }
            return retval;
        }

        /// <summary>
        /// A cycle day of 0 or less gives a date on or after the reading. Day 0 maps to the next
        /// day, and day -1 to two days later.
        /// </summary>
        public static DateTime CycleDateFromReadingDateAndCycleDay(DateTime readingDate, int cycleDay) {
            // The cycle starts cycleDay - 1 days before the reading, so cycle day 1 maps to the
            // reading date itself. For example, a reading dated 2020-03-10 on cycle day 5 gives a
            // cycle start of 2020-03-06.
            var cycleDate = readingDate.Date.AddDays(1 - cycleDay); // -1 for CD 1
            return cycleDate.Date;
        }

        /// <summary>
        /// Rebuilds a reading from a reply item. If "d" or "cd" fails to parse, the item is
        /// dropped; a later field that throws ends the loop but keeps the reading.
        /// </summary>
        private static ReadingModel ReadingModelFromKeyValueDictionary(Dictionary<string, object> dictValues) {

            ReadingModel retval = null;

            // A reading needs both "d" and "cd", because the cycle date is derived from them.
            if (dictValues != null && dictValues.ContainsKey("d") && dictValues.ContainsKey("cd")) {
                retval = new ReadingModel();
                try {
                    retval.Date = DateTime.Parse(Convert.ToString(dictValues["d"]), null, System.Globalization.DateTimeStyles.AssumeLocal);
                    // "cd" is converted with Convert.ToInt32, so a number or a numeric string both
                    // work.
                    retval.CycleDate = CycleDateFromReadingDateAndCycleDay(retval.Date, Convert.ToInt32(dictValues["cd"]));
                }
                catch {
                    retval = null;
                }

                if (retval != null) {
                    try {
                        foreach (KeyValuePair<string, object> pair in dictValues) {
                            if (pair.Value != null) {

                                switch (pair.Key) {
                                    case "id":
                                        // A non-numeric id throws and ends the loop, leaving the
                                        // later fields at their defaults.
                                        retval.Id = Convert.ToInt32(pair.Value);
                                        break;
                                    case "ic":
                                        retval.CycleId = Convert.ToInt32(pair.Value);
                                        break;
                                    case "or":
                                        int oralValue;
                                        // TryParse on the text rejects decimals, so "98.6" is
                                        // silently skipped while "98" is kept. Nothing here
                                        // throws.
                                        if (int.TryParse(Convert.ToString(pair.Value), out oralValue)) {
                                            if (retval.OralReading == null)
                                                retval.OralReading = new TimedIntValue();
                                            retval.OralReading.Value = oralValue;
                                        }
                                        break;
                                    case "ot":
                                        DateTime oralTime;
                                        // The server sends only a clock time, so the reading's own
                                        // date is put in front of it. That is why "d" must already
                                        // have been parsed before this loop runs.
                                        if (DateTime.TryParse(string.Format("{0} {1}", retval.Date.ToString("d"), pair.Value), null, System.Globalization.DateTimeStyles.AssumeLocal, out oralTime)) {
                                            if (retval.OralReading == null)
                                                retval.OralReading = new TimedIntValue();
                                            retval.OralReading.Time = oralTime;
                                        }
                                        break;
                                    case "vr":
                                        int vaginalValue;
                                        if (int.TryParse(Convert.ToString(pair.Value), out vaginalValue)) {
                                            if (retval.VaginalReading == null)
                                                retval.VaginalReading = new TimedIntValue();
                                            retval.VaginalReading.Value = vaginalValue;
                                        }
                                        break;
                                    case "vt":
                                        DateTime vaginalTime;
                                        // Same date-plus-clock-time parse as "ot". A time that
                                        // does not parse is skipped, and VaginalReading is not
                                        // created for it.
                                        if (DateTime.TryParse(string.Format("{0} {1}", retval.Date.ToString("d"), pair.Value), null, System.Globalization.DateTimeStyles.AssumeLocal, out vaginalTime)) {
                                            if (retval.VaginalReading == null)
                                                retval.VaginalReading = new TimedIntValue();
                                            retval.VaginalReading.Time = vaginalTime;
                                        }
                                        break;
                                    case "f":
                                        retval.Color = Constants.RestApiKeys_FertilityCode.GetEnumFromValue(pair.Value);
                                        break;
                                    case "bf":
                                    case "bc":
                                        try {
                                            // InvariantCulture makes "97.6" parse the same on any
                                            // device culture. A value that is not numeric throws
                                            // inside this local try, so only the basal value is
                                            // skipped and the loop continues.
                                            var userBasalF = Convert.ToDouble(pair.Value, System.Globalization.CultureInfo.InvariantCulture);
                                            if (retval.BasalReading == null)
                                                retval.BasalReading = new TimedDoubleValue();
                                            // Both "bf" and "bc" land here, and the value is
                                            // handed to the converter with TempType.F whichever
                                            // key it came under. So the stored basal value does
                                            // not depend on which designator the server sent.
                                            retval.BasalReading.Value = TemperatureUtility.ConvertToTempTypeIfNecessary(userBasalF, TempType.F);
                                        } catch { }
                                        break;
                                    case "bt":
                                        DateTime basalTime;
                                        // Parsed on the reading's own date. This can create
                                        // BasalReading with only a time when no basal value was
                                        // sent.
                                        if (DateTime.TryParse(string.Format("{0} {1}", retval.Date.ToString("d"), pair.Value), null, System.Globalization.DateTimeStyles.AssumeLocal, out basalTime)) {
                                            if (retval.BasalReading == null)
                                                retval.BasalReading = new TimedDoubleValue();
                                            retval.BasalReading.Time = basalTime;
                                        }
                                        break;
                                    case "bx":
                                        retval.BasalExclude = Constants.RestApiKeys_TrinaryOneZero.GetEnumFromValue(pair.Value);
                                        break;
                                    case "cm":
                                        retval.CervicalFluid = Constants.RestApiKeys_CervicalFluid.GetEnumFromValue(pair.Value);
                                        break;
                                    case "vs":
                                        retval.VaginalSensation = Constants.RestApiKeys_VaginalSensation.GetEnumFromValue(pair.Value);
                                        break;
                                    case "cp":
                                        retval.CervicalPosition = Constants.RestApiKeys_CervicalPosition.GetEnumFromValue(pair.Value);
                                        break;
                                    case "co":
                                        retval.CervicalOpening = Constants.RestApiKeys_CervicalOpening.GetEnumFromValue(pair.Value);
                                        break;
                                    case "cf":
                                        retval.CervicalSoftness = Constants.RestApiKeys_CervicalSoftness.GetEnumFromValue(pair.Value);
                                        break;
                                    case "ok":
                                        retval.OpkTest = Constants.RestApiKeys_TrinaryOneNegativeOne.GetEnumFromValue(pair.Value);
                                        break;
                                    case "it":
                                        retval.Intercourse = Constants.RestApiKeys_TrinaryOneZero.GetEnumFromValue(pair.Value);
                                        break;
                                    case "hp":
                                        retval.PregnancyTest = Constants.RestApiKeys_TrinaryOneNegativeOne.GetEnumFromValue(pair.Value);
                                        break;
                                    case "fu":
                                        retval.FrequentUrination = Constants.RestApiKeys_TrinaryOneZero.GetEnumFromValue(pair.Value);
                                        break;
                                    case "br":
                                        retval.BreastTenderness = Constants.RestApiKeys_TrinaryOneZero.GetEnumFromValue(pair.Value);
                                        break;
                                    case "me":
                                        retval.Menstruation = Constants.RestApiKeys_Menstruation.GetEnumFromValue(pair.Value);
                                        break;
                                    case "mo":
                                        retval.MorningSickness = Constants.RestApiKeys_TrinaryOneZero.GetEnumFromValue(pair.Value);
                                        break;
                                    case "op":
                                        retval.OvulatoryPain = Constants.RestApiKeys_TrinaryOneZero.GetEnumFromValue(pair.Value);
                                        break;
                                    case "ft":
                                        retval.FerningTest = Constants.RestApiKeys_FerningTest.GetEnumFromValue(pair.Value);
                                        break;
                                    case "rx":
                                        // The comma-separated codes are mapped back to enums and
                                        // wrapped in a new MedicationsModel, replacing any earlier
                                        // value.
                                        retval.Medications = new MedicationsModel(Constants.RestApiKeys_Medications.GetEnumListFromValueList(Convert.ToString(pair.Value), ','));
                                        break;
                                    case "te":
                                        retval.DiagnosticTests = new DiagnosticTestsModel(Constants.RestApiKeys_DiagnosticTests.GetEnumListFromValueList(Convert.ToString(pair.Value), ','));
                                        break;
                                    case "sp":
                                        retval.Notes = Convert.ToString(pair.Value);
                                        break;
                                    case "cu":
                                        // "cu" JSON that does not fit CustomReadingData throws
                                        // here, which ends the loop with the fields parsed so far.
                                        retval.CustomData = JsonConvert.DeserializeObject<CustomReadingData>(Convert.ToString(pair.Value));
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    }
                    catch (Exception) {

                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Returns null for a missing envelope or items. Readings lacking "d" or "cd" are left out.
        /// </summary>
        private static List<ReadingModel> ReadingModelListFromResponse(OvaGraphTransfer response) {

            if (response != null && response.Collection != null && response.Collection.Items != null) {

                List<ReadingModel> retval = new List<ReadingModel>();

                foreach (OvaGraphCollectionItem item in response.Collection.Items) {
                    if (item != null) {
                        ReadingModel model = ReadingModelFromKeyValueDictionary(item.Data);
                        if (model != null) {
                            retval.Add(model);
                        }
                    }
                }
                return retval;
            }
            return null;
        }

        /// <summary>
        /// Saves readings in batches and returns only the readings the server confirms with a
        /// positive id. It returns null with no cookie, with nothing saved, or when every batch
        /// fails. The readings sequence must not be null.
        /// </summary>
        public async static Task<List<ReadingModel>> UpdateReadingsInList(IEnumerable<ReadingModel> readings, System.Net.Cookie loginCookie,
            TempType TempUnits) {

            if (loginCookie == null) {
                return null;
            }

            // Readings are sent in batches of at most 20 per POST. For example, 45 readings go out
            // as three batches of 20, 20 and 5.
            var chunks = new List<List<ReadingModel>>();
            var retval = new List<ReadingModel>();

            var currentChunk = new List<ReadingModel>();
            foreach (var r in readings) {
                // The check runs before the add, so a chunk is closed only once it holds 20 and a
                // 21st reading arrives.
                if (currentChunk.Count() >= 20) {
                    chunks.Add(currentChunk);
                    currentChunk = new List<ReadingModel>();
                }
                currentChunk.Add(r);
            }
            // Keeps the last partial chunk. An empty input yields no chunks, no requests and a
            // null result.
            if (currentChunk.Count() > 0)
                chunks.Add(currentChunk);

            foreach (var rlist in chunks) {
                // Gin up container and items
                OvaGraphTransfer xfer = new OvaGraphTransfer();
                xfer.Collection = new OvaGraphCollection();
                xfer.Collection.Items = new List<OvaGraphCollectionItem>();

                // Add items
                foreach (ReadingModel reading in rlist) {
                    // This runs outside the try, so an unsupported TempUnits throws to the caller
                    // before any batch is sent.
                    OvaGraphCollectionItem item = ReadingToCollectionItem(reading, TempUnits);
                    if (item != null) {
                        item.Action = "save";
                        xfer.Collection.Items.Add(item);
                    }
                }
                // Send if items
                if (xfer.Collection.Items.Count > 0) {
                    string transferData = JsonConvert.SerializeObject(xfer);


                    string url = Constants.OVAGRAPH_DAYS_ACTION_URL;

                    // Each batch gets up to 5 attempts. Any non-OK status or exception uses up one
                    // attempt. A batch that fails all 5 is dropped silently and the loop moves on
                    // to the next batch.
                    int retry = 5;
                    while (retry > 0) {
                        try {
                            using (var response = await PostAsync(url, transferData, "application/json", loginCookie)) {

                                // A non-OK status is not treated as an exception. It falls through
                                // to retry-- and the next attempt is sent at once, with no pause.
                                if (response != null && response.StatusCode == System.Net.HttpStatusCode.OK) {

                                    var responseString = await response.Content.ReadAsStringAsync();
                                    OvaGraphTransfer transfer = JsonConvert.DeserializeObject<OvaGraphTransfer>(responseString);
                                    List<ReadingModel> modelResult = ReadingModelListFromResponse(transfer);
                                    if (modelResult != null) {
                                        foreach (ReadingModel model in modelResult) {
                                            // Only readings the server returned with a positive id
                                            // count as saved.
                                            if (model.Id > 0) {
                                                retval.Add(model);
                                            }
                                        }
                                    }
                                    // Leaves the retry loop after the first 200, even when the
                                    // reply held no readings with a positive id.
                                    break;
                                }
                            }
                        }
                        catch (HttpRequestException) {
                        }
                        catch (Exception) {
                        }
                        retry--;
                    }
                }
            }
            // When nothing was saved, the result is null rather than an empty list, and callers
            // treat that the same way as a failure.
            if (retval.Count() == 0) {
                retval = null;
            }
            return retval;
        }

        /// <summary>
        /// Sends every reading as a "delete" item in one POST and returns whatever the server
        /// echoes back, with no filtering by id. It does not check loginCookie, and the readings
        /// sequence must not be null.
        /// </summary>
        public async static Task<List<ReadingModel>> DeleteReadingsInList(IEnumerable<ReadingModel> readings, System.Net.Cookie loginCookie) {

            List<ReadingModel> retval = null;

            // Gin up container and items
            OvaGraphTransfer xfer = new OvaGraphTransfer();
            xfer.Collection = new OvaGraphCollection();
            xfer.Collection.Items = new List<OvaGraphCollectionItem>();

            // Add items
            foreach (ReadingModel reading in readings) {
                // Deletion always serialises in Fahrenheit. The temperature unit does not matter
                // when identifying the reading to delete.
                OvaGraphCollectionItem item = ReadingToCollectionItem(reading, TempType.F);
                if (item != null) {
                    item.Action = "delete";
                    xfer.Collection.Items.Add(item);
                }
            }
            // Send if items
            if (xfer.Collection.Items.Count > 0) {
                string transferData = JsonConvert.SerializeObject(xfer);


                string url = Constants.OVAGRAPH_DAYS_ACTION_URL;

                try {
                    using (var response = await PostAsync(url, transferData, "application/json", loginCookie)) {

                        // There is no EnsureSuccessStatusCode here, so a non-OK status simply
                        // leaves the result null without an exception.
                        if (response.StatusCode == System.Net.HttpStatusCode.OK) {
                            var responseString = await response.Content.ReadAsStringAsync();
                            OvaGraphTransfer transfer = JsonConvert.DeserializeObject<OvaGraphTransfer>(responseString);
                            retval = ReadingModelListFromResponse(transfer);
                        }
                    }
                } catch (HttpRequestException) {
                } catch (Exception) {
                }
            }
            return retval;
        }

        #endregion

        #region Reading_Query

        /// <summary>
        /// Fetches the readings for one cycle, capped by maxRecords. It returns null for a
        /// non-positive id, no cookie, a non-200 status or any error.
        /// </summary>
        public async static Task<List<ReadingModel>> QueryReadingsForCycleId(int cycleId, System.Net.Cookie loginCookie, int maxRecords = Constants.DEFAULT_MAX_RECORDS) {

            List<ReadingModel> retval = null;

            // cycleId and maxRecords fill the template's two placeholders in that order.
            string strQueryUrl = string.Format(Constants.OVAGRAPH_QUERYCYCLEID_TEMPLATE, cycleId, maxRecords);

            // Ids of zero or less are rejected before any request is made.
            if (cycleId <= 0) {
                return null;
            }

            if (loginCookie == null) {
                return null;
            }

            try {
                using (var response = await GetAsync(strQueryUrl, loginCookie)) {
                    if (response.StatusCode == HttpStatusCode.OK) {
                        var responseString = await response.Content.ReadAsStringAsync();
                        OvaGraphTransfer transfer = JsonConvert.DeserializeObject<OvaGraphTransfer>(responseString);
                        retval = ReadingModelListFromResponse(transfer);
                    }
                }
            } catch (HttpRequestException) {
            } catch (Exception) {
            }
            return retval;
        }


        /// <summary>
        /// Same flow as QueryCyclesForDateSpanAsync, but for readings. The dates are formatted as
        /// "yyyy-MM-dd" and the count is capped by maxRecords.
        /// </summary>
        public async static Task<List<ReadingModel>> QueryReadingsForDateSpanAsync(DateTime dateFrom, DateTime dateTo, System.Net.Cookie loginCookie, int maxRecords = Constants.DEFAULT_MAX_RECORDS) {

            List<ReadingModel> retval = null;

            string strQueryUrl = string.Format(Constants.OVAGRAPH_QUERYDATE_TEMPLATE, dateFrom.ToString("yyyy-MM-dd"),
                                                                                      dateTo.ToString("yyyy-MM-dd"),
                                                                                      maxRecords);

            // The check compares the Date parts, so any time on the first day of DateTime.MinValue
            // is also rejected.
            if (DateTime.MinValue == dateFrom.Date || DateTime.MinValue == dateTo.Date) {
                return null;
            }

            if (loginCookie == null) {
                return null;
            }

            try {
                using (var response = await GetAsync(strQueryUrl, loginCookie)) {
                    if (response.StatusCode == HttpStatusCode.OK) {
                        var responseString = await response.Content.ReadAsStringAsync();
                        OvaGraphTransfer transfer = JsonConvert.DeserializeObject<OvaGraphTransfer>(responseString);
                        return ReadingModelListFromResponse(transfer);
                    }
                }
            } catch (HttpRequestException) {
            } catch (Exception) {
            }
            return retval;
        }
        #endregion

        #region Json_utility

        /// <summary>
        /// Formats a clock time for the wire. The reading serialiser uses the unquoted form, so a
        /// real time becomes bare "HH:mm" text and a missing time becomes a null value.
        /// </summary>
        private static string FormatTimeForRestApi(DateTime time, bool quoted = true) {
            if (time > DateTime.MinValue) {
                // This gives 24-hour "HH:mm" text, wrapped in quotes when quoted is true. A time
                // of MinValue gives a bare null, either as a literal or as the text "null".
                return (string.Format("{1}{0}{1}", time.ToString("HH:mm"), (quoted ? "\"" : "")));
            }
            else {
                if (quoted) {
                    return ("null");
                }
                else {
                    return (null);
                }
            }
        }

        /// <summary>
        /// Null gives the four-letter text null. Otherwise the value is wrapped in quotes when
        /// asString is true, with no escaping, so abc becomes "abc" and 5 stays 5.
        /// </summary>
        private static string FormatAsJsonValue(string value, bool asString) {
            var retval = "null";
            if (value != null) {
                if (asString) {
                    retval = string.Format("\"{0}\"", value);
                }
                else {
                    retval = value;
                }
            }
            return retval;
        }

        /// <summary>
        /// Escape quotes and backslash
        /// </summary>
        /// <param name="notes">string to be cleaned</param>
        /// <returns></returns>
        private static string FormatNotesForRestApi(string notes) {
            // Has the same trimming and null-for-blank behaviour as JsonEscape.
            return JsonEscape(notes);
        }

        /// <summary>
        /// http://stackoverflow.com/questions/19176024/how-to-escape-special-characters-in-building-a-json-string
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string JsonEscape(string value) {
            // Surrogate halves are dropped, so characters outside the BMP, emoji for example,
            // vanish from the notes. Carriage returns are also dropped. A newline is kept as a raw
            // newline rather than escaped.
            var sb = new StringBuilder();

            if (value != null) {
                // Whitespace is trimmed before escaping, so "  hi  " becomes "hi", and input that
                // is all spaces ends up as null.
                value = value.Trim();
            }

            if (!string.IsNullOrEmpty(value)) {
                foreach (var character in value) {
                    // Both halves of each surrogate pair are skipped, so a string like "ok😀" is
                    // reduced to "ok".
                    if (Char.IsLowSurrogate(character) || Char.IsHighSurrogate(character)) {
                        continue;
                    }
                    switch (character) {
                        // Quotes, forward slashes and backslashes get a backslash in front, so a/b
                        // becomes a\/b and "x" becomes \"x\".
                        case '"':
                        case '/':
                        case '\\':
                            sb.Append('\\');
                            sb.Append(character);
                            break;
                        case '\b':
                            sb.Append("\\b");
                            break;
                        case '\t':
                            sb.Append("\\t");
                            break;
                        case '\n':
                            sb.Append("\n");
                            break;
                        case '\f':
                            sb.Append("\\f");
                            break;
                        case '\r':
                            break;
                        default:
                            if (Char.IsControl(character) || character == '\u2028' || character == '\u2029') {
                                sb.AppendFormat("\\u{0:X4}", (int) character);
                            }
                            else {
                                sb.Append(character);
                            }
                            break;
                    }
                }
            }

            // Null, blank or all-dropped input returns null rather than an empty string. Cycle
            // notes are therefore sent as null.
            if (sb.Length == 0)
                return null;
            return sb.ToString();
        }

        #endregion Json_utility

        #region JSON_Model

        /// <summary>
        /// JSON envelope used in both directions: {"collection":{"items":[...]}}. Every request
        /// body and every JSON reply here goes through it.
        /// </summary>
        private class OvaGraphTransfer {
            [JsonProperty("collection")]
            public OvaGraphCollection Collection { get; set; }
        }

        /// <summary>
        /// Holds the items array. A reply without "items" leaves this null, and the list parsers
        /// then return null.
        /// </summary>
        private class OvaGraphCollection {
            [JsonProperty("items")]
            public List<OvaGraphCollectionItem> Items { get; set; }
        }

        /// <summary>
        /// One record in a request or a reply. The outgoing code sets only Data and Action, while
        /// the replies can also carry a Result.
        /// </summary>
        private class OvaGraphCollectionItem {
            // Map of the transferred data key to object value
            [JsonProperty("data")]
            public Dictionary<string, object> Data { get; set; }
            // Map of relationship type to a link
            [JsonProperty("links")]
            public Dictionary<string, string> Links { get; set; }
            // The action performed on the data: save, delete
            [JsonProperty("action")]
            public string Action { get; set; }
            // The result of performing the action: success or failed
            [JsonProperty("result")]
            public OvaGraphCollectionItemResult Result { get; set; }
            /// <summary>
            /// Free-form notes the server may attach to an item.
            /// </summary>
            [JsonProperty("notes")]
            public List<string> Notes { get; set; }
        }

        /// <summary>
        /// The parsers read Value in lower case: "not found" for lookups, and "success",
        /// "not_found", "in_use" or "pairing_failed" for pairing.
        /// </summary>
        private class OvaGraphCollectionItemResult {
            [JsonProperty("value")]
            public string Value { get; set; }
            [JsonProperty("description")]
            public string Description { get; set; }

            /// <summary>
            /// Gives a readable form of the result for logging and debugging. No code here parses
            /// it.
            /// </summary>
            public override string ToString() {
                return string.Format("[OvaGraphCollectionItemResult: Value={0}, Description={1}]", Value, Description);
            }
        }
        #endregion JSON_Model
    }
}
