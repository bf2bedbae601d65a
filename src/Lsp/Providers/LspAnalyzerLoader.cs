namespace Mivalix.Lsp.Providers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using Mivalix.Assemblies;
    using UnityEngine;

    /// <summary>
    /// Discovers <see cref="ILspAnalyzer"/> plugins and runs them after every
    /// compile pass:
    /// - auto-discovery of built-ins plus every .dll in the plugin directories;
    /// - dedup of discovered types via a (Type.FullName) seen-set;
    /// - <see cref="RunAll"/> skips plugins quarantined earlier this session;
    /// - warnings are logged once per dedup key;
    /// - the returned list is the cached field;
    /// - UNISCRIPT_LSP_PLUGINS_DIR is honored.
    /// </summary>
    public static class LspAnalyzerLoader
    {
        /// <summary>
        /// Loaded once on first access to All and never reloaded. The quarantine and log-once sets
        /// also last for the whole process.
        /// </summary>
        private static List<ILspAnalyzer> _cached;
        private static readonly HashSet<string> _quarantined = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> _logged = new HashSet<string>(StringComparer.Ordinal);

        public static IReadOnlyList<ILspAnalyzer> All
        {
            get
            {
                if (_cached == null)
                    _cached = Load();
                return _cached;
            }
        }

        /// <summary>
        /// Returns the candidate plugin directories in priority order
        /// (env var → exe-shipped → user-data persistent path).
        /// </summary>
        public static IEnumerable<string> ResolveSearchDirs()
        {
            // The order of yields is the search priority. Because types are deduplicated by full
            // name, the first directory to provide a type keeps it.
            string envOverride = Environment.GetEnvironmentVariable("UNISCRIPT_LSP_PLUGINS_DIR");
            if (!string.IsNullOrEmpty(envOverride))
                yield return envOverride;

            string exeDir = AppContext.BaseDirectory;
            if (!string.IsNullOrEmpty(exeDir))
                yield return Path.Combine(exeDir, "lsp-plugins");

            string persistent = null;
            // persistentDataPath can throw when called outside Unity's main context, so failure
            // just skips that directory.
            try { persistent = Application.persistentDataPath; } catch { }
            if (!string.IsNullOrEmpty(persistent))
                yield return Path.Combine(persistent, "lsp-plugins");
        }

        private static List<ILspAnalyzer> Load()
        {
            var result = new List<ILspAnalyzer>();
            var seenTypes = new HashSet<string>(StringComparer.Ordinal);

            // Built-in analyzers shipped alongside the ILspAnalyzer interface.
            ScanAssemblyForAnalyzers(typeof(ILspAnalyzer).Assembly, "<built-in>", result, seenTypes);

            foreach (var dir in ResolveSearchDirs())
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                    continue;

                string[] dlls;
                try { dlls = Directory.GetFiles(dir, "*.dll"); }
                catch (Exception e)
                {
                    // Dedup the "couldn't read" diagnostic per directory.
                    LogOnce($"lsp-plugins-enum:{dir}", $"[LSP] could not enumerate {dir}: {e.Message}");
                    continue;
                }

                foreach (var dllPath in dlls)
                {
                    try
                    {
                        // LoadFrom keeps the assembly loaded for the process, even if it turns out
                        // to contain no analyzers.
                        var asm = Assembly.LoadFrom(dllPath);
                        ScanAssemblyForAnalyzers(asm, Path.GetFileName(dllPath), result, seenTypes);
                    }
                    catch (ReflectionTypeLoadException rtle)
                    {
                        LogOnce($"lsp-plugins-types:{dllPath}", $"[LSP] could not enumerate types in {dllPath}: {rtle.Message}");
                    }
                    catch (Exception e)
                    {
                        LogOnce($"lsp-plugins-load:{dllPath}", $"[LSP] could not load {dllPath}: {e.Message}");
                    }
                }
            }

            return result;
        }

        private static void ScanAssemblyForAnalyzers(Assembly asm, string sourceLabel, List<ILspAnalyzer> result, HashSet<string> seenTypes)
        {
            Type[] candidates;
            try { candidates = asm.GetTypes(); }
            catch (ReflectionTypeLoadException rtle)
            {
                // If any type fails to load, the whole assembly is skipped, including any types in
                // it that did load.
                LogOnce($"lsp-plugins-types:{sourceLabel}", $"[LSP] could not enumerate types in {sourceLabel}: {rtle.Message}");
                return;
            }

            foreach (var ct in candidates)
            {
                if (ct.IsAbstract || ct.IsInterface || !typeof(ILspAnalyzer).IsAssignableFrom(ct))
                    continue;
                // A type name is claimed before construction, so if its constructor fails, a later
                // copy with the same name is not tried either.
                if (!seenTypes.Add(ct.FullName))
                    continue; // duplicate registration guard
                try
                {
                    // Requires a public parameterless constructor. Any other shape falls into the
                    // ctor-failed log.
                    var inst = (ILspAnalyzer)Activator.CreateInstance(ct);
                    result.Add(inst);
                    UnityEngine.Debug.Log($"[LSP] analyzer loaded: {inst.Name} v{inst.Version} ({ct.FullName} from {sourceLabel})");
                }
                catch (Exception e)
                {
                    LogOnce($"lsp-plugins-ctor:{ct.FullName}", $"[LSP] analyzer ctor failed for {ct.FullName}: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Runs every loaded analyzer (skipping quarantined plugins) over the
        /// built context and merges their <see cref="ILspAnalyzer.Analyze"/>
        /// output into <paramref name="errorsByUri"/>.
        /// A plugin that throws is quarantined for the rest of the session and
        /// logged once; a null or empty result is skipped.
        /// </summary>
        public static void RunAll(
            LspAnalyzerContext ctx,
            Dictionary<string, List<StackInfo>> errorsByUri)
        {
            if (ctx == null || errorsByUri == null)
                return;

            var list = All;
            if (list.Count == 0)
                return;

            foreach (var a in list)
            {
                // Quarantine is keyed by the analyzer's Name, so two analyzers sharing a Name are
                // quarantined together.
                if (_quarantined.Contains(a.Name))
                    continue;

                List<StackInfo> diagList;
                try
                {
                    var diags = a.Analyze(ctx);
                    // The result is materialized inside the try, so an exception thrown by lazy
                    // enumeration also quarantines the plugin.
                    diagList = diags == null ? null : System.Linq.Enumerable.ToList(diags);
                }
                catch (Exception e)
                {
                    // Quarantine the throwing plugin for the rest of the
                    // session and log exactly once.
                    _quarantined.Add(a.Name);
                    LogOnce($"lsp-analyzer-throw:{a.Name}",
                        $"[LSP] analyzer '{a.Name}' threw and is quarantined: {e.Message}");
                    continue;
                }

                if (diagList == null || diagList.Count == 0)
                    continue;

                List<StackInfo> dst;
                // Diagnostics are appended to the list for the file, and a list is created only
                // when there is something to add.
                if (!errorsByUri.TryGetValue(ctx.Uri, out dst))
                {
                    dst = new List<StackInfo>();
                    errorsByUri[ctx.Uri] = dst;
                }
                dst.AddRange(diagList);
            }
        }

        /// <summary>
        /// Each key warns at most once per process, so repeated compiles do not flood the log.
        /// </summary>
        private static void LogOnce(string key, string message)
        {
            if (_logged.Add(key))
                UnityEngine.Debug.LogWarning(message);
        }
    }
}
