using VfpDocs;

namespace Tests.VfpDocs;

// vfpdocs' command line in this process, on the hand-made sources of tests/data/vfpdocs.
public static class Docs
{
    public static string Data(string name) { return Path.Combine(Run.Bin, "data", "vfpdocs", name); }

    public static (int Code, string Out, string Err) Cli(params string[] args)
    {
        StringWriter o = new StringWriter(), e = new StringWriter();
        int code = new Cli(o, e, Run.Bin).Run(args);
        return (code, o.ToString(), e.ToString());
    }

    // A database with the help folder in vfp9, as every other source but history expects.
    public static string WithHelp()
    {
        string db = Path.Combine(Run.TempDir(), "v.db");
        var r = Cli("ingest", Data("help"), "--edition", "vfp9", "--db", db);
        if (r.Code != 0) throw new InvalidOperationException(r.Err);
        return db;
    }

    public static int Rows(string db, string table, string edition)
    {
        return DocsStats.Read(db).Editions.Single(e => e.Id == edition).Counts[table];
    }
}
