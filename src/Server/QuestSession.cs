/*
 * Holds one game's quest catalog, giver directory, quest book and save file together, and keeps
 * them consistent across reloads and saves. Open creates the starter folder if needed, opens the
 * save, wires the NPC directory's delegates to the giver directory, reads the folder plus any
 * hub's outside sources, and builds the book on that catalog. Afterwards PollFolder compares the
 * folder, sets-file and outside stamps and calls Reload. Reload either swaps the new catalog into
 * the givers, book and store, or keeps the old one when a file fails to parse. Flush, Autosave and
 * Close share _savedRevision and _nextAutosave to decide when the store is written, and once
 * Closed is set nothing more is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QuestMod.Quests.Engine;

namespace QuestMod.Quests.Server
{
    // One open game. Owns the catalog and the book and keeps them together: after a
    // reload the book is re-pointed at the new catalog.
    internal sealed class QuestSession
    {
        /// <summary>
        /// Every flush, whether it succeeds or not, pushes the next autosave this many seconds past
        /// the flush time.
        /// </summary>
        internal const double AutosaveSeconds = 60.0;

        string _fingerprint;                   // was the folder changed under us; set in Open, refreshed by Reload
        bool _haveCatalog;                    // a first load has been done; until then a parse error is the whole story
        long _savedRevision;                  // book revision at the last completed flush
        /// <summary>
        /// The constructor sets it and each Flush moves it forward; Autosave writes nothing before
        /// it.
        /// </summary>
        DateTime _nextAutosave;
        readonly IClock _clock;

        /// <summary>
        /// Kept from Open so that every Reload resolves quests against the same index the first
        /// load used.
        /// </summary>
        readonly IGameIndex _index;

        internal readonly string QuestFolder;
        internal readonly string SavePath;
        internal readonly StoreFile Disk;
        internal readonly EngineQuestBook Book;
        internal readonly GiverDirectory Givers; // which quests each giver is offering just now; rebuilt on a reload
        internal readonly OutsideQuestRegistry Outside; // null when there is no hub
        internal readonly string SetsPath;
        internal readonly string SetsExamplePath;
        readonly Func<OutsideLimits> _limits;    // read at every load or reload; may be null
        /// <summary>
        /// Outside.Version as of the last load; OutsideChanged compares against it, and it stays 0
        /// without a hub.
        /// </summary>
        int _outsideSeen;
        int _givers;                             // the counter when lines were last fetched; see GiverNews

        internal LoadResult Last { get; private set; }
        string _setsStamp = "";                   // so a hand-made quest-sets.json is picked up without a reload
        internal string LastError { get; private set; }         // why the last save did not happen, if it did not
        internal bool Closed { get; private set; }              // set by Close; a closed session ignores any flush still in flight

        // Messages gathered while opening, for the caller to pass on.
        internal readonly List<string> Messages = new List<string>();

        /// <summary>
        /// Runs only from Open, after the first load, and takes the folder, sets-file and outside
        /// stamps now, so the first poll reports only edits made after opening.
        /// </summary>
        QuestSession(string questFolder, string savePath, StoreFile disk, IGameIndex index, IClock clock, EngineQuestBook book, LoadResult first,
                     GiverDirectory givers, OutsideQuestRegistry outside, Func<OutsideLimits> limits)
        {
            QuestFolder = questFolder; SavePath = savePath; Disk = disk; _index = index; _clock = clock;
            Book = book; Last = first; Givers = givers; Outside = outside; _limits = limits;
            SetsPath = ServeRules.SetsPathOf(questFolder);
            SetsExamplePath = ServeRules.SetsExamplePathOf(questFolder);
            // The hint checks the file at each call, so an example written or deleted later shows
            // up without a reload.
            givers.ExampleHint = () => File.Exists(SetsExamplePath) ? SetsExamplePath : null;
            _setsStamp = ServeRules.StampOf(SetsPath);
            _outsideSeen = outside != null ? outside.Version : 0;
            _haveCatalog = true;                  // the first load happened in Open, messages and all
            // Starting from the book's current revision means a freshly opened session writes
            // nothing until the book moves or a flush is forced.
            _savedRevision = book.Revision;
            _nextAutosave = clock.UtcNow.AddSeconds(AutosaveSeconds);
            _fingerprint = ServeRules.Fingerprint(questFolder);
        }

        // Opens the game's save and loads its quests. First use of a world: creates
        // QuestFolder with the starter quests. Later: loads what is there and restores the book.
        // clock defaults to the wall clock.
        internal static QuestSession Open(string questFolder, string savePath, string worldName, long worldUid,
                                          Func<NpcDirectory, IGameIndex> indexFor, IClock clock, IRandom random, EngineOptions options,
                                          GiverHub hub = null, Func<OutsideLimits> limits = null)
        {
            clock = clock ?? SystemClock.Instance;
            List<string> messages = new List<string>();
            // EnsureStarter returns true only when it wrote the starter quests, and only then is
            // the sets example tried. A false with trouble set becomes a warning but does not stop
            // the open.
            if (ServeRules.EnsureStarter(questFolder, ServeRules.StarterText(), out string trouble))
            {
                messages.Add("the quest folder did not exist: wrote the starter quests to " + questFolder);
                if (ServeRules.EnsureSetsExample(questFolder, ServeRules.SetsExampleText(), out string setHelp))
                    messages.Add("wrote an example of quest-sets.json to " + ServeRules.SetsExamplePathOf(questFolder));
                else if (setHelp != null)
                    messages.Add("WARNING: " + setHelp);
            }
            else if (trouble != null)
                messages.Add("WARNING: " + trouble);

            StoreFile disk = StoreFile.Open(savePath, worldName, worldUid, clock.UtcNow);
            foreach (string m in disk.Messages)
                messages.Add(m.StartsWith("READ-ONLY", StringComparison.Ordinal) ? "ERROR: " + m : m);

            NpcDirectory directory = new NpcDirectory(disk.Store);
            GiverDirectory givers = new GiverDirectory(hub != null ? hub.Givers : new GiverRegistry(),
                                                       hub != null ? hub.Areas : null);
            // These lambdas capture givers and read it at call time, so the directory sees
            // whatever catalog and sets Reload later installs in the same GiverDirectory.
            directory.Compiled = () => givers.Resolved();
            directory.OpenSets = () => givers.OpenSets;
            directory.SetAt = (x, z) => givers.SetAt(x, z);
            directory.LivePosition = id => givers.Live(id);
            if (hub != null) hub.Givers.AskAgain();
            IGameIndex index = indexFor(directory);
            // The first load is applied even if a file failed to parse; only Reload falls back to
            // a previous catalog, and there is none yet.
            LoadResult first = Read(questFolder, index, hub != null ? hub.Outside : null, limits);
            givers.SetCatalog(first.Catalog);
            givers.SetSets(ReadSets(ServeRules.SetsPathOf(questFolder)));
            EngineQuestBook book = new EngineQuestBook(first.Catalog, disk.Store, clock, random, options, directory) { DirectoryVersion = () => givers.Version };
            // Stamps the store with the revision of the catalog the book was built on; Reload
            // restamps it whenever it swaps catalogs.
            disk.Store.CatalogRev = first.Catalog.Revision;

            QuestSession session = new QuestSession(questFolder, savePath, disk, index, clock, book, first, givers, hub != null ? hub.Outside : null, limits);
            session.Messages.AddRange(messages);
            // Messages end up ordered as starter and save messages, then the load summary, then
            // the givers' news, which also records the giver counter for GiversMoved.
            session.Messages.Add(Summarize(first, "the quest folder " + questFolder));
            session.Messages.AddRange(session.GiverNews());
            return session;
        }

        // Reads the folder, adds the outside sources and applies the outside rules to the catalog.
        static LoadResult Read(string folder, IGameIndex index, OutsideQuestRegistry outside, Func<OutsideLimits> limits)
        {
            List<QuestSource> sources = QuestLoader.ReadFolder(folder, 1, "quests");
            // The limits delegate is called once per load, and the same value both filters the
            // outside sources and drives OutsideRules; without a delegate, default limits apply.
            OutsideLimits lim = limits != null ? limits() : new OutsideLimits();
            System.Collections.Generic.Dictionary<string, string> prefixes = outside != null ? outside.Prefixes()
                                                        : new System.Collections.Generic.Dictionary<string, string>();
            // Outside sources come after the folder's own, and the prefixes map stays empty when
            // there is no registry.
            if (outside != null) sources.AddRange(outside.Sources(lim));
            return QuestLoader.Load(sources, index, catalog => OutsideRules.Apply(catalog, prefixes, lim));
        }

        static SetFile ReadSets(string path)
        {
            try
            {
                // A missing file yields a NotThere set file rather than an error. Any exception
                // while reading or parsing becomes a Broken set file instead of failing the load
                // or reload.
                if (!File.Exists(path)) return SetFile.NotThere(Path.GetFileName(path));
                return SetFile.Parse(File.ReadAllText(path, System.Text.Encoding.UTF8), Path.GetFileName(path));
            }
            catch (Exception e)
            {
                SetFile bad = new SetFile { Broken = true, Name = Path.GetFileName(path) };
                bad.Messages.Add(bad.Name + " could not be read: " + e.Message + ". No set is mapped until it can be, so every set is offered by every giver of its jobs, wherever they stand.");
                return bad;
            }
        }

        // The givers' new messages plus the load line, if any; remembers the giver counter.
        internal List<string> GiverNews()
        {
            List<string> out_ = new List<string>(Givers.NewMessages());
            string set = Givers.LoadLine(Disk.Store);
            if (set != null) out_.Add(set);
            // Recording the counter here keeps GiversMoved false until the giver directory's
            // Version moves again.
            _givers = Givers.Version;
            return out_;
        }

        // Has a set gone quiet, or come back, since GiverNews last ran? This and GiverNews
        // share the counter.
        internal bool GiversMoved() => Givers.Version != _givers;

        internal static string Summarize(LoadResult r, string what)
        {
            // With 3 quests, 2 enabled, 1 giver, no problems and revision 4, the line reads
            // "catalog: 3 quests (2 on), 1 givers, 0 errors, 0 warnings (rev 4)", with "; quests
            // by ..." added only when CreditSummary is non-empty.
            string ours = r.Catalog.CreditSummary();
            return $"{what}: {r.Summary.Quests} quests ({r.Summary.Enabled} on), {r.Summary.Givers} givers, "
                 + $"{r.Summary.Errors} errors, {r.Summary.Warnings} warnings (rev {r.Catalog.Revision})"
                 + (ours.Length > 0 ? "; quests by " + ours : "");
        }

        /// <summary>
        /// Each check compares a stored stamp with a fresh one by ordinal comparison;
        /// OutsideChanged is false whenever there is no hub.
        /// </summary>
        internal bool FolderChanged() => !string.Equals(_fingerprint, ServeRules.Fingerprint(QuestFolder), StringComparison.Ordinal);
        internal bool SetsChanged() => !string.Equals(_setsStamp, ServeRules.StampOf(SetsPath), StringComparison.Ordinal);
        internal bool OutsideChanged() => Outside != null && Outside.Version != _outsideSeen;

        // Re-reads the folder. On a broken file the running catalogue STAYS.
        internal ReloadResult Reload()
        {
            // Stamps are retaken before reading, and they stay taken when the old catalog is kept.
            // A broken file is therefore not re-read on every poll, only after its next edit, and
            // an edit made during the read is caught by the following poll.
            _fingerprint = ServeRules.Fingerprint(QuestFolder);
            _setsStamp = ServeRules.StampOf(SetsPath);
            _outsideSeen = Outside != null ? Outside.Version : 0;
            Givers.Registry.AskAgain();
            LoadResult next = Read(QuestFolder, _index, Outside, _limits);
            ReloadResult result = new ReloadResult { Load = next, Summary = Summarize(next, "catalog") };
            // The constructor sets _haveCatalog, so in a session a parse failure returns here with
            // the book, givers and store untouched and Last still holding the previous load.
            if (next.ParseFailed && _haveCatalog)
            {
                result.KeptOld = true;
                result.Summary = "a quest file is not valid JSON, so the previous catalog stays. " + result.Summary;
                return result;
            }
            // Givers get the new catalog and sets first, then the book, then the store's revision
            // stamp, and Last changes only once all of them are in place.
            Givers.SetCatalog(next.Catalog);
            Givers.SetSets(ReadSets(SetsPath));
            Book.ReplaceCatalog(next.Catalog);
            Disk.Store.CatalogRev = next.Catalog.Revision;
            Last = next;
            result.Applied = true;
            // Messages are set only on an applied reload; a kept-old result returns before this
            // point.
            result.Messages = GiverNews();
            return result;
        }

        // Called on the game's update tick. null when neither the folder, the sets file nor the outside quests moved.
        internal ReloadResult PollFolder()
        {
            // The stamp comparisons come first, so a full read happens only when one of the three
            // sources moved.
            if (!FolderChanged() && !SetsChanged() && !OutsideChanged()) return null;
            return Reload();
        }

        // Any call that changes something calls this to say so.
        internal void MarkChanged() => Book.Touch();

        // Writes the file when the book has moved since the last write; does nothing
        // otherwise, so it is safe to call from the autosave, from Stop and whenever
        // something asks. force writes even when the revision has not moved.
        internal bool Flush(bool force)
        {
            // A closed session reports success without writing, so calls arriving after Close
            // neither write nor report failure.
            if (Closed) return true;
            if (!force && Book.Revision == _savedRevision) return true;
            long revision = Book.Revision;                // what this save reckons to have saved - read BEFORE the write
            DateTime now = _clock.UtcNow;
            // The next autosave moves even when the save fails, so a failing disk is retried once
            // per interval rather than on every tick.
            _nextAutosave = now.AddSeconds(AutosaveSeconds);
            bool ok = Disk.Save(now, out string trouble);
            if (ok)
            {
                // Example: revision 7 is read, the book moves to 8 during the save, and
                // _savedRevision becomes 7, so the next flush still writes the change that made
                // revision 8.
                _savedRevision = revision;
                LastError = null;
            }
            else LastError = trouble;
            return ok;
        }

        // Saves when the book has moved and the autosave interval has passed.
        internal bool Autosave()
        {
            // Example: a flush at second 0 sets the next autosave to second 60, and a change at
            // second 10 is written by the first call at or after second 60. When there is nothing
            // to do, it returns true.
            if (Closed || Book.Revision == _savedRevision || _clock.UtcNow < _nextAutosave) return true;
            return Flush(false);
        }

        internal bool Close()
        {
            if (Closed) return true;
            // Close forces a write even when nothing moved and returns that write's result.
            bool ok = Flush(true);
            Closed = true;      // always: the store belongs to this session and no other will ever write it
            return ok;
        }
    }
}
