namespace Mivalix.Lsp.Providers
{
    /// <summary>
    /// Per-file payload fed into every <see cref="ILspAnalyzer"/>.
    ///
    /// One instance per analyzed user script — built by
    /// <see cref="LspAnalyzerPipeline.EnrichWithAnalyzers"/> only when at least
    /// one plugin is registered. Plugins treat it as read-only by convention.
    /// </summary>
    public sealed class LspAnalyzerContext
    {
        /// <summary>Source file URI as the LSP client sent it.</summary>
        public string Uri;
        /// <summary>Resolved on-disk mirror path (may differ from <see cref="Uri"/>).</summary>
        public string MirrorPath;
        /// <summary>Project item id of the script.</summary>
        public string ProjectItemId;
        /// <summary>Full file contents at the time of this analyzer run.</summary>
        public string Source;
        /// <summary>Front-end compile result for the entire workspace.</summary>
        public LspCompiler.CompileResult CompileResult;
    }
}
