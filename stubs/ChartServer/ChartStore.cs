// Part of the chart server stand-in: what the server keeps, in memory. Accounts hold their
// sessions, devices, cycles, readings, alerts and discussion activity (a new account gets those of
// the settings file); a reading belongs to the cycle that starts on its date
// less its cycle day, and such a cycle is made when the first reading of it arrives.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace DradaVia.ChartServer;

public class Account
{
    public int Uid;
    public string Name, Pass, Mail, First, Last;
    public string TemperatureUnits = "f";
    public long LastLogin;
    public JToken CustomDataTypes = new JArray();
    public JArray Alerts, RecentActivity;
    public List<Cycle> Cycles = new List<Cycle>();
    public List<Reading> Readings = new List<Reading>();
}

public class Session
{
    public string Id;
    public Account Account;
    public DateTimeOffset Expires;
}

public class Cycle
{
    public int Id;
    public DateTime Begin;
    public int MedsStart, CycleLength, RevisedOvulation;
    public bool Exclude;
    public string Notes;
}

public class Reading
{
    public int Id;
    public DateTime Date, CycleDate;
    public JObject Fields;
}

public class ChartStore
{
    private const string DATE = "yyyy-MM-dd";
    private readonly object m_lock = new object();
    private readonly List<Account> m_accounts = new List<Account>();
    private readonly Dictionary<string, Session> m_sessions = new Dictionary<string, Session>();
    private readonly Dictionary<string, (string Type, Account Owner)> m_devices = new Dictionary<string, (string, Account)>();
    private readonly JObject m_settings;
    private int m_nextId = 1;

    public ChartStore(JObject settings)
    {
        m_settings = settings;
        SessionName = "SESS" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    }

    public string SessionName { get; }
    public IEnumerable<JToken> DeviceKeys => m_settings["devices"] ?? new JArray();
    public IEnumerable<JToken> DeviceVersions => m_settings["deviceVersions"] ?? new JArray();

    public string CreateAccount(string name, string pass, string mail, string first, string last, out int uid)
    {
        uid = 0;
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrEmpty(pass) || string.IsNullOrWhiteSpace(mail))
            return "A user name, password and e-mail address are required.";
        lock (m_lock)
        {
            if (m_accounts.Any(a => Same(a.Name, name))) return $"The name {name} is already taken.";
            if (m_accounts.Any(a => Same(a.Mail, mail))) return $"The e-mail address {mail} is already registered.";
            var account = new Account { Uid = m_nextId++, Name = name, Pass = pass, Mail = mail, First = first, Last = last,
                                        Alerts = (JArray)(m_settings["alerts"] ?? new JArray()).DeepClone(),
                                        RecentActivity = (JArray)(m_settings["recentActivity"] ?? new JArray()).DeepClone() };
            m_accounts.Add(account);
            uid = account.Uid;
            return null;
        }
    }

    public Session Login(string name, string pass)
    {
        lock (m_lock)
        {
            var account = m_accounts.FirstOrDefault(a => Same(a.Name, name) && a.Pass == pass);
            if (account == null) return null;
            account.LastLogin = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var session = new Session { Id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)), Account = account,
                                        Expires = DateTimeOffset.UtcNow.AddDays(30) };
            m_sessions[session.Id] = session;
            return session;
        }
    }

    public Account AccountForSession(string sessionId)
    {
        lock (m_lock)
        {
            return sessionId != null && m_sessions.TryGetValue(sessionId, out var s) && s.Expires > DateTimeOffset.UtcNow ? s.Account : null;
        }
    }

    public Account FindAccount(string kind, string value)
    {
        lock (m_lock)
        {
            return m_accounts.FirstOrDefault(a => Same(kind == "email" ? a.Mail : a.Name, value));
        }
    }

    public JObject UserData(Account a)
    {
        lock (m_lock)
        {
            var current = a.Cycles.Where(c => c.Begin <= DateTime.Today).OrderBy(c => c.Begin).LastOrDefault();
            return new JObject
            {
                ["uid"] = a.Uid, ["name"] = a.Name, ["mail"] = a.Mail, ["first_name"] = a.First, ["last_name"] = a.Last,
                ["picture_url"] = "", ["temperature_units"] = a.TemperatureUnits,
                ["current_cycle"] = current == null ? null : new JObject { ["id"] = current.Id, ["d"] = current.Begin.ToString(DATE) },
                ["recent_activity"] = a.RecentActivity.DeepClone(),
                ["alerts"] = a.Alerts.DeepClone(),
                ["roles"] = new JArray("authenticated user"),
                ["custom_data_types"] = a.CustomDataTypes.DeepClone()
            };
        }
    }

    public void UpdateUser(Account a, JObject data)
    {
        lock (m_lock)
        {
            if (data["custom_data_types"] is JObject custom) a.CustomDataTypes = custom.DeepClone();
        }
    }

    public IEnumerable<JObject> Devices(Account a)
    {
        lock (m_lock)
        {
            return m_devices.Where(d => d.Value.Owner == a).Select(d => new JObject { ["id"] = d.Key, ["type"] = d.Value.Type }).ToList();
        }
    }

    public string PairDevice(Account a, string type, string id)
    {
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(type)) return "not_found";
        lock (m_lock)
        {
            if (m_devices.TryGetValue(id, out var owner) && owner.Owner != a) return "in_use";
            m_devices[id] = (type, a);
            return "success";
        }
    }

    public IEnumerable<JObject> QueryCycles(Account a, DateTime from, DateTime to)
    {
        lock (m_lock)
        {
            return a.Cycles.Where(c => c.Begin <= to && End(a, c) >= from).Select(c => CycleData(a, c)).ToList();
        }
    }

    public JObject SaveCycle(Account a, JObject data)
    {
        lock (m_lock)
        {
            var begin = DateTime.ParseExact((string)data["d"], DATE, CultureInfo.InvariantCulture);
            var cycle = data["id"] != null ? a.Cycles.FirstOrDefault(c => c.Id == (int)data["id"]) : a.Cycles.FirstOrDefault(c => c.Begin == begin);
            if (cycle == null)
            {
                if (data["id"] != null) return null;
                cycle = NewCycle(a, begin);
            }
            cycle.Begin = begin;
            cycle.MedsStart = (int?)data["ms"] ?? 0;
            cycle.CycleLength = (int?)data["cl"] ?? 0;
            cycle.RevisedOvulation = (int?)data["mro"] ?? 0;
            cycle.Exclude = ((int?)data["exclude"] ?? 0) != 0;
            cycle.Notes = Unescape((string)data["notes"]);
            return CycleData(a, cycle);
        }
    }

    public JObject DeleteCycle(Account a, JObject data)
    {
        lock (m_lock)
        {
            var cycle = a.Cycles.FirstOrDefault(c => c.Id == ((int?)data["id"] ?? 0));
            if (cycle == null) return null;
            var result = CycleData(a, cycle);
            a.Cycles.Remove(cycle);
            return result;
        }
    }

    public IEnumerable<JObject> QueryReadings(Account a, DateTime from, DateTime to)
    {
        lock (m_lock)
        {
            return a.Readings.Where(r => r.Date >= from && r.Date <= to).Select(r => ReadingData(a, r)).ToList();
        }
    }

    public IEnumerable<JObject> QueryReadingsForCycle(Account a, int cycleId)
    {
        lock (m_lock)
        {
            var cycle = a.Cycles.FirstOrDefault(c => c.Id == cycleId);
            return cycle == null ? new List<JObject>() : a.Readings.Where(r => r.CycleDate == cycle.Begin).Select(r => ReadingData(a, r)).ToList();
        }
    }

    /// <summary>
    /// Saves a day. Without an id (or with one this account does not hold) a new record is made.
    /// A cycle day under 1 puts the day in the latest cycle begun by then.
    /// </summary>
    public JObject SaveReading(Account a, JObject data)
    {
        lock (m_lock)
        {
            var date = DateTime.ParseExact((string)data["d"], DATE, CultureInfo.InvariantCulture);
            int cycleDay = (int?)data["cd"] ?? 0;
            var reading = a.Readings.FirstOrDefault(r => r.Id == ((int?)data["id"] ?? 0));
            if (reading == null)
            {
                reading = new Reading { Id = m_nextId++ };
                a.Readings.Add(reading);
            }
            reading.Date = date;
            reading.CycleDate = cycleDay > 0 ? date.AddDays(1 - cycleDay)
                : a.Cycles.Where(c => c.Begin <= date).Select(c => c.Begin).DefaultIfEmpty(date).Max();
            if (!a.Cycles.Any(c => c.Begin == reading.CycleDate)) NewCycle(a, reading.CycleDate);

            reading.Fields = (JObject)data.DeepClone();
            foreach (var key in new[] { "id", "ic", "d", "cd" }) reading.Fields.Remove(key);
            if (reading.Fields["sp"]?.Type == JTokenType.String) reading.Fields["sp"] = Unescape((string)reading.Fields["sp"]);
            return ReadingData(a, reading);
        }
    }

    public JObject DeleteReading(Account a, JObject data)
    {
        lock (m_lock)
        {
            var reading = a.Readings.FirstOrDefault(r => r.Id == ((int?)data["id"] ?? 0));
            if (reading == null) return null;
            var result = ReadingData(a, reading);
            a.Readings.Remove(reading);
            return result;
        }
    }

    private Cycle NewCycle(Account a, DateTime begin)
    {
        var cycle = new Cycle { Id = m_nextId++, Begin = begin };
        a.Cycles.Add(cycle);
        return cycle;
    }

    /// <summary>
    /// A cycle ends the day before the next one begins; the latest one runs to today.
    /// </summary>
    private static DateTime End(Account a, Cycle cycle)
    {
        var next = a.Cycles.Where(c => c.Begin > cycle.Begin).Select(c => (DateTime?)c.Begin).Min();
        return next?.AddDays(-1) ?? (DateTime.Today > cycle.Begin ? DateTime.Today : cycle.Begin);
    }

    private static JObject CycleData(Account a, Cycle c)
    {
        var ordered = a.Cycles.OrderBy(x => x.Begin).ToList();
        return new JObject
        {
            ["id"] = c.Id, ["d"] = c.Begin.ToString(DATE), ["de"] = End(a, c).ToString(DATE),
            ["ms"] = c.MedsStart, ["cl"] = c.CycleLength, ["cn"] = ordered.IndexOf(c) + 1,
            ["mro"] = c.RevisedOvulation > 0 ? c.RevisedOvulation : null,
            ["exclude"] = c.Exclude ? 1 : 0, ["notes"] = c.Notes, ["cu"] = ordered.Last() == c ? 1 : 0,
            ["cycle_days"] = new JArray(a.Readings.Where(r => r.CycleDate == c.Begin).OrderBy(r => r.Date).Select(r => r.Id))
        };
    }

    private static JObject ReadingData(Account a, Reading r)
    {
        var data = new JObject
        {
            ["id"] = r.Id, ["ic"] = a.Cycles.FirstOrDefault(c => c.Begin == r.CycleDate)?.Id ?? 0,
            ["d"] = r.Date.ToString(DATE), ["cd"] = (r.Date - r.CycleDate).Days + 1
        };
        data.Merge(r.Fields);
        return data;
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The client backslash-escapes notes before they are put into JSON; this takes that
    /// escaping off again so that stored notes are plain text.
    /// </summary>
    private static string Unescape(string value)
    {
        if (value == null) return null;
        return Regex.Replace(value, @"\\(u[0-9A-Fa-f]{4}|.)", m =>
        {
            string e = m.Groups[1].Value;
            return e.Length == 5 ? ((char)Convert.ToInt32(e.Substring(1), 16)).ToString()
                 : e == "b" ? "\b" : e == "t" ? "\t" : e == "f" ? "\f" : e == "n" ? "\n" : e;
        }, RegexOptions.Singleline);
    }
}
