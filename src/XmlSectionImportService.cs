/*
 * Imports a batch of XML files into one combined set of named tables, plus a list of outcomes for
 * each file. For each input, a section name is guessed from the file name. The file is then parsed
 * by the ReportImportService held in a field, and the chosen tables are merged by section name
 * into a shared dictionary, so a section that repeats across files collects its rows under the
 * union of its headers. Parse failures and empty selections become result entries rather than
 * exceptions, but cancellation still propagates. After every input is processed, rows in tables
 * other than Contacts that carry a contact ID but no name get a ContactName filled in from the
 * Contacts table.
 */
using GardeVo.NexGen.Core;

namespace GardeVo.NexGen.Import;

public sealed class XmlSectionImportService
{
    /// <summary>
    /// Candidate section names for file-name matching. Their order here does not matter, because
    /// the lookup tries longer names first.
    /// </summary>
    private static readonly string[] AllSections =
    [
        "Accounts",
        "BankTransactions",
        "BankTransfers",
        "BatchPayments",
        "BrandingThemes",
        "Budgets",
        "ContactGroups",
        "Contacts",
        "CreditNotes",
        "Currencies",
        "Employees",
        "ExpenseClaims",
        "Invoices",
        "Items",
        "Journals",
        "JournalLines",
        "LinkedTransactions",
        "ManualJournals",
        "Organisations",
        "Overpayments",
        "Payments",
        "Prepayments",
        "PurchaseOrders",
        "Quotes",
        "Receipts",
        "RepeatingInvoices",
        "TaxRates",
        "TrackingCategories",
        "XeroUsers",
        "Attachments",
        "HistoryAndNotes"
    ];

    /// <summary>
    /// Streams each parsed file of the default threshold, 10 MiB (10,485,760 bytes), or more.
    /// </summary>
    private readonly ReportImportService _reportImportService = new(ReportImportService.DefaultStreamingThresholdBytes);

    /// <summary>
    /// Inputs are read one after another. A single file can add several result entries, one for
    /// each table taken from it.
    /// </summary>
    public async Task<SectionImportResult> ImportAsync(
        IEnumerable<SectionImportInput> inputs,
        CancellationToken cancellationToken = default)
    {
        // Tables are collected across all files, keyed ordinally, so section names that differ
        // only in case stay separate.
        var tables = new Dictionary<string, TableData>(StringComparer.Ordinal);
        var results = new List<SectionImportFileResult>();

        foreach (var input in inputs)
        {
            // The section is inferred outside the try block so the catch block can still label its
            // error entry with it.
            var preferredSection = InferSectionFromFileName(input.FileName);

            try
            {
                // The stream is disposed after each file, whether parsing succeeds or throws.
                await using var stream = input.OpenRead();
                var parsed = await _reportImportService.ImportXmlAsync(stream, cancellationToken).ConfigureAwait(false);
                var selectedTables = SelectTables(parsed, preferredSection).ToList();

                // Nothing is selected when the parser returns no tables, or when the inferred
                // section is not among them. The label then falls back to the bare file name, so
                // "export.xml" is reported as "export".
                if (selectedTables.Count == 0)
                {
                    results.Add(new SectionImportFileResult
                    {
                        Section = preferredSection ?? Path.GetFileNameWithoutExtension(input.FileName),
                        Count = 0,
                        Error = "No records found in XML"
                    });
                    continue;
                }

                // Count is the row count of this file's table, not the merged total for the
                // section.
                foreach (var (section, table) in selectedTables)
                {
                    MergeTable(tables, section, table);
                    results.Add(new SectionImportFileResult
                    {
                        Section = section,
                        Count = table.RowCount
                    });
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // The exception text is not kept, and the entry carries only a fixed message.
                // Tables already merged from this file before the failure stay in the result.
                results.Add(new SectionImportFileResult
                {
                    Section = preferredSection ?? Path.GetFileNameWithoutExtension(input.FileName),
                    Count = 0,
                    Error = "Failed to parse XML file"
                });
            }
        }

        // Enrichment runs once, after all files, so contacts can supply names to other sections
        // whichever file order they arrived in.
        EnrichRowsWithContactName(tables);

        return new SectionImportResult
        {
            Data = new ReportData
            {
                Tables = tables
            },
            Results = results
        };
    }

    /// <summary>
    /// With no inferred section, every parsed table passes through under the parser's names.
    /// Otherwise only the table with that name is kept, and the rest are dropped.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, TableData>> SelectTables(ReportData parsed, string? preferredSection)
    {
        if (string.IsNullOrWhiteSpace(preferredSection))
        {
            return parsed.Tables;
        }

        var selected = new List<KeyValuePair<string, TableData>>();

        if (parsed.Tables.TryGetValue(preferredSection, out var table))
        {
            selected.Add(new KeyValuePair<string, TableData>(preferredSection, table));
        }

        // A Journals file also contributes its JournalLines table, which no other section does.
        if (preferredSection == "Journals" &&
            parsed.Tables.TryGetValue("JournalLines", out var journalLines))
        {
            selected.Add(new KeyValuePair<string, TableData>("JournalLines", journalLines));
        }

        return selected;
    }

    private static void MergeTable(
        IDictionary<string, TableData> tables,
        string section,
        TableData incoming)
    {
        // The first table for a section is stored as a copy with normalized rows, so the stored
        // lists are separate from the parser's.
        if (!tables.TryGetValue(section, out var existing))
        {
            tables[section] = CloneTable(incoming);
            return;
        }

        // The existing header order is kept and new headers are appended. For example, [Id, Name]
        // merged with [Id, Code] gives [Id, Name, Code].
        var headers = existing.Headers.Concat(incoming.Headers)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Rows are concatenated without removing duplicates, and each row is rebuilt against the
        // union. An existing row {Id, Name} therefore gains Code = "".
        var rows = existing.Rows.Concat(incoming.Rows)
            .Select(row => NormalizeRow(row, headers))
            .Cast<IReadOnlyDictionary<string, string>>()
            .ToList();

        var piiColumns = existing.PiiColumns.Concat(incoming.PiiColumns)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        tables[section] = new TableData
        {
            Headers = headers,
            Rows = rows,
            PiiColumns = piiColumns
        };
    }

    private static TableData CloneTable(TableData table)
    {
        var headers = table.Headers.ToList();
        var rows = table.Rows
            .Select(row => NormalizeRow(row, headers))
            .Cast<IReadOnlyDictionary<string, string>>()
            .ToList();

        // The with expression keeps any other properties of the record and replaces only the three
        // lists.
        return table with
        {
            Headers = headers,
            Rows = rows,
            PiiColumns = table.PiiColumns.ToList()
        };
    }

    /// <summary>
    /// The output has exactly the given headers as keys. Row keys outside the headers are dropped,
    /// and missing headers map to an empty string.
    /// </summary>
    private static Dictionary<string, string> NormalizeRow(
        IReadOnlyDictionary<string, string> row,
        IReadOnlyList<string> headers)
    {
        var normalized = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var header in headers)
        {
            normalized[header] = row.TryGetValue(header, out var value) ? value : "";
        }

        return normalized;
    }

    private static void EnrichRowsWithContactName(IDictionary<string, TableData> tables)
    {
        if (!tables.TryGetValue("Contacts", out var contacts) || contacts.Rows.Count == 0)
        {
            return;
        }

        // A later contact row with the same ID replaces the earlier name.
        var contactNameById = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in contacts.Rows)
        {
            // The ID comes from ContactID, XeroId, then Id. The name comes from Name or
            // ContactName, and otherwise falls back to FirstName and LastName joined, so a
            // FirstName of "Ana" with a blank LastName gives "Ana".
            var contactId = FirstValue(row, ["ContactID", "XeroId", "Id"]);
            var name = FirstValue(row, ["Name", "ContactName"]);
            if (string.IsNullOrWhiteSpace(name))
            {
                name = string.Join(' ',
                    new[]
                        {
                            FirstValue(row, ["FirstName"]),
                            FirstValue(row, ["LastName"])
                        }
                        .Where(value => !string.IsNullOrWhiteSpace(value)))
                    .Trim();
            }

            if (!string.IsNullOrWhiteSpace(contactId) && !string.IsNullOrWhiteSpace(name))
            {
                contactNameById[contactId] = name;
            }
        }

        // The dictionary is enumerated from a snapshot because the loop assigns tables[section],
        // which would invalidate a live enumerator.
        foreach (var (section, table) in tables.ToList())
        {
            if (section == "Contacts" || table.Rows.Count == 0)
            {
                continue;
            }

            var changed = false;
            // Rows are copied into mutable dictionaries, so the stored row objects are not changed
            // in place.
            var rows = table.Rows
                .Select(row => new Dictionary<string, string>(row, StringComparer.Ordinal))
                .ToList();

            foreach (var row in rows)
            {
                var contactId = FirstValue(row, ["ContactID", "ContactId"]);
                if (string.IsNullOrWhiteSpace(contactId))
                {
                    continue;
                }

                // A ContactName that is already present and not blank is never overwritten.
                if (!string.IsNullOrWhiteSpace(FirstValue(row, ["ContactName"])))
                {
                    continue;
                }

                if (!contactNameById.TryGetValue(contactId, out var contactName))
                {
                    continue;
                }

                row["ContactName"] = contactName;
                changed = true;
            }

            // A table in which no row gained a name is left untouched.
            if (!changed)
            {
                continue;
            }

            var headers = table.Headers.ToList();
            if (!headers.Contains("ContactName"))
            {
                // The new column goes after Name, otherwise after Code, otherwise at the end. For
                // example, [Code, Amount] becomes [Code, ContactName, Amount].
                var insertionIndex = headers.IndexOf("Name");
                if (insertionIndex != -1)
                {
                    insertionIndex += 1;
                }
                else
                {
                    insertionIndex = headers.IndexOf("Code");
                    insertionIndex = insertionIndex != -1 ? insertionIndex + 1 : headers.Count;
                }

                headers.Insert(insertionIndex, "ContactName");
            }

            // Normalizing against the new headers gives rows that were not filled an empty
            // ContactName.
            tables[section] = new TableData
            {
                Headers = headers,
                Rows = rows.Select(row => NormalizeRow(row, headers)).Cast<IReadOnlyDictionary<string, string>>().ToList(),
                PiiColumns = table.PiiColumns
            };
        }
    }

    /// <summary>
    /// Both sides are reduced to lowercase letters and digits and matched as substrings, and the
    /// result is null when nothing matches. "Repeating_Invoices (1).xml" becomes
    /// "repeatinginvoices1", which contains both "invoices" and "repeatinginvoices"; trying the
    /// longest name first picks RepeatingInvoices.
    /// </summary>
    private static string? InferSectionFromFileName(string fileName)
    {
        var baseName = Normalize(Path.GetFileNameWithoutExtension(fileName));

        return AllSections
            .OrderByDescending(section => section.Length)
            .FirstOrDefault(section => baseName.Contains(Normalize(section), StringComparison.Ordinal));
    }

    private static string Normalize(string value)
    {
        return new string(value
            .Where(char.IsLetterOrDigit)
            .Select(char.ToLowerInvariant)
            .ToArray());
    }

    /// <summary>
    /// Returns the first non-blank value among the keys, in the given order. It returns an empty
    /// string, never null, when none is found.
    /// </summary>
    private static string FirstValue(IReadOnlyDictionary<string, string> row, IReadOnlyList<string> keys)
    {
        foreach (var key in keys)
        {
            if (row.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return "";
    }
}
