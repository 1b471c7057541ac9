/*
 * Reads quest files from a folder into named sources and runs sources through compilation, an
 * optional hook, validation against the game index and the client-copy build, gathering the
 * catalog, summary, client text and a syntax-failure flag in one result. The diagnostics list
 * filled by compilation stays on the catalog, which the result exposes directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace QuestMod.Quests.Engine
{
    internal sealed class LoadResult
    {
        internal Catalog Catalog;
        /// <summary>
        /// Read through the catalog, so it is only valid once Catalog is set.
        /// </summary>
        internal DiagnosticList Diagnostics { get { return Catalog.Diagnostics; } }
        internal Validator.Summary Summary;
        internal string ClientJson = "";
        /// <summary>
        /// True when compilation counted any syntax errors; validation and the client build still
        /// run.
        /// </summary>
        internal bool ParseFailed;
    }

    internal static class QuestLoader
    {
        // The whole pipeline in order; afterCompile sees the compiled catalog before it is validated.
        internal static LoadResult Load(IEnumerable<QuestSource> sources, IGameIndex index, Action<Catalog> afterCompile = null)
        {
            var list = new DiagnosticList();
            Catalog catalog = CatalogCompiler.Compile(sources, list);
            // The hook can change the catalog before validation and the client build see it.
            if (afterCompile != null) afterCompile(catalog);
            Validator.Summary summary = Validator.Validate(catalog, index);
            string json = ClientCatalog.Build(catalog);
            return new LoadResult { Catalog = catalog, Summary = summary, ClientJson = json, ParseFailed = catalog.SyntaxErrors > 0 };
        }

        // Reads every .json file under a folder, recursively, in a stable order. Subfolders are purely for organisation.
        internal static List<QuestSource> ReadFolder(string folder, int layer, string label)
        {
            var result = new List<QuestSource>();
            // A missing or empty folder yields no sources rather than an error.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return result;
            var files = new List<string>();
            foreach (string f in Directory.GetFiles(Path.GetFullPath(folder), "*.json", SearchOption.AllDirectories))
                if (f.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) files.Add(f);
            // Ordinal sorting gives the same order on every machine and culture.
            files.Sort(StringComparer.Ordinal);
            // The root ends in exactly one separator, so stripping it leaves a path relative to
            // the folder; paths that do not start with it are kept whole.
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (string file in files)
            {
                string name = file.StartsWith(root, StringComparison.Ordinal) ? file.Substring(root.Length) : file;
                string text;
                try { text = File.ReadAllText(file, Encoding.UTF8); }
                catch (Exception e) { text = "// could not read: " + e.Message.Replace('\r', ' ').Replace('\n', ' ') + "\n]"; }
                result.Add(new QuestSource((string.IsNullOrEmpty(label) ? "" : label + "/") + name.Replace('\\', '/'), text, layer));
            }
            return result;
        }
    }
}
