/*
 * Imports a batch of CSV exports into a set of tables keyed by section name. Each input's section
 * is inferred from its file name, and its text is decoded, parsed into a header list and per-row
 * dictionaries, and kept until every file has been read. Problems with a file become per-file
 * error entries instead of exceptions; cancellation is the exception and still propagates. Invoice
 * line-item rows are then grouped by invoice key and attached to matching invoice rows as a JSON
 * column, and every other parsed section becomes a table. The combined data passes through
 * PiiFieldPolicy.Apply before it is returned together with the per-file results.
 */
namespace GardeVo.NexGen.Import;

using System.Text;
using System.Text.Json;
using GardeVo.NexGen.Core;

public sealed partial class CsvSectionImportService
{
    /// <summary>
    /// The order of this list does not affect matching, because InferSectionFromFileName tries
    /// longer names first, so a file named invoice_line_items.csv maps to "InvoiceLineItems" even
    /// though its normalized name also contains "invoices".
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
        "HistoryAndNotes",
        "InvoiceLineItems"
    ];

    private static readonly string[] PiiFields =
    [
        "FirstName",
        "LastName",
        "EmailAddress",
        "ContactNumber",
        "BankAccountNumber",
        "BankAccountDetails",
        "TaxNumber"
    ];

    public async Task<SectionImportResult> ImportAsync(
        IEnumerable<SectionImportInput> inputs,
        CancellationToken cancellationToken = default)
    {
        var parsedSections = new Dictionary<string, ParsedCsv>(StringComparer.Ordinal);
        var results = new List<SectionImportFileResult>();

        foreach (var input in inputs)
        {
            var section = InferSectionFromFileName(input.FileName);
            if (string.IsNullOrWhiteSpace(section))
            {
                results.Add(new SectionImportFileResult
                {
                    Section = Path.GetFileNameWithoutExtension(input.FileName),
                    Count = 0,
                    Error = "Could not infer section from file name"
                });
                continue;
            }

            try
            {
                await using var stream = input.OpenRead();
                using var reader = new StreamReader(stream, Encoding.UTF8, true);
                var csv = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
                var parsed = ParseCsvText(csv);
                // A file holding only a header row, or only blank lines after the header, is
                // reported as empty here.
                if (parsed.Headers.Count == 0 || parsed.Rows.Count == 0)
                {
                    results.Add(new SectionImportFileResult
                    {
                        Section = section,
                        Count = 0,
                        Error = "Empty or invalid CSV"
                    });
                    continue;
                }

                // If two files infer the same section, the later parse replaces the earlier one,
                // and the replaced file gets no result entry.
                parsedSections[section] = parsed;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // The exception filter lets cancellation escape, while any other read or parse
                // failure is recorded against the inferred section.
                results.Add(new SectionImportFileResult
                {
                    Section = section,
                    Count = 0,
                    Error = "Failed to read file"
                });
            }
        }

        var tables = new Dictionary<string, TableData>(StringComparer.Ordinal);
        // Line items never become a table of their own: they are only folded into Invoices, so
        // without an Invoices file they produce no result entry.
        parsedSections.TryGetValue("InvoiceLineItems", out var lineItems);
        foreach (var (section, parsed) in parsedSections.Where(pair => pair.Key != "InvoiceLineItems"))
        {
            var headers = parsed.Headers.ToList();
            // Rows are copied so that the merge adds its column to these copies rather than to the
            // parsed rows.
            var rows = parsed.Rows.Select(row => new Dictionary<string, string>(row, StringComparer.Ordinal)).ToList();
            var lineItemCount = 0;

            if (section == "Invoices" && lineItems is not null)
            {
                lineItemCount = MergeInvoiceLineItems(headers, rows, lineItems);
            }

            tables[section] = BuildTable(headers, rows);
            // For Invoices, Count is the number of invoice rows and LineItemCount is every
            // line-item row read, including rows that matched no invoice.
            results.Add(new SectionImportFileResult
            {
                Section = section,
                Count = rows.Count,
                LineItemCount = lineItemCount
            });
        }

        return new SectionImportResult
        {
            Data = PiiFieldPolicy.Apply(new ReportData { Tables = tables }),
            Results = results
        };
    }

    private static ParsedCsv ParseCsvText(string csvText)
    {
        // The byte order mark is removed so it does not end up in the first header. Input with
        // fewer than two lines has no data row and is treated as empty.
        var lines = csvText
            .TrimStart('\uFEFF')
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        if (lines.Length < 2)
        {
            return new ParsedCsv([], []);
        }

        var headers = ParseRow(lines[0])
            .Select(header => header.Trim())
            .ToList();
        // Blank headers are dropped from the returned list, but fields are still matched to
        // headers by original position. With headers "A,,C" and the row "1,2,3", the row becomes
        // {A:1, C:3}.
        var keptHeaders = headers.Where(header => header.Length > 0).ToList();

        var rows = new List<Dictionary<string, string>>();
        for (var lineIndex = 1; lineIndex < lines.Length; lineIndex++)
        {
            var line = lines[lineIndex].Trim();
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var fields = ParseRow(line);
            var row = new Dictionary<string, string>(StringComparer.Ordinal);
            for (var fieldIndex = 0; fieldIndex < headers.Count; fieldIndex++)
            {
                var header = headers[fieldIndex];
                if (header.Length == 0)
                {
                    continue;
                }

                // Short rows are padded with empty strings, and fields beyond the last header are
                // ignored.
                row[header] = fieldIndex < fields.Count ? fields[fieldIndex] : "";
            }

            rows.Add(row);
        }

        return new ParsedCsv(keptHeaders, rows);
    }

    /// <summary>
    /// Splits a line on commas that fall outside quotes, and a doubled quote inside quotes yields
    /// one literal quote. For example, a,"b,""c""",d gives a, b,"c" and d. Quote characters
    /// themselves are never kept.
    /// </summary>
    private static List<string> ParseRow(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;

        for (var index = 0; index < line.Length; index++)
        {
            var character = line[index];
            if (inQuotes)
            {
                if (character == '"')
                {
                    if (index + 1 < line.Length && line[index + 1] == '"')
                    {
                        current.Append('"');
                        index++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    current.Append(character);
                }

                continue;
            }

            if (character == '"')
            {
                inQuotes = true;
                continue;
            }

            if (character == ',')
            {
                fields.Add(current.ToString());
                current.Clear();
                continue;
            }

            current.Append(character);
        }

        // The last field is always added, so an empty line yields a single empty field.
        fields.Add(current.ToString());
        return fields;
    }

    private static int MergeInvoiceLineItems(
        List<string> invoiceHeaders,
        List<Dictionary<string, string>> invoiceRows,
        ParsedCsv lineItems)
    {
        // Line items are grouped by InvoiceID, or by InvoiceNumber when the ID is blank; rows with
        // neither value are skipped.
        var grouped = new Dictionary<string, List<Dictionary<string, string>>>(StringComparer.Ordinal);
        foreach (var row in lineItems.Rows)
        {
            var key = FirstValue(row, ["InvoiceID", "InvoiceNumber"]);
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            if (!grouped.TryGetValue(key, out var rows))
            {
                rows = [];
                grouped[key] = rows;
            }

            var shaped = new Dictionary<string, string>(StringComparer.Ordinal);
            // The key columns are left out of each stored line item because they repeat the parent
            // invoice's values.
            foreach (var header in lineItems.Headers)
            {
                if (header == "InvoiceID" || header == "InvoiceNumber")
                {
                    continue;
                }

                shaped[header] = row.TryGetValue(header, out var value) ? value : "";
            }

            rows.Add(shaped);
        }

        if (!invoiceHeaders.Contains("InvoiceLineItems"))
        {
            invoiceHeaders.Add("InvoiceLineItems");
        }

        foreach (var invoiceRow in invoiceRows)
        {
            var key = FirstValue(invoiceRow, ["InvoiceID", "InvoiceNumber"]);
            // Matching is exact and ordinal. An invoice with no key, or with a key that has no
            // group, gets an empty string instead of a JSON array.
            invoiceRow["InvoiceLineItems"] = !string.IsNullOrWhiteSpace(key) && grouped.TryGetValue(key, out var rows)
                ? JsonSerializer.Serialize(rows)
                : "";
        }

        return lineItems.Rows.Count;
    }

    private static string? InferSectionFromFileName(string fileName)
    {
        // Normalize keeps only letters and digits and lowercases them, so "Bank-Transactions 2024"
        // becomes "banktransactions2024", which contains "banktransactions". When no section name
        // is contained in the file name, the result is null.
        var normalizedName = Normalize(Path.GetFileNameWithoutExtension(fileName));
        return AllSections
            .OrderByDescending(section => section.Length)
            .FirstOrDefault(section => normalizedName.Contains(Normalize(section), StringComparison.Ordinal));
    }

    private static string Normalize(string value) =>
        new(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// Returns the first non-blank value in key order, or an empty string when none of the keys has
    /// a non-blank value.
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

    /// <summary>
    /// Headers holds only the non-blank header names, and each row maps those names to field
    /// values.
    /// </summary>
    private sealed record ParsedCsv(
        IReadOnlyList<string> Headers,
        IReadOnlyList<Dictionary<string, string>> Rows);
}
