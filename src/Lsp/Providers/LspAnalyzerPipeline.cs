namespace Mivalix.Lsp.Providers
{
    /// <summary>
    /// Walks every <see cref="LspWorkspace.ScriptEntry"/> (framework entries
    /// skipped — plugins analyze user code only) and runs the loaded analyzers,
    /// merging their diagnostics into the compile result.
    /// </summary>
    public static class LspAnalyzerPipeline
    {
        public static void EnrichWithAnalyzers(
            LspCompiler.CompileResult result,
            LspWorkspace workspace,
            LspDocumentManager documents)
        {
            // Framework entries are skipped. Each remaining user file gets its own context that
            // shares the same compile result.
            if (result == null || workspace == null)
                return;

            // Cheapest possible no-plugin gate — avoids per-file iteration.
            if (LspAnalyzerLoader.All.Count == 0)
                return;

            foreach (var entry in workspace.AllEntries)
            {
                if (entry == null || entry.IsFramework)
                    continue;

                // Open docs use the on-buffer text; saved docs use the
                // workspace content.
                string snapshot;
                // Using the open buffer keeps plugin diagnostics in line with unsaved edits. A
                // null text becomes an empty string, so Source is never null.
                var doc = documents?.Get(entry.Uri);
                if (doc != null)
                    snapshot = doc.Text ?? string.Empty;
                else
                    snapshot = entry.Content ?? string.Empty;

                var ctx = new LspAnalyzerContext
                {
                    Uri = entry.Uri,
                    MirrorPath = entry.MirrorPath,
                    ProjectItemId = entry.ProjectItemId,
                    Source = snapshot,
                    CompileResult = result,
                };
                LspAnalyzerLoader.RunAll(ctx, result.ErrorsByUri);
            }
        }
    }
}
