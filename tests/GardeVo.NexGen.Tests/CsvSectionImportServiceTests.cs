/*
 * Tests how CsvSectionImportService handles CSV exports. The section is taken from each file's
 * name. Line-item files are folded into their invoices as a JSON column and do not get a table of
 * their own. PII is masked both in columns and inside that JSON. Files that cannot be used are
 * reported one by one with an error.
 */
using GardeVo.NexGen.Import;

namespace GardeVo.NexGen.Tests;

public class CsvSectionImportServiceTests
{
    [Fact]
    public async Task ImportAsync_NestsLineItemsInTheirInvoices()
    {
        // The invoices file uses CRLF endings, quoted commas and doubled quotes, while the line
        // items use LF endings, so both line styles and standard CSV quoting are covered.
        var result = await new CsvSectionImportService().ImportAsync(
        [
            SectionImportInput.FromText("Invoices.csv",
                "InvoiceID,InvoiceNumber,Reference\r\ni1,INV-1,\"Smith, Jones\"\r\ni2,INV-2,\"Say \"\"hi\"\"\"\r\n"),
            SectionImportInput.FromText("invoice_line_items.csv",
                "InvoiceID,Description,Quantity\ni1,Widget,2\ni1,Gadget,1\n,Orphan,3\n"),
        ]);

        // Only the invoices file gets a result entry: Count is its 2 invoices, and LineItemCount
        // is 3 because the orphan row with a blank InvoiceID still counts.
        var file = result.Results.Single();
        Assert.Equal(("Invoices", 2, 3, null), (file.Section, file.Count, file.LineItemCount, file.Error));
        var invoices = result.Data.Tables["Invoices"];
        Assert.Equal(["InvoiceID", "InvoiceNumber", "Reference", "InvoiceLineItems"], invoices.Headers);
        Assert.Equal(["Smith, Jones", "Say \"hi\""], invoices.Rows.Select(row => row["Reference"]));
        // Nested items drop the InvoiceID join column and keep their other columns as JSON
        // strings; i2 has no items, so its cell is an empty string and not an empty array.
        Assert.Equal(
            """[{"Description":"Widget","Quantity":"2"},{"Description":"Gadget","Quantity":"1"}]""",
            invoices.Rows[0]["InvoiceLineItems"]);
        Assert.Equal("", invoices.Rows[1]["InvoiceLineItems"]);
        Assert.Single(result.Data.Tables);
    }

    [Fact]
    public async Task ImportAsync_MasksPiiInColumnsAndNestedLineItems()
    {
        // Lower-case file names still map to title-case section names such as Contacts and
        // Invoices.
        var result = await new CsvSectionImportService().ImportAsync(
        [
            SectionImportInput.FromText("contacts.csv", "ContactID,Name,EmailAddress,TaxNumber\nc1,Alice,a@x.com,\n"),
            SectionImportInput.FromText("invoices.csv", "InvoiceID,Reference\ni1,[draft]\n"),
            SectionImportInput.FromText("invoicelineitems.csv", "InvoiceID,Description,TaxNumber\ni1,Widget,12-345\ni1,Gadget,\n"),
        ]);

        var contacts = result.Data.Tables["Contacts"];
        // TaxNumber is a PII column even though its only value is blank; that blank stays blank
        // while the email becomes ***.
        Assert.Equal(["EmailAddress", "TaxNumber"], contacts.PiiColumns);
        Assert.Equal(
            new Dictionary<string, string> { ["ContactID"] = "c1", ["Name"] = "Alice", ["EmailAddress"] = "***", ["TaxNumber"] = "" },
            contacts.Rows.Single());
        var invoice = result.Data.Tables["Invoices"].Rows.Single();
        // [draft] starts with a bracket but does not parse as JSON, so masking returns it
        // unchanged.
        Assert.Equal("[draft]", invoice["Reference"]);
        Assert.Equal(
            """[{"Description":"Widget","TaxNumber":"***"},{"Description":"Gadget","TaxNumber":""}]""",
            invoice["InvoiceLineItems"]);
        // Masking inside nested items does not make InvoiceLineItems a PII column.
        Assert.Empty(result.Data.Tables["Invoices"].PiiColumns);
    }

    [Fact]
    public async Task ImportAsync_ReportsFilesItCannotImport()
    {
        // A header-only file is rejected as empty, and a name that maps to no section is rejected
        // even though it has a data row; both report Count 0 and add no table.
        var result = await new CsvSectionImportService().ImportAsync(
        [
            SectionImportInput.FromText("Accounts.csv", "Code,Name\n"),
            SectionImportInput.FromText("notes.csv", "Code,Name\n200,Sales\n"),
        ]);

        Assert.Equal(
            [("Accounts", 0, "Empty or invalid CSV"), ("notes", 0, "Could not infer section from file name")],
            result.Results.Select(file => (file.Section, file.Count, file.Error)));
        Assert.Empty(result.Data.Tables);
    }
}
