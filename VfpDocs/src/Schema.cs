using Microsoft.Data.Sqlite;
using System.Data;
using System.Data.Common;

namespace VfpDocs;

/// <summary>Thrown when the database cannot be used, with a reason for</summary>
/// <summary>the response code.</summary>
public class DocsDatabaseException : Exception
{
    /// <summary>
    /// Holds a short code, such as InvalidDatabase, separate from the human-readable message.
    /// </summary>
    public string Reason { get; set; }

    public DocsDatabaseException(string reason, string message) : base(message)
    {
        Reason = reason;
    }
}

/// <summary>
/// The schema of vfpdocs.db. The version is stored in the user_version
/// PRAGMA; a different one is not migrated, it is reported.
/// </summary>
public static class DocsSchema
{
    /// <summary>
    /// Create writes this to user_version and Check requires exactly this value. Any other nonzero
    /// version is reported through Mismatch and never migrated.
    /// </summary>
    public const int Version = 6;
    public const string DefaultFileName = "vfpdocs.db";

    /// <summary>The database does not exist or there is no file at the path.</summary>
    public const string NoDatabase = "no_database";
    /// <summary>The file is not a SQLite database at all.</summary>
    public const string InvalidDatabase = "invalid_database";
    /// <summary>The database was built by another version of vfpdocs.</summary>
    public const string SchemaMismatch = "schema_version";

    /// <summary>The tables, the ones a built database must have.</summary>
    public static string[] Tables()
    {
        // There are seventeen base tables. Check requires each one, and DocsStats counts their
        // rows.
        return new string[]
        {
            "editions", "sources", "topics", "sections", "examples",
            "links", "keywords", "errors", "members", "notes", "note_symbols",
            "terms", "history", "fixes", "resources", "api_examples",
            "api_example_records"
        };
    }

    /// <summary>The full-text indexes.</summary>
    public static string[] FtsTables()
    {
        // These are FTS5 virtual tables. sqlite_master lists them with type 'table', so
        // ExistingTables sees them and Check can require them.
        return new string[] { "topics_fts", "sections_fts", "notes_fts", "terms_fts" };
    }

    /// <summary>The tables whose rows depend on the edition.</summary>
    public static string[] EditionTables()
    {
        // These are all the base tables except editions. Each one has an edition column, which
        // DocsStats filters on to count rows per edition.
        return new string[]
        {
            "sources", "topics", "sections", "examples", "links",
            "keywords", "errors", "members", "notes", "note_symbols", "terms", "history",
            "fixes", "resources", "api_examples", "api_example_records"
        };
    }

    /// <summary>
    /// The WITH prefix that collects edition $1 and its ancestors:
    /// ChainCte() + "SELECT ... FROM chain c JOIN ...".
    /// </summary>
    public static string ChainCte()
    {
        // Starts from the bound $1 and adds each parent in turn. For $1 = 'vfpa-x64' the chain is
        // vfpa-x64, vfpa, vfp9. A row with a null parent ends the recursion, and an id absent from
        // editions yields just $1. The caller must bind $1.
        return "WITH RECURSIVE chain(id) AS (" +
            "SELECT $1 " +
            "UNION ALL " +
            "SELECT e.parent FROM editions e JOIN chain c ON e.id = c.id " +
            "WHERE e.parent IS NOT NULL) ";
    }

    /// <summary>The condition that ties topic t to symbol s: the same name,</summary>
    /// <summary>kind and, when s carries one, the same title.</summary>
    public static string SymbolMatches(string s, string t)
    {
        // s and t are SQL aliases spliced into the text. Names compare case-insensitively and
        // kinds exactly, and an empty s.title matches any title. For example, SymbolMatches("ns",
        // "t") gives t.name = ns.name COLLATE NOCASE AND t.kind = ns.kind AND (ns.title = '' OR
        // t.title = ns.title).
        return t + ".name = " + s + ".name COLLATE NOCASE AND " +
            t + ".kind = " + s + ".kind AND (" + s + ".title = '' OR " +
            t + ".title = " + s + ".title)";
    }

    /// <summary>The terms a topic has, seen from alias a, joined with ' | '.</summary>
    public static string TermsText(string alias)
    {
        // A correlated scalar subquery over terms of the same edition, with case-insensitive name
        // and exact kind. A term with an empty title applies to every title. Terms are sorted and
        // joined, as in 'alpha | beta', and the result is NULL when none match.
        return "(SELECT group_concat(x.term, ' | ' ORDER BY x.term) FROM terms x " +
            "WHERE x.edition = " + alias + ".edition AND " +
            "x.name = " + alias + ".name COLLATE NOCASE AND " +
            "x.kind = " + alias + ".kind AND " +
            "(x.title = '' OR x.title = " + alias + ".title))";
    }

    /// <summary>The built-in editions: id, parent (null for the root) and</summary>
    /// <summary>name, in order, so a parent is always inserted first.</summary>
    public static List<string[]> Editions()
    {
        // Order matters at insert time: editions.parent references editions(id) and Open turns
        // foreign keys on, so a child inserted before its parent would be rejected.
        List<string[]> l = new List<string[]>();
        l.Add(new string[] { "vfp9", null, "Visual FoxPro 9.0 SP2" });
        l.Add(new string[] { "vfpa", "vfp9", "VFP Advanced 10.2" });
        l.Add(new string[] { "vfpa-x86", "vfpa", "VFP Advanced 10.2 (32-bit)" });
        l.Add(new string[] { "vfpa-x64", "vfpa", "VFP Advanced 10.2 (64-bit)" });
        return l;
    }

    /// <summary>The DDL, in the order tables must be created (parents first).</summary>
    public static string[] Ddl()
    {
        List<string> l = new List<string>();

        // parent is nullable, and only the root edition has none.
        l.Add("CREATE TABLE IF NOT EXISTS editions(" +
            "id TEXT PRIMARY KEY, " +
            "parent TEXT REFERENCES editions(id), " +
            "name TEXT NOT NULL)");

        // UNIQUE(edition, sha256) lets each edition hold a given content hash at most once.
        l.Add("CREATE TABLE IF NOT EXISTS sources(" +
            "id INTEGER PRIMARY KEY, " +
            "edition TEXT NOT NULL REFERENCES editions(id), " +
            "kind TEXT NOT NULL, " +
            "path TEXT NOT NULL, " +
            "sha256 TEXT NOT NULL, " +
            "license TEXT, " +
            "ingested_at TEXT NOT NULL, " +
            "file_date TEXT, " +
            "content_date TEXT, " +
            "UNIQUE(edition, sha256))");

        // Topic ids are unique only within an edition, so child tables reference topics by the
        // pair (edition, id).
        l.Add("CREATE TABLE IF NOT EXISTS topics(" +
            "edition TEXT NOT NULL REFERENCES editions(id), " +
            "id TEXT NOT NULL, " +
            "source INTEGER REFERENCES sources(id), " +
            "kind TEXT NOT NULL, " +
            "name TEXT, " +
            "title TEXT NOT NULL, " +
            "summary TEXT, " +
            "toc_path TEXT, " +
            "layer TEXT NOT NULL DEFAULT 'add' CHECK(layer IN ('add', 'replace', 'annotate')), " +
            "PRIMARY KEY(edition, id))");
        l.Add("CREATE INDEX IF NOT EXISTS ix_topics_name ON topics(name COLLATE NOCASE)");
        l.Add("CREATE INDEX IF NOT EXISTS ix_topics_kind ON topics(kind)");

        // ON DELETE CASCADE, here and in examples, links, keywords, errors and fixes, removes a
        // topic's dependent rows along with the topic. It acts only because Open enables foreign
        // keys.
        l.Add("CREATE TABLE IF NOT EXISTS sections(" +
            "edition TEXT NOT NULL, " +
            "topic TEXT NOT NULL, " +
            "pos INTEGER NOT NULL, " +
            "kind TEXT NOT NULL CHECK(kind IN ('syntax', 'parameters', 'return', 'remarks', 'example', 'see_also', 'body')), " +
            "heading TEXT, " +
            "body TEXT NOT NULL, " +
            "PRIMARY KEY(edition, topic, pos), " +
            "FOREIGN KEY(edition, topic) REFERENCES topics(edition, id) ON DELETE CASCADE)");

        l.Add("CREATE TABLE IF NOT EXISTS examples(" +
            "edition TEXT NOT NULL, " +
            "topic TEXT NOT NULL, " +
            "pos INTEGER NOT NULL, " +
            "code TEXT NOT NULL, " +
            "PRIMARY KEY(edition, topic, pos), " +
            "FOREIGN KEY(edition, topic) REFERENCES topics(edition, id) ON DELETE CASCADE)");

        // Only from_topic is a foreign key. to_topic has no reference, so a link may name an id
        // with no topic row, and ix_links_to serves lookups by target.
        l.Add("CREATE TABLE IF NOT EXISTS links(" +
            "edition TEXT NOT NULL, " +
            "from_topic TEXT NOT NULL, " +
            "to_topic TEXT NOT NULL, " +
            "label TEXT, " +
            "PRIMARY KEY(edition, from_topic, to_topic), " +
            "FOREIGN KEY(edition, from_topic) REFERENCES topics(edition, id) ON DELETE CASCADE)");
        l.Add("CREATE INDEX IF NOT EXISTS ix_links_to ON links(to_topic)");

        l.Add("CREATE TABLE IF NOT EXISTS keywords(" +
            "edition TEXT NOT NULL, " +
            "keyword TEXT NOT NULL, " +
            "topic TEXT NOT NULL, " +
            "PRIMARY KEY(edition, keyword, topic), " +
            "FOREIGN KEY(edition, topic) REFERENCES topics(edition, id) ON DELETE CASCADE)");
        l.Add("CREATE INDEX IF NOT EXISTS ix_keywords_keyword ON keywords(keyword COLLATE NOCASE)");

        l.Add("CREATE TABLE IF NOT EXISTS errors(" +
            "edition TEXT NOT NULL, " +
            "number INTEGER NOT NULL, " +
            "message TEXT NOT NULL, " +
            "topic TEXT NOT NULL, " +
            "PRIMARY KEY(edition, number), " +
            "FOREIGN KEY(edition, topic) REFERENCES topics(edition, id) ON DELETE CASCADE)");

        // topic is nullable and carries no foreign key, so a member row can exist without a topic.
        l.Add("CREATE TABLE IF NOT EXISTS members(" +
            "edition TEXT NOT NULL, " +
            "class TEXT NOT NULL, " +
            "member TEXT NOT NULL, " +
            "kind TEXT NOT NULL CHECK(kind IN ('property', 'event', 'method')), " +
            "topic TEXT, " +
            "PRIMARY KEY(edition, class, member, kind))");
        l.Add("CREATE INDEX IF NOT EXISTS ix_members_member ON members(member COLLATE NOCASE)");

        l.Add("CREATE TABLE IF NOT EXISTS notes(" +
            "edition TEXT NOT NULL REFERENCES editions(id), " +
            "id TEXT NOT NULL, " +
            "pos INTEGER NOT NULL, " +
            "rule TEXT, " +
            "text TEXT NOT NULL, " +
            "origin TEXT NOT NULL, " +
            "engines TEXT NOT NULL, " +
            "measure TEXT, " +
            "PRIMARY KEY(edition, id))");

        // The default empty title matches a topic of any title through SymbolMatches.
        l.Add("CREATE TABLE IF NOT EXISTS note_symbols(" +
            "edition TEXT NOT NULL, " +
            "note TEXT NOT NULL, " +
            "name TEXT NOT NULL, " +
            "kind TEXT NOT NULL, " +
            "title TEXT NOT NULL DEFAULT '', " +
            "PRIMARY KEY(edition, note, name, kind, title), " +
            "FOREIGN KEY(edition, note) REFERENCES notes(edition, id) ON DELETE CASCADE)");
        l.Add("CREATE INDEX IF NOT EXISTS ix_note_symbols_name ON note_symbols(name COLLATE NOCASE, kind)");

        l.Add("CREATE TABLE IF NOT EXISTS terms(" +
            "edition TEXT NOT NULL REFERENCES editions(id), " +
            "name TEXT NOT NULL, " +
            "kind TEXT NOT NULL, " +
            "title TEXT NOT NULL DEFAULT '', " +
            "term TEXT NOT NULL, " +
            "PRIMARY KEY(edition, name, kind, title, term))");
        // The index leads with edition, matching the lookup in TermsText.
        l.Add("CREATE INDEX IF NOT EXISTS ix_terms_name ON terms(edition, name COLLATE NOCASE, kind)");

        l.Add("CREATE TABLE IF NOT EXISTS history(" +
            "edition TEXT NOT NULL REFERENCES editions(id), " +
            "number INTEGER NOT NULL, " +
            "date TEXT NOT NULL, " +
            "title TEXT NOT NULL, " +
            "pos INTEGER NOT NULL, " +
            "source INTEGER NOT NULL REFERENCES sources(id), " +
            "PRIMARY KEY(edition, number))");

        // id is both part of the key and a reference to topics, so each fix belongs to the topic
        // with the same edition and id.
        l.Add("CREATE TABLE IF NOT EXISTS fixes(" +
            "edition TEXT NOT NULL, " +
            "id TEXT NOT NULL, " +
            "number INTEGER NOT NULL, " +
            "date TEXT NOT NULL, " +
            "date_x86 TEXT, " +
            "date_x64 TEXT, " +
            "link TEXT, " +
            "PRIMARY KEY(edition, id), " +
            "FOREIGN KEY(edition, id) REFERENCES topics(edition, id) ON DELETE CASCADE)");

        // uri is unique across all editions, not per edition. Deleting a source removes its
        // resources through the cascade.
        l.Add("CREATE TABLE IF NOT EXISTS resources(" +
            "uri TEXT PRIMARY KEY, " +
            "edition TEXT NOT NULL REFERENCES editions(id), " +
            "name TEXT NOT NULL, " +
            "file TEXT NOT NULL, " +
            "mime TEXT NOT NULL, " +
            "content BLOB NOT NULL, " +
            "bytes INTEGER NOT NULL, " +
            "sha256 TEXT NOT NULL, " +
            "source INTEGER NOT NULL REFERENCES sources(id) ON DELETE CASCADE)");

        l.Add("CREATE TABLE IF NOT EXISTS api_examples(" +
            "edition TEXT NOT NULL REFERENCES editions(id), " +
            "topic TEXT NOT NULL, " +
            "pos INTEGER NOT NULL, " +
            "language TEXT NOT NULL, " +
            "title TEXT NOT NULL, " +
            "description TEXT, " +
            "code TEXT NOT NULL, " +
            "matched_by TEXT NOT NULL, " +
            "xname TEXT NOT NULL, " +
            "source INTEGER NOT NULL REFERENCES sources(id) ON DELETE CASCADE, " +
            "PRIMARY KEY(edition, topic, pos))");
        l.Add("CREATE TABLE IF NOT EXISTS api_example_records(" +
            "edition TEXT NOT NULL REFERENCES editions(id), " +
            "pos INTEGER NOT NULL, " +
            "xname TEXT NOT NULL, " +
            "routine TEXT, " +
            "topic TEXT, " +
            "matched_by TEXT, " +
            "reason TEXT, " +
            "source INTEGER NOT NULL REFERENCES sources(id) ON DELETE CASCADE, " +
            "PRIMARY KEY(edition, pos))");

        // unicode61 with remove_diacritics 2 folds accents, and tokenchars '_' keeps identifiers
        // such as foo_bar as one token. UNINDEXED columns are stored for joining back to the base
        // tables, not searched.
        l.Add("CREATE VIRTUAL TABLE IF NOT EXISTS topics_fts USING fts5(" +
            "name, title, summary, edition UNINDEXED, topic UNINDEXED, " +
            "tokenize = \"unicode61 remove_diacritics 2 tokenchars '_'\")");

        l.Add("CREATE VIRTUAL TABLE IF NOT EXISTS sections_fts USING fts5(" +
            "heading, body, edition UNINDEXED, topic UNINDEXED, pos UNINDEXED, " +
            "tokenize = \"unicode61 remove_diacritics 2 tokenchars '_'\")");

        l.Add("CREATE VIRTUAL TABLE IF NOT EXISTS terms_fts USING fts5(" +
            "terms, edition UNINDEXED, topic UNINDEXED, " +
            "tokenize = \"unicode61 remove_diacritics 2 tokenchars '_'\")");

        l.Add("CREATE VIRTUAL TABLE IF NOT EXISTS notes_fts USING fts5(" +
            "text, edition UNINDEXED, note UNINDEXED, " +
            "tokenize = \"unicode61 remove_diacritics 2 tokenchars '_'\")");

        return l.ToArray();
    }

    /// <summary>Opens the database at path.</summary>
    public static SqliteConnection Open(string path, SqliteOpenMode mode)
    {
        // Pooling is off so that disposing the connection closes the file instead of keeping it in
        // a pool.
        SqliteConnectionStringBuilder sb = new SqliteConnectionStringBuilder();
        sb.DataSource = path;
        sb.Mode = mode;
        sb.Pooling = false;
        SqliteConnection conexion = new SqliteConnection(sb.ToString());
        conexion.Open();
        // foreign_keys is a per-connection setting and off by default in SQLite. Setting it here
        // makes every connection from Open enforce REFERENCES and the cascades.
        Exec(conexion, null, "PRAGMA foreign_keys = ON");
        return conexion;
    }

    /// <summary>Runs one statement.</summary>
    public static void Exec(SqliteConnection conexion, SqliteTransaction tx, string sql)
    {
        using (SqliteCommand cmd = conexion.CreateCommand())
        {
            // tx may be null. A command on a connection with an open transaction must be given
            // that transaction, which is why Create passes its tx.
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Runs a query and returns the value of its first column.</summary>
    public static object Scalar(SqliteConnection conexion, string sql)
    {
        using (SqliteCommand cmd = conexion.CreateCommand())
        {
            cmd.CommandText = sql;
            return cmd.ExecuteScalar();
        }
    }

    /// <summary>The schema version the database was built with, 0 if unset.</summary>
    public static int UserVersion(SqliteConnection conexion)
    {
        return Convert.ToInt32(Scalar(conexion, "PRAGMA user_version"));
    }

    /// <summary>The tables of the database, by name.</summary>
    public static HashSet<string> ExistingTables(SqliteConnection conexion)
    {
        HashSet<string> tablas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (SqliteCommand cmd = conexion.CreateCommand())
        {
            // Names starting with sqlite_ are SQLite's own tables and are left out. FTS5 shadow
            // tables are not filtered, so they appear in the set as well.
            cmd.CommandText = "SELECT name FROM sqlite_master " +
                "WHERE type = 'table' AND name NOT LIKE 'sqlite_%'";
            using (SqliteDataReader dr = cmd.ExecuteReader())
            {
                while (dr.Read()) tablas.Add(dr.GetString(0));
                return tablas;
            }
        }
    }

    /// <summary>
    /// Creates the schema and registers the built-in editions. It is a no-op
    /// on a database that already has it. Returns true if it was just created.
    /// </summary>
    public static bool Create(SqliteConnection conexion)
    {
        int version = UserVersion(conexion);

        // Version 0 with existing tables means some other SQLite database, which is refused rather
        // than written into.
        if (version == 0 && ExistingTables(conexion).Count > 0)
        {
            throw new DocsDatabaseException(InvalidDatabase,
                "the file is a SQLite database, but not one made by vfpdocs");
        }

        bool created;
        switch (version)
        {
            case 0: // a new one, or an empty file
            // Both a new file and a current-version one run the full DDL and edition inserts. IF
            // NOT EXISTS and INSERT OR IGNORE make a rerun add only what is missing, and only
            // version 0 reports created.
            case Version:
                created = version == 0;
                using (SqliteTransaction tx = conexion.BeginTransaction())
                {
                    foreach (string sql in Ddl()) Exec(conexion, tx, sql);

                    foreach (string[] edicion in Editions())
                    {
                        using (SqliteCommand cmd = conexion.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            cmd.CommandText = "INSERT OR IGNORE INTO editions(id, parent, name) " +
                                "VALUES ($id, $parent, $name)";
                            cmd.Parameters.AddWithValue("$id", edicion[0]);
                            // The root's null parent is passed as DBNull.Value so that SQL NULL is
                            // stored.
                            cmd.Parameters.AddWithValue("$parent", edicion[1] != null ? (object)edicion[1] : DBNull.Value);
                            cmd.Parameters.AddWithValue("$name", edicion[2]);
                            cmd.ExecuteNonQuery();
                        }
                    }

                    Exec(conexion, tx, "PRAGMA user_version = " + Version);
                    // If anything throws before Commit, disposing the uncommitted transaction
                    // rolls the work back.
                    tx.Commit();
                }
                return created;

            default:
                throw Mismatch(version);
        }
    }

    /// <summary>Checks that the database is a vfpdocs database of this version.</summary>
    public static void Check(SqliteConnection conexion)
    {
        int version;
        try
        {
            // A file that is not SQLite fails on this first query, and its SqliteException becomes
            // InvalidDatabase.
            version = UserVersion(conexion);
        }
        catch (SqliteException ex)
        {
            throw new DocsDatabaseException(InvalidDatabase,
                "the file is not a SQLite database (" + ex.Message + ")");
        }

        // 0 is the default user_version, so a SQLite file never set up by Create is rejected here.
        if (version == 0)
        {
            throw new DocsDatabaseException(InvalidDatabase,
                "the file is not a vfpdocs database (it has no schema version)");
        }

        if (version != Version) throw Mismatch(version);

        HashSet<string> existentes = ExistingTables(conexion);
        List<string> faltan = new List<string>();
        // Every missing name is collected before throwing, so one message lists all gaps, as in
        // 'the database lacks the tables notes, notes_fts'.
        foreach (string tabla in Tables())
        {
            if (!existentes.Contains(tabla)) faltan.Add(tabla);
        }
        foreach (string tabla in FtsTables())
        {
            if (!existentes.Contains(tabla)) faltan.Add(tabla);
        }

        if (faltan.Count > 0)
        {
            throw new DocsDatabaseException(InvalidDatabase,
                "the database lacks the tables " + string.Join(", ", faltan));
        }
    }

    private static DocsDatabaseException Mismatch(int actual)
    {
        // For example: 'the database has schema version 5, and this vfpdocs uses version 6'.
        return new DocsDatabaseException(SchemaMismatch,
            "the database has schema version " + actual +
            ", and this vfpdocs uses version " + Version);
    }
}
