/*
 * Tests ReportImportService on a full backup. Import turns each section directly under the root
 * into a table, pulls nested line items, journal lines, attachments and history into JSON cells or
 * tables of their own, and fills in contact names. Scan reports validity, section counts, missing
 * sections and hints without importing. The shared Backup sample and the Utf8 helper are internal.
 */
using System.Text;
using GardeVo.NexGen.Import;

namespace GardeVo.NexGen.Tests;

public class ReportImportServiceTests
{
    /// <summary>
    /// A single sample covering entity escaping, a contact with only first and last names, an
    /// invoice with line items, attachments and history, a journal with two lines, a project, and
    /// the organisation section carrying a TaxNumber.
    /// </summary>
    internal const string Backup = """
        <?xml version="1.0" encoding="utf-8"?>
        <Backup>
          <XeroOrganisation><XeroOrganisationName>Acme</XeroOrganisationName><TaxNumber>12-345</TaxNumber></XeroOrganisation>
          <Contacts>
            <Contact><Id>c1</Id><ContactID>c1</ContactID><Name>Alice &amp; Co</Name><EmailAddress>a@x.com</EmailAddress></Contact>
            <Contact><Id>c2</Id><ContactID>c2</ContactID><FirstName>Bob</FirstName><LastName>Smith</LastName></Contact>
          </Contacts>
          <Invoices>
            <Invoice>
              <Id>i1</Id><InvoiceNumber>INV-1</InvoiceNumber><Contact><ContactID>c1</ContactID></Contact><Total>100.00</Total>
              <InvoiceLineItems>
                <InvoiceLineItem><Description>Widget</Description><Quantity>2</Quantity></InvoiceLineItem>
              </InvoiceLineItems>
              <Attachments><Attachment><FileName>scan.pdf</FileName></Attachment></Attachments>
              <HistoryAndNotes><HistoryAndNotes><Changes>Created</Changes><User>Ann</User></HistoryAndNotes></HistoryAndNotes>
            </Invoice>
            <Invoice><Id>i2</Id><InvoiceNumber>INV-2</InvoiceNumber><Contact><ContactID>c2</ContactID></Contact><Total>50.00</Total></Invoice>
          </Invoices>
          <Journals>
            <Journal>
              <Id>j1</Id><JournalNumber>7</JournalNumber><JournalDate>2024-03-01</JournalDate>
              <JournalLines>
                <JournalLine><JournalLineID>l1</JournalLineID><AccountCode>200</AccountCode></JournalLine>
                <JournalLine><JournalLineID>l2</JournalLineID><AccountCode>400</AccountCode></JournalLine>
              </JournalLines>
            </Journal>
          </Journals>
          <Projects><Project><ProjectId>p1</ProjectId><Name>Fit-out</Name><ContactID>c2</ContactID></Project></Projects>
        </Backup>
        """;

    /// <summary>
    /// Encoding.UTF8.GetBytes writes no byte order mark, so the stream starts with the XML
    /// declaration itself.
    /// </summary>
    internal static Stream Utf8(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

    [Fact]
    public async Task ImportXmlAsync_ReadsEverySectionOfABackup()
    {
        // The call goes through the IReportImportService interface, so the interface member is the
        // one exercised.
        IReportImportService service = new ReportImportService();
        var tables = (await service.ImportXmlAsync(Utf8(Backup))).Tables;

        // The organisation section comes first in the document but is expected last, under the
        // name OrganisationDetails; JournalLines follows Journals, while Attachments and
        // HistoryAndNotes come after Projects.
        Assert.Equal(
            ["Contacts", "Invoices", "Journals", "JournalLines", "Projects", "Attachments", "HistoryAndNotes", "OrganisationDetails"],
            tables.Keys);
        var contacts = tables["Contacts"];
        // Id and Name lead the headers and the other columns follow in first-seen order; c2 has no
        // Name element, so its Name is empty, and Contacts gets no PII columns here.
        Assert.Equal(["Id", "Name", "ContactID", "EmailAddress", "FirstName", "LastName"], contacts.Headers);
        Assert.Equal("Alice & Co", contacts.Rows[0]["Name"]);
        Assert.Equal("", contacts.Rows[1]["Name"]);
        Assert.Empty(contacts.PiiColumns);

        var invoices = tables["Invoices"];
        // The nested Contact element becomes a ContactID column, and ContactName is added last
        // from the matching contact: its Name when present, otherwise first and last name joined
        // by a space, as with c2. Attachments and history are not invoice columns.
        Assert.Equal(["Id", "InvoiceNumber", "Total", "ContactID", "InvoiceLineItems", "ContactName"], invoices.Headers);
        Assert.Equal("""[{"Description":"Widget","Quantity":"2"}]""", invoices.Rows[0]["InvoiceLineItems"]);
        Assert.Equal(["Alice & Co", "Bob Smith"], invoices.Rows.Select(row => row["ContactName"]));
        // In Projects, Name and ContactName lead the headers and ProjectId comes last.
        Assert.Equal(["Name", "ContactName", "ContactID", "ProjectId"], tables["Projects"].Headers);
        Assert.Equal("Bob Smith", tables["Projects"].Rows[0]["ContactName"]);

        // Journals gain a Date column copied from JournalDate; each journal line carries its
        // parent's JournalNumber together with both Date and JournalDate.
        Assert.Equal("2024-03-01", tables["Journals"].Rows[0]["Date"]);
        var lines = tables["JournalLines"];
        Assert.Equal(["JournalNumber", "JournalLineID", "AccountCode", "Date", "JournalDate"], lines.Headers);
        Assert.Equal(["l1", "l2"], lines.Rows.Select(row => row["JournalLineID"]));
        Assert.All(lines.Rows, row => Assert.Equal("7", row["JournalNumber"]));

        // Attachment and history rows record the parent's section, Id and InvoiceNumber as
        // ParentSection, ParentId and ParentName; the history entries sit inside a wrapper element
        // of the same name.
        var attachment = tables["Attachments"].Rows.Single();
        Assert.Equal(("Invoices", "i1", "INV-1", "scan.pdf"),
            (attachment["ParentSection"], attachment["ParentId"], attachment["ParentName"], attachment["FileName"]));
        var history = tables["HistoryAndNotes"].Rows.Single();
        Assert.Equal(("Invoices", "INV-1", "Created", "Ann"),
            (history["ParentSection"], history["ParentName"], history["Changes"], history["User"]));
        // TaxNumber is the only PII column of the organisation table.
        Assert.Equal(["TaxNumber"], tables["OrganisationDetails"].PiiColumns);
    }

    [Fact]
    public void ImportAndScan_TakeEachSectionFromTheRootNotFromARecordNestingItsName()
    {
        // Invoice i1 nests Payments and Projects elements of its own; the expected p1, p2, r1, r2
        // rows and the counts show that import and scan both take only direct children of the root
        // as sections.
        const string xml = "<Backup><Invoices><Invoice><Id>i1</Id>"
            + "<Payments><Payment><PaymentID>n1</PaymentID></Payment></Payments>"
            + "<Projects><Project><ProjectId>n2</ProjectId></Project></Projects></Invoice></Invoices>"
            + "<Payments><Payment><PaymentID>p1</PaymentID></Payment><Payment><PaymentID>p2</PaymentID></Payment></Payments>"
            + "<Projects><Project><ProjectId>r1</ProjectId></Project><Project><ProjectId>r2</ProjectId></Project></Projects></Backup>";
        var service = new ReportImportService();
        var tables = service.ParseXmlToReportData(xml).Tables;

        Assert.Equal(["p1", "p2"], tables["Payments"].Rows.Select(row => row["PaymentID"]));
        Assert.Equal(["r1", "r2"], tables["Projects"].Rows.Select(row => row["ProjectId"]));
        Assert.Equal(
            [("Invoices", 1), ("Payments", 2), ("Projects", 2)],
            service.ScanXml(xml).Sections.Select(section => (section.Name, section.Count)));
    }

    [Fact]
    public async Task ImportXmlAsync_StreamsInputsAtTheThresholdIntoTheSameTables()
    {
        // A threshold of 0 sends even this small input down the streaming path, which must give
        // the same tables as the buffered string parse; only the sets of table names are compared,
        // not their order.
        var buffered = new ReportImportService().ParseXmlToReportData(Backup).Tables;
        var streamed = (await new ReportImportService(0).ImportXmlAsync(Utf8(Backup))).Tables;

        Assert.Equal(buffered.Keys.Order(), streamed.Keys.Order());
        foreach (var (name, table) in buffered)
        {
            Assert.Equal(table.Headers, streamed[name].Headers);
            // xUnit compares the row dictionaries entry by entry, so every cell value must match.
            Assert.Equal(table.Rows, streamed[name].Rows);
            Assert.Equal(table.PiiColumns, streamed[name].PiiColumns);
        }
    }

    [Fact]
    public void ScanXml_CountsSectionsRecordsAndAttachments()
    {
        var scan = new ReportImportService().ScanXml(Backup);

        Assert.True(scan.IsValidXml);
        Assert.Equal("Backup", scan.RootTag);
        // Scan keeps the raw tag name of the organisation section and marks it, like Projects, as
        // not known; JournalLines and HistoryAndNotes are counted from nested elements, while
        // attachments are not listed and only set HasAttachments.
        Assert.Equal(
            [("Contacts", 2, true), ("Invoices", 2, true), ("Journals", 1, true), ("JournalLines", 2, true),
             ("XeroOrganisation", 1, false), ("Projects", 1, false), ("HistoryAndNotes", 1, true)],
            scan.Sections.Select(section => (section.Name, section.Count, section.IsKnown)));
        // 10 is the sum of the listed counts: 2+2+1+2+1+1+1.
        Assert.Equal(10, scan.TotalRecords);
        Assert.True(scan.HasAttachments);
        // MissingSections holds expected sections absent from the file; HistoryAndNotes counts as
        // present even though it appears only nested.
        Assert.Contains("Accounts", scan.MissingSections);
        Assert.DoesNotContain("Invoices", scan.MissingSections);
        Assert.DoesNotContain("HistoryAndNotes", scan.MissingSections);
        Assert.False(scan.Partial);
    }

    /// <summary>
    /// Each input is rejected with a general error and a Hint line naming what the content looks
    /// like; the HTML page gets a different error message from the others.
    /// </summary>
    [Theory]
    [InlineData("{\"a\":1}", "File does not appear to contain XML data.", "File appears to be JSON, not XML")]
    [InlineData("\uFEFF<Backup/>", "File does not appear to contain XML data.", "UTF-8 BOM detected")]
    [InlineData("PK\u0003\u0004", "File does not appear to contain XML data.", "File appears to be a ZIP archive")]
    [InlineData("<!DOCTYPE html><html></html>", "No valid XML structure found.", "File appears to be an HTML page")]
    public void ScanXml_ExplainsInputThatIsNotABackup(string content, string error, string hint)
    {
        var scan = new ReportImportService().ScanXml(content);

        Assert.False(scan.IsValidXml);
        Assert.StartsWith(error, scan.ErrorMessage);
        Assert.StartsWith("Hint: " + hint, scan.Diagnostic);
        Assert.Empty(scan.Sections);
    }

    [Fact]
    public void ScanXml_RejectsABackupWithNoDataSections()
    {
        // Well-formed XML with no recognised section is still reported as invalid, but RootTag and
        // MissingSections are filled.
        var scan = new ReportImportService().ScanXml("<Backup><Empty></Empty></Backup>");

        Assert.False(scan.IsValidXml);
        Assert.Equal("The XML file does not contain any recognisable data sections.", scan.ErrorMessage);
        Assert.Equal("Backup", scan.RootTag);
        Assert.Contains("Contacts", scan.MissingSections);
    }

    [Fact]
    public void ScanXmlSlice_GivesTheRootTagOfAPartialFile()
    {
        var service = new ReportImportService();
        // The first 200 characters cut the sample mid-document; scanning that slice still reads
        // the root tag and marks the result Partial, and a non-XML slice gets the same hint as a
        // full scan.
        var slice = service.ScanXmlSlice(Backup[..200]);
        var notXml = service.ScanXmlSlice("PK\u0003\u0004");

        Assert.Equal((true, "Backup", true), (slice.IsValidXml, slice.RootTag, slice.Partial));
        Assert.Equal((false, true), (notXml.IsValidXml, notXml.Partial));
        Assert.StartsWith("Hint: File appears to be a ZIP archive", notXml.Diagnostic);
    }
}
