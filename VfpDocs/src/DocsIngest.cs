/*
 * Loads one documentation source into a SQLite database under a named edition and returns an
 * IngestReport describing it. Run checks that the edition exists and fits the reader's kind. It
 * then tries a cheap path: when the reader's quick hash equals the latest stored sha256 for that
 * edition and kind, the report is rebuilt from the database without opening the source. Otherwise
 * the source is opened and described, and if its sha256 is new, the writer chosen by which
 * SourceData field is set runs inside one transaction; any matching plans are computed before that
 * transaction opens. Each writer adds a sources row and then drops the older sources rows of the
 * same edition and kind. After a write, counts and diagnostics are read back, the FTS tables are
 * optimized and the file is vacuumed.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;

namespace VfpDocs;

/// <summary>Ingesta de fuentes en la base común.</summary>
public static class DocsIngest
{
    /// <summary>
    /// Values stored in IngestReport.Status; only Ingested makes Run optimize the FTS tables and
    /// VACUUM the file.
    /// </summary>
    public const string Ingested = "ingested";
    public const string Unchanged = "unchanged";

    /// <summary>
    /// Validation runs in this order: edition, then reader kind against edition, then the cheap
    /// hash path, then the full read. Every rejection and any failure while writing surfaces as an
    /// IngestException.
    /// </summary>
    public static IngestReport Run(string db, string fuente, string edicion,
        ISourceReader lector, IngestOptions opciones)
    {
        // Timing covers both paths; DurationMs is set just before each return.
        var sw = Stopwatch.StartNew();
        // The full path is used for the existence checks, the reported DatabasePath, the folder
        // creation and the final file size.
        string ruta = Path.GetFullPath(db);
        // Runs before anything is opened for writing, so an unknown edition never creates or
        // touches the database file.
        CheckEdition(ruta, edicion);
        // Cada fuente de vfpa solo vale donde vale su texto: el readme de la
        // LCK es de la lína de 64 bits; Examples.dbf, idéntico en todas.
        if (lector.Kind == "lck" && edicion != "vfpa-x64")
            throw new IngestException("unknown_edition",
                "the readme of the Library Construction Kit goes to vfpa-x64, not to '" + edicion + "'",
                "Pass --edition vfpa-x64.");
        if (lector.Kind == "api-examples" && edicion != "vfp9")
            throw new IngestException("unknown_edition",
                "Samples\\API\\examples.dbf goes to vfp9, not to '" + edicion + "'",
                "Pass --edition vfp9: the copies of VFP Advanced are the same file.");
        // Las dos lecturas de vfpa separadas: 32 y 64 bits sirven ambas,
        // pero cada línea lleva su propio texto.
        if (lector.Kind == "history" && !HistoryText.Lines().Contains(edicion))
            throw new IngestException("unknown_edition",
                "a history.txt goes to the edition of its line, vfpa-x86 or vfpa-x64, not to '" + edicion + "'",
                "Pass --edition vfpa-x86 for the 32-bit history.txt or --edition vfpa-x64 for the 64-bit one.");
        // sha256 sin leer el fuente entero si la base no ha cambiado: cada
        // lector elige su criterio.
        string rapido = lector.QuickHash(fuente);
        // The cheap path needs a quick hash from the reader and an existing file, because
        // UnchangedFromDatabase opens the database read-only.
        if (rapido != null && File.Exists(ruta))
        {
            // Null means the stored hash differs or is absent; control falls through to the full
            // read below.
            IngestReport antes = UnchangedFromDatabase(ruta, fuente, edicion, lector.Kind, rapido);
            // The cheap report returns early with Vacuumed left unset and without the source ever
            // being opened.
            if (antes != null) { antes.DurationMs = sw.ElapsedMilliseconds; return antes; }
        }
        using SourceData f = lector.Open(fuente);
        // Path, kind, sha256 and license come from the opened source rather than from the
        // arguments.
        var r = new IngestReport();
        r.Edition = edicion; r.SourcePath = f.Path; r.SourceKind = f.Kind;
        r.Sha256 = f.Sha256; r.License = f.License; r.DatabasePath = ruta;
        // At most one writer runs, chosen in this order: apiex, lck, header, history, terms,
        // notes, else help content. The same order is repeated in the report chain below and the
        // writer chain inside the transaction.
        bool terms = f.Terms != null, notes = f.Notes != null,
             history = f.History != null, lck = f.Lck != null, header = f.Header != null,
             apiex = f.ApiExamples != null;
        // Las dos fuentes de muestras emiten su propio informe: el de los
        // recursos, los recuentos; el de los ejemplos, el acierto mínimo.
        if (apiex) r.ApiExamples = f.ApiExamples;
        else if (lck) r.Lck = f.Lck;
        else if (header) { r.ResourceUri = HeaderSourceReader.Uri(Path.GetFileName(f.Path), edicion); r.ResourceBytes = f.Header.Length; }
        else if (history) r.History = f.History;
        else if (terms) { r.TermEntries = f.Terms.Count; r.TermCount = f.Terms.Sum(e => e.Terms.Count); }
        else if (notes) { r.NoteCount = f.Notes.Count; r.NoteSymbolCount = f.Notes.Sum(n => n.Symbols.Count); }
        else Describe(f.Content, r);
        // GetDirectoryName is empty for a bare file name, so the folder is created only when there
        // is one; ReadWriteCreate makes the file but not missing folders.
        string carpeta = Path.GetDirectoryName(ruta);
        if (!string.IsNullOrEmpty(carpeta)) Directory.CreateDirectory(carpeta);
        using (SqliteConnection con = DocsSchema.Open(ruta, SqliteOpenMode.ReadWriteCreate))
        {
            // Create runs on every full ingest, including the first one against a new file.
            DocsSchema.Create(con);
            // A second check uses the full sha256 of the opened source. It catches readers with no
            // quick hash and databases that did not exist when the cheap path was tried.
            if (CurrentHash(con, edicion, f.Kind) == f.Sha256)
            {
                r.Status = Unchanged;
                // Only help-topic sources report Unchanged here, as the number of topics already
                // stored for the edition.
                if (!terms && !notes && !history && !lck && !header && !apiex) r.Unchanged = Count(con, "topics", edicion);
            }
            else
            {
                r.Status = Ingested;
                // Toda la escritura de una edición en una transacción: si algo
                // falla a mitad, no queda ninguna tabla cambiada.
                HistoryPlan plan = null;
                // The history, LCK and API-examples plans read the database before the transaction
                // begins. The writers then only apply them.
                if (history) plan = HistoryLayer.Plan(con, edicion, f.History.Entries);
                LckPlan lckplan = lck ? LckLayer.Plan(con, f.Lck) : null;
                // El emparejamiento se calcula antes de abrir la transacción:
                // resuelve concepto a concepto contra la base, no escribe.
                List<ApiExampleMatch> apiplan = apiex ? ApiExamplesLayer.Plan(con, f.ApiExamples) : null;
                using (SqliteTransaction tx = con.BeginTransaction())
                {
                    try
                    {
                        // Each writer inserts its own sources row and removes the older ones, so a
                        // rollback also restores the previous sources row.
                        if (apiex) WriteApiExamples(con, tx, edicion, f, apiplan);
                        else if (lck) WriteLayer(con, tx, edicion, f, lckplan);
                        else if (header) WriteLayer(con, tx, edicion, f, null);
                        else if (history) WriteHistory(con, tx, edicion, f, plan);
                        else if (terms) WriteTerms(con, tx, edicion, f);
                        else if (notes) WriteNotes(con, tx, edicion, f);
                        else Write(con, tx, edicion, f, r, opciones);
                        // Nothing written by the writer is visible to other connections until this
                        // commit.
                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        // Rollback comes first so the database is back to its previous state
                        // before the error leaves Run.
                        tx.Rollback();
                        // An IngestException passes through unchanged. Anything else is wrapped as
                        // ingest_failed with the original kept as the inner exception, including
                        // the simulated failure from IngestOptions.FailAfterTopics.
                        if (ex is IngestException) throw;
                        throw new IngestException("ingest_failed",
                            "the ingestion failed and the database was left as it was: " + ex.Message,
                            "Check the source and the database file, and run the ingestion again.", ex);
                    }
                }
            }
            // Counts are taken after the write or after the unchanged check, so they reflect the
            // committed state of every edition and FTS table.
            foreach (string t in DocsSchema.EditionTables()) r.Tables[t] = Count(con, t, edicion);
            foreach (string t in DocsSchema.FtsTables()) r.Tables[t] = Count(con, t, edicion);
            // The diagnostics read the stored rows, which is why the cheap path can reuse the same
            // methods.
            if (terms) DescribeTerms(con, edicion, r);
            if (notes) DescribeNotes(con, edicion, r);
            if (history) DescribeHistory(con, r);
            if (lck) DescribeLck(con, r);
            if (apiex) DescribeApiExamples(con, r);
            // The optimize insert is the FTS5 command form: the table's own name as the column,
            // with 'optimize' as the value. It merges that index's segments.
            if (r.Status == Ingested)
            {
                foreach (string t in DocsSchema.FtsTables())
                    DocsSchema.Exec(con, null, "INSERT INTO " + t + "(" + t + ") VALUES ('optimize')");
                // VACUUM cannot run inside an open transaction, so it comes after the transaction
                // has been committed and disposed. Its result shows up in DatabaseBytes below.
                DocsSchema.Exec(con, null, "VACUUM");
                r.Vacuumed = true;
            }
        }
        r.DurationMs = sw.ElapsedMilliseconds;
        // The size is measured after VACUUM so the report shows the compacted file.
        r.DatabaseBytes = new FileInfo(ruta).Length;
        return r;
    }

    /// <summary>
    /// La ruta barata cuando el fuente no ha cambiado: se respondió antes de
    /// abrir el fuente, y el informe se construye de lo que ya está skrito. Null si
    /// el sha256 del quickHash no casa con el último de aquella fuente.
    /// </summary>
    private static IngestReport UnchangedFromDatabase(string rutaDb, string fuente, string edicion,
        string kind, string hash)
    {
        // A read-only connection: the cheap path never modifies the database.
        using (SqliteConnection con = DocsSchema.Open(rutaDb, SqliteOpenMode.ReadOnly))
        {
            // DocsSchema.Check runs before any query on this connection.
            DocsSchema.Check(con);
            // The newest stored sha256 for this edition and kind must equal the quick hash;
            // otherwise null sends Run down the full path.
            if (CurrentHash(con, edicion, kind) != hash) return null;
            var r = new IngestReport();
            r.Status = Unchanged; r.ReadFromDatabase = true;
            // SourcePath is the full path of the argument here, whereas the full path reports the
            // reader's SourceData.Path.
            r.Edition = edicion; r.SourcePath = Path.GetFullPath(fuente);
            r.SourceKind = kind; r.Sha256 = hash; r.DatabasePath = rutaDb;
            // The license comes from the same newest sources row, picked by the same id DESC
            // ordering as CurrentHash.
            r.License = Convert.ToString(new Sql(con, null, "SELECT license FROM sources WHERE edition = $1 AND kind = $2 ORDER BY id DESC LIMIT 1").Scalar(edicion, kind));
            foreach (string t in DocsSchema.EditionTables()) r.Tables[t] = Count(con, t, edicion);
            foreach (string t in DocsSchema.FtsTables()) r.Tables[t] = Count(con, t, edicion);
            r.DatabaseBytes = new FileInfo(rutaDb).Length;
            // The report's Is* properties choose which section to rebuild, in place of the
            // SourceData fields used by Run.
            if (r.IsTerms)
            {
                // Entries are counted as distinct (name, kind, title) triples in terms, and terms
                // as all rows of that table for the edition.
                r.TermEntries = Convert.ToInt32(new Sql(con, null, "SELECT count(*) FROM (SELECT DISTINCT name, kind, title FROM terms WHERE edition = $1)").Scalar(edicion));
                r.TermCount = r.Tables["terms"];
                DescribeTerms(con, edicion, r);
            }
            else if (r.IsNotes)
            {
                // Notes and their symbols are the row counts of the two tables already gathered in
                // Tables.
                r.NoteCount = r.Tables["notes"];
                r.NoteSymbolCount = r.Tables["note_symbols"];
                DescribeNotes(con, edicion, r);
            }
            else if (r.IsLck)
            {
                // El informe de la LCK se rehace desde su fuente.
                string ruta = Path.GetFullPath(fuente);
                // The LCK report is parsed again from the source text read as Latin-1, so this
                // branch still reads the source file.
                r.Lck = LckSourceReader.Parse(File.ReadAllText(ruta, System.Text.Encoding.Latin1), ruta);
                DescribeLck(con, r);
            }
            else if (r.IsApiExamples)
            {
                DescribeApiExamples(con, r);
            }
            else if (r.IsHeader)
            {
                r.ResourceUri = HeaderSourceReader.Uri(Path.GetFileName(fuente), edicion);
                // ResourceBytes is the stored bytes column of the resource row whose uri
                // HeaderSourceReader.Uri builds from the file name and edition.
                r.ResourceBytes = Convert.ToInt32(new Sql(con, null, "SELECT bytes FROM resources WHERE uri = $1").Scalar(r.ResourceUri));
            }
            else if (r.IsHistory)
            {
                // El informe de las dos capas de history.txt se rehace desde su
                // fuente.
                string ruta = Path.GetFullPath(fuente);
                // History is re-parsed from Latin-1 text, like the LCK branch.
                r.History = HistorySourceReader.Parse(File.ReadAllText(ruta, System.Text.Encoding.Latin1), ruta);
                // FileDate is the file's last-write date formatted yyyy-MM-dd in the invariant
                // culture, the same form WriteHistory stores.
                r.History.FileDate = File.GetLastWriteTime(ruta).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                DescribeHistory(con, r);
            }
            else
            {
                // Help-topic reports are rebuilt from topics: a count per kind, the topics of kind
                // 'other', and the error topics that have no errors row.
                using (SqliteDataReader rd = new Sql(con, null, "SELECT kind, count(*) FROM topics WHERE edition = $1 GROUP BY kind").Reader(edicion))
                    while (rd.Read()) r.Kinds[rd.GetString(0)] = rd.GetInt32(1);
                using (SqliteDataReader rd = new Sql(con, null, "SELECT id, title FROM topics WHERE edition = $1 AND kind = 'other' ORDER BY id").Reader(edicion))
                    while (rd.Read()) r.Others.Add(new ReportTopic { Id = rd.GetString(0), Title = rd.GetString(1) });
                // Write only inserts errors rows for numbers >= 0, so an error topic with no
                // errors row is one whose number was missing. Here the topic's name column fills
                // Title.
                using (SqliteDataReader rd = new Sql(con, null, "SELECT t.id, t.name FROM topics t WHERE t.edition = $1 AND t.kind = 'error' AND NOT EXISTS (SELECT 1 FROM errors e WHERE e.edition = t.edition AND e.topic = t.id) ORDER BY t.id").Reader(edicion))
                    while (rd.Read()) r.ErrorsWithoutNumber.Add(new ReportTopic { Id = rd.GetString(0), Title = rd.GetString(1) });
                // All stored topics count as unchanged; links, index pairs, errors and members are
                // the plain table counts for the edition.
                r.Unchanged = r.Tables["topics"];
                r.Links = r.Tables["links"];
                r.IndexPairs = r.Tables["keywords"];
                r.Errors = r.Tables["errors"];
                r.Members = r.Tables["members"];
            }
            return r;
        }
    }

    /// <summary>Los emparejados y, por fichero, el motivo de los que no.</summary>
    private static void DescribeApiExamples(SqliteConnection con, IngestReport r)
    {
        // Fixed to vfp9, the only edition Run accepts for the api-examples kind.
        const string e = "vfp9";
        r.ApiRecords = Convert.ToInt32(new Sql(con, null, "SELECT count(*) FROM api_example_records WHERE edition = $1").Scalar(e));
        // matched_by separates records paired through their description from those paired through
        // xname.
        r.ApiByDescription = Convert.ToInt32(new Sql(con, null, "SELECT count(*) FROM api_example_records WHERE edition = $1 AND matched_by = $2").Scalar(e, "description"));
        r.ApiByXName = Convert.ToInt32(new Sql(con, null, "SELECT count(*) FROM api_example_records WHERE edition = $1 AND matched_by = $2").Scalar(e, "xname"));
        r.ApiExamplesWritten = Convert.ToInt32(new Sql(con, null, "SELECT count(*) FROM api_examples WHERE edition = $1").Scalar(e));
        r.ApiUnmatched.Clear();
        // Unmatched records are those with a null topic, listed in source order by pos together
        // with their stored reason.
        using (SqliteDataReader rd = new Sql(con, null, "SELECT xname, reason FROM api_example_records WHERE edition = $1 AND topic IS NULL ORDER BY pos").Reader(e))
            while (rd.Read()) r.ApiUnmatched.Add(new[] { rd.GetString(0), rd.GetString(1) });
    }

    /// <summary>Cuentas de la LCK desde la base: vale igual para la ruta barata.</summary>
    private static void DescribeLck(SqliteConnection con, IngestReport r)
    {
        // The shared prefix ends in a space so each suffix appends cleanly. The same two arguments
        // bind $1 and $2 in all three queries: topics in vfpa-x64 whose source row is of kind lck.
        string k = "SELECT count(*) FROM topics t JOIN sources s ON s.id = t.source WHERE t.edition = $1 AND s.kind = $2 ";
        var a = new object[] { "vfpa-x64", "lck" };
        // Routines and concepts are topics added by the layer, told apart by kind; annotations are
        // topics whose layer is 'annotate'.
        r.LckRoutines = Convert.ToInt32(new Sql(con, null, k + "AND t.layer = 'add' AND t.kind = 'api_routine'").Scalar(a));
        r.LckAnnotations = Convert.ToInt32(new Sql(con, null, k + "AND t.layer = 'annotate'").Scalar(a));
        r.LckConcepts = Convert.ToInt32(new Sql(con, null, k + "AND t.layer = 'add' AND t.kind = 'concept'").Scalar(a));
    }

    /// <summary>Cuentas del historial desde la base, pintadas como las del fuente.</summary>
    private static void DescribeHistory(SqliteConnection con, IngestReport r)
    {
        // Clearing first lets this run on a report that already holds counts, so nothing is added
        // twice.
        r.HistoryLines.Clear(); r.HistoryEditions.Clear();
        foreach (string linea in HistoryText.Lines())
        {
            int n = Convert.ToInt32(new Sql(con, null, "SELECT count(*) FROM history WHERE edition = $1").Scalar(linea));
            // A line with no history rows is left out of HistoryLines rather than shown as zero.
            if (n > 0) r.HistoryLines[linea] = n;
        }
        string k = "SELECT count(*) FROM topics t JOIN sources s ON s.id = t.source WHERE t.edition = $1 AND t.kind = $2 AND s.kind = $3";
        foreach (string e in HistoryText.Editions())
        {
            int fixes = Convert.ToInt32(new Sql(con, null, k).Scalar(e, "fix", "history"));
            int functions = Convert.ToInt32(new Sql(con, null, k).Scalar(e, "function", "history"));
            // Each edition maps to a two-element array: [fix topics, function topics], both
            // limited to topics whose source is of kind history.
            r.HistoryEditions[e] = new[] { fixes, functions };
        }
        // Related links are counted across all three vfpa editions at once, not only the one being
        // ingested.
        r.RelatedTopics = Convert.ToInt32(new Sql(con, null, "SELECT count(*) FROM links WHERE edition IN ($1, $2, $3) AND label = $4").Scalar("vfpa", "vfpa-x86", "vfpa-x64", "related"));
    }

    /// <summary>Diagnóstico de los términos: no casan / varios con el mismo nombre.</summary>
    private static void DescribeTerms(SqliteConnection con, string edicion, IngestReport r)
    {
        // Both lists are cleared so the full and cheap paths each start from empty.
        r.TermsUnmatched.Clear(); r.TermsAmbiguous.Clear();
        // Un título en blanco casa como el '*' del terms.idx: entrada del
        // índice común cuando hay un solo tema con su nombre y tipo.
        using (SqliteDataReader rd = new Sql(con, null,
            "SELECT DISTINCT x.name, x.kind, x.title FROM terms x "
            + "WHERE x.edition = $1 AND NOT EXISTS (SELECT 1 FROM topics t "
            + "WHERE t.edition = x.edition AND t.name = x.name COLLATE NOCASE AND t.kind = x.kind "
            + "AND (x.title = '' OR t.title = x.title)) ORDER BY x.name, x.kind, x.title").Reader(edicion))
            while (rd.Read()) r.TermsUnmatched.Add(EntryName(rd.GetString(0), rd.GetString(1), rd.GetString(2)));
        // Ambiguous means a blank-title entry whose name, compared without case, and kind fit more
        // than one topic of the edition.
        using (SqliteDataReader rd = new Sql(con, null,
            "SELECT x.name, x.kind FROM (SELECT DISTINCT edition, name, kind FROM terms WHERE edition = $1 AND title = '') x "
            + "WHERE (SELECT count(*) FROM topics t WHERE t.edition = x.edition AND t.name = x.name COLLATE NOCASE "
            + "AND t.kind = x.kind) > 1 ORDER BY x.name, x.kind").Reader(edicion))
            while (rd.Read()) r.TermsAmbiguous.Add(EntryName(rd.GetString(0), rd.GetString(1), ""));
    }

    /// <summary>
    /// Diagnóstico de los datos de Notes: simbolos que no casan ningún tema
    /// (ni de la edición ni de su línea) y los que casan por título en blanco
    /// con más de uno.
    /// </summary>
    private static void DescribeNotes(SqliteConnection con, string edicion, IngestReport r)
    {
        r.NotesUnmatched.Clear(); r.NotesAmbiguous.Clear();
        // Both queries bind only the edition as $1; the chain CTE widens the topic search beyond
        // that edition.
        using (SqliteDataReader rd = new Sql(con, null, NotesUnmatchedSql()).Reader(edicion))
            while (rd.Read()) r.NotesUnmatched.Add(rd.GetString(0));
        using (SqliteDataReader rd = new Sql(con, null, NotesAmbiguousSql()).Reader(edicion))
            while (rd.Read()) r.NotesAmbiguous.Add(rd.GetString(0));
    }

    /// <summary>
    /// Builds a SQL expression that renders a note symbol row under alias s as text. Example: note
    /// N1, name ALEN, kind function, title '' gives "N1: ALEN (function)"; with title Foo it gives
    /// "N1: ALEN (function, 'Foo')". The doubled quotes are SQL escapes for a single quote.
    /// </summary>
    private static string SymbolText(string s)
        => s + ".note || ': ' || " + s + ".name || ' (' || " + s + ".kind || CASE WHEN " + s
         + ".title = '' THEN '' ELSE ', ''' || " + s + ".title || '''' END || ')'";

    /// <summary>
    /// Symbols of the edition that match no topic in any edition of the chain; ORDER BY 1 sorts by
    /// the rendered text.
    /// </summary>
    public static string NotesUnmatchedSql()
        => DocsSchema.ChainCte() + "SELECT " + SymbolText("s") + " FROM note_symbols s WHERE s.edition = $1 "
         + "AND NOT EXISTS (SELECT 1 FROM topics t WHERE t.edition IN (SELECT id FROM chain) AND "
         + DocsSchema.SymbolMatches("s", "t") + ") ORDER BY 1";

    /// <summary>
    /// Only blank-title symbols can be ambiguous: those matching more than one distinct topic id
    /// across the chain.
    /// </summary>
    public static string NotesAmbiguousSql()
        => DocsSchema.ChainCte() + "SELECT " + SymbolText("s") + " FROM note_symbols s WHERE s.edition = $1 AND s.title = '' "
         + "AND (SELECT count(DISTINCT t.id) FROM topics t WHERE t.edition IN (SELECT id FROM chain) AND "
         + DocsSchema.SymbolMatches("s", "t") + ") > 1 ORDER BY 1";

    /// <summary>
    /// Formatting is left to TermEntry.ToString so the diagnostics read like the source entries.
    /// </summary>
    private static string EntryName(string nombre, string kind, string titulo)
        => new TermEntry { Name = nombre, Kind = kind, Title = titulo }.ToString();

    /// <summary>
    /// La edición tiene que existir: en una base ya creada, la de su tabla
    /// editions; en una aún sin ella, la del descriptor.
    /// </summary>
    private static void CheckEdition(string rutaDb, string edicion)
    {
        // On an existing file, the valid editions are the ones listed in its editions table, in
        // rowid order, which is also the order shown in the error hint.
        var validas = new List<string>();
        if (File.Exists(rutaDb))
        {
            using (SqliteConnection con = DocsSchema.Open(rutaDb, SqliteOpenMode.ReadOnly))
            {
                DocsSchema.Check(con);
                using (SqliteCommand c = con.CreateCommand())
                {
                    c.CommandText = "SELECT id FROM editions ORDER BY rowid";
                    using (SqliteDataReader rd = c.ExecuteReader())
                        while (rd.Read()) validas.Add(rd.GetString(0));
                }
            }
        }
        else
        {
            // Without a file, the first element of each descriptor array is taken as the edition
            // id.
            foreach (string[] e in DocsSchema.Editions()) validas.Add(e[0]);
        }
        // The comparison is exact and case-sensitive, since List.Contains uses the default string
        // equality.
        if (!validas.Contains(edicion))
            throw new IngestException("unknown_edition",
                "there is no edition '" + edicion + "'", "Use one of the editions: " + string.Join(", ", validas) + ".");
    }

    /// <summary>
    /// Counts are taken from the parsed content before any write, so BrokenLinks and duplicates
    /// describe the source itself.
    /// </summary>
    private static void Describe(HelpContent c, IngestReport r)
    {
        HashSet<string> ids = c.Ids();
        var codigos = new HashSet<int>();
        foreach (HelpTopic h in c.Topics)
        {
            string k = h.Class.Kind;
            r.Kinds[k] = r.Kinds.ContainsKey(k) ? r.Kinds[k] + 1 : 1;
            if (k == "other") r.Others.Add(new ReportTopic { Id = h.Topic.Id, Title = h.Topic.Title });
            if (k == "error")
            {
                // A negative number marks an error topic without one. Each repeat of a number
                // after its first is recorded, and only distinct numbers count: 12, 12, 15 gives
                // Errors 2 and DuplicateErrorNumbers [12].
                if (h.Class.ErrorNumber < 0) r.ErrorsWithoutNumber.Add(new ReportTopic { Id = h.Topic.Id, Title = h.Class.ErrorMessage });
                else if (!codigos.Add(h.Class.ErrorNumber)) r.DuplicateErrorNumbers.Add(h.Class.ErrorNumber);
                else r.Errors = r.Errors + 1;
            }
            // LinkTargets removes repeated targets within one topic, so two links to the same
            // topic count once.
            foreach (string destino in LinkTargets(h.Topic))
            {
                r.Links = r.Links + 1;
                // A link is broken when its target is not the id of any topic in this content.
                if (!ids.Contains(destino)) r.BrokenLinks.Add(new ReportLink { From = h.Topic.Id, To = destino });
            }
        }
        r.BrokenKeywords.AddRange(c.Index.Broken(ids));
        // IndexPairs counts only the pairs that Write will store, those whose target exists: all
        // pairs minus the broken ones.
        r.IndexPairs = c.Index.Pairs.Count - r.BrokenKeywords.Count;
        r.Members = c.Members.Count;
        // Las contraseñas que añaden los aliases: las que el índice común no trae ya.
        const string sep = "\u0001";
        var via_indice = new HashSet<string>(StringComparer.Ordinal);
        foreach (KeywordPair p in c.Index.Pairs)
            if (ids.Contains(p.Target)) via_indice.Add(p.Keyword + sep + p.Target);
        var nuevas = new HashSet<string>(StringComparer.Ordinal);
        foreach (HelpTopic h in c.Topics)
            foreach (string k in h.Class.Aliases)
            {
                string llave = k + sep + h.Topic.Id;
                // An alias counts only when the index does not already give that same keyword for
                // that topic. Because nuevas is a set, an alias repeated for one topic counts
                // once.
                if (!via_indice.Contains(llave)) nuevas.Add(llave);
            }
        r.AliasKeywords = nuevas.Count;
    }

    /// <summary>
    /// Keeps the first occurrence of each target in link order, compared ordinally.
    /// </summary>
    private static List<string> LinkTargets(Topic t)
    {
        var vistos = new HashSet<string>(StringComparer.Ordinal);
        var destinos = new List<string>();
        foreach (TopicLink l in t.Links)
            if (vistos.Add(l.Target)) destinos.Add(l.Target);
        return destinos;
    }

    /// <summary>
    /// Escribe dentro de la transacción que abrió Run: una edición completa, a
    /// lo sumo la que quedó a medias si el proceso se mató.
    /// </summary>
    private static void Write(SqliteConnection con, SqliteTransaction tx, string edicion, SourceData f, IngestReport r,
        IngestOptions opciones)
    {
        HelpContent c = f.Content;
        // The sources row goes first so its rowid can be stored in topics.source for every topic
        // written or kept.
        new Sql(con, tx, "INSERT INTO sources(edition, kind, path, sha256, license, ingested_at) VALUES ($1, $2, $3, $4, $5, $6)")
            .Run(edicion, f.Kind, f.Path, f.Sha256, f.License, DateTime.UtcNow.ToString("o"));
        long fuente = Convert.ToInt64(new Sql(con, tx, "SELECT last_insert_rowid()").Scalar());
        // Fingerprints of what is stored for the edition before this write, keyed by topic id,
        // rebuilt the same way Fingerprint builds them from the source.
        Dictionary<string, string> antes = Fingerprints(con, tx, edicion);
        HashSet<string> ids = c.Ids();

        Sql borrar = new Sql(con, tx, "DELETE FROM topics WHERE edition = $1 AND id = $2");
        // ToList takes a copy of the keys; topics missing from the new content are deleted and
        // counted in Deleted.
        foreach (string id in antes.Keys.ToList())
            if (!ids.Contains(id)) { borrar.Run(edicion, id); r.Deleted = r.Deleted + 1; }

        Sql topico = new Sql(con, tx, "INSERT INTO topics(edition, id, source, kind, name, title, summary, toc_path) VALUES ($1, $2, $3, $4, $5, $6, $7, $8)");
        Sql seccion = new Sql(con, tx, "INSERT INTO sections(edition, topic, pos, kind, heading, body) VALUES ($1, $2, $3, $4, $5, $6)");
        Sql ejemplo = new Sql(con, tx, "INSERT INTO examples(edition, topic, pos, code) VALUES ($1, $2, $3, $4)");
        Sql enlace = new Sql(con, tx, "INSERT OR IGNORE INTO links(edition, from_topic, to_topic, label) VALUES ($1, $2, $3, $4)");
        // Kept topics are pointed at the new sources row, because older sources rows of this kind
        // are deleted at the end.
        Sql nueva_fuente = new Sql(con, tx, "UPDATE topics SET source = $1 WHERE edition = $2 AND id = $3");
        int escritos = 0;
        foreach (HelpTopic h in c.Topics)
        {
            Topic t = h.Topic;
            string fp = Fingerprint(h);
            string anterior;
            // Three outcomes per topic: same fingerprint is kept, a different one is deleted and
            // rewritten as Changed, and an id not stored before is Added.
            if (antes.TryGetValue(t.Id, out anterior))
            {
                if (anterior == fp)
                {
                    // Idéntico: ni borrado ni reescrito, que es lo que mantiene
                    // intactas sus filas en el índice FTS.
                    nueva_fuente.Run(fuente, edicion, t.Id);
                    r.Unchanged = r.Unchanged + 1;
                    continue;
                }
                // The old topic row is removed before the insert below writes the same edition and
                // id again.
                borrar.Run(edicion, t.Id); r.Changed = r.Changed + 1;
            }
            else r.Added = r.Added + 1;
            topico.Run(edicion, t.Id, fuente, h.Class.Kind, h.Class.Name, t.Title, t.Summary, h.Path);
            foreach (TopicSection s in t.Sections) seccion.Run(edicion, t.Id, s.Pos, s.Kind, s.Heading, s.Body);
            foreach (TopicExample x in t.Examples) ejemplo.Run(edicion, t.Id, x.Pos, x.Code);
            foreach (TopicLink l in t.Links) enlace.Run(edicion, t.Id, l.Target, l.Text);
            // escritos counts only topics actually written (added or changed), not the ones kept.
            escritos++;
            // Gancho de prueba: detiene la ingesta a medio camino (tras escribir el
            // tema y antes de confirmar) para comprobar el rollback de la transacción.
            if (opciones != null && opciones.FailAfterTopics >= 0 && escritos > opciones.FailAfterTopics)
                throw new InvalidOperationException("simulated failure after " + opciones.FailAfterTopics + " topics (IngestOptions.FailAfterTopics)");
        }

        // Keywords, errors and members are not compared: each is deleted for the edition and
        // refilled from the content. Index pairs whose target is not a topic here are skipped, and
        // aliases are added after them.
        new Sql(con, tx, "DELETE FROM keywords WHERE edition = $1").Run(edicion);
        Sql contrasena = new Sql(con, tx, "INSERT OR IGNORE INTO keywords(edition, keyword, topic) VALUES ($1, $2, $3)");
        foreach (KeywordPair p in c.Index.Pairs)
            if (ids.Contains(p.Target)) contrasena.Run(edicion, p.Keyword, p.Target);
        foreach (HelpTopic h in c.Topics)
            foreach (string k in h.Class.Aliases) contrasena.Run(edicion, k, h.Topic.Id);

        new Sql(con, tx, "DELETE FROM errors WHERE edition = $1").Run(edicion);
        Sql error = new Sql(con, tx, "INSERT OR IGNORE INTO errors(edition, number, message, topic) VALUES ($1, $2, $3, $4)");
        // Only error topics with a number >= 0 get an errors row.
        foreach (HelpTopic h in c.Topics)
            if (h.Class.Kind == "error" && h.Class.ErrorNumber >= 0)
                error.Run(edicion, h.Class.ErrorNumber, h.Class.ErrorMessage, h.Topic.Id);

        new Sql(con, tx, "DELETE FROM members WHERE edition = $1").Run(edicion);
        Sql miembro = new Sql(con, tx, "INSERT OR IGNORE INTO members(edition, class, member, kind, topic) VALUES ($1, $2, $3, $4, $5)");
        foreach (ClassMember m in c.Members)
            miembro.Run(edicion, m.Class, m.Member, m.Kind, m.Topic);

        // topics_fts and sections_fts are cleared and refilled from every topic and section stored
        // for the edition, including the kept ones.
        new Sql(con, tx, "DELETE FROM topics_fts WHERE edition = $1").Run(edicion);
        new Sql(con, tx, "INSERT INTO topics_fts(name, title, summary, edition, topic) SELECT name, title, summary, edition, id FROM topics WHERE edition = $1").Run(edicion);
        // terms_fts draws on topics, so it is rebuilt after the topics change as well as after
        // terms.idx.
        RebuildTermsFts(con, tx, edicion);
        new Sql(con, tx, "DELETE FROM sections_fts WHERE edition = $1").Run(edicion);
        new Sql(con, tx, "INSERT INTO sections_fts(heading, body, edition, topic, pos) SELECT heading, body, edition, topic, pos FROM sections WHERE edition = $1").Run(edicion);

        // This runs last, once kept topics point at the new row, and leaves a single sources row
        // for this edition and kind.
        new Sql(con, tx, "DELETE FROM sources WHERE edition = $1 AND kind = $2 AND id <> $3").Run(edicion, f.Kind, fuente);
    }

    /// <summary>
    /// Null si no casa no falla: una entrada puede apuntar a un tema (Access,
    /// Function) que el HLP de esta edición ya no trae.
    /// </summary>
    private static void WriteTerms(SqliteConnection con, SqliteTransaction tx, string edicion, SourceData f)
    {
        // The new sources row id is used only to spare that row in the final cleanup; terms rows
        // do not reference it.
        new Sql(con, tx, "INSERT INTO sources(edition, kind, path, sha256, license, ingested_at) VALUES ($1, $2, $3, $4, $5, $6)")
            .Run(edicion, f.Kind, f.Path, f.Sha256, f.License, DateTime.UtcNow.ToString("o"));
        long fuente = Convert.ToInt64(new Sql(con, tx, "SELECT last_insert_rowid()").Scalar());
        // All terms of the edition are replaced, with one row per term. An entry with no terms
        // writes no rows and so cannot be matched later.
        new Sql(con, tx, "DELETE FROM terms WHERE edition = $1").Run(edicion);
        Sql fila = new Sql(con, tx, "INSERT INTO terms(edition, name, kind, title, term) VALUES ($1, $2, $3, $4, $5)");
        foreach (TermEntry entrada in f.Terms)
            foreach (string termino in entrada.Terms)
                fila.Run(edicion, entrada.Name, entrada.Kind, entrada.Title, termino);
        // Rebuilt from the terms just written together with the topics already stored, whichever
        // was ingested first.
        RebuildTermsFts(con, tx, edicion);
        new Sql(con, tx, "DELETE FROM sources WHERE edition = $1 AND kind = $2 AND id <> $3").Run(edicion, f.Kind, fuente);
    }

    private static void WriteNotes(SqliteConnection con, SqliteTransaction tx, string edicion, SourceData f)
    {
        new Sql(con, tx, "INSERT INTO sources(edition, kind, path, sha256, license, ingested_at) VALUES ($1, $2, $3, $4, $5, $6)")
            .Run(edicion, f.Kind, f.Path, f.Sha256, f.License, DateTime.UtcNow.ToString("o"));
        long fuente = Convert.ToInt64(new Sql(con, tx, "SELECT last_insert_rowid()").Scalar());
        new Sql(con, tx, "DELETE FROM notes WHERE edition = $1").Run(edicion);
        Sql nota = new Sql(con, tx, "INSERT INTO notes(edition, id, pos, rule, text, origin, engines, measure) VALUES ($1, $2, $3, $4, $5, $6, $7, $8)");
        Sql simbolo = new Sql(con, tx, "INSERT INTO note_symbols(edition, note, name, kind, title) VALUES ($1, $2, $3, $4, $5)");
        // pos numbers the notes from 1 in the order the source lists them.
        int pos = 0;
        foreach (NoteEntry n in f.Notes)
        {
            pos++;
            // No rules store NULL, otherwise they are joined with ", "; engines are joined with
            // single spaces.
            nota.Run(edicion, n.Id, pos, n.Rules.Count == 0 ? null : string.Join(", ", n.Rules), n.Text,
                n.Origin, string.Join(" ", n.Engines), n.Measure);
            foreach (NoteSymbol s in n.Symbols) simbolo.Run(edicion, n.Id, s.Name, s.Kind, s.Title);
        }
        // notes_fts is refilled from every note of the edition after the notes have been replaced.
        new Sql(con, tx, "DELETE FROM notes_fts WHERE edition = $1").Run(edicion);
        new Sql(con, tx, "INSERT INTO notes_fts(text, edition, note) SELECT text, edition, id FROM notes WHERE edition = $1").Run(edicion);
        new Sql(con, tx, "DELETE FROM sources WHERE edition = $1 AND kind = $2 AND id <> $3").Run(edicion, f.Kind, fuente);
    }

    private static void WriteApiExamples(SqliteConnection con, SqliteTransaction tx, string edicion, SourceData f,
        List<ApiExampleMatch> plan)
    {
        // file_date is the source file's last-write date, formatted yyyy-MM-dd in the invariant
        // culture.
        new Sql(con, tx, "INSERT INTO sources(edition, kind, path, sha256, license, ingested_at, file_date) VALUES ($1, $2, $3, $4, $5, $6, $7)")
            .Run(edicion, f.Kind, f.Path, f.Sha256, f.License, DateTime.UtcNow.ToString("o"), File.GetLastWriteTime(f.Path).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        long fuente = Convert.ToInt64(new Sql(con, tx, "SELECT last_insert_rowid()").Scalar());
        // Here the old sources rows go before the layer write, unlike the other writers, which
        // drop them last.
        new Sql(con, tx, "DELETE FROM sources WHERE edition = $1 AND kind = $2 AND id <> $3").Run(edicion, f.Kind, fuente);
        // The matching plan was computed before the transaction; ApiExamplesLayer.Write receives
        // it with the new sources id.
        ApiExamplesLayer.Write(con, tx, fuente, plan);
    }

    /// <summary>
    /// Escribe la fuente de una capa de vfpa (la LCK o un recurso de la
    /// ayuda). Los temas que crea cita la fuente en source, como los del
    /// índice; solo la suya, de las viejas de la edición, se cae. Los LckPlan
    /// es el emparejamiento, calculado fuera de la transacción.
    /// </summary>
    private static void WriteLayer(SqliteConnection con, SqliteTransaction tx, string edicion, SourceData f, LckPlan plan)
    {
        new Sql(con, tx, "INSERT INTO sources(edition, kind, path, sha256, license, ingested_at, file_date) VALUES ($1, $2, $3, $4, $5, $6, $7)")
            .Run(edicion, f.Kind, f.Path, f.Sha256, f.License, DateTime.UtcNow.ToString("o"), File.GetLastWriteTime(f.Path).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        long fuente = Convert.ToInt64(new Sql(con, tx, "SELECT last_insert_rowid()").Scalar());
        // A SourceData with Lck set goes to the LCK writer with its plan; any other call here is a
        // header resource, for which Run passes a null plan.
        if (f.Lck != null) LckLayer.Write(con, tx, fuente, f.Lck, plan);
        else LckLayer.WriteHeader(con, tx, edicion, fuente, f);
        new Sql(con, tx, "DELETE FROM sources WHERE edition = $1 AND kind = $2 AND id <> $3").Run(edicion, f.Kind, fuente);
    }

    /// <summary>
    /// Escribe history.txt y sus entradas. El emparejamiento se calcula antes
    /// de abrir la transacción (Plan); las líneas se escriben dentro de ella.
    /// </summary>
    private static void WriteHistory(SqliteConnection con, SqliteTransaction tx, string edicion, SourceData f, HistoryPlan plan)
    {
        // file_date and content_date come from the parsed history, not from the database or the
        // clock.
        new Sql(con, tx, "INSERT INTO sources(edition, kind, path, sha256, license, ingested_at, file_date, content_date) VALUES ($1, $2, $3, $4, $5, $6, $7, $8)")
            .Run(edicion, f.Kind, f.Path, f.Sha256, f.License, DateTime.UtcNow.ToString("o"), f.History.FileDate, f.History.FirstBlock);
        long fuente = Convert.ToInt64(new Sql(con, tx, "SELECT last_insert_rowid()").Scalar());
        HistoryLayer.Write(con, tx, edicion, fuente, f.History.Entries, plan);
        new Sql(con, tx, "DELETE FROM sources WHERE edition = $1 AND kind = $2 AND id <> $3").Run(edicion, f.Kind, fuente);
    }

    /// <summary>
    /// Rehace el índice de la edición desde terms y sus temas: se llama tras
    /// ingerir los temas y tras ingerir terms.idx, en el orden que sea.
    /// </summary>
    private static void RebuildTermsFts(SqliteConnection con, SqliteTransaction tx, string edicion)
    {
        new Sql(con, tx, "DELETE FROM terms_fts WHERE edition = $1").Run(edicion);
        // Topics whose TermsText expression yields NULL get no terms_fts row.
        new Sql(con, tx, "INSERT INTO terms_fts(terms, edition, topic) SELECT x.terms, x.edition, x.id "
            + "FROM (SELECT " + DocsSchema.TermsText("t") + " AS terms, t.edition, t.id "
            + "FROM topics t WHERE t.edition = $1) x WHERE x.terms IS NOT NULL").Run(edicion);
    }

    /// <summary>
    /// La firma de un tema: un tema sin cambios no se reescribe y conserva su
    /// fila en el índice FTS.
    /// </summary>
    public static string Fingerprint(HelpTopic h)
    {
        // The builder must receive the same fields in the same order as Fingerprints feeds it from
        // the tables, or every topic would look changed. The order is topic fields, sections,
        // examples, then links.
        var b = new FingerprintBuilder();
        b.Topic(h.Class.Kind, h.Class.Name, h.Topic.Title, h.Topic.Summary, h.Path);
        foreach (TopicSection s in h.Topic.Sections) b.Section(s.Pos, s.Kind, s.Heading, s.Body);
        foreach (TopicExample x in h.Topic.Examples) b.Example(x.Pos, x.Code);
        // Only the first link to each target is hashed, matching the deduplication used for
        // counting.
        var vistos = new HashSet<string>(StringComparer.Ordinal);
        foreach (TopicLink l in h.Topic.Links)
            if (vistos.Add(l.Target)) b.Link(l.Target, l.Text);
        return b.Hash();
    }

    private static Dictionary<string, string> Fingerprints(SqliteConnection con, SqliteTransaction tx, string edicion)
    {
        var builders = new Dictionary<string, FingerprintBuilder>(StringComparer.Ordinal);
        // One builder per stored topic; sections, examples and links are then added to the builder
        // of their topic id.
        using (SqliteDataReader r = new Sql(con, tx, "SELECT id, kind, name, title, summary, toc_path FROM topics WHERE edition = $1").Reader(edicion))
            while (r.Read()) { var b = new FingerprintBuilder(); b.Topic(Str(r, 1), Str(r, 2), Str(r, 3), Str(r, 4), Str(r, 5)); builders[r.GetString(0)] = b; }
        // Sections and examples are read in pos order, and links in insertion order by rowid, to
        // mirror the order the source gives them.
        using (SqliteDataReader r = new Sql(con, tx, "SELECT topic, pos, kind, heading, body FROM sections WHERE edition = $1 ORDER BY topic, pos").Reader(edicion))
            while (r.Read()) builders[r.GetString(0)].Section(r.GetInt32(1), Str(r, 2), Str(r, 3), Str(r, 4));
        using (SqliteDataReader r = new Sql(con, tx, "SELECT topic, pos, code FROM examples WHERE edition = $1 ORDER BY topic, pos").Reader(edicion))
            while (r.Read()) builders[r.GetString(0)].Example(r.GetInt32(1), Str(r, 2));
        using (SqliteDataReader r = new Sql(con, tx, "SELECT from_topic, to_topic, label FROM links WHERE edition = $1 ORDER BY from_topic, rowid").Reader(edicion))
            while (r.Read()) builders[r.GetString(0)].Link(Str(r, 1), Str(r, 2));
        var resultado = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each builder is hashed only after all its rows have been added.
        foreach (KeyValuePair<string, FingerprintBuilder> par in builders) resultado[par.Key] = par.Value.Hash();
        return resultado;
    }

    /// <summary>
    /// NULL columns become null, so a stored NULL hashes like a null field from the source.
    /// </summary>
    private static string Str(SqliteDataReader q, int i) { return q.IsDBNull(i) ? null : q.GetString(i); }

    /// <summary>El sha256 de la última ingesta de cada fuente, o null.</summary>
    private static string CurrentHash(SqliteConnection con, string edicion, string kind)
    {
        // The newest sources row by id decides; with no row, or a NULL sha256, the result is null,
        // which never equals a computed hash.
        object v = new Sql(con, null, "SELECT sha256 FROM sources WHERE edition = $1 AND kind = $2 ORDER BY id DESC LIMIT 1").Scalar(edicion, kind);
        return v == null || v is DBNull ? null : v.ToString();
    }

    /// <summary>
    /// The table name is concatenated into the SQL, so it must come from DocsSchema's lists or a
    /// fixed name, as it does in every call shown.
    /// </summary>
    private static int Count(SqliteConnection con, string tabla, string edicion)
        => Convert.ToInt32(new Sql(con, null, "SELECT count(*) FROM " + tabla + " WHERE edition = $1").Scalar(edicion));
}
