/*
 * Declares an asynchronous contract that turns an XML stream into report data.
 */
using GardeVo.NexGen.Core;

namespace GardeVo.NexGen.Import;

public interface IReportImportService
{
    Task<ReportData> ImportXmlAsync(Stream xmlStream, CancellationToken cancellationToken = default);
}
