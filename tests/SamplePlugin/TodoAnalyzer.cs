using System.Collections.Generic;
using Mivalix.Assemblies;
using Mivalix.Lsp;
using Mivalix.Lsp.Providers;

namespace SamplePlugin
{
    /// <summary>Warns at every "TODO" in a script.</summary>
    public sealed class TodoAnalyzer : ILspAnalyzer
    {
        public string Name => "todo";
        public string Version => "1.0";

        public IEnumerable<StackInfo> Analyze(LspAnalyzerContext ctx)
        {
            // Built once so that each match converts its offset through the same index.
            var lines = new LineIndex(ctx.Source);
            for (int at = ctx.Source.IndexOf("TODO"); at >= 0; at = ctx.Source.IndexOf("TODO", at + 4))
            {
                lines.OffsetToPosition(at, out int line, out int column);
                // A match at offset 10 reports offsets 10 and 14.
                yield return new StackInfo(null, "[LSP-WARN] TODO left in " + ctx.ProjectItemId, line, column, at, at + 4);
            }
        }
    }
}
