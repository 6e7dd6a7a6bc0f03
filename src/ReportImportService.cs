/*
 * Turns an XML accounting backup into ReportData: one TableData per SectionMap section, plus
 * journal lines, attachments, history entries, organisation and metadata singletons, and tables
 * for unrecognised root children. A stream is read into one string and cut apart with ordinal
 * string searches and generated regular expressions when it is non-seekable, when the threshold is
 * negative, or when less than the threshold remains. Otherwise an async XmlReader walks the
 * document, reads each record whole and hands its inner XML to the same string routines, so both
 * paths share ParseRecordFields and the table builders. Once every table exists,
 * EnrichRowsWithContactName fills ContactName cells from the Contacts table. ScanXml and
 * ScanXmlSlice give a preview (root tag, per-section record counts, missing sections) without
 * building any table.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using GardeVo.NexGen.Core;

namespace GardeVo.NexGen.Import;

public sealed partial class ReportImportService : IReportImportService
{
    /// <summary>
    /// Column names reported as PII, used only for the OrganisationDetails table.
    /// BuildPriorityTableData intersects them with the columns the rows actually have, so a name
    /// absent from the data never appears in PiiColumns.
    /// </summary>
    private static readonly string[] PiiFields =
    [
        "FirstName", "LastName", "EmailAddress", "ContactNumber",
        "BankAccountNumber", "BankAccountDetails", "TaxNumber"
    ];

    /// <summary>
    /// Tried in this order by MatchFirst to fill ParentId on history rows. The first name that
    /// occurs anywhere in the record text wins, even if a later name appears earlier in the text,
    /// so XeroId is preferred over every specific ID and the generic Id is the last resort.
    /// </summary>
    private static readonly string[] ParentIdFields =
    [
        "XeroId", "InvoiceID", "CreditNoteID", "BankTransactionID", "ContactID",
        "ManualJournalID", "PaymentID", "ReceiptID", "PurchaseOrderID", "QuoteID",
        "OverpaymentID", "PrepaymentID", "ExpenseClaimID", "EmployeeID",
        "BatchPaymentID", "BankTransferID", "RepeatingInvoiceID", "JournalID",
        "LinkedTransactionID", "Id"
    ];

    /// <summary>
    /// Maps each section wrapper element to the tag of the records it holds, such as Invoices to
    /// Invoice. Both import paths and the scanners iterate it to find known sections. The streaming
    /// path also inverts it with ToDictionary, so every record tag must stay unique or that call
    /// throws. Its keys, plus HistoryAndNotes, are the sections ScanXml can report as missing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> SectionMap =
        new Dictionary<string, string>
        {
            ["Accounts"] = "Account",
            ["BankTransactions"] = "BankTransaction",
            ["BankTransfers"] = "BankTransfer",
            ["BatchPayments"] = "BatchPayment",
            ["BrandingThemes"] = "BrandingTheme",
            ["Budgets"] = "Budget",
            ["ContactGroups"] = "ContactGroup",
            ["Contacts"] = "Contact",
            ["CreditNotes"] = "CreditNote",
            ["Currencies"] = "Currency",
            ["Employees"] = "Employee",
            ["ExpenseClaims"] = "ExpenseClaim",
            ["Invoices"] = "Invoice",
            ["Items"] = "Item",
            ["Journals"] = "Journal",
            ["LinkedTransactions"] = "LinkedTransaction",
            ["ManualJournals"] = "ManualJournal",
            ["Organisations"] = "Organisation",
            ["Overpayments"] = "Overpayment",
            ["Payments"] = "Payment",
            ["Prepayments"] = "Prepayment",
            ["PurchaseOrders"] = "PurchaseOrder",
            ["Quotes"] = "Quote",
            ["Receipts"] = "Receipt",
            ["RepeatingInvoices"] = "RepeatingInvoice",
            ["TaxRates"] = "TaxRate",
            ["TrackingCategories"] = "TrackingCategory",
            ["XeroUsers"] = "XeroUser",
        };

    /// <summary>
    /// Container elements that ParseRecordFields cuts out of a record, keyed to the tag of their
    /// items. The items are parsed flat and stored as one JSON array string under the container
    /// name, so a record has a single InvoiceLineItems cell rather than one column per line field.
    /// ContactGroupContacts maps to Contact, which removes those entries before the contact-wrapper
    /// flattening that runs later.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NestedLineItems =
        new Dictionary<string, string>
        {
            ["BankTransactionLineItems"] = "BankTransactionLineItem",
            ["InvoiceLineItems"] = "InvoiceLineItem",
            ["CreditNoteLineItems"] = "CreditNoteLineItem",
            ["ManualJournalLineItems"] = "ManualJournalLineItem",
            ["ReceiptLineItems"] = "ReceiptLineItem",
            ["TrackingOptions"] = "TrackingOption",
            ["Options"] = "Option",
            ["JournalLines"] = "JournalLine",
            ["OverpaymentLineItems"] = "OverpaymentLineItem",
            ["PrepaymentLineItems"] = "PrepaymentLineItem",
            ["PurchaseOrderLineItems"] = "PurchaseOrderLineItem",
            ["QuoteLineItems"] = "QuoteLineItem",
            ["RepeatingInvoiceLineItems"] = "RepeatingInvoiceLineItem",
            ["ExpenseClaimReceipts"] = "ExpenseClaimReceipt",
            ["LinkedTransactionLineItems"] = "LinkedTransactionLineItem",
            ["BudgetLines"] = "BudgetLine",
            ["ContactGroupContacts"] = "Contact",
        };

    /// <summary>
    /// Remaining-bytes cutoff for the streaming path. A negative value turns streaming off. Zero
    /// sends every seekable stream through it, because the remaining length can never be below
    /// zero.
    /// </summary>
    private readonly long _streamingThresholdBytes;

    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes.
    /// </summary>
    public const long DefaultStreamingThresholdBytes = 10L * 1024 * 1024;

    public ReportImportService(long streamingThresholdBytes = DefaultStreamingThresholdBytes)
    {
        _streamingThresholdBytes = streamingThresholdBytes;
    }

    /// <summary>
    /// Public entry point. It always parses with preserveBankFieldPresence off, so every Contacts
    /// row is padded to the full column set.
    /// </summary>
    public Task<ReportData> ImportXmlAsync(
        Stream xmlStream,
        CancellationToken cancellationToken = default)
    {
        return ImportXmlAsync(
            xmlStream,
            cancellationToken,
            preserveBankFieldPresence: false);
    }

    /// <summary>
    /// Chooses between streaming and whole-string parsing, and forwards preserveBankFieldPresence.
    /// That flag only changes how the Contacts table is built: when true, its rows keep just the
    /// fields their record had. Both branches leave the caller's stream open.
    /// </summary>
    internal async Task<ReportData> ImportXmlAsync(
        Stream xmlStream,
        CancellationToken cancellationToken,
        bool preserveBankFieldPresence)
    {
        // Only a seekable stream can report its remaining length, so a non-seekable stream is
        // always read fully into memory here, however large it is.
        if (ShouldUseStreaming(xmlStream))
        {
            return await ImportXmlStreamingAsync(
                xmlStream,
                cancellationToken,
                preserveBankFieldPresence)
                .ConfigureAwait(false);
        }

        // leaveOpen keeps the caller's stream usable after this reader is disposed. A byte-order
        // mark, if present, overrides the UTF-8 default, and a bufferSize of -1 selects the
        // default buffer size.
        using var reader = new StreamReader(
            xmlStream,
            Encoding.UTF8,
            detectEncodingFromByteOrderMarks: true,
            bufferSize: -1,
            leaveOpen: true);
        // The token is honoured only while reading. The parse that follows is synchronous and
        // cannot be cancelled.
        var xmlContent = await reader
            .ReadToEndAsync(cancellationToken);
        return ParseXmlToReportData(xmlContent, preserveBankFieldPresence);
    }

    /// <remarks>
    ///     The slice is not guaranteed to be well-formed XML, so this scans text with regular
    ///     expressions instead of parsing it — the same approach used when scanning the whole
    ///     document.
    /// </remarks>
    public XmlScanResult ScanXmlSlice(string slice)
    {
        // Trim lets leading whitespace through, but any other character before the first '<'
        // rejects the slice, and BuildDiagnostic describes what was found there. Partial stays
        // true on both results, so callers can tell a slice result from a full scan.
        if (!slice.Trim().StartsWith('<'))
            return new XmlScanResult(
                IsValidXml: false,
                ErrorMessage: "File does not appear to contain XML data.",
                Diagnostic: BuildDiagnostic(slice),
                RootTag: "",
                Sections: [],
                MissingSections: [],
                TotalRecords: 0,
                HasAttachments: false,
                Partial: true);

        // Only the root element's tag matters for the preview summary.
        var rootTag = FindRootTag(slice);

        // A slice that starts with '<' is reported valid, with empty sections and zero records.
        // RootTag is "Unknown" when FindRootTag finds no element name.
        return new XmlScanResult(
            IsValidXml: true,
            ErrorMessage: null,
            Diagnostic: null,
            RootTag: rootTag,
            Sections: [],
            MissingSections: [],
            TotalRecords: 0,
            HasAttachments: false,
            Partial: true);
    }

    /// <summary>
    /// Builds a preview from the whole document text without creating tables: record counts per
    /// known section, extra JournalLines and HistoryAndNotes counts, counts for unrecognised root
    /// children, an attachments flag, and the known sections that had no records. Counts come from
    /// literal opening-tag occurrences, so they can differ from the rows ParseXmlToReportData
    /// produces.
    /// </summary>
    public XmlScanResult ScanXml(string xmlContent)
    {
        // Same leading-'<' check as ScanXmlSlice, but with Partial false.
        if (!xmlContent.Trim().StartsWith('<'))
            return new XmlScanResult(
                IsValidXml: false,
                ErrorMessage: "File does not appear to contain XML data.",
                Diagnostic: BuildDiagnostic(xmlContent),
                RootTag: "",
                Sections: [],
                MissingSections: [],
                TotalRecords: 0,
                HasAttachments: false,
                Partial: false);

        // Distinct names of the root element's direct children, in document order. An empty list
        // means no root was found, it has no closing tag, or it has no child elements, and the
        // document is rejected before any section is counted.
        var rootChildren = FindRootChildren(xmlContent).ToList();

        if (rootChildren.Count == 0)
            return new XmlScanResult(
                IsValidXml: false,
                ErrorMessage: "No valid XML structure found. The file may be empty or malformed.",
                Diagnostic: BuildDiagnostic(xmlContent),
                RootTag: "",
                Sections: [],
                MissingSections: [],
                TotalRecords: 0,
                HasAttachments: false,
                Partial: false);

        var rootTag = FindRootTag(xmlContent);

        var sections = new List<XmlScanSection>();
        var totalRecords = 0;

        // Known sections that had at least one record; HistoryAndNotes is added further down.
        // Everything in SectionMap plus HistoryAndNotes that is not in this set ends up in
        // MissingSections.
        var foundSections = new HashSet<string>(StringComparer.Ordinal);

        foreach (var (sectionName, recordTag) in SectionMap)
        {
          // When the wrapper is absent or unclosed, FindSectionContent can fall back to the span
          // around the record tags, so a section may be counted without its wrapper.
          var sectionContent = FindSectionContent(xmlContent, sectionName, recordTag);

          if (sectionContent == null)
            continue;

          // Counts every literal "<Invoice>"-style tag in the section text, including same-named
          // tags nested deeper in a record. An opening tag that carries attributes is not counted.
          var recordCount = CountOccurrences(sectionContent, "<" + recordTag + ">");
          if (recordCount > 0)
          {
            sections.Add(new XmlScanSection(
                sectionName,
                recordTag,
                recordCount,
                IsKnown: true));

            totalRecords += recordCount;
            foundSections.Add(sectionName);

            // Journal lines are reported as their own section but are not added to foundSections.
            // JournalLines is not a SectionMap key, so it can never be listed as missing.
            if (sectionName == "Journals")
            {
                var journalLineCount = CountOccurrences(sectionContent, "<JournalLine>");
                if (journalLineCount > 0)
                {
                    sections.Add(new XmlScanSection(
                        "JournalLines",
                        "JournalLine",
                        journalLineCount,
                        IsKnown: true));

                    totalRecords += journalLineCount;
                }
            }
          }
        }

        var knownNames = SectionMap.Keys.ToHashSet(StringComparer.Ordinal);

        foreach (var root in rootChildren)
        {
            // Known wrappers were counted above, and attachment elements only feed the
            // HasAttachments flag, so neither is treated as an unrecognised section.
            if (knownNames.Contains(root) || root is "Attachments" or "Attachment")
                continue;

            if (foundSections.Contains(root))
                continue;
            // Passing the child name as both section and record tag turns off FindSectionContent's
            // record-span fallback, so only a properly closed block yields content. Content
            // without any element is skipped.
            var content = FindSectionContent(xmlContent, root, root)?.Trim();
            if (string.IsNullOrEmpty(content) || !content.Contains('<', StringComparison.Ordinal))
                continue;

            // The first element inside the block is taken as the repeated record. For
            // "<Widget><A>1</A></Widget><Widget/>" it is Widget, and the count below is 1, because
            // the self-closing form does not match "<Widget>".
            var repeatedRecord = FirstElementName(content);
            if (repeatedRecord == null)
                continue;

            var recordCount = CountOccurrences(content, "<" + repeatedRecord + ">");
            if (recordCount > 0)
            {
                sections.Add(new XmlScanSection(
                    Name: root,
                    RecordTag: repeatedRecord,
                    Count: recordCount,
                    IsKnown: false));

                totalRecords += recordCount;
            }
        }

        // History entries are estimated from opening tags across the whole document, not per
        // section. A single tag reports nothing. From two upwards the count is n minus n/2 rounded
        // up, which equals n/2 rounded down: 2 gives 1, 5 gives 5 − 3 = 2, and 6 gives 3.
        var historyOpenTagCount = CountOccurrences(xmlContent, "<HistoryAndNotes>");
        if (historyOpenTagCount >= 2)
        {
          var halfRounded = (int)Math.Ceiling(historyOpenTagCount / (historyOpenTagCount > 1 ? 2.0 : 1.0));
          var knownHistoryNotesCount = historyOpenTagCount - halfRounded;
          var knownHistoryNotesAdjustedCount = knownHistoryNotesCount == 0 ? 1 : knownHistoryNotesCount;

          sections.Add(new XmlScanSection(
              "HistoryAndNotes",
              "HistoryAndNotes",
              knownHistoryNotesAdjustedCount,
              IsKnown: true));

          totalRecords += knownHistoryNotesAdjustedCount;
          foundSections.Add("HistoryAndNotes");
        }

        // A literal search over the whole text, so an Attachment element anywhere counts, but one
        // whose opening tag has attributes does not.
        var containsAttachments = xmlContent.Contains("<Attachment>", StringComparison.Ordinal);

        var missingSections = SectionMap.Keys
            .Concat(["HistoryAndNotes"])
            .Where(section => !foundSections.Contains(section))
            .ToList();

        // With no recognisable section at all, the scan is invalid. RootTag and MissingSections
        // are still filled so the caller can show what was expected. HasAttachments is reported
        // false here, whatever the text contains.
        if (sections.Count == 0)
            return new XmlScanResult(
                IsValidXml: false,
                ErrorMessage: "The XML file does not contain any recognisable data sections.",
                Diagnostic: null,
                RootTag: rootTag,
                Sections: [],
                MissingSections: missingSections,
                TotalRecords: 0,
                HasAttachments: false,
                Partial: false);

        return new XmlScanResult(
            IsValidXml: true,
            ErrorMessage: null,
            Diagnostic: null,
            RootTag: rootTag,
            Sections: sections,
            MissingSections: missingSections,
            TotalRecords: totalRecords,
            HasAttachments: containsAttachments,
            Partial: false);
    }

    /// <summary>
    /// Streaming is chosen when the bytes left from the current position reach the threshold. With
    /// the 10 MiB default, a 12 MiB stream positioned at 1 MiB has 11 MiB left and streams, while
    /// one positioned at 3 MiB has 9 MiB left and is read as a string.
    /// </summary>
    private bool ShouldUseStreaming(Stream xmlStream)
    {
        if (_streamingThresholdBytes < 0 || !xmlStream.CanSeek)
            return false;

        var remainingBytes = xmlStream.Length - xmlStream.Position;
        return remainingBytes >= _streamingThresholdBytes;
    }

    /// <summary>
    /// Public string entry point; Contacts rows are padded like those of every other table.
    /// </summary>
    public ReportData ParseXmlToReportData(string xmlContent)
    {
        return ParseXmlToReportData(xmlContent, preserveBankFieldPresence: false);
    }

    /// <summary>
    /// Text-path pipeline. Each known section is located and split into records, the records become
    /// rows through ParseRecordFields, and each table is built with a header priority list.
    /// Unrecognised root children, attachments, history entries and the two singletons follow.
    /// Contact names are filled in last, because that step reads the finished Contacts table. A
    /// later assignment to the same table name replaces the earlier one.
    /// </summary>
    private static ReportData ParseXmlToReportData(
        string xmlContent,
        bool preserveBankFieldPresence)
    {
        var tables = new Dictionary<string, TableData>(StringComparer.Ordinal);

        // Priority order only. BuildPriorityTableData takes columns from the rows' own keys, so a
        // header listed here that no row has does not appear, and unlisted keys follow in ordinal
        // order. The streaming path keeps identical copies of these three lists.
        var standardHeaders = new[]
        {
            "Id", "XeroId", "Code", "Name", "ContactName", "InvoiceNumber",
            "CreditNoteNumber", "ReceiptNumber", "ContactNumber",
            "Type",
            "Status",
            "Date",
            "Total", "Description"
        };

        // Used for both the Journals table and the JournalLines table.
        var journalHeaders = new[]
        {
            "Id", "XeroId", "JournalID", "JournalNumber", "JournalLineID",
            "AccountCode", "AccountName", "Description",
            "NetAmount", "GrossAmount", "TaxAmount", "TaxType", "TaxName"
        };

        // Used for tables built from unrecognised root children.
        var discoveredHeaders = new[]
        {
            "Id", "XeroId", "Code", "Name", "ContactName", "Type", "Status",
            "Date", "Description"
        };

        foreach (var (sectionName, recordTag) in SectionMap)
        {
          var sectionContent = FindSectionContent(xmlContent, sectionName, recordTag);

          if (sectionContent == null)
            continue;

          // Only treat as valid if we actually find record tags inside.
          var records = ExtractDirectChildren(sectionContent, recordTag);
          if (records.Count == 0)
            continue;

          {
                var rows = records.Select(ParseRecordFields).ToList();

                // Journal records carry JournalDate rather than Date. Copying it, unless the
                // record already has a Date, fills the shared Date column, and the table is built
                // after the copy so the column appears.
                if (sectionName == "Journals")
                {
                    foreach (var row in rows)
                    {
                        if (row.TryGetValue("JournalDate", out var date) &&
                            !row.ContainsKey("Date"))
                        {
                            row["Date"] = date;
                        }
                    }
                }

                // Only the Contacts table can skip padding, and only when
                // preserveBankFieldPresence is set. BuildTableData then keeps each row's original
                // key set, while the headers still list every column.
                tables[sectionName] = BuildTableData(
                    rows,
                    sectionName == "Journals"
                      ? journalHeaders
                      : standardHeaders,
                    allowAbsentFieldsToBeNull: preserveBankFieldPresence
                        && sectionName == "Contacts");

                if (sectionName == "Journals")
                {
                    // Journal lines are extracted again from the raw record XML, because
                    // ParseRecordFields already collapsed the JournalLines container into a single
                    // JSON cell on the journal row. Both the cell and this table are kept.
                    var journalLines = ExtractJournalLines(records);
                    if (journalLines.Count > 0)
                    {
                        tables["JournalLines"] = BuildTableData(
                            journalLines,
                            journalHeaders,
                            false);
                    }
                }
            }
        }

        // DiscoverUnknownSections skips SectionMap keys, attachment elements and the organisation
        // singleton. The check below also skips a root child named like a table already created
        // here, such as JournalLines.
        foreach (var (sectionName, recordXml) in DiscoverUnknownSections(xmlContent, SectionMap.Keys))
        {
            if (tables.ContainsKey(sectionName))
                continue;

            // Only elements that share the first child's tag become records, so a block that mixes
            // tags yields rows for the first tag alone.
            var recordTag = FirstElementName(recordXml);
            if (recordTag == null)
                continue;

            var records = ExtractDirectChildren(recordXml, recordTag);
            if (records.Count == 0)
                continue;

            tables[sectionName] = BuildTableData(
                records.Select(ParseRecordFields).ToList(),
                discoveredHeaders,
                false);
        }

        // A second pass over every known section, looking for each record's Attachments block.
        // Each row carries the parent section, ID, name and date in front of the attachment's own
        // fields.
        var attachmentRows = ExtractAttachments(xmlContent);
        if (attachmentRows.Count > 0)
        {
            tables["Attachments"] = BuildPriorityTableData(
                attachmentRows,
                priorityFields:
                [
                    "ParentSection", "ParentId", "ParentName", "ParentDate",
                    "Id", "XeroId", "FileName", "MimeType", "ContentLength", "Url"
                ],
                piiColumns: []);
        }

        // Another full pass, this time for HistoryAndNotes blocks inside records. A block directly
        // under the root is not read here, because ExtractHistoryAndNotes only looks inside known
        // sections.
        var historyRows = ExtractHistoryAndNotes(xmlContent);
        if (historyRows.Count > 0)
        {
            tables["HistoryAndNotes"] = BuildPriorityTableData(
                historyRows,
                priorityFields:
                [
                    "ParentSection", "ParentId", "ParentName", "DateUTC", "DateUTCString", "Changes",
                    "Details", "User"
                ],
                piiColumns: []);
        }

        // ExtractSingleContent takes the first literal opening tag anywhere, whether or not it is
        // a root child. allowNested keeps each child element that has its own children as one
        // decoded raw-XML cell.
        var organisationDetails = ParseFlatSingleton(
            xmlContent,
            "XeroOrganisation",
            allowNested: true);
        if (organisationDetails is not null)
        {
            tables["OrganisationDetails"] = BuildPriorityTableData(
                organisationDetails,
                priorityFields:
                [
                    "XeroOrganisationName", "LegalName", "ShortCode",
                    "TaxNumber", "BaseCurrency", "CountryCode",
                    "Version", "OrganisationStatus",
                    "OrganisationEntityType", "PaysTax",
                    "IsDemoCompany", "TenantId"
                ],
                piiColumns: PiiFields);
        }

        // Nested elements are dropped from the metadata row. The column order is simply the keys
        // sorted ordinally, since no priority list is given.
        var gardeVoMetadata = ParseFlatSingleton(
            xmlContent,
            "GardeVoMetadata",
            allowNested: false);
        if (gardeVoMetadata is not null)
        {
            // If the metadata element is a root child with child elements, DiscoverUnknownSections
            // has already built a table under the same name, and this assignment replaces it.
            tables["GardeVoMetadata"] = BuildPriorityTableData(
                gardeVoMetadata,
                priorityFields: gardeVoMetadata.Keys.Order(
                    StringComparer.Ordinal).ToArray(),
                piiColumns: []);
        }

        // Runs after every table exists, so any table with a ContactID column can take names from
        // Contacts.
        EnrichRowsWithContactName(tables);

        return new ReportData
        {
            Tables = tables
        };
    }

    /// <summary>
    /// Streaming counterpart of ParseXmlToReportData. An async XmlReader walks the document node by
    /// node. Root children are handled as singletons, known section wrappers or unknown sections,
    /// and each record under the current wrapper is read whole and passed to the same string
    /// routines as the text path. Rows, journal lines, attachment rows and history rows collect in
    /// lists, and the tables are built once the reader finishes. Memory therefore holds parsed
    /// rows, one record's XML at a time, and the content of each unknown section.
    /// </summary>
    private static async Task<ReportData> ImportXmlStreamingAsync(
        Stream xmlStream,
        CancellationToken cancellationToken,
        bool preserveBankFieldPresence)
    {
        var tables = new Dictionary<string, TableData>(StringComparer.Ordinal);
        // One row list per known section, created up front so records can be appended without
        // checks. A section that stays empty produces no table.
        var rowsBySection = SectionMap.Keys.ToDictionary(
            section => section,
            _ => new List<Dictionary<string, string>>(),
            StringComparer.Ordinal);
        var journalLines = new List<Dictionary<string, string>>();
        var attachmentRows = new List<Dictionary<string, string>>();
        var historyRows = new List<Dictionary<string, string>>();
        // Inner XML of unrecognised root children, keyed by element name. A later element with the
        // same name replaces an earlier one.
        var unknownSections = new Dictionary<string, string>(StringComparer.Ordinal);

        Dictionary<string, string>? organisationDetails = null;
        Dictionary<string, string>? gardeVoMetadata = null;

        // Reverse map from record tag to section name. It is used only to stop a stray record
        // element directly under the root from being taken as an unknown section.
        var recordToSection = SectionMap.ToDictionary(
            pair => pair.Value,
            pair => pair.Key,
            StringComparer.Ordinal);
        // The known wrapper that is currently open, and its depth. Records are accepted only one
        // level below it, and this state is cleared at the wrapper's own end element.
        string? currentSection = null;
        var currentSectionDepth = -1;

        // The source file may come from a disposable upload stream. Parse
        // it as it arrives instead of buffering the complete report first.
        var settings = new XmlReaderSettings
        {
            Async = true,
            DtdProcessing = DtdProcessing.Ignore,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true
        };

        // Async must be set in the settings, or ReadAsync and ReadOuterXmlAsync throw. DTDs are
        // ignored rather than processed, and comments and processing instructions never reach the
        // loop. CloseInput stays at its default, so disposing the reader does not close the input
        // stream.
        using var reader = XmlReader.Create(xmlStream, settings);
        // ReadOuterXmlAsync leaves the reader on the node after the element it consumed. This flag
        // makes the next iteration use that node instead of calling ReadAsync, which would skip
        // it: with two records and nothing between them, the second would be lost. At end of file
        // the flag stays false, so ReadAsync ends the loop.
        var readerAdvanced = false;
        while (readerAdvanced || await reader.ReadAsync().ConfigureAwait(false))
        {
            readerAdvanced = false;
            // Cancellation is checked once per visited node. Reading a single record or unknown
            // section whole is not interrupted.
            cancellationToken.ThrowIfCancellationRequested();

            if (reader.NodeType != XmlNodeType.Element)
            {
                // Among non-element nodes, only the end of the open wrapper matters. Matching
                // depth as well as name keeps a same-named element nested deeper from closing the
                // section early.
                if (reader.NodeType == XmlNodeType.EndElement &&
                    currentSection is not null &&
                    reader.Depth == currentSectionDepth &&
                    string.Equals(
                        reader.Name,
                        currentSection,
                        StringComparison.Ordinal))
                {
                    currentSection = null;
                    currentSectionDepth = -1;
                }

                continue;
            }

            // The root element is at depth 0, so depth 1 is a direct child of the root.
            if (reader.Depth == 1)
            {
                if (string.Equals(
                        reader.Name,
                        "XeroOrganisation",
                        StringComparison.Ordinal))
                {
                    // The singleton is read whole and handed to ParseFlatSingleton, which searches
                    // the outer XML for the literal opening tag, just as the text path searches
                    // the whole document.
                    var outerXml = await reader
                        .ReadOuterXmlAsync()
                        .ConfigureAwait(false);
                    readerAdvanced = !reader.EOF;
                    organisationDetails = ParseFlatSingleton(
                        outerXml,
                        "XeroOrganisation",
                        allowNested: true);
                    continue;
                }

                if (string.Equals(
                        reader.Name,
                        "GardeVoMetadata",
                        StringComparison.Ordinal))
                {
                    var outerXml = await reader
                        .ReadOuterXmlAsync()
                        .ConfigureAwait(false);
                    readerAdvanced = !reader.EOF;
                    gardeVoMetadata = ParseFlatSingleton(
                        outerXml,
                        "GardeVoMetadata",
                        allowNested: false);
                    continue;
                }

                // Entering a wrapper only records state. Its records arrive as later nodes, and
                // the wrapper itself produces no row.
                if (SectionMap.ContainsKey(reader.Name))
                {
                    currentSection = reader.Name;
                    currentSectionDepth = reader.Depth;
                    continue;
                }

                // Any other root child, except a bare record tag or an attachment element, is read
                // whole and kept as inner XML for the discovery step after the loop.
                if (!recordToSection.ContainsKey(reader.Name)
                    && reader.Name is not "Attachments"
                                    and not "Attachment")
                {
                    var unknownName = reader.Name;
                    var outerXml = await reader
                        .ReadOuterXmlAsync()
                        .ConfigureAwait(false);
                    readerAdvanced = !reader.EOF;
                    unknownSections[unknownName] =
                        InnerXmlFromOuterXml(outerXml);
                    continue;
                }
            }

            // Skips anything that is not a direct child of the open wrapper with that section's
            // record tag. The reader then descends into a skipped element node by node rather than
            // jumping over it.
            if (currentSection is null ||
                reader.Depth != currentSectionDepth + 1 ||
                !string.Equals(
                    reader.Name,
                    SectionMap[currentSection],
                    StringComparison.Ordinal))
            {
                continue;
            }

            // Removing the record's own start and end tags gives the same shape of input the text
            // path gets from ExtractDirectChildren. A start tag with attributes is handled too,
            // because InnerXmlFromOuterXml cuts at the first '>'.
            var recordOuterXml = await reader
                .ReadOuterXmlAsync()
                .ConfigureAwait(false);
            readerAdvanced = !reader.EOF;
            var recordXml = InnerXmlFromOuterXml(recordOuterXml);
            var row = ParseRecordFields(recordXml);

            // Same JournalDate-to-Date copy as the text path.
            if (currentSection == "Journals" &&
                row.TryGetValue("JournalDate", out var journalDate) &&
                !row.ContainsKey("Date"))
            {
                row["Date"] = journalDate;
            }

            rowsBySection[currentSection].Add(row);
            // Attachments and history are taken from each record as it is read, instead of through
            // the extra whole-document passes of the text path.
            attachmentRows.AddRange(
                ExtractAttachmentsFromRecord(currentSection, recordXml));
            historyRows.AddRange(
                ExtractHistoryFromRecord(currentSection, recordXml));

            if (currentSection == "Journals")
            {
                journalLines.AddRange(
                    ExtractJournalLinesFromRecord(recordXml));
            }
        }

        // Must match the header lists in ParseXmlToReportData, so that both paths order columns
        // alike.
        var standardHeaders = new[]
        {
            "Id", "XeroId", "Code", "Name", "ContactName", "InvoiceNumber",
            "CreditNoteNumber", "ReceiptNumber", "ContactNumber",
            "Type",
            "Status",
            "Date",
            "Total", "Description"
        };
        var journalHeaders = new[]
        {
            "Id", "XeroId", "JournalID", "JournalNumber", "JournalLineID",
            "AccountCode", "AccountName", "Description",
            "NetAmount", "GrossAmount", "TaxAmount", "TaxType", "TaxName"
        };
        var discoveredHeaders = new[]
        {
            "Id", "XeroId", "Code", "Name", "ContactName", "Type", "Status",
            "Date", "Description"
        };

        // Tables are created only for sections that received rows. The Contacts special case
        // mirrors the text path.
        foreach (var (sectionName, rows) in rowsBySection)
        {
            if (rows.Count > 0)
            {
                tables[sectionName] = BuildTableData(
                    rows,
                    sectionName == "Journals"
                        ? journalHeaders
                        : standardHeaders,
                    allowAbsentFieldsToBeNull: preserveBankFieldPresence
                        && sectionName == "Contacts");
            }
        }

        if (journalLines.Count > 0)
        {
            tables["JournalLines"] = BuildTableData(
                journalLines,
                journalHeaders,
                false);
        }

        // Same discovery logic as the text path, applied to the captured inner XML. The name check
        // keeps a root child from replacing a table such as JournalLines.
        foreach (var (sectionName, recordXml) in unknownSections)
        {
            if (tables.ContainsKey(sectionName))
                continue;

            var recordTag = FirstElementName(recordXml);
            if (recordTag is null)
                continue;

            var records = ExtractDirectChildren(recordXml, recordTag);
            if (records.Count == 0)
                continue;

            tables[sectionName] = BuildTableData(
                records.Select(ParseRecordFields).ToList(),
                discoveredHeaders,
                false);
        }

        if (attachmentRows.Count > 0)
        {
            tables["Attachments"] = BuildPriorityTableData(
                attachmentRows,
                [
                    "ParentSection", "ParentId", "ParentName", "ParentDate",
                    "Id", "XeroId", "FileName", "MimeType", "ContentLength", "Url"
                ],
                []);
        }

        if (historyRows.Count > 0)
        {
            tables["HistoryAndNotes"] = BuildPriorityTableData(
                historyRows,
                [
                    "ParentSection", "ParentId", "ParentName", "DateUTC", "DateUTCString", "Changes",
                    "Details", "User"
                ],
                []);
        }

        if (organisationDetails is not null)
        {
            tables["OrganisationDetails"] = BuildPriorityTableData(
                organisationDetails,
                [
                    "XeroOrganisationName", "LegalName", "ShortCode",
                    "TaxNumber", "BaseCurrency", "CountryCode",
                    "Version", "OrganisationStatus",
                    "OrganisationEntityType", "PaysTax",
                    "IsDemoCompany", "TenantId"
                ],
                PiiFields);
        }

        // Unlike the text path, a metadata root child never reaches unknownSections here, because
        // it is matched first at depth 1.
        if (gardeVoMetadata is not null)
        {
            tables["GardeVoMetadata"] = BuildPriorityTableData(
                gardeVoMetadata,
                gardeVoMetadata.Keys.Order(StringComparer.Ordinal)
                    .ToArray(),
                []);
        }

        EnrichRowsWithContactName(tables);
        return new ReportData { Tables = tables };
    }

    /// <summary>
    /// Returns the inner text of a section, or null. The wrapper's first direct-child occurrence
    /// under the root is preferred, otherwise its first occurrence anywhere. The block ends at the
    /// first matching closing tag after it, so a nested block with the section's own name cuts it
    /// short. The tags are matched literally, so a wrapper with attributes is not found this way.
    /// </summary>
    private static string? FindSectionContent(string xmlContent, string sectionName, string recordTag)
    {
      var openTag = "<" + sectionName + ">";
      var closeTag = "</" + sectionName + ">";

      // A direct child of the root wins over a block of the same name nested in an earlier
      // record. With no such child, the first block anywhere is taken.
      var sectionStart = xmlContent.IndexOf(openTag, StringComparison.Ordinal);
      // The root-child walk runs only when the tag occurs at all, which saves a walk of the whole
      // document for absent sections.
      var rootChildStart = sectionStart == -1 ? -1 : IndexOfRootChild(xmlContent, openTag);
      if (rootChildStart != -1)
          sectionStart = rootChildStart;
      if (sectionStart != -1)
      {
          var sectionEnd = xmlContent.IndexOf(closeTag, sectionStart, StringComparison.Ordinal);
          if (sectionEnd != -1)
              return xmlContent.Substring(sectionStart + openTag.Length, sectionEnd - sectionStart - openTag.Length);
      }

      // When section and record tag are equal, as for unrecognised root children, there is no
      // record fallback.
      if (sectionName == recordTag)
          return null;

      // Fallback for records without a usable wrapper. At least two record opening tags must
      // appear before the last record closing tag, otherwise the result is null. The returned text
      // runs from just after the first record's opening tag to the start of the last closing tag.
      var recordOpen = "<" + recordTag + ">";
      var recordClose = "</" + recordTag + ">";
      var firstRecord = xmlContent.IndexOf(recordOpen, StringComparison.Ordinal);
      if (firstRecord == -1)
          return null;

      var lastRecordClose = xmlContent.LastIndexOf(recordClose, StringComparison.Ordinal);
      if (lastRecordClose <= firstRecord)
          return null;

      var innerStart = xmlContent.IndexOf('>', firstRecord) + 1;
      var secondOpen = xmlContent.IndexOf(recordOpen, innerStart, StringComparison.Ordinal);
      if (secondOpen == -1 || secondOpen >= lastRecordClose)
          return null;

      return xmlContent.Substring(innerStart, lastRecordClose - innerStart);
    }

    /// <summary>
    /// Returns where openTag opens a direct child of the root element, or -1. The children are
    /// walked as in FindRootChildren.
    /// </summary>
    private static int IndexOfRootChild(string xmlContent, string openTag)
    {
        // Compares the text at each child's start with openTag. openTag ends in '>', so a child
        // whose tag carries attributes never matches.
        foreach (var (_, start) in EnumerateRootChildren(xmlContent))
        {
            if (string.CompareOrdinal(xmlContent, start, openTag, 0, openTag.Length) == 0)
                return start;
        }

        return -1;
    }

    /// <summary>
    /// Finds each literal opening tag, cuts at the first closing tag after it, and resumes after
    /// that close. For "&lt;A&gt;1&lt;/A&gt;&lt;B/&gt;&lt;A&gt;2&lt;/A&gt;" with tag A it returns
    /// "1" and "2". Matches are not limited to one nesting level. A same-tag element nested inside
    /// a match ends it early, an opening tag with attributes is not found, and an unclosed match
    /// stops the scan.
    /// </summary>
    private static List<string> ExtractDirectChildren(string xml, string parentTag)
    {
        var children = new List<string>();
        var openTag = "<" + parentTag + ">";
        var closeTag = "</" + parentTag + ">";
        var pos = 0;

        while (true)
        {
            var childStart = xml.IndexOf(openTag, pos, StringComparison.Ordinal);
            if (childStart == -1)
                break;

            var childEnd = xml.IndexOf(closeTag, childStart, StringComparison.Ordinal);
            if (childEnd == -1)
                break;

            children.Add(xml.Substring(
                childStart + openTag.Length,
                childEnd - childStart - openTag.Length));

            pos = childEnd + closeTag.Length;
        }

        return children;
    }

    /// <summary>
    /// Strips an element's own start and end tags: &lt;X a='1'&gt;&lt;Y&gt;2&lt;/Y&gt;&lt;/X&gt;
    /// gives &lt;Y&gt;2&lt;/Y&gt;. A self-closing element, or text with no '&gt;', gives an empty
    /// string. The end tag is taken to be the last "&lt;/" in the text.
    /// </summary>
    private static string InnerXmlFromOuterXml(string outerXml)
    {
        var contentStart = outerXml.IndexOf('>');
        if (contentStart == -1)
            return "";

        if (contentStart > 0 && outerXml[contentStart - 1] == '/')
            return "";

        var contentEnd = outerXml.LastIndexOf("</", StringComparison.Ordinal);
        if (contentEnd > contentStart)
        {
            return outerXml.Substring(
                contentStart + 1,
                contentEnd - contentStart - 1);
        }

        return "";
    }

    /// <summary>
    /// Turns one record's inner XML into a flat field map, in a fixed order. Nested containers
    /// become JSON cells and are cut out first. Then history blocks, the schedule, contact wrappers
    /// and tax components are removed or flattened, and only the remaining text is scanned for
    /// plain fields. Cutting first keeps the child fields of those blocks from becoming record
    /// columns. ContactGroupContacts must be gone before the contact-wrapper step, or its Contact
    /// entries would be flattened into the group row.
    /// </summary>
    private static Dictionary<string, string> ParseRecordFields(string recordXml)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        var cleanXml = recordXml;

        foreach (var (lineItemsKey, lineItemTag) in NestedLineItems)
        {
            var openKey = "<" + lineItemsKey + ">";
            var closeKey = "</" + lineItemsKey + ">";
            // Only the first occurrence of each container is handled. It is cut out even when it
            // holds no items of the expected tag, so its children never become record fields.
            var openIndex = cleanXml.IndexOf(openKey, StringComparison.Ordinal);
            if (openIndex != -1)
            {
                var closeIndex =
                    cleanXml.IndexOf(closeKey, openIndex, StringComparison.Ordinal);
                if (closeIndex != -1)
                {
                    var innerContent = cleanXml.Substring(
                        openIndex + openKey.Length,
                        closeIndex - openIndex - openKey.Length);

                    var lineItems = ExtractDirectChildren(innerContent, lineItemTag);
                    if (lineItems.Count > 0)
                    {
                        List<Dictionary<string, string>> parsedLines = [.. lineItems.Select(ParseFlatElement)];
                        // A row with LineItemID 1 and Quantity 2 is stored as the JSON text
                        // [{"LineItemID":"1","Quantity":"2"}]. The default serializer settings
                        // escape HTML-sensitive and non-ASCII characters as Unicode escape
                        // sequences.
                        fields[lineItemsKey] = JsonSerializer.Serialize(parsedLines);
                    }

                    cleanXml =
                        cleanXml[..openIndex] + cleanXml[(closeIndex + closeKey.Length)..];
                }
            }
        }

        cleanXml = RemoveHistoryBlocks(cleanXml);
        cleanXml = FlattenSchedule(fields, cleanXml);
        cleanXml = FlattenContactWrappers(fields, cleanXml);
        cleanXml = ExtractTaxComponents(fields, cleanXml);

        // Self-closing scalar fields create empty cells.
        foreach (Match match in SelfClosingRegex().Matches(cleanXml))
        {
            // Self-closing tags without attributes, at any depth left in the text, produce empty
            // cells, but only where no field of that name exists yet. This runs before the
            // plain-field scan, so a full element of the same name later in the record still
            // overwrites the empty value.
            var tag = match.Groups[1].Value;
            if (!fields.ContainsKey(tag) && tag != "Attachments")
                fields[tag] = "";
        }

        // FieldRegex scans left to right without overlap. Each outer element is matched once, and
        // any element still nested inside it is kept as raw, entity-decoded inner XML in that one
        // cell. A repeated tag keeps its last value. A tag with attributes is never matched
        // itself, though its children can be.
        foreach (Match match in FieldRegex().Matches(cleanXml))
        {
            var tag = match.Groups[1].Value;
            if (!NestedLineItems.ContainsKey(tag)
                && tag is not "Attachments" and not "HistoryRecord" and
                    not "HistoryAndNotes")
            {
                fields[tag] = Decode(match.Groups[2].Value.Trim());
            }
        }

        return fields;
    }

    /// <summary>
    /// Cuts everything from the first HistoryAndNotes opening tag to the last closing one,
    /// including any text between two separate blocks, and then removes every HistoryRecord block.
    /// An unclosed history block is left as it is.
    /// </summary>
    private static string RemoveHistoryBlocks(string cleanXml)
    {
        var historyOpen = cleanXml.IndexOf("<HistoryAndNotes>", StringComparison.Ordinal);
        if (historyOpen != -1)
        {
            var historyClose = cleanXml.LastIndexOf("</HistoryAndNotes>", StringComparison.Ordinal);
            if (historyClose != -1)
            {
                cleanXml = cleanXml[..historyOpen]
                           + cleanXml[(historyClose + "</HistoryAndNotes>".Length)..];
            }
        }

        // Each pass removes one HistoryRecord block, so the loop ends when none is left or the
        // first remaining one has no closing tag.
        while (true)
        {
            var historyItemStart = cleanXml.IndexOf("<HistoryRecord>", StringComparison.Ordinal);
            if (historyItemStart == -1)
                break;

            var historyItemEnd = cleanXml.IndexOf("</HistoryRecord>", historyItemStart, StringComparison.Ordinal);
            if (historyItemEnd == -1)
                break;

            cleanXml =
                cleanXml[..historyItemStart] + cleanXml[(historyItemEnd + "</HistoryRecord>".Length)..];
        }

        return cleanXml;
    }

    /// <summary>
    /// Flattens the first Schedule block into fields named Schedule_ plus the child tag, then
    /// removes the block.
    /// &lt;Schedule&gt;&lt;Period&gt;1&lt;/Period&gt;&lt;Unit&gt;MONTHLY&lt;/Unit&gt;&lt;/Schedule&gt;
    /// gives Schedule_Period = 1 and Schedule_Unit = MONTHLY. Existing fields of the same name are
    /// overwritten, and an unclosed block leaves the text untouched.
    /// </summary>
    private static string FlattenSchedule(
        IDictionary<string, string> fields,
        string cleanXml)
    {
        var scheduleOpen = cleanXml.IndexOf("<Schedule>", StringComparison.Ordinal);
        if (scheduleOpen == -1)
            return cleanXml;

        var scheduleClose = cleanXml.IndexOf("</Schedule>", scheduleOpen, StringComparison.Ordinal);
        if (scheduleClose == -1)
            return cleanXml;

        var scheduleInner = cleanXml.Substring(
            scheduleOpen + "<Schedule>".Length,
            scheduleClose - scheduleOpen - "<Schedule>".Length);

        foreach (Match match in FieldRegex().Matches(scheduleInner))
        {
            var tag = match.Groups[1].Value;
            fields["Schedule_" + tag] = Decode(match.Groups[2].Value.Trim());
        }

        return cleanXml[..scheduleOpen]
               + cleanXml[(scheduleClose + "</Schedule>".Length)..];
    }

    /// <summary>
    /// Flattens every Contact element, with or without attributes, into Contact-prefixed fields and
    /// removes it.
    /// &lt;Contact&gt;&lt;ContactID&gt;42&lt;/ContactID&gt;&lt;Name&gt;Acme&lt;/Name&gt;&lt;/Contact&gt;
    /// gives ContactID = 42 and ContactName = Acme. Values that hold child elements are skipped. A
    /// name already present is not overwritten, so the first contact in a record wins, but the
    /// later plain-field scan can still overwrite these with the record's own fields.
    /// </summary>
    private static string FlattenContactWrappers(
        IDictionary<string, string> fields,
        string cleanXml)
    {
        while (true)
        {
            // Each pass removes the matched text, so the loop ends once no wrapper remains.
            var wrapperMatch = ContactWrapperRegex().Match(cleanXml);
            if (!wrapperMatch.Success)
                break;

            var wrapperInner = wrapperMatch.Groups[2].Value;
            foreach (Match innerMatch in FieldRegex().Matches(wrapperInner))
            {
                var tag = innerMatch.Groups[1].Value;
                var value = innerMatch.Groups[2].Value.Trim();
                if (!value.Contains('<', StringComparison.Ordinal))
                {
                    var fieldName = tag.StartsWith("Contact", StringComparison.Ordinal)
                        ? tag
                        : "Contact" + tag;
                    if (!fields.ContainsKey(fieldName))
                    {
                        fields[fieldName] = Decode(value);
                    }
                }
            }

            cleanXml = cleanXml[..wrapperMatch.Index]
                + cleanXml[(wrapperMatch.Index + wrapperMatch.Length)..];
        }

        return cleanXml;
    }

    /// <summary>
    /// The first TaxComponents block becomes a JSON array of its TaxComponent items and is removed,
    /// even when it holds none. An unclosed block leaves the text untouched.
    /// </summary>
    private static string ExtractTaxComponents(
        IDictionary<string, string> fields,
        string cleanXml)
    {
        var taxComponentsOpen = cleanXml.IndexOf("<TaxComponents>", StringComparison.Ordinal);
        if (taxComponentsOpen == -1)
            return cleanXml;

        var taxComponentsClose = cleanXml.IndexOf("</TaxComponents>", taxComponentsOpen, StringComparison.Ordinal);
        if (taxComponentsClose == -1)
            return cleanXml;

        var taxInner = cleanXml.Substring(taxComponentsOpen + "<TaxComponents>".Length,
            taxComponentsClose - taxComponentsOpen - "<TaxComponents>".Length);

        var taxComponents = ExtractDirectChildren(taxInner, "TaxComponent");
        if (taxComponents.Count > 0)
        {
            List<Dictionary<string, string>> parsedTaxComponents = [.. taxComponents.Select(ParseFlatElement)];
            fields["TaxComponents"] = JsonSerializer.Serialize(parsedTaxComponents);
        }

        return cleanXml[..taxComponentsOpen]
               + cleanXml[(taxComponentsClose + "</TaxComponents>".Length)..];
    }

    /// <summary>
    /// Reads the plain child elements of one item. A repeated tag keeps its last value, and
    /// self-closing children are not recorded.
    /// </summary>
    private static Dictionary<string, string> ParseFlatElement(string xml)
    {
        var row = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (Match match in FieldRegex().Matches(xml))
        {
            row[match.Groups[1].Value] = Decode(match.Groups[2].Value.Trim());
        }

        return row;
    }

    /// <summary>
    /// Text-path attachment pass. Every record of every known section, located the same way as for
    /// the section tables, is checked for an Attachments block.
    /// </summary>
    private static List<Dictionary<string, string>> ExtractAttachments(string xmlContent)
    {
        var attachments = new List<Dictionary<string, string>>();

        foreach (var (sectionName, recordTag) in SectionMap)
        {
          var sectionContent = FindSectionContent(xmlContent, sectionName, recordTag);
          if (sectionContent == null)
            continue;

          foreach (var record in ExtractDirectChildren(sectionContent, recordTag))
          {
              attachments.AddRange(ExtractAttachmentsFromRecord(sectionName, record));
          }
        }

        return attachments;
    }

    /// <summary>
    /// Returns one row per Attachment in the record's first Attachments block, each prefixed with
    /// the parent section, ID, name and date. MatchFirst searches the whole record text, nested
    /// elements included, and tries tags in the listed order, so any Name in the record is
    /// preferred over InvoiceNumber. Attachment fields named like the parent columns overwrite
    /// them.
    /// </summary>
    private static List<Dictionary<string, string>> ExtractAttachmentsFromRecord(
        string sectionName,
        string recordXml)
    {
        var attachments = new List<Dictionary<string, string>>();
        var attachmentsContent = ExtractSingleContent(recordXml, "Attachments");
        if (attachmentsContent == null)
            return attachments;

        var attachmentItems = ExtractDirectChildren(attachmentsContent, "Attachment");
        if (attachmentItems.Count == 0)
            return attachments;

        var parentId = MatchFirst(recordXml, ["Id"]);
        var parentName = MatchFirst(recordXml, ["Name", "InvoiceNumber", "CreditNoteNumber", "ReceiptNumber"]);
        var parentDate = MatchFirst(recordXml, ["Date", "UpdatedDateUtc"]);

        foreach (var attachmentXml in attachmentItems)
        {
            var attachmentRow = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["ParentSection"] = sectionName,
                ["ParentId"] = parentId,
                ["ParentName"] = parentName,
                ["ParentDate"] = parentDate
            };
            foreach (Match fieldMatch in FieldRegex().Matches(attachmentXml))
            {
                attachmentRow[fieldMatch.Groups[1].Value] =
                    Decode(fieldMatch.Groups[2].Value.Trim());
            }

            attachments.Add(attachmentRow);
        }

        return attachments;
    }

    /// <summary>
    /// Text-path history pass, mirroring ExtractAttachments.
    /// </summary>
    private static List<Dictionary<string, string>> ExtractHistoryAndNotes(string xmlContent)
    {
        var historyRows = new List<Dictionary<string, string>>();

        foreach (var (sectionName, recordTag) in SectionMap)
        {
          var sectionContent = FindSectionContent(xmlContent, sectionName, recordTag);
          if (sectionContent == null)
            continue;

          foreach (var record in ExtractDirectChildren(sectionContent, recordTag))
          {
              historyRows.AddRange(
                  ExtractHistoryFromRecord(sectionName, record));
          }
        }

        return historyRows;
    }

    /// <summary>
    /// Takes the span from the record's first HistoryAndNotes opening tag to its last closing tag
    /// and splits it into entries. Nested HistoryAndNotes elements come first, then HistoryRecord
    /// elements, and otherwise the whole span is one entry. An outer block holding two nested
    /// HistoryAndNotes elements gives two rows. Each row starts with the parent section, ID and
    /// name, then the entry's plain fields.
    /// </summary>
    private static List<Dictionary<string, string>> ExtractHistoryFromRecord(
        string sectionName,
        string recordXml)
    {
        var historyRows = new List<Dictionary<string, string>>();
        var historyOpen = recordXml.IndexOf("<HistoryAndNotes>", StringComparison.Ordinal);
        if (historyOpen == -1)
            return historyRows;

        var historyClose = recordXml.LastIndexOf(
            "</HistoryAndNotes>",
            StringComparison.Ordinal);
        if (historyClose <= historyOpen)
            return historyRows;

        var historyInner = recordXml.Substring(
            historyOpen + "<HistoryAndNotes>".Length,
            historyClose - historyOpen - "<HistoryAndNotes>".Length);
        var historyItems = ExtractDirectChildren(historyInner, "HistoryAndNotes");
        if (historyItems.Count == 0)
            historyItems = ExtractDirectChildren(historyInner, "HistoryRecord");

        var parentId = MatchFirst(recordXml, ParentIdFields);
        var parentName = MatchFirst(
            recordXml,
            ["Name", "InvoiceNumber", "CreditNoteNumber", "ReceiptNumber", "ContactName",
            "BankTransactionID"]);

        // When neither entry form is present, the whole inner span becomes a single row, so a
        // record with a closed history block always yields at least one row.
        var itemsToProcess = historyItems.Count > 0 ? historyItems : [historyInner];
        foreach (var item in itemsToProcess)
        {
            var historyRow = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["ParentSection"] = sectionName,
                ["ParentId"] = parentId,
                ["ParentName"] = parentName
            };
            foreach (Match fieldMatch in FieldRegex().Matches(item))
            {
                historyRow[fieldMatch.Groups[1].Value] =
                    Decode(fieldMatch.Groups[2].Value.Trim());
            }

            // Copies DateUtc to DateUTC when only the former exists, so the priority column and
            // the formatted string below work for either spelling. Both keys stay on the row.
            if (historyRow.TryGetValue("DateUtc", out var dateUtc)
                && !historyRow.ContainsKey("DateUTC"))
            {
                historyRow["DateUTC"] = dateUtc;
            }

            // DateTimeOffset.TryParse uses the current culture and reads a value with no offset
            // as UTC. LocalDateTime converts to the host's time zone, and "G" formats in the
            // current culture, so this string depends on the machine running the import.
            if (historyRow.TryGetValue("DateUTC", out var dateUtcString)
                && !historyRow.ContainsKey("DateUTCString")
                && DateTimeOffset.TryParse(dateUtcString, null,
                    DateTimeStyles.AssumeUniversal, out var dateUtcParsed))
            {
                historyRow["DateUTCString"] =
                    dateUtcParsed.LocalDateTime.ToString("G");
            }

            historyRows.Add(historyRow);
        }

        return historyRows;
    }

    private static List<Dictionary<string, string>> ExtractJournalLines(
        IReadOnlyList<string> journalXmls)
    {
        var journalLines = new List<Dictionary<string, string>>();

        foreach (var journalXml in journalXmls)
        {
            journalLines.AddRange(ExtractJournalLinesFromRecord(journalXml));
        }

        return journalLines;
    }

    /// <summary>
    /// Parses each JournalLine in the first JournalLines block with ParseRecordFields and stamps it
    /// with the journal's number and date, overwriting the line's own values. The date is written
    /// to both JournalDate and Date. An empty journal value leaves the line's own field alone.
    /// MatchFirst takes the first match anywhere in the journal text.
    /// </summary>
    private static List<Dictionary<string, string>> ExtractJournalLinesFromRecord(
        string journalXml)
    {
        var journalLines = new List<Dictionary<string, string>>();
        var journalLinesContent = ExtractSingleContent(journalXml, "JournalLines");
        if (journalLinesContent == null)
            return journalLines;

        var lines = ExtractDirectChildren(journalLinesContent, "JournalLine");

        var parentNumber = MatchFirst(journalXml, ["JournalNumber"]);
        var parentDate = MatchFirst(journalXml, ["JournalDate"]);

        foreach (var line in lines)
        {
            var row = ParseRecordFields(line);

            if (!string.IsNullOrEmpty(parentNumber))
                row["JournalNumber"] = parentNumber;
            if (!string.IsNullOrEmpty(parentDate))
            {
                row["JournalDate"] = parentDate;
                row["Date"] = parentDate;
            }

            journalLines.Add(row);
        }

        return journalLines;
    }

    /// <summary>
    /// Reads the first literal occurrence of tag anywhere in the text as one row, and plain child
    /// elements become fields. With allowNested false, a child whose raw content contains '&lt;' is
    /// skipped, so text written as the &amp;lt; entity is still kept. Self-closing elements, with
    /// or without attributes, add empty fields where none exist. For
    /// &lt;M&gt;&lt;A&gt;1&lt;/A&gt;&lt;B/&gt;&lt;/M&gt; the row is A = 1 and B = empty. A block
    /// with no fields returns null, and the caller then adds no table.
    /// </summary>
    private static Dictionary<string, string>? ParseFlatSingleton(
        string xmlContent,
        string tag,
        bool allowNested)
    {
        var content = ExtractSingleContent(xmlContent, tag);
        if (content is null)
            return null;

        var row = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (Match match in FieldRegex().Matches(content))
        {
            if (!allowNested
                && match.Groups[2].Value.Contains('<', StringComparison.Ordinal))
            {
                continue;
            }

            row[match.Groups[1].Value] =
                Decode(match.Groups[2].Value.Trim());
        }

        foreach (Match match in SelfClosingWithAttributesRegex().Matches(content))
        {
            row.TryAdd(match.Groups[1].Value, "");
        }

        return row.Count == 0 ? null : row;
    }

    /// <summary>
    /// Collects the trimmed inner XML of each root child that is not a known section, an attachment
    /// element or the organisation singleton. Only content that contains an element is kept.
    /// FindSectionContent is given the name as both section and record tag, so only closed blocks
    /// count.
    /// </summary>
    private static Dictionary<string, string> DiscoverUnknownSections(
        string xmlContent,
        IEnumerable<string> knownSections)
    {
        var discovered = new Dictionary<string, string>(StringComparer.Ordinal);
        var known = knownSections.ToHashSet(StringComparer.Ordinal);

        foreach (var tag in FindRootChildren(xmlContent))
        {
            if (known.Contains(tag) ||
                tag is "Attachments" or "Attachment" or "XeroOrganisation")
            {
                continue;
            }

            var content = FindSectionContent(xmlContent, tag, tag)?.Trim();
            if (!string.IsNullOrEmpty(content) &&
                content.Contains('<', StringComparison.Ordinal))
            {
                discovered[tag] = content;
            }
        }

        return discovered;
    }

    /// <summary>
    /// Distinct root-child names in document order, produced lazily from EnumerateRootChildren.
    /// </summary>
    private static IEnumerable<string> FindRootChildren(string xmlContent)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (tag, _) in EnumerateRootChildren(xmlContent))
        {
            if (seen.Add(tag))
                yield return tag;
        }
    }

    /// <summary>
    /// Yields every direct child of the root element, with where its opening tag starts.
    /// </summary>
    private static IEnumerable<(string Tag, int Start)> EnumerateRootChildren(string xmlContent)
    {
        // The first tag whose name is followed by whitespace or '>' is taken as the root. If an
        // XML declaration exists, the first such tag after it is used instead.
        var firstTag = FirstTagRegex().Match(xmlContent);
        if (!firstTag.Success)
            yield break;

        var rootName = firstTag.Groups[1].Value;
        var declaration = XmlDeclarationRegex().Match(xmlContent);
        if (declaration.Success)
        {
            var rootAfterDeclaration = FirstTagRegex().Match(
                xmlContent,
                declaration.Index + declaration.Length);
            if (rootAfterDeclaration.Success)
                rootName = rootAfterDeclaration.Groups[1].Value;
        }

        var rootClose = "</" + rootName + ">";
        // Locates the root's opening tag by name, taking the first occurrence of that name
        // followed by whitespace or '>'.
        var rootOpen = Regex.Match(
            xmlContent,
            "<" + Regex.Escape(rootName) + "[\\s>]",
            RegexOptions.CultureInvariant);
        if (!rootOpen.Success)
            yield break;

        // The root ends at the last closing tag with its name, and children are looked for only
        // before that point.
        var rootEnd = xmlContent.LastIndexOf(rootClose, StringComparison.Ordinal);
        if (rootEnd == -1)
            yield break;

        var contentStart = xmlContent.IndexOf('>', rootOpen.Index) + 1;
        if (contentStart == 0)
            yield break;

        var index = contentStart;
        while (index < rootEnd)
        {
            var tagStart = xmlContent.IndexOf('<', index);
            if (tagStart == -1 || tagStart >= rootEnd)
                break;

            // Closing tags, comments, CDATA, declarations and processing instructions are stepped
            // over by jumping past the next '>'.
            if (tagStart + 1 >= xmlContent.Length ||
                xmlContent[tagStart + 1] is '/' or '!' or '?')
            {
                var tagEnd = xmlContent.IndexOf('>', tagStart);
                index = tagEnd == -1 ? tagStart + 1 : tagEnd + 1;
                continue;
            }

            // ChildTagRegex accepts a name ended by whitespace, '>' or '/', so self-closing
            // children are yielded too. A '<' with no element name after it is passed one
            // character at a time.
            var child = ChildTagRegex().Match(xmlContent, tagStart);
            if (!child.Success)
            {
                index = tagStart + 1;
                continue;
            }

            var tag = child.Groups[1].Value;
            yield return (tag, tagStart);

            // Skips the child by jumping past the first closing tag with its name after the start.
            // With no such tag, the walk resumes after the opening tag's '>'.
            var closeTag = "</" + tag + ">";
            var childEnd = xmlContent.IndexOf(closeTag, tagStart, StringComparison.Ordinal);
            index = childEnd == -1
                ? xmlContent.IndexOf('>', tagStart) + 1
                : childEnd + closeTag.Length;
        }
    }

    /// <summary>
    /// Columns are ordered as in BuildPriorityTableData, with the given headers as the priority
    /// fields. With allowAbsentFieldsToBeNull, the padding is done on copies, so each row keeps
    /// only the fields its record had.
    /// </summary>
    private static TableData BuildTableData(
        List<Dictionary<string, string>> rows,
        IReadOnlyList<string> headers,
        bool allowAbsentFieldsToBeNull)
    {
        // Without the flag the rows are padded in place, so the caller's dictionaries gain an
        // empty value for every column they lack.
        if (!allowAbsentFieldsToBeNull)
            return BuildPriorityTableData(rows, headers, []);

        var table = BuildPriorityTableData(
            rows.Select(row => new Dictionary<string, string>(row, StringComparer.Ordinal)).ToList(),
            headers,
            []);
        // The returned rows are the caller's own dictionaries, not copies, so later changes to
        // them show in the table.
        return table with { Rows = rows.Cast<IReadOnlyDictionary<string, string>>().ToList() };
    }

    /// <summary>
    /// Single-row overload used for the singleton tables.
    /// </summary>
    private static TableData BuildPriorityTableData(
        Dictionary<string, string> row,
        IReadOnlyList<string> priorityFields,
        IReadOnlyList<string> piiColumns)
    {
        List<Dictionary<string, string>> rows = [row];
        return BuildPriorityTableData(rows, priorityFields, piiColumns);
    }

    /// <summary>
    /// Headers are the distinct keys of all rows: names in priorityFields come first, in that
    /// list's order, and the rest follow in ordinal order. With priority [Id, Name] and keys Zeta,
    /// Name, Alpha, Id, the order is Id, Name, Alpha, Zeta. Every row is then padded in place with
    /// an empty value for each column it lacks. PiiColumns lists the headers found in piiColumns,
    /// in header order.
    /// </summary>
    private static TableData BuildPriorityTableData(
        List<Dictionary<string, string>> rows,
        IReadOnlyList<string> priorityFields,
        IReadOnlyList<string> piiColumns)
    {
        var columns = rows.SelectMany(row => row.Keys)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(key => key, Comparer<string>.Create((a, b) =>
            {
                var priorityA = IndexOf(priorityFields, a);
                var priorityB = IndexOf(priorityFields, b);
                if (priorityA != -1 && priorityB != -1)
                    return priorityA.CompareTo(priorityB);
                if (priorityA != -1)
                    return -1;
                if (priorityB != -1)
                    return 1;
                return string.Compare(a, b, StringComparison.Ordinal);
            }))
            .ToList();

        foreach (var row in rows)
        {
            foreach (var column in columns)
                row.TryAdd(column, "");
        }

        var piiSet = piiColumns.ToHashSet(StringComparer.Ordinal);
        return new TableData
        {
            Headers = columns,
            Rows = rows.Cast<IReadOnlyDictionary<string, string>>().ToList(),
            PiiColumns = columns.Where(piiSet.Contains).ToList()
        };
    }

    /// <summary>
    /// Does nothing without a non-empty Contacts table. Otherwise it maps each contact ID (first
    /// non-blank of ContactID, XeroId, Id) to a name (Name or ContactName, else FirstName and
    /// LastName joined by a space). It then fills a blank ContactName on rows of every other table
    /// that carry ContactID or ContactId. Contacts without an ID or a name are left out, and a
    /// repeated ID keeps the last contact's name.
    /// </summary>
    private static void EnrichRowsWithContactName(IDictionary<string, TableData> tables)
    {
        if (!tables.TryGetValue("Contacts", out var contacts) || contacts.Rows.Count == 0)
            return;

        var contactNameById = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var contact in contacts.Rows)
        {
            var contactId = FirstValue(contact, ["ContactID", "XeroId", "Id"]);
            var name = FirstValue(contact, ["Name", "ContactName"]);
            if (string.IsNullOrWhiteSpace(name))
            {
                // FirstName Ana with a blank LastName gives "Ana". Blank parts are dropped before
                // joining, so no stray space appears.
                name = string.Join(' ',
                    new[]
                    {
                        FirstValue(contact, ["FirstName"]),
                        FirstValue(contact, ["LastName"])
                    }.Where(value => !string.IsNullOrWhiteSpace(value))).Trim();
            }

            if (!string.IsNullOrWhiteSpace(contactId) && !string.IsNullOrWhiteSpace(name))
                contactNameById[contactId] = name;
        }

        if (contactNameById.Count == 0)
            return;

        // Iterates over a copy, because a table may be replaced in the dictionary inside the loop,
        // which would break enumeration of the dictionary itself.
        foreach (var (sectionName, table) in tables.ToList())
        {
            if (sectionName == "Contacts" || table.Rows.Count == 0)
                continue;

            var changed = false;
            // Rows are modified in place. OfType picks the Dictionary instances the builders put
            // into the table.
            foreach (var row in table.Rows.OfType<Dictionary<string, string>>())
            {
                var contactId = FirstValue(row, ["ContactID", "ContactId"]);
                if (!string.IsNullOrWhiteSpace(contactId)
                    && string.IsNullOrWhiteSpace(FirstValue(row, ["ContactName"]))
                    && contactNameById.TryGetValue(contactId, out var contactName))
                {
                    row["ContactName"] = contactName;
                    changed = true;
                }
            }

            // A header is added only when some row changed and the table lacks the column.
            if (!changed || table.Headers.Contains("ContactName"))
                continue;

            var headers = table.Headers.ToList();
            // ContactName goes right after Name, else right after Code, else at the end. For
            // example, headers Id, Code, Date become Id, Code, ContactName, Date. Rows without the
            // key get an empty value, so every row matches the headers again.
            var insertAt = headers.IndexOf("Name");
            if (insertAt != -1)
                insertAt++;
            else
            {
                insertAt = headers.IndexOf("Code");
                insertAt = insertAt != -1 ? insertAt + 1 : headers.Count;
            }

            headers.Insert(insertAt, "ContactName");
            foreach (var row in table.Rows.OfType<Dictionary<string, string>>())
                row.TryAdd("ContactName", "");

            tables[sectionName] = table with { Headers = headers };
        }
    }

    /// <summary>
    /// Name of the first element in the text, ended by whitespace, '&gt;' or '/', or null if there
    /// is none.
    /// </summary>
    private static string? FirstElementName(string xml)
    {
        var firstTag = ChildTagRegex().Match(xml);
        return firstTag.Success ? firstTag.Groups[1].Value : null;
    }

    /// <summary>
    /// Root name for the scan result: the first tag after an XML declaration if one exists,
    /// otherwise the first tag. It is "Unknown" when no tag is found.
    /// </summary>
    private static string FindRootTag(string xmlContent)
    {
        var declaration = XmlDeclarationRegex().Match(xmlContent);
        var rootTag = declaration.Success
            ? FirstTagRegex().Match(xmlContent, declaration.Index + declaration.Length)
            : FirstTagRegex().Match(xmlContent);
        return rootTag.Success ? rootTag.Groups[1].Value : "Unknown";
    }

    /// <summary>
    /// Counts non-overlapping ordinal matches, so "&lt;A&gt;&lt;A&gt;" holds "&lt;A&gt;" twice. The
    /// pattern must not be empty, since the index would then never advance.
    /// </summary>
    private static int CountOccurrences(string value, string pattern)
    {
        var count = 0;
        var index = 0;

        while (true)
        {
            var matchIndex = value.IndexOf(pattern, index, StringComparison.Ordinal);
            if (matchIndex == -1)
                break;

            count++;
            index = matchIndex + pattern.Length;
        }

        return count;
    }

    /// <summary>
    /// Describes the start of content that failed the leading-'&lt;' check. It gives the first 80
    /// characters with control characters replaced by '.', JSON-encoded so quotes and escapes show,
    /// and the first six UTF-16 code units as U+XXXX values. It adds a hint chosen by the first
    /// prefix test that matches. For text starting with U+FEFF, the hint names a byte-order mark
    /// and the code points begin U+FEFF.
    /// </summary>
    private static string BuildDiagnostic(string content)
    {
        var first80 = Regex.Replace(
            content[..Math.Min(content.Length, 80)],
            @"[^\x20-\x7E\u00A0-\uFFFF]",
            ".");
        var codePoints = string.Join(" ", content[..Math.Min(content.Length, 6)]
            .Select(character => $"U+{(int)character:X4}"));
        var hint = "Unexpected leading content";

        if (content.StartsWith('\uFEFF'))
            hint = "UTF-8 BOM detected - BOM was not stripped before reaching the scanner";
        else if (content.StartsWith("ÿþ", StringComparison.Ordinal)
                 || content.StartsWith("þÿ", StringComparison.Ordinal))
        {
            // The two-character prefixes tested above are how a UTF-16 byte-order mark appears
            // once its bytes have been read as single-byte characters.
            hint = "UTF-16 BOM detected - re-save the file as UTF-8 and try again";
        }
        else if (content.StartsWith("PK", StringComparison.Ordinal))
            hint = "File appears to be a ZIP archive - extract the XML from inside it first";
        else if (content.StartsWith('{') || content.StartsWith('['))
            hint = "File appears to be JSON, not XML";
        else if (content.TrimStart().StartsWith(
                     "<html",
                     StringComparison.OrdinalIgnoreCase)
                 || content.TrimStart().StartsWith(
                     "<!DOCTYPE html",
                     StringComparison.OrdinalIgnoreCase))
        {
            hint = "File appears to be an HTML page, not a Xero XML backup";
        }

        return $"Hint: {hint}\nFirst chars: {JsonSerializer.Serialize(first80)}\n"
               + $"Code points: {codePoints}";
    }

    /// <summary>
    /// Inner text between the first literal opening tag of that name and the first closing tag
    /// after it, or null when either is missing. Attributes on the opening tag prevent a match.
    /// </summary>
    private static string? ExtractSingleContent(string xmlContent, string tag)
    {
      var openTag = "<" + tag + ">";
      var closeTag = "</" + tag + ">";
      var start = xmlContent.IndexOf(openTag, StringComparison.Ordinal);
      if (start == -1)
        return null;

      var end = xmlContent.IndexOf(closeTag, start, StringComparison.Ordinal);
      return end == -1 ? null : xmlContent.Substring(start + openTag.Length, end - start - openTag.Length);
    }

    /// <summary>
    /// Tags are tried in list order, and the first one found anywhere in the text wins, regardless
    /// of its position. The match is the shortest span to a closing tag of that name, trimmed and
    /// decoded. Returns an empty string when no tag matches.
    /// </summary>
    private static string MatchFirst(string xml, IReadOnlyList<string> tags)
    {
        foreach (var tag in tags)
        {
            var match = Regex.Match(
                xml,
                $"<{Regex.Escape(tag)}>([\\s\\S]*?)</{Regex.Escape(tag)}>",
                RegexOptions.CultureInvariant);
            if (match.Success)
                return Decode(match.Groups[1].Value.Trim());
        }

        return "";
    }

    /// <summary>
    /// First value under the given keys that is not null, empty or whitespace, or an empty string
    /// otherwise.
    /// </summary>
    private static string FirstValue(
        IReadOnlyDictionary<string, string> row,
        IReadOnlyList<string> keys)
    {
        foreach (var key in keys)
        {
            if (row.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                return value;
        }

        return "";
    }

    private static int IndexOf(IReadOnlyList<string> values, string value)
    {
        for (var index = 0; index < values.Count; index++)
        {
            if (string.Equals(values[index], value, StringComparison.Ordinal))
                return index;
        }

        return -1;
    }

    /// <summary>
    /// WebUtility.HtmlDecode resolves the XML predefined entities and numeric character references,
    /// such as &amp;amp; and &amp;#233;, as well as HTML named entities.
    /// </summary>
    private static string Decode(string value)
    {
        return WebUtility.HtmlDecode(value);
    }

    /// <summary>
    /// A start tag with no attributes, its content, and the first closing tag with the same name
    /// through the \1 backreference. An element of the same name nested inside ends the match
    /// early.
    /// </summary>
    [GeneratedRegex(@"<([A-Za-z][A-Za-z0-9]*?)>([\s\S]*?)</\1>", RegexOptions.CultureInvariant)]
    private static partial Regex FieldRegex();

    /// <summary>
    /// Self-closing tag with no attributes, allowing whitespace before '/&gt;'.
    /// </summary>
    [GeneratedRegex(@"<([A-Za-z][A-Za-z0-9]*?)\s*/>", RegexOptions.CultureInvariant)]
    private static partial Regex SelfClosingRegex();

    /// <summary>
    /// Self-closing tag with or without attributes.
    /// </summary>
    [GeneratedRegex(
        @"<([A-Za-z][A-Za-z0-9]*?)(?:\s[^>]*)?\s*/>",
        RegexOptions.CultureInvariant)]
    private static partial Regex SelfClosingWithAttributesRegex();

    /// <summary>
    /// Matches Contact itself, with or without attributes, but not ContactID or ContactName,
    /// because the name must be followed by whitespace or '&gt;'. Group 2 runs to the first
    /// &lt;/Contact&gt;.
    /// </summary>
    [GeneratedRegex(
        @"<Contact(\s[^>]*)?>([\s\S]*?)</Contact>",
        RegexOptions.CultureInvariant)]
    private static partial Regex ContactWrapperRegex();

    /// <summary>
    /// Element name followed by whitespace or '&gt;'. A self-closing tag with no space before '/'
    /// is not matched.
    /// </summary>
    [GeneratedRegex(@"<([A-Za-z][A-Za-z0-9]*?)[\s>]", RegexOptions.CultureInvariant)]
    private static partial Regex FirstTagRegex();

    /// <summary>
    /// An &lt;?xml ... ?&gt; declaration.
    /// </summary>
    [GeneratedRegex(@"<\?xml[^?]*\?>", RegexOptions.CultureInvariant)]
    private static partial Regex XmlDeclarationRegex();

    /// <summary>
    /// Like FirstTagRegex, but also accepts '/', so &lt;A/&gt; yields A.
    /// </summary>
    [GeneratedRegex(@"<([A-Za-z][A-Za-z0-9]*?)[\s>/]", RegexOptions.CultureInvariant)]
    private static partial Regex ChildTagRegex();
}
