/*
 * Contract for a pluggable analyzer with a name and a version, whose Analyze yields StackInfo
 * results for a context.
 */
using System.Collections.Generic;
using Mivalix.Assemblies;

namespace Mivalix.Lsp.Providers
{
    /// <summary>Analisador externo plugável.</summary>
    public interface ILspAnalyzer
    {
        string Name { get; }
        string Version { get; }
        IEnumerable<StackInfo> Analyze(LspAnalyzerContext ctx);
    }
}
