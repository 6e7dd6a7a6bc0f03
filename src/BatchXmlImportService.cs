/*
 * Merges a batch of XML reports into one cumulative report and a per-record history of changes.
 * Inputs are ordered by a timestamp taken from the file name, or by the name itself if there is
 * none. Each input is parsed by ReportImportService, and each table row is matched to earlier rows
 * by a record key. Per section title, a CumulativeSection holds the merged latest row for each
 * key, while a parallel timeline keeps every version seen. BuildReportData then flattens the
 * sections into tables that show the meta columns first.
 */
using System.Text;
using System.Text.RegularExpressions;
using GardeVo.NexGen.Core;

namespace GardeVo.NexGen.Import;

public sealed partial class BatchXmlImportService
{
    /// <summary>
    /// State for one section across all snapshots. Headers and PiiColumns keep first-seen order
    /// without duplicates. Records maps a record key to the merged latest row, which includes the
    /// meta fields.
    /// </summary>
    private sealed class CumulativeSection
    {
        public List<string> Headers { get; } = [];
        public List<string> PiiColumns { get; } = [];
        public Dictionary<string, Dictionary<string, string>> Records { get; } = new(StringComparer.Ordinal);

        public void AddHeaders(IEnumerable<string> headers)
        {
            foreach (var header in headers)
            {
                if (!Headers.Contains(header, StringComparer.Ordinal))
                {
                    Headers.Add(header);
                }
            }
        }

        public void AddPiiColumns(IEnumerable<string> piiColumns)
        {
            foreach (var column in piiColumns)
            {
                if (!PiiColumns.Contains(column, StringComparer.Ordinal))
                {
                    PiiColumns.Add(column);
                }
            }
        }
    }

    private readonly ReportImportService _reportImportService;

    /// <summary>
    /// Passes the default streaming threshold, 10 MiB (10,485,760), to ReportImportService.
    /// </summary>
    public BatchXmlImportService() : this(new ReportImportService(ReportImportService.DefaultStreamingThresholdBytes))
    {
    }

    public BatchXmlImportService(ReportImportService reportImportService)
    {
        _reportImportService = reportImportService;
    }

    /// <summary>
    /// Inputs are processed one at a time in timestamp order, so a row from a later file always
    /// overrides earlier values for the same key.
    /// </summary>
    public async Task<BatchImportResult> ImportAsync(
        IReadOnlyList<BatchXmlInput> inputs,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        // Ordinal order is chronological because every extracted timestamp starts with a
        // YYYY-MM-DD prefix. OrderBy is stable, so inputs with equal keys keep their given order.
        var sortedInputs = inputs
            .OrderBy(input => ExtractTimestampFromFilename(input.FileName) ?? input.FileName, StringComparer.Ordinal)
            .ToList();
        // Distinct snapshot labels in processing order. Two files with the same timestamp share
        // one label.
        var snapshots = new List<string>();
        // Maps section title to record key to the list of versions, in the order the versions were
        // seen.
        var timeline = new Dictionary<string, Dictionary<string, List<RecordVersion>>>(StringComparer.Ordinal);
        var cumulative = new Dictionary<string, CumulativeSection>(StringComparer.Ordinal);

        for (var index = 0; index < sortedInputs.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var input = sortedInputs[index];
            var snapshot = ExtractTimestampFromFilename(input.FileName) ?? input.FileName;
            if (!snapshots.Contains(snapshot, StringComparer.Ordinal))
            {
                snapshots.Add(snapshot);
            }

            // The stream is opened only when its turn comes, so one input stream is open at a
            // time. The finally block disposes it even when parsing throws.
            var stream = input.OpenRead();
            ReportData report;
            try
            {
                report = await _reportImportService.ImportXmlAsync(stream, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                if (stream != null)
                {
                    await stream.DisposeAsync();
                }
            }

            // Only the first sorted input counts as the base. A record first seen in any later
            // input is "new", even when its whole section first appears there.
            var isBaseSnapshot = index == 0;
            foreach (var (sectionTitle, table) in report.Tables)
            {
                if (!timeline.TryGetValue(sectionTitle, out var sectionTimeline))
                {
                    sectionTimeline = new Dictionary<string, List<RecordVersion>>(StringComparer.Ordinal);
                    timeline[sectionTitle] = sectionTimeline;
                }

                if (!cumulative.TryGetValue(sectionTitle, out var section))
                {
                    section = new CumulativeSection();
                    cumulative[sectionTitle] = section;
                }

                section.AddHeaders(table.Headers);
                section.AddPiiColumns(table.PiiColumns);
                foreach (var row in table.Rows)
                {
                    var key = GetRecordKey(row);
                    // Rows with no key are dropped from both the cumulative data and the timeline.
                    if (key == null)
                    {
                        continue;
                    }

                    if (!section.Records.TryGetValue(key, out var stored))
                    {
                        // The row is cloned so that later in-place merges never alter the parsed
                        // report row.
                        var record = Clone(row);
                        record["_snapshot"] = snapshot;
                        record["_firstSeen"] = snapshot;
                        record["_changeType"] = isBaseSnapshot ? "base" : "new";
                        record["_versions"] = "1";
                        section.Records[key] = record;
                        AddVersion(sectionTimeline, key, snapshot, row, isBaseSnapshot ? "base" : "new");
                        continue;
                    }

                    // Compares against section.Headers, which already holds this table's headers.
                    // Meta columns and columns absent from this row are ignored, since an absent
                    // column keeps its stored value. A value missing from the stored record counts
                    // as "".
                    var changedFields = FindChangedFields(stored, row, section.Headers);
                    if (changedFields.Count > 0)
                    {
                        // An unparseable or missing _versions counts as 1. A stored "2" becomes
                        // "3".
                        var versionCount = int.TryParse(stored.GetValueOrDefault("_versions"), out var storedVersions) ? storedVersions : 1;
                        // Only columns present in this row overwrite stored values, so stored
                        // values for absent columns are kept. _firstSeen is never changed after
                        // creation.
                        foreach (var header in section.Headers)
                        {
                            if (row.TryGetValue(header, out var value))
                            {
                                stored[header] = value;
                            }
                        }

                        stored["_snapshot"] = snapshot;
                        stored["_changeType"] = "modified";
                        stored["_versions"] = (versionCount + 1).ToString();
                        // A second row with the same key inside one snapshot is also compared
                        // against the first one, and can be marked "modified" within the base
                        // snapshot.
                        AddVersion(sectionTimeline, key, snapshot, row, "modified", changedFields);
                    }
                    else
                    {
                        // An unchanged row leaves the stored record untouched, so its _snapshot
                        // still names the snapshot of the last change.
                        AddVersion(sectionTimeline, key, snapshot, row, "unchanged");
                    }
                }
            }
        }

        // Timeline lists are exposed as read-only interfaces by casting, not by copying.
        return new BatchImportResult
        {
            Data = BuildReportData(cumulative),
            Snapshots = snapshots,
            Timeline = timeline.ToDictionary(
                section => section.Key,
                section => (IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>)section.Value.ToDictionary(
                    record => record.Key,
                    record => (IReadOnlyList<RecordVersion>)record.Value,
                    StringComparer.Ordinal),
                StringComparer.Ordinal)
        };
    }

    /// <summary>
    /// Tries the patterns from most to least specific: date plus time, then a dashed date, then
    /// eight digits. "x_YYYY-MM-DD_hh-mm-ss.xml" yields "YYYY-MM-DD hh:mm:ss", and "xYYYYMMDD.xml"
    /// yields "YYYY-MM-DD". The first match in the name wins, and no pattern checks that the digits
    /// form a real date.
    /// </summary>
    public static string? ExtractTimestampFromFilename(string fileName)
    {
        var match = DateTimeRegex().Match(fileName);
        if (match.Success)
        {
            return $"{match.Groups[1].Value} {match.Groups[2].Value}:{match.Groups[3].Value}:{match.Groups[4].Value}";
        }

        var dateMatch = DateRegex().Match(fileName);
        if (dateMatch.Success)
        {
            return dateMatch.Groups[1].Value;
        }

        var compactMatch = CompactDateRegex().Match(fileName);
        if (!compactMatch.Success)
        {
            return null;
        }

        var date = compactMatch.Groups[1].Value;
        // Slices the eight digits as 4-2-2 to produce the same dashed form that DateRegex returns.
        return $"{date[..4]}-{date.Substring(4, 2)}-{date.Substring(6, 2)}";
    }

    private static ReportData BuildReportData(
        IReadOnlyDictionary<string, CumulativeSection> cumulative)
    {
        var tables = new Dictionary<string, TableData>(StringComparer.Ordinal);
        foreach (var (sectionTitle, section) in cumulative)
        {
            // The meta columns come first in fixed order. Any section header with the same name is
            // removed so that no column appears twice.
            var headers = MetaHeaders
                .Concat(section.Headers.Where(header => !MetaHeaders.Contains(header, StringComparer.Ordinal)))
                .ToList();
            var rows = section.Records.Values
                .Select(row =>
                {
                    var normalized = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var header in headers)
                    {
                        // Pads each row with "" for columns it never had, so every row in a table
                        // has the same set of keys.
                        normalized[header] = row.GetValueOrDefault(header, "");
                    }

                    return (IReadOnlyDictionary<string, string>)normalized;
                })
                .ToList();

            tables[sectionTitle] = new TableData
            {
                Headers = headers,
                Rows = rows,
                PiiColumns = section.PiiColumns
            };
        }

        return new ReportData { Tables = tables };
    }

    /// <summary>
    /// Stores a clone of the incoming row rather than the merged record. Each version therefore
    /// holds only that snapshot's columns and no meta fields that this class added.
    /// </summary>
    private static void AddVersion(
        Dictionary<string, List<RecordVersion>> sectionTimeline,
        string key,
        string snapshot,
        IReadOnlyDictionary<string, string> row,
        string changeType,
        IReadOnlyList<string>? changedFields = null)
    {
        if (!sectionTimeline.TryGetValue(key, out var versions))
        {
            versions = [];
            sectionTimeline[key] = versions;
        }

        versions.Add(new RecordVersion
        {
            Snapshot = snapshot,
            Data = Clone(row),
            ChangeType = changeType,
            ChangedFields = changedFields ?? []
        });
    }

    private static IReadOnlyList<string> FindChangedFields(
        IReadOnlyDictionary<string, string> oldRow,
        IReadOnlyDictionary<string, string> newRow,
        IReadOnlyList<string> headers)
    {
        // Returns changed headers in section header order. The comparison is ordinal, so
        // differences in case or whitespace count as changes.
        var changed = new List<string>();
        foreach (var header in headers)
        {
            if (MetaHeaders.Contains(header, StringComparer.Ordinal))
            {
                continue;
            }

            oldRow.TryGetValue(header, out var oldValue);
            if (!newRow.TryGetValue(header, out var newValue))
            {
                continue;
            }

            if (!string.Equals(oldValue ?? "", newValue ?? "", StringComparison.Ordinal))
            {
                changed.Add(header);
            }
        }

        return changed;
    }

    /// <summary>
    /// The first entry of IdFields, in array order, with a non-blank value wins. For example, a row
    /// with Id "7" and Name "X" gets the key "Id:7". The field-name prefix keeps equal values in
    /// different ID columns from colliding. Failing that, the first five non-blank values not
    /// starting with '_' are joined by NUL: the values "a", "", "b" give "hash:a\0b". This fallback
    /// depends on the row's enumeration order, and the key is null when every value is blank.
    /// </summary>
    private static string? GetRecordKey(IReadOnlyDictionary<string, string> row)
    {
        foreach (var field in IdFields)
        {
            if (row.TryGetValue(field, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return $"{field}:{value}";
            }
        }

        var values = row.Values
            .Where(value => !string.IsNullOrWhiteSpace(value) && !value.StartsWith('_'))
            .Take(5)
            .ToList();
        return values.Count > 0 ? "hash:" + string.Join('\0', values) : null;
    }

    /// <summary>
    /// Keys are copied into an ordinal dictionary whatever comparer the source row used.
    /// </summary>
    private static Dictionary<string, string> Clone(IReadOnlyDictionary<string, string> row) =>
        row.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);

    /// <summary>
    /// Columns this class writes itself. They are skipped during change detection and placed first
    /// in the output.
    /// </summary>
    private static readonly string[] MetaHeaders =
    [
        "_snapshot",
        "_firstSeen",
        "_changeType",
        "_versions"
    ];

    /// <summary>
    /// Priority order for the record key: earlier entries win when a row has several of them.
    /// </summary>
    private static readonly string[] IdFields =
    [
        "XeroId",
        "FixedAssetID",
        "FixedAssetId",
        "AssetID",
        "AssetId",
        "FixedAssetNumber",
        "AssetNumber",
        "PayrollCalendarID",
        "PayrollCalendarId",
        "PayRunID",
        "PayRunId",
        "PayslipID",
        "PayslipId",
        "TimesheetID",
        "TimesheetId",
        "LeaveApplicationID",
        "LeaveApplicationId",
        "Id",
        "InvoiceNumber",
        "CreditNoteNumber",
        "ContactID",
        "AccountID",
        "JournalID",
        "Code",
        "Name",
        "BatchPaymentID",
        "ExpenseClaimID",
        "ReceiptID",
        "PurchaseOrderNumber",
        "QuoteNumber",
        "RepeatingInvoiceID",
        "LinkedTransactionID",
        "ManualJournalID"
    ];

    [GeneratedRegex(@"(\d{4}-\d{2}-\d{2})", RegexOptions.CultureInvariant)]
    private static partial Regex DateRegex();

    /// <summary>
    /// The separators are optional, so a compact time such as "hhmmss" right after the date also
    /// matches.
    /// </summary>
    [GeneratedRegex(@"(\d{4}-\d{2}-\d{2})[T_ -]?(\d{2})[:-]?(\d{2})[:-]?(\d{2})", RegexOptions.CultureInvariant)]
    private static partial Regex DateTimeRegex();

    /// <summary>
    /// Matches the first run of eight digits anywhere in the name, including eight digits inside a
    /// longer number.
    /// </summary>
    [GeneratedRegex(@"(\d{8})", RegexOptions.CultureInvariant)]
    private static partial Regex CompactDateRegex();
}

/// <summary>
/// ImportAsync calls OpenRead once per import and disposes the returned stream, so each call must
/// return a new stream.
/// </summary>
public sealed record BatchXmlInput(
    string FileName,
    Func<Stream> OpenRead)
{
    /// <summary>
    /// Each call encodes the whole text again as UTF-8 into a new in-memory stream.
    /// </summary>
    public static BatchXmlInput FromText(string fileName, string xmlContent) =>
        new(fileName, () => new MemoryStream(Encoding.UTF8.GetBytes(xmlContent)));
}
