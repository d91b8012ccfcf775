// Part of the chart server stand-in: the HTTP side (URLs, request signing, session cookie and the
// JSON "collection" envelope). The data itself lives in ChartStore.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http.Features;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DradaVia.ChartServer;

public static class Routes
{
    public static void Map(WebApplication app, ChartStore store)
    {
        app.MapPost("/api/2.0/rest/account.xml", async (HttpRequest req) =>
        {
            if (!IsSigned(req, store)) return Results.StatusCode(403);
            var form = await req.ReadFormAsync();
            string error = store.CreateAccount(form["user"], form["pass"], form["mail"], form["first"], form["last"], out int uid);
            return error != null ? Results.Text(error, statusCode: 409)
                                 : Results.Text($"<?xml version=\"1.0\" encoding=\"utf-8\"?><result><uid>{uid}</uid></result>", "application/xml");
        });

        app.MapPost("/api/2.0/rest/account/login.xml", async (HttpRequest req, HttpResponse resp) =>
        {
            if (!IsSigned(req, store)) return Results.StatusCode(403);
            var form = await req.ReadFormAsync();
            var session = store.Login(form["username"], form["password"]);
            if (session == null) return Results.Text("Wrong username or password.", statusCode: 401);
            resp.Headers.Append("Set-Cookie", $"{store.SessionName}={session.Id}; path=/");
            long expires = session.Expires.ToUnixTimeSeconds();
            return Results.Text("<?xml version=\"1.0\" encoding=\"utf-8\"?><result>" +
                                $"<sessid>{session.Id}</sessid><session_name>{store.SessionName}</session_name>" +
                                $"<session_expires>{expires}</session_expires></result>", "application/xml");
        });

        app.MapGet("/api/2.0/rest/status/{kind}/{name}", (HttpRequest req, string kind, string name) =>
        {
            if (!IsSigned(req, store) || !name.EndsWith(".json")) return Results.StatusCode(403);
            var account = store.FindAccount(kind, name.Substring(0, name.Length - ".json".Length));
            var item = account == null
                ? Item(new JObject(), "status", "not found")
                : Item(new JObject { ["email"] = account.Mail, ["username"] = account.Name, ["access"] = account.LastLogin }, "status", "found");
            return Collection(new[] { item });
        });

        app.MapGet("/api/2.1/json/device_versions", () =>
            Collection(store.DeviceVersions.Select(v => Item((JObject)v, "query", "success"))));

        app.MapGet("/api/2.1/json/user", (HttpRequest req) =>
            Authorized(req, store, a => Collection(new[] { Item(store.UserData(a), "query", "success") })));

        app.MapPost("/api/2.1/json/user", async (HttpRequest req) =>
        {
            var items = await ReadItems(req);
            return Authorized(req, store, a =>
            {
                foreach (var item in items)
                {
                    store.UpdateUser(a, (JObject)item["data"]);
                }
                return Collection(new[] { Item(store.UserData(a), "save", "success") });
            });
        });

        app.MapGet("/api/2.1/json/devices", (HttpRequest req) =>
            Authorized(req, store, a => Collection(store.Devices(a).Select(d => Item(d, "query", "success")))));

        app.MapPost("/api/2.1/json/devices", async (HttpRequest req) =>
        {
            var items = await ReadItems(req);
            return Authorized(req, store, a => Collection(items.Select(i =>
            {
                var data = (JObject)i["data"];
                return Item(data, (string)i["action"], store.PairDevice(a, (string)data["type"], (string)data["id"]));
            })));
        });

        app.MapGet("/api/2.1/json/cycles", (HttpRequest req) =>
            Authorized(req, store, a => Collection(Limit(req, store.QueryCycles(a, Date(req, "date_from"), Date(req, "date_to")))
                                                   .Select(c => Item(c, "query", "success")))));

        app.MapPost("/api/2.1/json/cycles", async (HttpRequest req) =>
        {
            var items = await ReadItems(req);
            return Authorized(req, store, a => Collection(items.Select(i => Item(
                (string)i["action"] == "delete" ? store.DeleteCycle(a, (JObject)i["data"]) : store.SaveCycle(a, (JObject)i["data"]),
                (string)i["action"], "success")).Where(i => i["data"].Type != JTokenType.Null)));
        });

        app.MapGet("/api/2.1/json/days", (HttpRequest req) =>
            Authorized(req, store, a =>
            {
                var readings = req.Query.ContainsKey("ic")
                    ? store.QueryReadingsForCycle(a, int.Parse(req.Query["ic"]))
                    : store.QueryReadings(a, Date(req, "date_from"), Date(req, "date_to"));
                return Collection(Limit(req, readings).Select(r => Item(r, "query", "success")));
            }));

        app.MapPost("/api/2.1/json/days", async (HttpRequest req) =>
        {
            var items = await ReadItems(req);
            return Authorized(req, store, a => Collection(items.Select(i => Item(
                (string)i["action"] == "delete" ? store.DeleteReading(a, (JObject)i["data"]) : store.SaveReading(a, (JObject)i["data"]),
                (string)i["action"], "success")).Where(i => i["data"].Type != JTokenType.Null)));
        });
    }

    /// <summary>
    /// Recomputes the client's token: the device hash is the hex HMAC-SHA256 of {"_dt":"p"} keyed
    /// with the public key, and the token the URL-safe Base64 HMAC-SHA256 of the URL-decoded
    /// request URL without its query, keyed with t + API key + device hash.
    /// </summary>
    private static bool IsSigned(HttpRequest req, ChartStore store)
    {
        string key = req.Query["key"], t = req.Query["t"], p = req.Query["p"], tok = req.Query["tok"];
        var device = store.DeviceKeys.FirstOrDefault(d => (string)d["publicKey"] == key && (string)d["parentDevice"] == p);
        if (device == null || string.IsNullOrEmpty(t) || string.IsNullOrEmpty(tok)) return false;

        string devHash = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key),
                                                  Encoding.UTF8.GetBytes("{\"_dt\":\"" + p + "\"}")));
        string rawPath = req.HttpContext.Features.Get<IHttpRequestFeature>().RawTarget.Split('?')[0];
        string url = WebUtility.UrlDecode("https://" + req.Host + rawPath);
        byte[] mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(t + (string)device["apiKey"] + devHash), Encoding.UTF8.GetBytes(url));
        string expected = Convert.ToBase64String(mac).Replace('+', '-').Replace('/', '_').Replace("=", "");
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(tok));
    }

    private static IResult Authorized(HttpRequest req, ChartStore store, Func<Account, IResult> handler)
    {
        var account = store.AccountForSession(req.Cookies[store.SessionName]);
        return account == null ? Results.StatusCode(403) : handler(account);
    }

    private static async Task<List<JToken>> ReadItems(HttpRequest req)
    {
        using var reader = new StreamReader(req.Body);
        var body = JObject.Parse(await reader.ReadToEndAsync());
        return body["collection"]?["items"]?.Where(i => i["data"] is JObject).ToList() ?? new List<JToken>();
    }

    private static DateTime Date(HttpRequest req, string name) =>
        DateTime.ParseExact(req.Query[name], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Applies max and order_by (dates ascending unless order_by=desc) to a query's result.
    /// </summary>
    private static IEnumerable<JObject> Limit(HttpRequest req, IEnumerable<JObject> items)
    {
        var ordered = items.OrderBy(i => (string)i["d"]).ThenBy(i => (int)i["id"]).ToList();
        if (req.Query["order_by"] == "desc") ordered.Reverse();
        return ordered.Take(int.TryParse(req.Query["max"], out int max) ? max : int.MaxValue);
    }

    private static JObject Item(JToken data, string action, string result) =>
        new JObject { ["data"] = data ?? JValue.CreateNull(), ["result"] = new JObject { ["value"] = result },
                      ["links"] = JValue.CreateNull(), ["action"] = action };

    private static IResult Collection(IEnumerable<JObject> items) =>
        Results.Text(new JObject { ["collection"] = new JObject { ["items"] = new JArray(items) } }.ToString(Formatting.None),
                     "application/json");
}
