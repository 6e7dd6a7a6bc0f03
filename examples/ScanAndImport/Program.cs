// Scans an XML backup, then imports it and prints each table with its row count and headers.
using GardeVo.NexGen.Import;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: ScanAndImport <backup.xml>");
    return 2;
}

var service = new ReportImportService();
var scan = service.ScanXml(File.ReadAllText(args[0]));
Console.WriteLine($"Valid XML: {scan.IsValidXml}");
if (!scan.IsValidXml)
{
    Console.WriteLine(scan.ErrorMessage);
    if (scan.Diagnostic is not null)
        Console.WriteLine(scan.Diagnostic);
    return 1;
}

foreach (var section in scan.Sections)
    Console.WriteLine($"Section {section.Name}: {section.Count} records");

await using var stream = File.OpenRead(args[0]);
var report = await service.ImportXmlAsync(stream);
foreach (var (name, table) in report.Tables)
    Console.WriteLine($"Table {name}: {table.RowCount} rows; {string.Join(", ", table.Headers)}");
return 0;
