namespace GardeVo.NexGen.Import;

using System.Text.Json;
using System.Text.Json.Nodes;
using GardeVo.NexGen.Core;

public sealed partial class CsvSectionImportService
{
    /// <summary>
    /// The headers found in PiiFields become the table's PII columns, in header order.
    /// </summary>
    private static TableData BuildTable(List<string> headers, List<Dictionary<string, string>> rows) =>
        new()
        {
            Headers = headers,
            Rows = rows.Cast<IReadOnlyDictionary<string, string>>().ToList(),
            PiiColumns = headers.Where(PiiFields.Contains).ToList()
        };

    private static class PiiFieldPolicy
    {
        private const string Mask = "***";

        /// <summary>
        /// Returns new tables in which every non-blank value of a PII column is masked, and so is
        /// every non-blank value under a PII field name inside a cell holding a JSON array of
        /// objects. Blank values, headers, row order and PII columns are kept.
        /// </summary>
        public static ReportData Apply(ReportData data) =>
            new()
            {
                Tables = data.Tables.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value with
                    {
                        Rows = pair.Value.Rows
                            .Select(row => (IReadOnlyDictionary<string, string>)row.ToDictionary(
                                cell => cell.Key,
                                cell => pair.Value.PiiColumns.Contains(cell.Key)
                                    ? MaskValue(cell.Value)
                                    : MaskNestedItems(cell.Value),
                                StringComparer.Ordinal))
                            .ToList()
                    },
                    StringComparer.Ordinal)
            };

        private static string MaskValue(string value) =>
            string.IsNullOrWhiteSpace(value) ? value : Mask;

        private static string MaskNestedItems(string value)
        {
            if (!value.StartsWith('['))
            {
                return value;
            }

            JsonNode? node;
            try
            {
                node = JsonNode.Parse(value);
            }
            catch (JsonException)
            {
                return value;
            }

            if (node is not JsonArray items || !items.All(item => item is JsonObject))
            {
                return value;
            }

            foreach (var item in items.Cast<JsonObject>())
            {
                foreach (var (key, field) in item.ToList())
                {
                    if (PiiFields.Contains(key) && !string.IsNullOrWhiteSpace(field?.ToString()))
                    {
                        item[key] = Mask;
                    }
                }
            }

            return items.ToJsonString();
        }
    }
}
