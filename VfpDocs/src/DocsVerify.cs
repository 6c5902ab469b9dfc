/*
 * Opens an already ingested SQLite database read-only and builds a VerifyReport out of named
 * checks. Each check carries what it tests, a found value, an expected value, a status and up to
 * MaxDetails example rows. Run first checks the file, the schema version and the tables, then
 * picks the editions to check and passes each one to Edition. Edition calls the per-area checks in
 * a fixed order: rows, sources, full-text indexes, probes, HTML, links, the notes, terms and
 * history layers, API examples and profile figures. Every check reaches report.Checks through Add,
 * Rows, Fts or a VerifyCheck built in place. Count, Collect and Strings bind the edition id to $1
 * in each query.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace VfpDocs;

/// <summary>
/// Read-only checks over a database that has already been ingested: its schema,
/// the integrity of each edition's rows and full-text indexes, and the expected
/// figures of a known source. It never writes a row.
/// </summary>
public static class DocsVerify
{
    /// <summary>How many examples of each check the report shows.</summary>
    public const int MaxDetails = 10;

    /// <summary>What a report says of an edition it has no expected figures for.</summary>
    public const string NoProfile = "no expected figures for this source: structure checks only";

    /// <summary>An HTML tag, opening or closing, not escaped with a backslash.</summary>
    private static readonly Regex _etiqueta =
        new(@"(?<!\\)</?[A-Za-z][A-Za-z0-9:]*(\s[^<>]*)?/?>");

    /// <summary>Code between fences of three backticks or more.</summary>
    private static readonly Regex _bloque =
        new(@"(?ms)^([ ]*)(`{3,})\r?\n.*?\r?\n\1\2\r?$");

    /// <summary>Code between backticks on one line.</summary>
    private static readonly Regex _enLinea =
        new(@"`[^`\n]*`");

    /// <summary>An identifier of at least 4 letters, to probe the full text index.</summary>
    private static readonly Regex _palabra =
        new(@"(?<![A-Za-z0-9_])[A-Za-z][A-Za-z0-9_]{3,}");

    /// <summary>
    /// The chain of editions of <c>$1</c>, as a WITH clause that defines <c>chain</c>.
    /// </summary>
    private static string Chain() => DocsSchema.ChainCte();

    /// <summary>
    /// Runs the checks over the database. <paramref name="perfil"/> forces an
    /// edition's expected figures; without it the edition is looked up by the
    /// sha256 of its newest chm. An unknown edition or profile is an error.
    /// </summary>
    public static VerifyReport Run(
        string db, string? edicion, string? perfil, List<VerifyProfile> perfiles)
    {
        // The full path is both what the report records and what the error message names, so a
        // relative argument still shows where the run looked.
        var path = Path.GetFullPath(db);
        if (!File.Exists(path))
        {
            // The file is checked before opening so that a missing file gets its own code,
            // no_database, apart from invalid_database for a file that exists but cannot be read
            // as SQLite.
            throw new DocsDatabaseException(
                "no_database", $"there is no database at '{path}'");
        }

        // forced stays null unless a profile name is given. A name that VerifyProfiles.Find cannot
        // resolve stops the run before the database is opened at all.
        VerifyProfile? forced = null;
        if (perfil is not null)
        {
            forced = VerifyProfiles.Find(perfiles, perfil)
                ?? throw new ArgumentException($"unknown profile '{perfil}'");
        }

        // DatabaseBytes is the size of the file on disk when the run starts; no check compares it
        // with anything.
        var report = new VerifyReport
        {
            DatabasePath = path,
            DatabaseBytes = new FileInfo(path).Length
        };

        SqliteConnection con;
        // Opening can fail on a file that is not SQLite. The SqliteException is rewrapped so the
        // caller sees one error kind, invalid_database, and the driver's message is kept in
        // parentheses.
        try { con = DocsSchema.Open(path, SqliteOpenMode.ReadOnly); }
        catch (SqliteException e)
        {
            throw new DocsDatabaseException(
                "invalid_database",
                $"the file could not be opened as a SQLite database ({e.Message})");
        }

        // The using block disposes the connection on every way out: the early return after the
        // schema checks, the normal return, and the exception for an unknown edition.
        using (con)
        {
            int version;
            // Reading user_version is the first real read of the file, so a file that opened but
            // holds no database fails here. It is reported with the same code as a failed open.
            try { version = DocsSchema.UserVersion(con); }
            catch (SqliteException e)
            {
                throw new DocsDatabaseException(
                    "invalid_database",
                    $"the file is not a SQLite database ({e.Message})");
            }
            report.FreePages = Convert.ToInt64(DocsSchema.Scalar(con, "PRAGMA freelist_count"));

            // Version 6 is the only one accepted, compared exactly. For example, user_version 5
            // gives found 5, expected 6 and status fail.
            Add(report, null, "schema_version", "the schema version (PRAGMA user_version)",
                version, 6, null);

            // Each table the schema names, regular and FTS5, is looked up by name. The missing
            // names become the details, so found 2 means two tables are absent and both are
            // listed.
            var existing = DocsSchema.ExistingTables(con);
            var missing = DocsSchema.Tables()
                .Concat(DocsSchema.FtsTables()).Where(t => !existing.Contains(t)).ToList();
            Add(report, null, "tables", "the tables of the schema that are missing (12 tables and 4 FTS5)",
                missing.Count, 0, missing);

            // Every query past this point uses the version-6 tables. A wrong version or any
            // missing table therefore ends the run with only the two schema checks in the report.
            if (version != 6 || missing.Count > 0) return report;

            var editions = new List<string>();
            // A named edition must have a row in editions. Otherwise the run throws, and the hint
            // lists up to 100 known ids in id order.
            if (edicion is not null)
            {
                var exists = Convert.ToInt32(
                    new Sql(con, null, "SELECT count(*) FROM editions WHERE id = $1").Scalar(edicion));
                if (exists == 0)
                {
                    throw new IngestException(
                        "unknown_edition", $"the edition '{edicion}' does not exist in the database",
                        "Use one of the editions of the database: " +
                        string.Join(", ", Strings(con, "SELECT id FROM editions ORDER BY id", null, 100)) + ".");
                }
                editions.Add(edicion);
            }
            else
            {
                // Without a named edition, the list is built in three passes in this order. First
                // come schema editions with topics, then schema editions with only notes, terms or
                // history, then any edition id that topics use and the schema list lacks. Contains
                // keeps each id once, so an edition met in two passes is checked only once.
                foreach (var row in DocsSchema.Editions())
                {
                    if (Count(con, "SELECT count(*) FROM topics WHERE edition = $1", row[0]) > 0)
                        editions.Add(row[0]);
                }
                // An edition with no topics of its own is still checked for its own layers.
                foreach (var row in DocsSchema.Editions())
                {
                    if (!editions.Contains(row[0]) && HasHouseLayers(con, row[0])) editions.Add(row[0]);
                }
                // Any other edition the topics name is checked too.
                foreach (var id in Strings(con,
                    "SELECT DISTINCT edition FROM topics ORDER BY edition", null, 1000))
                    if (!editions.Contains(id)) editions.Add(id);
                // The expectation is the count itself when editions were found, and "at least 1"
                // when none were. The check therefore fails only on an empty list: 3 editions give
                // found 3, expected 3, pass, while 0 gives found 0 against "at least 1", fail.
                Add(report, null, "content", "the editions with topics, or with notes or vocabulary of their own",
                    editions.Count, editions.Count == 0 ? "at least 1" : editions.Count.ToString(), null);
            }

            // Editions are checked one after another on the same connection and report. A profile
            // forced by name applies to each one of them.
            foreach (var ed in editions) Edition(con, report, ed, forced, perfiles);
            return report;
        }
    }

    /// <summary>
    /// Fills a VerifyEdition summary and runs the checks for one edition in a fixed order,
    /// appending each to r.Checks. An edition without topics gets only its notes, terms and history
    /// checks, or a single failing content check.
    /// </summary>
    private static void Edition(
        SqliteConnection con, VerifyReport r, string ed, VerifyProfile? forced, List<VerifyProfile> profiles)
    {
        var resumen = new VerifyEdition { Id = ed };
        resumen.Topics = Count(con, "SELECT count(*) FROM topics WHERE edition = $1", ed);

        // The newest chm source of the edition (the highest id) supplies the path and sha256 shown
        // in the summary. That sha256 is also what the profile lookup uses. With no chm source,
        // both stay unset.
        using (var rd = new Sql(con, null,
            "SELECT path, sha256 FROM sources WHERE edition = $1 AND kind = 'chm' ORDER BY id DESC LIMIT 1")
            .Reader(ed))
        {
            if (rd.Read())
            {
                resumen.SourcePath = rd.GetString(0);
                resumen.SourceSha256 = rd.GetString(1);
            }
        }

        // A forced profile wins over the sha256 lookup, and ProfileBy records which of the two
        // chose it. With neither, the summary has no profile and no expected figures are checked
        // below.
        if (forced is not null)
        {
            resumen.Profile = forced.Name;
            resumen.ProfileBy = "expect";
        }
        else
        {
            var found = VerifyProfiles.BySha256(profiles, resumen.SourceSha256);
            if (found is not null)
            {
                resumen.Profile = found.Name;
                resumen.ProfileBy = "sha256";
            }
        }
        // The summary is added before any check runs, so the edition is listed in r.Editions even
        // when it returns early just below.
        r.Editions.Add(resumen);

        // With zero topics, an edition that has notes, terms or history gets a passing content
        // check (0 against 0) saying that only those layers are checked. An edition with none of
        // them fails content with found 0 against "at least 1".
        if (resumen.Topics == 0)
        {
            if (HasHouseLayers(con, ed))
            {
                // An edition with its notes, vocabulary or history and no topics
                // of its own: its own layers are checked, the rest is not.
                Add(r, ed, "content",
                    "the edition has no topics of its own: only its notes, vocabulary and history are checked",
                    0, 0, null);
                HouseLayers(con, r, ed);
                History(con, r, ed);
            }
            else Add(r, ed, "content", "the topics of the edition", 0, "at least 1", null);
            return;
        }

        // Each Rows call below lists the offending rows. Any row fails the check unless siHay is
        // given as warn.
        Rows(con, r, ed, "topics_title", "topics without a title",
            "SELECT id FROM topics WHERE edition = $1 AND (title IS NULL OR trim(title) = '') ORDER BY id");
        // The allowed kinds come from TopicKind.All() as a quoted IN list. A topic of any other
        // kind is shown as id (kind).
        Rows(con, r, ed, "topics_kind", "topics whose kind is not in the vocabulary",
            "SELECT id || ' (' || kind || ')' FROM topics WHERE edition = $1 AND kind NOT IN (" +
            InList(TopicKind.All()) + ") ORDER BY id");

        // Up to MaxDetails chm sources are collected as "id path". They are attached only when the
        // count misses its expectation.
        var chms = Strings(con,
            "SELECT id || ' ' || path FROM sources WHERE edition = $1 AND kind = 'chm' ORDER BY id",
            ed, MaxDetails);
        var totalChm = Count(con, "SELECT count(*) FROM sources WHERE edition = $1 AND kind = 'chm'", ed);
        var sinChm = Count(con,
            "SELECT count(*) FROM topics t JOIN sources s ON s.id = t.source WHERE t.edition = $1 AND s.kind <> 'chm'", ed);
        // An edition whose topics all come from a source other than a chm has
        // no chm of its own; any other has exactly one.
        var esperado = sinChm == resumen.Topics ? 0 : 1;
        // The expected chm count depends on sinChm. If every topic joins a non-chm source, the
        // edition needs 0 chm sources; otherwise it needs exactly 1. For example, 120 topics with
        // 5 from other sources expect 1, so two chm rows give found 2, fail, and both are listed.
        Add(r, ed, "sources_chm", "the chm sources of the edition (none if all its topics come from another source)",
            totalChm, esperado, totalChm == esperado ? null : chms);

        // An annotate topic must overlay a non-annotate topic with the same id in another edition
        // of the chain. The edition itself is excluded, so an annotation can never count as its
        // own base.
        Rows(con, r, ed, "topics_annotate", "annotations of a topic that does not exist in the parent editions",
            Chain() +
            "SELECT t.id FROM topics t WHERE t.edition = $1 AND t.layer = 'annotate' " +
            "AND NOT EXISTS (SELECT 1 FROM topics b WHERE b.id = t.id AND b.layer <> 'annotate' " +
            "AND b.edition IN (SELECT id FROM chain) AND b.edition <> $1) ORDER BY t.id");

        // Resources and ApiExamples add checks only when the edition has rows of that kind.
        Resources(con, r, ed);
        ApiExamples(con, r, ed);

        // A topic passes when its source is the newest source (the highest id) of that source's
        // edition and kind. That source must also belong to the topic's edition, or be a history
        // source of an edition whose parent is the topic's edition. A NULL source fails. For
        // example, with chm sources 3 and 7, topics from 7 pass and topics still on 3 are listed.
        Rows(con, r, ed, "topics_source", "topics whose source is not the current one of the edition",
            "SELECT t.id FROM topics t WHERE t.edition = $1 " +
            "AND (t.source IS NULL OR NOT EXISTS (SELECT 1 FROM sources s WHERE s.id = t.source " +
            "AND (s.edition = t.edition OR (s.kind = 'history' AND t.edition = (SELECT e.parent FROM editions e WHERE e.id = s.edition))) " +
            "AND s.id = (SELECT max(s2.id) FROM sources s2 WHERE s2.edition = s.edition AND s2.kind = s.kind))) " +
            "ORDER BY t.id");

        // The full-text indexes against the rows that feed them.
        var ftsN = Count(con, "SELECT count(*) FROM topics_fts WHERE edition = $1", ed);
        // Both EXCEPT directions are needed. Topics minus index finds rows that are missing or
        // whose text changed; index minus topics finds rows left over. The row counts are compared
        // as well, because EXCEPT drops duplicate rows.
        Fts(con, r, ed, "topics_fts", "topics without their row in topics_fts, or with another text there",
            "SELECT id, name, title, summary FROM topics WHERE edition = $1 EXCEPT " +
            "SELECT topic, name, title, summary FROM topics_fts WHERE edition = $1",
            "SELECT topic, name, title, summary FROM topics_fts WHERE edition = $1 EXCEPT " +
            "SELECT id, name, title, summary FROM topics WHERE edition = $1", ftsN, resumen.Topics);

        var secciones = Count(con, "SELECT count(*) FROM sections WHERE edition = $1", ed);
        var ftsS = Count(con, "SELECT count(*) FROM sections_fts WHERE edition = $1", ed);
        // Both sides key a section as topic#pos. A section matches its index row only when topic,
        // position, heading and body all agree.
        Fts(con, r, ed, "sections_fts", "sections without their row in sections_fts, or with another text there",
            "SELECT topic || '#' || pos, heading, body FROM sections WHERE edition = $1 EXCEPT " +
            "SELECT topic || '#' || pos, heading, body FROM sections_fts WHERE edition = $1",
            "SELECT topic || '#' || pos, heading, body FROM sections_fts WHERE edition = $1 EXCEPT " +
            "SELECT topic || '#' || pos, heading, body FROM sections WHERE edition = $1", ftsS, secciones);

        // Probe runs after the row comparisons, because rows can match exactly while a MATCH still
        // finds nothing.
        Probe(con, r, ed);

        // The allowed kinds come from SectionKind.All(). Each offending section shows as topic#pos
        // (kind), in topic and position order.
        Rows(con, r, ed, "sections_kind", "sections whose kind is not one of the schema",
            "SELECT topic || '#' || pos || ' (' || kind || ')' FROM sections WHERE edition = $1 AND kind NOT IN (" +
            InList(SectionKind.All()) + ") ORDER BY topic, pos");
        // Empty or whitespace-only bodies only warn: any such row gives status warn, not fail.
        // coalesce keeps a NULL heading from turning the whole detail string into NULL.
        Rows(con, r, ed, "sections_body", "sections with an empty body",
            "SELECT topic || '#' || pos || ' ' || kind || ' (' || coalesce(heading, '') || ')' FROM sections " +
            "WHERE edition = $1 AND trim(body) = '' ORDER BY topic, pos", siHay: "warn");

        // Html scans every section body of the edition for a tag outside code.
        Html(con, r, ed);

        // Chain() puts a WITH clause in front that defines chain from $1. A link may therefore
        // point at a topic of any edition in the chain, parents included.
        Rows(con, r, ed, "links_target", "links to topics that do not exist in the edition chain",
            Chain() +
            "SELECT l.from_topic || ' -> ' || l.to_topic FROM links l WHERE l.edition = $1 " +
            "AND NOT EXISTS (SELECT 1 FROM topics t WHERE t.id = l.to_topic " +
            "AND t.edition IN (SELECT id FROM chain)) ORDER BY 1");
        Rows(con, r, ed, "keywords_target", "keywords to topics that do not exist in the edition chain",
            Chain() +
            "SELECT k.keyword || ' -> ' || k.topic FROM keywords k WHERE k.edition = $1 " +
            "AND NOT EXISTS (SELECT 1 FROM topics t WHERE t.id = k.topic " +
            "AND t.edition IN (SELECT id FROM chain)) ORDER BY 1");

        // Two groupings are joined by UNION ALL. A number used by more than one row shows as
        // "number N", and a topic with more than one number shows as "topic id". Either kind of
        // row fails the check.
        Rows(con, r, ed, "errors_unique", "error numbers given to more than one row, and topics with more than one number",
            "SELECT 'number ' || number FROM errors WHERE edition = $1 GROUP BY number HAVING count(*) > 1 " +
            "UNION ALL SELECT 'topic ' || topic FROM errors WHERE edition = $1 GROUP BY topic HAVING count(*) > 1");
        Rows(con, r, ed, "errors_topic", "errors whose topic does not exist",
            Chain() +
            "SELECT e.number || ' -> ' || e.topic FROM errors e WHERE e.edition = $1 " +
            "AND NOT EXISTS (SELECT 1 FROM topics t WHERE t.id = e.topic " +
            "AND t.edition IN (SELECT id FROM chain)) ORDER BY e.number");
        // coalesce turns a NULL topic into "none". Without it, SQL concatenation with NULL would
        // make the whole detail NULL.
        Rows(con, r, ed, "members_topic", "members without a topic, or whose topic does not exist",
            Chain() +
            "SELECT m.class || '.' || m.member || ' (' || m.kind || ') -> ' || coalesce(m.topic, 'none') " +
            "FROM members m WHERE m.edition = $1 AND (m.topic IS NULL OR NOT EXISTS " +
            "(SELECT 1 FROM topics t WHERE t.id = m.topic AND t.edition IN (SELECT id FROM chain))) ORDER BY 1");
        // Topics that no rule classified only warn. Their title is shown next to the id.
        Rows(con, r, ed, "other_topics", "topics of kind 'other' (no rule placed them)",
            "SELECT id || ' ' || title FROM topics WHERE edition = $1 AND kind = 'other' ORDER BY id",
            siHay: "warn");

        // Editions with topics also get their notes, terms and history checks, after all the topic
        // and section checks.
        HouseLayers(con, r, ed);
        History(con, r, ed);

        // Figures are checked only when a profile was chosen. The name came from the same profile
        // list, so Find is expected to resolve it again.
        if (resumen.Profile is not null)
        {
            var perfil = VerifyProfiles.Find(profiles, resumen.Profile)!;
            foreach (var (cifra, esperada) in perfil.Figures)
            {
                // Each figure becomes an exact check named expected_<figure>. FigureSql throws on
                // an unknown figure name, and that ends the whole run.
                var encontrada = Count(con, FigureSql(cifra), ed);
                Add(r, ed, $"expected_{cifra}",
                    $"{FigureWhat(cifra)} (profile {perfil.Name})", encontrada, esperada, null);
            }
        }
    }

    /// <summary>
    /// An edition's own notes, vocabulary and full-text indexes, against the
    /// source that fills them and against the topics they name.
    /// </summary>
    private static void HouseLayers(SqliteConnection con, VerifyReport r, string ed)
    {
        // The expected terms_fts rows are derived from topics through DocsSchema.TermsText,
        // keeping only topics whose derived text is not NULL. The count of that derived set is the
        // row count the index must have.
        var esperados = "SELECT x.id, x.terms FROM (SELECT t.id, " + DocsSchema.TermsText("t") +
            " AS terms FROM topics t WHERE t.edition = $1) x WHERE x.terms IS NOT NULL";
        const string EnIndice = "SELECT topic, terms FROM terms_fts WHERE edition = $1";
        var ftsN = Count(con, "SELECT count(*) FROM terms_fts WHERE edition = $1", ed);
        Fts(con, r, ed, "terms_fts", "topics with vocabulary terms without their row in terms_fts, or with other terms there",
            esperados + " EXCEPT " + EnIndice, EnIndice + " EXCEPT " + esperados, ftsN,
            Count(con, $"SELECT count(*) FROM ({esperados})", ed));
        // At most one terms source is allowed. The expectation is the count itself when it is 0 or
        // 1, so those pass, and 1 otherwise, so two sources give found 2 against expected 1.
        var fuentesV = Count(con, "SELECT count(*) FROM sources WHERE edition = $1 AND kind = 'terms'", ed);
        Add(r, ed, "sources_terms", "the vocabulary sources of the edition (0 or 1)",
            fuentesV, fuentesV <= 1 ? fuentesV : 1, null);
        // An entry matches a topic of the same edition with the same kind and the name compared
        // case-insensitively. An empty title accepts any topic title; a non-empty one must be
        // equal. The detail reads name (kind, 'title'), or name (kind) when the title is empty.
        Rows(con, r, ed, "terms_topic", "vocabulary entries whose topic does not exist in the edition",
            "SELECT DISTINCT x.name || ' (' || x.kind || CASE WHEN x.title = '' THEN '' ELSE ', ''' || x.title || '''' END || ')' " +
            "FROM terms x WHERE x.edition = $1 AND NOT EXISTS (SELECT 1 FROM topics t WHERE t.edition = x.edition " +
            "AND t.name = x.name COLLATE NOCASE AND t.kind = x.kind " +
            "AND (x.title = '' OR t.title = x.title)) ORDER BY 1");
        // A title-less entry whose name and kind hit two or more topics only warns: the entry
        // matches, but not a single topic.
        Rows(con, r, ed, "terms_ambiguous", "vocabulary entries without a title whose name and kind have several topics",
            "SELECT x.name || ' (' || x.kind || ')' FROM (SELECT DISTINCT edition, name, kind FROM terms " +
            "WHERE edition = $1 AND title = '') x WHERE (SELECT count(*) FROM topics t WHERE t.edition = x.edition " +
            "AND t.name = x.name COLLATE NOCASE AND t.kind = x.kind) > 1 ORDER BY 1", siHay: "warn");

        // Notes and notes_fts are compared by id and text in both directions, together with their
        // row counts, in the same way as the topic index.
        const string NotesText = "SELECT id, text FROM notes WHERE edition = $1";
        const string NotesIndex = "SELECT note, text FROM notes_fts WHERE edition = $1";
        var notes = Count(con, "SELECT count(*) FROM notes WHERE edition = $1", ed);
        var notasFts = Count(con, "SELECT count(*) FROM notes_fts WHERE edition = $1", ed);
        Fts(con, r, ed, "notes_fts", "notes without their row in notes_fts, or with another text there",
            NotesText + " EXCEPT " + NotesIndex, NotesIndex + " EXCEPT " + NotesText, notasFts, notes);
        // At most one notes source is allowed, with the same rule as for terms: 0 or 1 pass, and 2
        // or more fail against 1.
        var fuentesN = Count(con, "SELECT count(*) FROM sources WHERE edition = $1 AND kind = 'notes'", ed);
        Add(r, ed, "sources_notes", "the notes sources of the edition (0 or 1)",
            fuentesN, fuentesN <= 1 ? fuentesN : 1, null);
        // A note is listed by id when it has no row in note_symbols.
        Rows(con, r, ed, "notes_symbols", "notes that are tied to no symbol",
            "SELECT n.id FROM notes n WHERE n.edition = $1 AND NOT EXISTS " +
            "(SELECT 1 FROM note_symbols s WHERE s.edition = n.edition AND s.note = n.id) ORDER BY n.id");
        // The unmatched and ambiguous note-symbol queries are the SQL text that DocsIngest builds.
        // Rows binds the edition to its $1.
        Rows(con, r, ed, "notes_topic", "note symbols whose topic does not exist in the edition chain",
            DocsIngest.NotesUnmatchedSql());
        Rows(con, r, ed, "notes_ambiguous", "note symbols without a title whose name and kind have several topics",
            DocsIngest.NotesAmbiguousSql(), siHay: "warn");
    }

    /// <summary>
    /// True when the edition has at least one row in notes, terms or history. The three counts are
    /// added up in one query.
    /// </summary>
    private static bool HasHouseLayers(SqliteConnection con, string ed) =>
        Count(con,
            "SELECT (SELECT count(*) FROM notes WHERE edition = $1) + " +
            "(SELECT count(*) FROM terms WHERE edition = $1) + " +
            "(SELECT count(*) FROM history WHERE edition = $1)", ed) > 0;

    /// <summary>
    /// The history of Visual FoxPro: its own layer (history, fixes) and the
    /// coupling with the Fix topics elsewhere. An edition with no history of
    /// its own is skipped, so this adds no check to anything else's report.
    /// </summary>
    private static void History(SqliteConnection con, VerifyReport r, string ed)
    {
        // Only editions listed by HistoryText.Editions() get these checks. Any other edition
        // returns before a single check is added.
        if (!HistoryText.Editions().Contains(ed)) return;

        // These constants are SQL literals with their quotes included, spliced directly into the
        // query text.
        const string HistoryKind = "'history'";
        const string FixKind = "'fix'";

        var filas = Count(con, "SELECT count(*) FROM history WHERE edition = $1", ed);
        var topics = Count(con,
            $"SELECT count(*) FROM topics t JOIN sources s ON s.id = t.source " +
            $"WHERE t.edition = $1 AND s.kind = {HistoryKind}", ed);
        // A listed edition with no history rows and no topics from a history source adds nothing.
        if (filas == 0 && topics == 0) return; // nothing of its own to check

        // A Fix is served once: either in vfpa or in one of its lines, never in both.
        var otras = ed == "vfpa" ? "'vfpa-x86', 'vfpa-x64'" : "'vfpa'";
        // The other side is the two lines when the edition is vfpa, and vfpa for either line. A
        // fix-kind id present on both sides is listed.
        Rows(con, r, ed, "history_fix_once", $"Fixes that are also in {(ed == "vfpa" ? "one of its lines" : "vfpa")}",
            $"SELECT t.id FROM topics t WHERE t.edition = $1 AND t.kind = {FixKind} " +
            $"AND EXISTS (SELECT 1 FROM topics o WHERE o.id = t.id AND o.kind = {FixKind} AND o.edition IN ({otras})) ORDER BY t.id");

        // Every Fix has its row in fixes, with the number its id carries.
        Rows(con, r, ed, "history_fix_row", "Fixes without their row in fixes, or with another number there",
            $"SELECT t.id FROM topics t WHERE t.edition = $1 AND t.kind = {FixKind} " +
            "AND NOT EXISTS (SELECT 1 FROM fixes f WHERE f.edition = t.edition AND f.id = t.id AND 'fix' || f.number = t.id) ORDER BY t.id");

        // Every other topic of the history layer links to its Fix.
        Rows(con, r, ed, "history_sys_fix", "SYS(9xxx) functions of the layer without a link to their Fix",
            $"SELECT t.id FROM topics t JOIN sources s ON s.id = t.source WHERE t.edition = $1 AND s.kind = {HistoryKind} " +
            $"AND t.kind <> {FixKind} AND NOT EXISTS (SELECT 1 FROM links l JOIN topics f ON f.edition = l.edition " +
            $"AND f.id = l.to_topic AND f.kind = {FixKind} WHERE l.edition = t.edition AND l.from_topic = t.id " +
            $"AND l.label = 'fix') ORDER BY t.id");

        // HistoryBodies checks each Fix's sections, summary and examples against the paragraph
        // HistoryText.FixBody composes from its fixes row.
        HistoryBodies(con, r, ed);

        // The relatedTopics of a Fix point to a topic of vfp9 that is not an annotation.
        Rows(con, r, ed, "history_related", "relatedTopics of Fixes that do not point to a topic of vfp9",
            "SELECT l.from_topic || ' -> ' || l.to_topic FROM links l WHERE l.edition = $1 " +
            "AND l.label = 'related' AND NOT EXISTS (SELECT 1 FROM topics t WHERE t.edition = 'vfp9' " +
            "AND t.id = l.to_topic AND t.layer <> 'annotate') ORDER BY 1");

        // HistoryReverse compares the related links with what the pointed-at topics list back. The
        // comparison runs in C# over two sets.
        HistoryReverse(con, r, ed);

        // vfpa is checked against the history rows of both lines and then returns. The checks
        // after this block apply only to a line.
        if (ed == "vfpa")
        {
            // A Fix of vfpa is in the history of both lines, with its title
            // and the date of each line.
            Rows(con, r, ed, "history_lines",
                "Fixes of vfpa that are not in both lines with this title and the date of each line",
                $"SELECT t.id FROM topics t JOIN fixes f ON f.edition = t.edition AND f.id = t.id " +
                $"WHERE t.edition = $1 AND t.kind = {FixKind} AND NOT (" +
                "EXISTS (SELECT 1 FROM history h WHERE h.edition = 'vfpa-x86' AND 'fix' || h.number = t.id " +
                "AND h.title = t.title AND h.date = f.date_x86) AND " +
                "EXISTS (SELECT 1 FROM history h WHERE h.edition = 'vfpa-x64' AND 'fix' || h.number = t.id " +
                "AND h.title = t.title AND h.date = f.date_x64)) ORDER BY t.id");
            return;
        }

        // A line's own Fixes are in its history.txt with its title and date,
        // and carry no date of the other line; every Fix its history.txt reads
        // is served in the line or in vfpa.
        var fecha   = (ed == "vfpa-x86") ? "date_x86" : "date_x64";
        // The two date columns are chosen from the edition id, so any edition other than vfpa-x86
        // is read as the x64 line.
        var otraFecha = (ed == "vfpa-x86") ? "date_x64" : "date_x86";

        // For a line, the history row must match on title, and its date must match this line's
        // column. The other line's date must be NULL. For example, in vfpa-x86 a Fix with date_x64
        // set is listed even when its history row matches.
        Rows(con, r, ed, "history_lines",
            "Fixes of the line that its history.txt does not have with this title and date, " +
            "or with a date of the other line",
            $"SELECT t.id FROM topics t JOIN fixes f ON f.edition = t.edition AND f.id = t.id " +
            $"WHERE t.edition = $1 AND t.kind = {FixKind} AND (f.{otraFecha} IS NOT NULL " +
            $"OR NOT EXISTS (SELECT 1 FROM history h WHERE h.edition = $1 AND 'fix' || h.number = t.id " +
            $"AND h.title = t.title AND h.date = f.{fecha})) ORDER BY t.id");

        // Each history row needs a fix-kind topic whose id is "fix" followed by the number, in the
        // line or in vfpa. For example, number 12 looks for fix12.
        Rows(con, r, ed, "history_read",
            "Fixes read from the history.txt of the line that are served neither in the line nor in vfpa",
            "SELECT 'Fix ' || h.number FROM history h WHERE h.edition = $1 " +
            "AND NOT EXISTS (SELECT 1 FROM topics t WHERE t.id = 'fix' || h.number AND " +
            $"t.kind = {FixKind} AND t.edition IN ($1, 'vfpa')) ORDER BY h.number");

        // The line's history.txt sources, and the rows that come from an older one.
        var fuentesH = Count(con,
            $"SELECT count(*) FROM sources WHERE edition = $1 AND kind = {HistoryKind}", ed);
        // At most one history.txt source is allowed, with the same 0-or-1 rule as the other layer
        // sources.
        Add(r, ed, "sources_history", "the history.txt sources of the line (0 or 1)",
            fuentesH, fuentesH <= 1 ? fuentesH : 1, null);
        // A row is listed when its source is not the newest history source id of the line. With no
        // history source, the subquery is NULL, the comparison is NULL, and no row is listed.
        Rows(con, r, ed, "history_source", "rows of history that do not come from the current history.txt of the line",
            $"SELECT 'Fix ' || h.number FROM history h WHERE h.edition = $1 " +
            $"AND h.source <> (SELECT max(s.id) FROM sources s WHERE s.edition = $1 AND s.kind = {HistoryKind}) ORDER BY h.number");
    }

    /// <summary>
    /// The Samples\API example databases: the examples against the API routines
    /// of the edition chain, the one C and the one VFP example of each matched
    /// record, the recorded reason against the way each record matched, and for
    /// the measured database its figures (docs/medidas/F5c-examples.md). An
    /// edition with no examples is skipped.
    /// </summary>
    private static void ApiExamples(SqliteConnection con, VerifyReport r, string ed)
    {
        // With neither records nor examples, the edition has no such layer and adds no check.
        var records = Count(con, "SELECT count(*) FROM api_example_records WHERE edition = $1", ed);
        var rows = Count(con, "SELECT count(*) FROM api_examples WHERE edition = $1", ed);
        if (records == 0 && rows == 0) return; // an edition without Samples\API examples

        // An example's topic must be a non-annotate api_routine somewhere in the edition chain.
        // Each offender is shown as topic#pos.
        Rows(con, r, ed, "api_examples_topic",
            "Samples\\API examples whose topic is not an API routine of the edition chain",
            Chain() +
            "SELECT x.topic || '#' || x.pos FROM api_examples x WHERE x.edition = $1 AND NOT EXISTS " +
            "(SELECT 1 FROM topics t WHERE t.id = x.topic AND t.kind = 'api_routine' " +
            "AND t.layer <> 'annotate' AND t.edition IN (SELECT id FROM chain)) ORDER BY x.topic, x.pos");

        // Every matched record has exactly its C and its VFP example, and every
        // example a matched record.
        Rows(con, r, ed, "api_examples_pairs",
            "matched records without exactly their C and VFP example, and examples of no matched record",
            "SELECT k.xname FROM api_example_records k WHERE k.edition = $1 AND k.topic IS NOT NULL " +
            "AND ((SELECT count(*) FROM api_examples x WHERE x.edition = k.edition AND x.xname = k.xname " +
            "AND x.topic = k.topic AND x.language = 'c') <> 1 OR (SELECT count(*) FROM api_examples x " +
            "WHERE x.edition = k.edition AND x.xname = k.xname AND x.topic = k.topic AND x.language = 'vfp') <> 1) " +
            "UNION ALL SELECT x.xname || ' -> ' || x.topic FROM api_examples x WHERE x.edition = $1 " +
            "AND NOT EXISTS (SELECT 1 FROM api_example_records k WHERE k.edition = x.edition " +
            "AND k.xname = x.xname AND k.topic = x.topic) ORDER BY 1");

        // A record passes when exactly one of topic and reason is NULL, and topic and matched_by
        // are either both set or both NULL. For example, topic set, reason NULL and matched_by
        // 'xname' passes, while topic NULL with reason NULL fails.
        Rows(con, r, ed, "api_examples_reason", "records that are matched and have a reason, or are not matched and have none",
            "SELECT xname FROM api_example_records WHERE edition = $1 AND ((topic IS NULL) = (reason IS NULL) " +
            "OR (topic IS NULL) <> (matched_by IS NULL)) ORDER BY pos");

        // This reads the sha256 of the newest api-examples source of the edition. With no such row
        // there is nothing to match below, and the measured check is not added.
        var sha = Convert.ToString(new Sql(con, null,
            "SELECT sha256 FROM sources WHERE edition = $1 AND kind = $2 ORDER BY id DESC LIMIT 1")
            .Scalar(ed, "api-examples"));
        // The measured figures are checked only when that sha256 equals the one value written
        // here.
        if (sha == "6b20493836c39e52076a1030486bdf39fe2cd0573cc25af994b9f1ca8cc70b4d")
        {
            // Only the measured database has known figures.
            const string Formato = "{0} records, {1} by the description, {2} by XNAME, {3} unmatched";
            // Measured() gives four numbers in the order records, by description, by XNAME,
            // unmatched, which is the order of the format placeholders.
            var esperados = ApiExamplesLayer.Measured();
            var porDescripcion = Count(con, "SELECT count(*) FROM api_example_records " +
                "WHERE edition = $1 AND matched_by = 'description'", ed);
            var porXname = Count(con, "SELECT count(*) FROM api_example_records " +
                "WHERE edition = $1 AND matched_by = 'xname'", ed);
            var sinTema = Count(con, "SELECT count(*) FROM api_example_records " +
                "WHERE edition = $1 AND topic IS NULL", ed);
            // Found and expected are compared as whole formatted strings. One differing figure
            // fails the check, and both strings still show all four numbers.
            var encontrados = string.Format(
                Formato, records, porDescripcion, porXname, sinTema);
            var esperado = string.Format(
                Formato, esperados[0], esperados[1], esperados[2], esperados[3]);
            r.Checks.Add(new VerifyCheck
            {
                Name = "api_examples_measure",
                Edition = ed,
                What = "the records of the measured examples.dbf (docs\\medidas\\F5c-examples.md) and how they matched",
                Found = encontrados,
                Expected = esperado,
                Status = encontrados == esperado ? "pass" : "fail"
            });
        }
    }

    /// <summary>Each stored resource against the byte count and sha256 recorded for it.</summary>
    private static void Resources(SqliteConnection con, VerifyReport r, string ed)
    {
        // Each resource row is read, its blob is hashed with SHA-256, and the hash is rendered as
        // lowercase hex to compare with the stored text. Add keeps only the first MaxDetails uris.
        var nombres = new List<string>();
        var malos = 0;
        var total = 0;
        using (var rd = new Sql(con, null,
            "SELECT uri, content, bytes, sha256 FROM resources WHERE edition = $1 ORDER BY uri").Reader(ed))
        while (rd.Read())
        {
            total++;
            var contenido = rd.GetFieldValue<byte[]>(1);
            var sha = Convert.ToHexString(SHA256.HashData(contenido)).ToLowerInvariant();
            // A wrong byte length or a wrong hash counts the resource once, and its uri is listed.
            if (contenido.Length != rd.GetInt64(2) || sha != rd.GetString(3))
            {
                malos++;
                nombres.Add(rd.GetString(0));
            }
        }
        // An edition without resources adds no check.
        if (total > 0)
            Add(r, ed, "resources_content", "resources whose content does not have their bytes and sha256",
                malos, 0, nombres);
    }

    /// <summary>
    /// The relatedTopics of the edition against the Fixes that the topics they
    /// point at list back, in both directions. The SQL check
    /// <c>history_related</c> only verifies that every pair points at a real topic.
    /// </summary>
    private static void HistoryReverse(SqliteConnection con, VerifyReport r, string ed)
    {
        // The pairs of the edition's relatedTopics, and the topics they point at.
        var given = new HashSet<string>(StringComparer.Ordinal);
        // targets holds each pointed-at topic once, in the order first seen, so the naming query
        // runs once per topic.
        var targets = new List<string>();
        using (var dr = new Sql(con, null,
            "SELECT from_topic, to_topic FROM links WHERE edition = $1 AND label = $2")
            .Reader(ed, "related"))
        {
            while (dr.Read())
            {
                // Pairs are keyed as "from -> to" with ordinal comparison, the same shape used for
                // backed, so the set differences below line up.
                given.Add(dr.GetString(0) + " -> " + dr.GetString(1));
                if (!targets.Contains(dr.GetString(1))) targets.Add(dr.GetString(1));
            }
        }

        var backed = new HashSet<string>(StringComparer.Ordinal);
        // The naming SQL is built with $3 standing for the edition. Reader binds the target topic,
        // the label and the edition in that order, and each row returned names a Fix that lists
        // the target back.
        var naming = HistoryText.FixesNamingSql("$3");
        foreach (var topic in targets)
        {
            using var dr = new Sql(con, null, naming).Reader(topic, "related", ed);
            while (dr.Read()) backed.Add(dr.GetString(0) + " -> " + topic);
        }

        // This is the symmetric difference of the two sets, in ordinal order. For example, given
        // {fix5 -> a} and backed {fix5 -> a, fix6 -> a} yield one diff, fix6 -> a, so the check
        // fails with found 1.
        var diffs = given.Except(backed).Concat(backed.Except(given))
            .OrderBy(x => x, StringComparer.Ordinal).ToList();
        Add(r, ed, "history_reverse",
            "pairs of the relatedTopics that the topics of vfp9 do not list back in 'fixes', or the other way round",
            diffs.Count, 0, diffs);
    }

    /// <summary>
    /// Each Fix holds only its composed paragraph: a single section, whose first
    /// body section and summary are that paragraph, and no code examples.
    /// </summary>
    private static void HistoryBodies(SqliteConnection con, VerifyReport r, string ed)
    {
        // total counts every failing Fix, while only the first MaxDetails ids are kept for the
        // details.
        var nombres = new List<string>();
        var total = 0;
        using (var rd = new Sql(con, null,
            "SELECT t.id, t.title, t.summary, f.number, f.date_x86, f.date_x64, " +
            "(SELECT count(*) FROM sections s WHERE s.edition = t.edition AND s.topic = t.id), " +
            "(SELECT s.body FROM sections s WHERE s.edition = t.edition AND s.topic = t.id AND s.kind = 'body' " +
            "ORDER BY s.pos LIMIT 1), " +
            "(SELECT count(*) FROM examples x WHERE x.edition = t.edition AND x.topic = t.id) " +
            "FROM topics t JOIN fixes f ON f.edition = t.edition AND f.id = t.id " +
            $"WHERE t.edition = $1 AND t.kind = 'fix' ORDER BY t.id").Reader(ed))
        while (rd.Read())
        {
            // The paragraph is composed from the number, the title and each line's date. A NULL
            // date is passed as null.
            var paragraph = HistoryText.FixBody(
                rd.GetInt32(3), rd.GetString(1),
                rd.IsDBNull(4) ? null : rd.GetString(4),
                rd.IsDBNull(5) ? null : rd.GetString(5));
            // A Fix passes only when all of these hold: exactly one section, that topic's first
            // body section equal to the paragraph, the summary equal to it, and no examples. A
            // NULL body or summary is compared as null.
            bool ok =
                rd.GetInt32(6) == 1 &&
                (rd.IsDBNull(7) ? null : rd.GetString(7)) == paragraph &&
                (rd.IsDBNull(2) ? null : rd.GetString(2)) == paragraph &&
                rd.GetInt32(8) == 0;
            if (!ok)
            {
                total++;
                if (nombres.Count < MaxDetails) nombres.Add(rd.GetString(0));
            }
        }
        Add(r, ed, "history_body", "Fixes whose only text is not their composed paragraph",
            total, 0, nombres);
    }

    /// <summary>The figures a profile may expect: the sections by kind, or one edition's totals.</summary>
    public static string FigureSql(string cifra)
    {
        // A name starting with sections_ takes the rest as a section kind; for example,
        // sections_body counts kind body. The kind must be in SectionKind.All() before it is
        // written into the SQL. Any other name must be one of the fixed totals, or the method
        // throws.
        if (cifra.StartsWith("sections_"))
        {
            // The slice skips the nine characters of "sections_".
            var kind = cifra[9..];
            if (!SectionKind.All().Contains(kind))
                throw new ArgumentException($"unknown figure '{cifra}'");
            return $"SELECT count(*) FROM sections WHERE edition = $1 AND kind = '{kind}'";
        }
        return cifra switch
        {
            "topics" => "SELECT count(*) FROM topics WHERE edition = $1",
            "errors" => "SELECT count(*) FROM errors WHERE edition = $1",
            "errors_without_number" =>
                "SELECT count(*) FROM topics t WHERE t.edition = $1 AND t.kind = 'error' " +
                "AND NOT EXISTS (SELECT 1 FROM errors e WHERE e.edition = t.edition AND e.topic = t.id)",
            "examples" => "SELECT count(*) FROM examples WHERE edition = $1",
            "members" => "SELECT count(*) FROM members WHERE edition = $1",
            "other" => "SELECT count(*) FROM topics WHERE edition = $1 AND kind = 'other'",
            _ => throw new ArgumentException($"unknown figure '{cifra}'")
        };
    }

    /// <summary>
    /// This gives the readable label for a figure. Unlike FigureSql it never throws, and it falls
    /// back to the figure name itself.
    /// </summary>
    private static string FigureWhat(string cifra) => cifra.StartsWith("sections_")
        ? $"sections of kind '{cifra[9..]}'"
        : cifra switch
        {
            "topics" => "topics",
            "errors" => "error messages with a number",
            "errors_without_number" => "error topics without a number",
            "examples" => "code examples",
            "members" => "class members",
            "other" => "topics of kind 'other'",
            _ => cifra
        };

    /// <summary>
    /// A full-text index against the rows that feed it: how many rows it has,
    /// the rows that are missing or different from what they hold, and the rows
    /// the index has of its own.
    /// </summary>
    private static void Fts(
        SqliteConnection con, VerifyReport r, string ed, string nombre, string que,
        string faltan, string sobran, int filas, int esperadas)
    {
        // Collect returns at most MaxDetails rows from each direction but counts all of them.
        var missingCount = 0;
        var missing = Collect(con, faltan, ed, out missingCount);
        var extraCount = 0;
        var extra = Collect(con, sobran, ed, out extraCount);

        // The check passes only when the index has exactly the expected number of rows and both
        // EXCEPT queries return nothing. For example, 100 topics and 99 index rows with one
        // missing give "99 rows, 1 missing or different, 0 extra", which fails.
        var chk = new VerifyCheck
        {
            Name = nombre,
            Edition = ed,
            What = que,
            Found = $"{filas} rows, {missingCount} missing or different, {extraCount} extra",
            Expected = $"{esperadas} rows, 0 missing or different, 0 extra",
            Status = filas == esperadas && missingCount == 0 && extraCount == 0
                ? "pass" : "fail"
        };
        // Details are attached only on failure, prefixed with missing or extra. A count-only
        // mismatch fails with no details.
        if (chk.Status == "fail")
        {
            chk.Details.AddRange(missing.Select(x => "missing " + x));
            chk.Details.AddRange(extra.Select(x => "extra " + x));
        }
        r.Checks.Add(chk);
    }

    /// <summary>
    /// That a word of a title or of a body finds what is stored under it, so
    /// that an index that reads as right does not serve nothing. The word is
    /// quoted in the MATCH, so it is not taken for an operator of a FTS5 query.
    /// </summary>
    private static void Probe(SqliteConnection con, VerifyReport r, string ed)
    {
        // Titles are walked in id order until one holds a word of four or more characters that
        // starts with a letter. For example, in "The SET command", The and SET are too short, so
        // command is probed.
        string? topic = null;
        string? palabra = null;
        using (var rd = new Sql(con, null, "SELECT id, title FROM topics WHERE edition = $1 ORDER BY id").Reader(ed))
        while (palabra is null && rd.Read())
        {
            var m = _palabra.Match(rd.IsDBNull(1) ? "" : rd.GetString(1));
            if (m.Success) { topic = rd.GetString(0); palabra = m.Value; }
        }
        var chk = new VerifyCheck { Name = "topics_fts_probe", Edition = ed };
        // When no title holds a usable word, the probe fails instead of being skipped.
        if (palabra is null)
        {
            chk.What = "a MATCH on a word of a title finds its topic";
            chk.Found = "no title with a word to probe";
            chk.Expected = "a word that finds its topic";
            chk.Status = "fail";
        }
        else
        {
            // The hit count is filtered to the probed topic and edition, so exactly 1 is expected.
            // 0 means the index does not serve the word, and more than 1 means the topic has
            // several index rows holding it.
            var aciertos = Convert.ToInt32(
                new Sql(con, null,
                    "SELECT count(*) FROM topics_fts WHERE topics_fts MATCH $1 AND edition = $2 AND topic = $3")
                    .Scalar($"title : \"{palabra}\"", ed, topic));
            chk.What = $"a MATCH on the word '{palabra}' of the title of {topic} finds that topic";
            chk.Found = aciertos.ToString();
            chk.Expected = "1";
            chk.Status = aciertos == 1 ? "pass" : "fail";
        }
        r.Checks.Add(chk);

        string? seccion = null;
        long pos = 0;
        // palabra is reset so that the section search starts fresh.
        palabra = null;
        // The same search runs over section bodies in topic and position order. The match is
        // pinned by topic and pos, so sections of the same topic are told apart.
        using (var rd = new Sql(con, null,
            "SELECT topic, pos, body FROM sections WHERE edition = $1 ORDER BY topic, pos").Reader(ed))
        while (palabra is null && rd.Read())
        {
            var m = _palabra.Match(rd.GetString(2));
            if (m.Success)
            {
                seccion = rd.GetString(0);
                pos = rd.GetInt64(1);
                palabra = m.Value;
            }
        }
        chk = new VerifyCheck { Name = "sections_fts_probe", Edition = ed };
        if (palabra is null)
        {
            chk.What = "a MATCH on a word of a section finds that section";
            chk.Found = "no section with a word to probe";
            chk.Expected = "a word that finds its section";
            chk.Status = "fail";
        }
        else
        {
            // The word is restricted to the body column, and exactly one hit is expected for that
            // topic and position.
            var aciertos = Convert.ToInt32(
                new Sql(con, null,
                    "SELECT count(*) FROM sections_fts WHERE sections_fts MATCH $1 AND edition = $2 AND topic = $3 AND pos = $4")
                    .Scalar($"body : \"{palabra}\"", ed, seccion, pos));
            chk.What = $"a MATCH on the word '{palabra}' of section {seccion}#{pos} finds that section";
            chk.Found = aciertos.ToString();
            chk.Expected = "1";
            chk.Status = aciertos == 1 ? "pass" : "fail";
        }
        r.Checks.Add(chk);
    }

    /// <summary>Text with HTML outside code: a failure, not a sample to keep.</summary>
    private static void Html(SqliteConnection con, VerifyReport r, string ed)
    {
        // Code is stripped from each body first, and then only its first tag is taken. total
        // counts sections, not tags, and each detail shows topic#pos with that tag.
        var nombres = new List<string>();
        var total = 0;
        using (var rd = new Sql(con, null,
            "SELECT topic, pos, body FROM sections WHERE edition = $1 ORDER BY topic, pos").Reader(ed))
        while (rd.Read())
        {
            // For example, "Use `<b>` here" has its inline code removed and passes, while "Use <b>
            // here" reports <b>. A backslash right before the < keeps a tag from matching.
            var m = _etiqueta.Match(WithoutCode(rd.GetString(2)));
            if (m.Success)
            {
                total++;
                if (nombres.Count < MaxDetails)
                    nombres.Add($"{rd.GetString(0)}#{rd.GetInt64(1)} {m.Value}");
            }
        }
        Add(r, ed, "sections_html", "sections with HTML outside code", total, 0, nombres);
    }

    /// <summary>The text without its code, so an example of code cannot look like HTML.</summary>
    public static string WithoutCode(string markdown) =>
        _enLinea.Replace(_bloque.Replace(markdown, ""), "");

    /// <summary>
    /// Runs a query that returns one value per row and reports its rows: the
    /// check shows the first of them, and any row gives it the status
    /// <paramref name="siHay"/>.
    /// </summary>
    private static void Rows(
        SqliteConnection con, VerifyReport r, string ed,
        string nombre, string que, string sql, string siHay = "fail")
    {
        // Collect counts every row and keeps the first MaxDetails. Found therefore holds the full
        // count while Details is capped.
        var total = 0;
        var nombres = Collect(con, sql, ed, out total);
        // Zero rows pass. Any row takes the status siHay, which is fail unless the caller gives
        // warn.
        var chk = new VerifyCheck
        {
            Name = nombre,
            Edition = ed,
            What = que,
            Found = total.ToString(),
            Expected = "0",
            Status = total == 0 ? "pass" : siHay
        };
        // Details are attached whatever the status, so a warning still shows its rows.
        chk.Details.AddRange(nombres);
        r.Checks.Add(chk);
    }

    /// <summary>
    /// An integer expectation is passed on as text, and the string overload parses it back for an
    /// exact comparison.
    /// </summary>
    private static void Add(
        VerifyReport r, string? ed, string nombre, string que, int encontrado, int esperado,
        IEnumerable<string>? detalles) =>
        Add(r, ed, nombre, que, encontrado, esperado.ToString(), detalles);

    private static void Add(
        VerifyReport r, string? ed, string nombre, string que, int encontrado, string esperado,
        IEnumerable<string>? detalles)
    {
        var chk = new VerifyCheck
        {
            Name = nombre,
            Edition = ed,
            What = que,
            Found = encontrado.ToString(),
            Expected = esperado
        };
        // A numeric expectation is compared exactly; any other text, such as "at least 1", passes
        // when found is 1 or more. For example, found 0 against "at least 1" fails, and found 3
        // against "3" passes.
        chk.Status = int.TryParse(esperado, out var exacto)
            ? (encontrado == exacto ? "pass" : "fail")
            : (encontrado >= 1 ? "pass" : "fail");
        // Details are capped at MaxDetails whatever the caller passes in.
        if (detalles is not null) chk.Details.AddRange(detalles.Take(MaxDetails));
        r.Checks.Add(chk);
    }

    /// <summary>
    /// The edition is bound to $1, and the single value the query returns is converted to int.
    /// </summary>
    private static int Count(SqliteConnection con, string sql, string ed) =>
        Convert.ToInt32(new Sql(con, null, sql).Scalar(ed));

    /// <summary>Up to <see cref="MaxDetails"/> first rows of a one-column query, and how many there are.</summary>
    private static List<string> Collect(SqliteConnection con, string sql, string ed, out int total)
    {
        // total keeps counting after the list is full, so the caller learns the full number of
        // rows.
        var nombres = new List<string>();
        total = 0;
        using var rd = new Sql(con, null, sql).Reader(ed);
        while (rd.Read())
        {
            total++;
            // A NULL value appears as the text NULL in the details.
            if (nombres.Count < MaxDetails)
                nombres.Add(rd.IsDBNull(0) ? "NULL" : Convert.ToString(rd.GetValue(0))!);
        }
        return nombres;
    }

    private static List<string> Strings(
        SqliteConnection con, string sql, string? ed, int maximo)
    {
        var nombres = new List<string>();
        // With no edition no parameter is bound, for queries that take none. Reading stops once
        // maximo values are collected.
        using var rd = new Sql(con, null, sql).Reader(ed is null ? new object[0] : new object[] { ed });
        while (nombres.Count < maximo && rd.Read())
        {
            nombres.Add(rd.IsDBNull(0) ? "NULL" : Convert.ToString(rd.GetValue(0))!);
        }
        return nombres;
    }

    /// <summary>A list of values, quoted, for an IN clause.</summary>
    private static string InList(IEnumerable<string> valores) =>
        string.Join(", ", valores.Select(v => "'" + v + "'"));
}
