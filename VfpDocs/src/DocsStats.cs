/*
 * Gathers a summary of a vfpdocs database and renders it as JSON or as plain text. Read resolves
 * the path and opens the file read-only. It has DocsSchema.Check validate the file, then fills the
 * object with the schema version, row counts for every base and full-text table, and per-edition
 * counts for the tables DocsSchema.EditionTables lists. ToJson and ToText only read the filled
 * properties, so they are meant to be called after Read.
 */
using Microsoft.Data.Sqlite;
using System.Text;
using System.Text.Json.Nodes;

namespace VfpDocs;

/// <summary>What there is in a database, for the info command.</summary>
public class DocsStats
{
    public string Path { get; set; }
    public long Bytes { get; set; }
    public int SchemaVersion { get; set; }
    public Dictionary<string, int> Tables { get; set; }
    public List<EditionStats> Editions { get; set; }

    public DocsStats()
    {
        Tables = new Dictionary<string, int>();
        Editions = new List<EditionStats>();
    }

    /// <summary>Reads the database at path.</summary>
    public static DocsStats Read(string ruta)
    {
        // Made absolute so that Path reports the full location. File.Exists is also false for a
        // directory, which then reports NoDatabase.
        string path = System.IO.Path.GetFullPath(ruta);
        if (!File.Exists(path))
        {
            throw new DocsDatabaseException(DocsSchema.NoDatabase,
                "there is no database at '" + path + "'");
        }

        DocsStats st = new DocsStats();
        st.Path = path;
        // The file size is taken before any connection opens the file.
        st.Bytes = new FileInfo(path).Length;

        SqliteConnection conexion;
        try
        {
            conexion = DocsSchema.Open(path, SqliteOpenMode.ReadOnly);
        }
        catch (SqliteException ex)
        {
            // Only a failure while opening lands here. A file that opens but is not SQLite fails
            // later, inside Check.
            throw new DocsDatabaseException(DocsSchema.InvalidDatabase,
                "the file could not be opened as a SQLite database (" + ex.Message + ")");
        }

        try
        {
            // Check throws DocsDatabaseException for a missing or wrong version or for missing
            // tables. The finally block still disposes the connection.
            DocsSchema.Check(conexion);
            st.SchemaVersion = DocsSchema.UserVersion(conexion);
            // Base tables are counted first, then the four full-text indexes, each over all
            // editions.
            foreach (string tabla in DocsSchema.Tables())
            {
                st.Tables[tabla] = Count(conexion, tabla, null);
            }
            foreach (string tabla in DocsSchema.FtsTables())
            {
                st.Tables[tabla] = Count(conexion, tabla, null);
            }
            st.Editions.AddRange(ReadEditions(conexion));
        }
        finally
        {
            conexion.Dispose();
        }

        return st;
    }

    private static List<EditionStats> ReadEditions(SqliteConnection conexion)
    {
        List<EditionStats> editions = new List<EditionStats>();
        using (SqliteCommand cmd = conexion.CreateCommand())
        {
            // Ordering by rowid follows insertion order, which for the built-in editions puts each
            // parent before its children.
            cmd.CommandText = "SELECT id, parent, name FROM editions ORDER BY rowid";
            using (SqliteDataReader dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    EditionStats e = new EditionStats();
                    e.Id = dr.GetString(0);
                    e.Parent = dr.IsDBNull(1) ? null : dr.GetString(1);
                    e.Name = dr.GetString(2);
                    editions.Add(e);
                }
            }
        }

        // Counting starts after the reader is disposed, with one query per edition and table. The
        // four built-in editions and 16 edition tables make 64 queries.
        foreach (EditionStats e in editions)
        {
            foreach (string tabla in DocsSchema.EditionTables())
            {
                e.Counts[tabla] = Count(conexion, tabla, e.Id);
            }
        }
        return editions;
    }

    /// <summary>
    /// A null edicion counts every row; otherwise only rows whose edition column equals it are
    /// counted. The table name is concatenated because SQL cannot bind identifiers, and callers
    /// pass names from DocsSchema's own lists.
    /// </summary>
    private static int Count(SqliteConnection conexion, string tabla, string edicion)
    {
        using (SqliteCommand cmd = conexion.CreateCommand())
        {
            if (edicion == null)
            {
                cmd.CommandText = "SELECT count(*) FROM " + tabla;
            }
            else
            {
                cmd.CommandText = "SELECT count(*) FROM " + tabla + " WHERE edition = $e";
                cmd.Parameters.AddWithValue("$e", edicion);
            }
            // count(*) comes back as a 64-bit integer and is narrowed to int here.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
    }

    /// <summary>As JSON, for the info subcommand.</summary>
    public JsonObject ToJson(JsonObject r)
    {
        // Writes into the caller's object r and returns it, so r may already hold other keys. The
        // keys database, tables and editions are replaced if present.
        JsonObject db = new JsonObject();
        db["path"] = JsonValue.Create(Path);
        db["bytes"] = JsonValue.Create(Bytes);
        db["schemaVersion"] = JsonValue.Create(SchemaVersion);
        r["database"] = db;

        JsonObject tablas = new JsonObject();
        foreach (KeyValuePair<string, int> t in Tables)
        {
            tablas[t.Key] = JsonValue.Create(t.Value);
        }
        r["tables"] = tablas;

        JsonArray editions = new JsonArray();
        foreach (EditionStats e in Editions)
        {
            JsonObject o = new JsonObject();
            o["id"] = JsonValue.Create(e.Id);
            // A root edition gets an explicit JSON null for parent rather than a missing key.
            o["parent"] = e.Parent == null ? null : (JsonNode)JsonValue.Create(e.Parent);
            o["name"] = JsonValue.Create(e.Name);
            // Per-table counts sit beside id, parent and name in the same object, keyed by table
            // name, such as "sources".
            foreach (KeyValuePair<string, int> c in e.Counts)
            {
                o[c.Key] = JsonValue.Create(c.Value);
            }
            editions.Add(o);
        }
        r["editions"] = editions;
        return r;
    }

    /// <summary>As plain text, for people.</summary>
    public string ToText()
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine(string.Format("database  {0}", Path));
        sb.AppendLine(string.Format("size      {0} bytes", Bytes));
        sb.AppendLine(string.Format("schema    version {0}", SchemaVersion));
        sb.AppendLine("");

        sb.AppendLine("table           rows");
        foreach (KeyValuePair<string, int> t in Tables)
        {
            sb.AppendLine(t.Key.PadRight(14) + t.Value.ToString().PadLeft(6));
        }
        sb.AppendLine("");

        string cab = "edition   parent  ";
        foreach (string tabla in DocsSchema.EditionTables())
        {
            // Each column is at least 10 wide and two wider than its name. So sources (7
            // characters) takes 10 and api_example_records (19) takes 21, and the cells below use
            // the same width.
            cab += tabla.PadLeft(Math.Max(10, tabla.Length + 2));
        }
        sb.AppendLine(cab);

        foreach (EditionStats e in Editions)
        {
            // The 10 and 8 character widths match the header. A root edition shows '-' as its
            // parent.
            string linea = e.Id.PadRight(10) + (e.Parent == null ? "-" : e.Parent).PadRight(8);
            foreach (string tabla in DocsSchema.EditionTables())
            {
                linea += e.Counts[tabla].ToString().PadLeft(Math.Max(10, tabla.Length + 2));
            }
            sb.AppendLine(linea);
        }

        // TrimEnd drops the final line break.
        return sb.ToString().TrimEnd();
    }
}
