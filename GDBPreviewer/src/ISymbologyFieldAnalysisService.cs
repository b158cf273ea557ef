/*
 * Declares one cancellable asynchronous operation that turns a symbology analysis request into a
 * result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GdbSchemaParser;

internal interface ISymbologyFieldAnalysisService
{
    Task<SymbologyAnalysisResult> AnalyzeAsync(SymbologyAnalysisRequest request, CancellationToken cancellationToken);
}
