using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Xml.Linq;

namespace IxraNex.Security;

internal static class EventLogQueryHelper
{
    /// <summary>
    /// One query on the log for these event ids and the window in UTC (start exclusive when asked),
    /// each record handed on in order and then disposed. A log that does not exist or cannot be read
    /// is a warning and is skipped.
    /// </summary>
    public static void ForEachEvent(
        string logName,
        DateTime startLocal,
        DateTime endLocal,
        IEnumerable<int> eventIds,
        ILogger logger,
        bool exclusiveStart,
        Action<EventRecord> onEvent)
    {
        // For example, ids 4624 and 4625 give "EventID=4624 or EventID=4625". Using the invariant
        // culture keeps the digits plain.
        var ids = string.Join(" or ", eventIds.Select(id => "EventID=" + id.ToString(CultureInfo.InvariantCulture)));
        // The end bound is always inclusive. With exclusiveStart, an event stamped exactly at
        // startLocal is left out, and without it that event is included.
        var xpath = $"*[System[({ids}) and TimeCreated[@SystemTime{(exclusiveStart ? ">" : ">=")}'{ToXPathTime(startLocal)}' and @SystemTime<='{ToXPathTime(endLocal)}']]]";

        EventLogReader reader;
        try
        {
            reader = new EventLogReader(new EventLogQuery(logName, PathType.LogName, xpath));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning("Журнал {Log} недоступен: {Error}", logName, ex.Message);
            return;
        }

        using (reader)
        {
            while (true)
            {
                EventRecord? record;
                try
                {
                    record = reader.ReadEvent();
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogWarning("Журнал {Log}: ошибка чтения: {Error}", logName, ex.Message);
                    return;
                }

                if (record is null)
                {
                    return;
                }

                // Each record is disposed as soon as the callback returns, so onEvent must copy
                // whatever it needs instead of keeping the record.
                using (record)
                {
                    // Exceptions thrown by onEvent are not caught here; they leave the method
                    // after the record and the reader have been disposed.
                    onEvent(record);
                }
            }
        }
    }

    /// <summary>EventData/Data values by Name, and UserData's leaf values; keys ignore case.</summary>
    public static Dictionary<string, string> GetEventDataMap(string eventXml)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var root = XElement.Parse(eventXml);
            foreach (var section in root.Elements())
            {
                if (section.Name.LocalName == "EventData")
                {
                    foreach (var data in section.Elements().Where(e => e.Name.LocalName == "Data"))
                    {
                        var name = data.Attribute("Name")?.Value;
                        if (!string.IsNullOrEmpty(name))
                        {
                            // If two Data elements share a Name, the later one wins.
                            map[name] = data.Value;
                        }
                    }
                }
                else if (section.Name.LocalName == "UserData")
                {
                    // Leaves are keyed by their local name only, so same-named leaves in different
                    // branches overwrite each other and can also replace an EventData key.
                    foreach (var leaf in section.Descendants().Where(e => !e.HasElements))
                    {
                        map[leaf.Name.LocalName] = leaf.Value;
                    }
                }
            }
        }
        catch
        {
            // Unparsable XML gives an empty map rather than a partial one.
            map.Clear();
        }

        return map;
    }

    /// <summary>DOMAIN\user, or the user alone; "" without a user ("-" counts as none).</summary>
    public static string JoinDomainBackslashUser(Dictionary<string, string> dm, string domainKey, string userKey)
    {
        var user = GetDm(dm, userKey, "").Trim();
        if (user.Length == 0 || user == "-")
        {
            return "";
        }

        var domain = GetDm(dm, domainKey, "").Trim();
        // For example, domain "CORP" with user "admin" gives "CORP\admin", while domain "-" or an
        // empty domain gives just "admin".
        return domain.Length == 0 || domain == "-" ? user : domain + "\\" + user;
    }

    public static string GetDm(Dictionary<string, string> dm, string key, string fallback) =>
        dm.TryGetValue(key, out var value) ? value : fallback;

    /// <summary>
    /// A value of kind Unspecified is treated as local time by ToUniversalTime.
    /// </summary>
    private static string ToXPathTime(DateTime local) =>
        (local.Kind == DateTimeKind.Utc ? local : local.ToUniversalTime())
            .ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
}
