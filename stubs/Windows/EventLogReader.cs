// Stand-in for the Windows Event Log reader (System.Diagnostics.Eventing.Reader): a log is the file
// <stand-in folder>/eventlog/<log name>.xml holding exported events in the form that
// `wevtutil qe <log> /f:xml` writes (several <Event> elements, no root). The query's event ids and
// TimeCreated bounds (the XPath that EventLogQueryHelper builds) are applied; events come in file
// order. Compiled only on non-Windows build hosts.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using WindowsStandIns;

namespace System.Diagnostics.Eventing.Reader;

internal enum PathType
{
    LogName = 1,
}

internal sealed class EventLogQuery
{
    public EventLogQuery(string path, PathType pathType, string query)
    {
        Path = path;
        Query = query;
    }

    public string Path { get; }

    public string Query { get; }
}

internal sealed class EventLogReader : IDisposable
{
    private readonly IEnumerator<EventRecord> _records;

    public EventLogReader(EventLogQuery eventQuery)
    {
        var file = WindowsStandIn.Combine("eventlog", eventQuery.Path + ".xml");
        if (!File.Exists(file))
            throw new FileNotFoundException("The specified channel could not be found.", file);

        var ids = Regex.Matches(eventQuery.Query, @"EventID=(\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToHashSet();
        var bounds = Regex.Matches(eventQuery.Query, @"@SystemTime\s*(>=|<=|>|<)\s*'([^']+)'").Cast<Match>()
            .Select(m => (Op: m.Groups[1].Value, Time: DateTime.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal)))
            .ToList();
        var events = XElement.Parse("<Events>" + File.ReadAllText(file) + "</Events>").Elements().Select(e => new EventRecord(e));
        // Only the EventID and SystemTime clauses are applied here and other XPath terms are
        // ignored, whereas the Windows reader evaluates the whole query and rejects malformed
        // XPath.
        _records = events.Where(r => (ids.Count == 0 || ids.Contains(r.Id)) && bounds.All(b => Within(r.TimeCreated, b.Op, b.Time)))
            .ToList()
            .GetEnumerator();
    }

    public EventRecord? ReadEvent() => _records.MoveNext() ? _records.Current : null;

    public void Dispose() => _records.Dispose();

    private static bool Within(DateTime? created, string op, DateTime bound)
    {
        if (created is not { } time)
            return false;
        var utc = time.ToUniversalTime();
        return op switch
        {
            ">" => utc > bound,
            ">=" => utc >= bound,
            "<" => utc < bound,
            _ => utc <= bound,
        };
    }
}

internal sealed class EventRecord : IDisposable
{
    private readonly XElement _event;

    public EventRecord(XElement eventElement)
    {
        _event = eventElement;
    }

    public int Id => int.Parse(SystemValue("EventID") ?? "0", CultureInfo.InvariantCulture);

    public long? RecordId => long.TryParse(SystemValue("EventRecordID"), out var id) ? id : null;

    public string? ProviderName => SystemElement("Provider")?.Attribute("Name")?.Value;

    public DateTime? TimeCreated =>
        DateTime.TryParse(SystemElement("TimeCreated")?.Attribute("SystemTime")?.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var t)
            ? DateTime.SpecifyKind(t, DateTimeKind.Utc).ToLocalTime()
            : null;

    public string? LevelDisplayName => SystemValue("Level") switch
    {
        "1" => "Critical",
        "2" => "Error",
        "3" => "Warning",
        "5" => "Verbose",
        _ => "Information",
    };

    public string ToXml() => _event.ToString(SaveOptions.DisableFormatting);

    public void Dispose()
    {
    }

    private XElement? SystemElement(string name) =>
        _event.Elements().FirstOrDefault(e => e.Name.LocalName == "System")?.Elements().FirstOrDefault(e => e.Name.LocalName == name);

    private string? SystemValue(string name) => SystemElement(name)?.Value.Trim();
}
