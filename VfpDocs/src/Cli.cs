/*
 * Parses the vfpdocs command line, checks it, and dispatches to the stats, init-db, ingest,
 * verify, build or version command; with no arguments it prints the help. Each command writes its
 * result to the output writer, either as text or as one ASCII-only JSON line, and writes errors to
 * the error writer; Run returns the exit code. Dispatch sets two fields, the output format and the
 * verb, before any command runs, and Envelope and Fail read them afterwards. So the format has to
 * be read before any error is reported, or a JSON caller would get a text error.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace VfpDocs
{
    // The command line of vfpdocs. Reading: the MCP server, with --db or the
    // VFPDOCS_DB that the launcher sets. Reporting: stats. Each one ends with an exit code:
    // 0 done, 2 bad command line, 4 internal failure, 10 no database, 11 a database of another
    // format, 12 another schema version.
    //
    // One main receives the reader of sources, for that reader to be replaced in a test, and
    // the folder of the executable, for the database of the default path to be found.
    public class Cli
    {
        /// <summary>
        /// Exit code 2 prints the help after the messages in text mode, and the [RECOVERY] line is
        /// left out of its text output.
        /// </summary>
        public const int Ok = 0;
        public const int Usage = 2;
        public const int Internal = 4;

        /// <summary>
        /// Codes 10 to 12 come from DatabaseError, 13 from init-db, 14 to 19 from CodeOf for
        /// ingestion failures, and 20 from a failed verify. Build passes through the exit code its
        /// exception carries.
        /// </summary>
        public const int NoDatabase = 10;
        public const int InvalidDatabase = 11;
        public const int SchemaVersion = 12;
        public const int CannotWrite = 13;
        public const int SourceNotFound = 14;
        public const int NotAHelpSource = 15;
        public const int NoSevenZip = 16;
        public const int ExtractFailed = 17;
        public const int UnknownEdition = 18;
        public const int IngestFailed = 19;
        public const int VerifyFailed = 20;
        public const int BuildInvalid = 21;

        TextWriter _out;
        TextWriter _err;
        string _dir; // the folder of the executable, for the default database
        /// <summary>
        /// True only when --format json was given. ReadFormat sets it and Fail reads it, so an
        /// error is written in the same format as a success.
        /// </summary>
        bool _json;
        /// <summary>
        /// The lowercased verb, or null for --version and for a first argument that is not a verb.
        /// Envelope reports it as "verb".
        /// </summary>
        string _verbo;

        /// <summary>
        /// Reads .chm files and extracted folders. Ingest also falls back to it for any source that
        /// none of the other readers' Handles accepts.
        /// </summary>
        public ISourceReader Reader
        {
            get;
            set;
        }

        // A source whose file is not a .chm is a search vocabulary (a .json), not a Help 1.x
        // file; the tests replace them for their own files with no 7-Zip among the tools.
        public ISourceReader TermsReader
        {
            get;
            set;
        }

        // A source whose file is a .json of local notes, the field notes the Help misses.
        public ISourceReader NotesReader
        {
            get;
            set;
        }

        // A source whose file is a VFP Advanced history.txt.
        public ISourceReader HistoryReader
        {
            get;
            set;
        }

        // A source whose file is a VFP 9 Library Construction Kit readme.txt.
        public ISourceReader LckReader
        {
            get;
            set;
        }

        // A source whose file is a .h header, only to recognize it as one and read its origin:
        // it is served as an MCP resource, not ingested.
        public ISourceReader HeaderReader
        {
            get;
            set;
        }

        // A source whose file is Samples\API\examples.dbf.
        public ISourceReader ApiExamplesReader
        {
            get;
            set;
        }

        // The checks of verify: the known editions and the known sources. Visible for the tests.
        public List<VerifyProfile> Profiles
        {
            get;
            set;
        }

        /// <summary>
        /// Each reader property starts with its production reader, and a test can replace any of
        /// them before Run.
        /// </summary>
        public Cli(TextWriter salida, TextWriter errores, string carpeta)
        {
            _out = salida;
            _err = errores;
            _dir = carpeta;
            Reader = new ChmSourceReader();
            TermsReader = new TermsSourceReader();
            NotesReader = new NotesSourceReader();
            HistoryReader = new HistorySourceReader();
            LckReader = new LckSourceReader();
            HeaderReader = new HeaderSourceReader();
            ApiExamplesReader = new ApiExamplesSourceReader();
            Profiles = VerifyProfiles.All();
        }

        // The default database: vfpdocs.db in the folder the executable is in.
        public string DefaultDatabase()
        {
            // Depends only on the executable's folder, so init-db, stats and build without --db or
            // --out all use the same file.
            return Path.Combine(_dir, DocsSchema.DefaultFileName);
        }

        // Main: returns the exit code. Any failure is reported and closes with a code, an
        // internal error included: the executable never shows its default ugly message.
        public int Run(string[] args)
        {
            try
            {
                return Dispatch(args);
            }
            catch (Exception ex)
            {
                return Fail(Internal, "host", null, "internal failure: " + ex.Message, null);
            }
        }

        int Dispatch(string[] args)
        {
            // A null or empty argument list prints the help to the output writer and counts as
            // success.
            if (args == null || args.Length == 0) { _out.WriteLine(Help()); return Ok; }

            // Lowercasing makes verbs and the --help forms case-insensitive, so "STATS" runs
            // stats. Messages still quote the argument as it was typed.
            string primero = args[0].ToLowerInvariant();
            if (primero == "--help" || primero == "-h" || primero == "/?") { _out.WriteLine(Help()); return Ok; }
            if (primero == "--version")
            {
                // Clears any verb left over from an earlier Run on the same instance.
                _verbo = null;
                // Only --format takes a value here, and there are no flags, so "--version --help"
                // reports --help as an unknown option.
                CliOptions ov = Parse(Rest(args), new string[] { "--format" }, new string[0]);
                // An invalid format returns at once with _json false, so this usage error is
                // written as text.
                if (!ReadFormat(ov)) return UsageError(ov.Problems.ToArray());
                // A parse problem and a positional argument both fail, and every positional is
                // added as its own "unexpected argument" message.
                if (ov.Problems.Count > 0 || ov.Positionals.Count > 0)
                {
                    ov.Problems.AddRange(Unexpected(ov));
                    return UsageError(ov.Problems.ToArray());
                }
                return Version();
            }

            // A first argument that is neither a verb nor a help or version form is rejected here.
            // One starting with '-' is reported as an unknown option; anything else is reported as
            // an unknown verb.
            if (!IsVerb(primero))
            {
                _verbo = null;
                if (primero.StartsWith("-")) return UsageError(new string[] { "unknown option '" + args[0] + "'" });
                return UsageError(new string[] { "unknown verb '" + args[0] + "'" });
            }
            _verbo = primero;

            // These are the options that take a value for each verb; stats and init-db get the
            // default pair. An option outside its verb's list, such as --expect on ingest, comes
            // back from Parse as unknown.
            string[] conValor;
            switch (_verbo)
            {
                case "ingest": conValor = new string[] { "--db", "--format", "--edition" }; break;
                case "verify": conValor = new string[] { "--db", "--format", "--edition", "--expect" }; break;
                case "build": conValor = new string[] { "--out", "--without", "--format" }; break;
                default: conValor = new string[] { "--db", "--format" }; break;
            }
            // --help is the only flag a verb accepts.
            CliOptions o = Parse(Rest(args), conValor, new string[] { "--help" });
            // The format's validity is kept rather than returned at once, so that a bad format and
            // the other problems are reported together in one usage error.
            bool formatoValido = ReadFormat(o);
            // --help wins over every other problem: "ingest --help" with no source still prints
            // the help and exits 0.
            if (o.Has("--help")) { _out.WriteLine(Help()); return Ok; }

            if (_verbo == "build")
            {
                // Build takes exactly one positional, the manifest path. A second positional is
                // reported by itself; any further ones are not listed.
                if (o.Positionals.Count == 0)
                    o.Problems.Add("build needs the manifest: a .json file with the sources (build\\sources.json)");
                else if (o.Positionals.Count > 1)
                    o.Problems.Add("unexpected argument '" + o.Positionals[1] + "'");
                // --without: every kind given must be one of the kinds
                string sinTxt = o.Value("--without");
                // Each comma-separated kind is trimmed and lowercased, and empty pieces are
                // skipped. For example, "Header, ,api-examples" checks "header" and
                // "api-examples".
                if (sinTxt != null)
                {
                    foreach (string k in sinTxt.Split(',').Select(x => x.Trim().ToLowerInvariant()).Where(x => x.Length > 0))
                        if (!BuildManifest.Kinds().Contains(k))
                            o.Problems.Add("--without: unknown kind '" + k + "' (the kinds are " + string.Join(", ", BuildManifest.Kinds()) + ")");
                }
            }
            else if (_verbo == "ingest")
            {
                // Ingest takes exactly one positional, the source path.
                if (o.Positionals.Count == 0)
                    o.Problems.Add("ingest needs the source: a .chm file, the folder where it was extracted, or a vocabulary file (.json)");
                else if (o.Positionals.Count > 1)
                    o.Problems.Add("unexpected argument '" + o.Positionals[1] + "'");
                // A missing edition is reported only if no problem already names --edition. For
                // example, a trailing "--edition" with no value yields just "needs a value", not
                // that message plus this one.
                if (string.IsNullOrWhiteSpace(o.Value("--edition"))
                    && !o.Problems.Any(x => x.Contains("--edition")))
                    o.Problems.Add("ingest needs --edition <id> (vfp9, vfpa, vfpa-x86 or vfpa-x64)");
            }
            else
            {
                // Stats, init-db and verify take no positionals.
                if (o.Positionals.Count > 0) o.Problems.AddRange(Unexpected(o));
                // Only verify accepts --expect, so for stats and init-db this is null and no
                // profile check runs.
                string clave = o.Value("--expect");
                if (clave != null && VerifyProfiles.Find(Profiles, clave) == null)
                    o.Problems.Add("unknown profile '" + clave + "' for --expect: use " + string.Join(" or ", Profiles.Select(p => p.Name)));
            }

            // Every problem collected so far goes out in one usage error, before any database is
            // touched.
            if (!formatoValido || o.Problems.Count > 0) return UsageError(o.Problems.ToArray());

            // Build does not read --db. Its output path comes from --out, with the same fallback.
            string db = o.Value("--db");
            // An empty or whitespace-only --db counts as absent and falls back to vfpdocs.db in
            // the executable's folder.
            if (string.IsNullOrWhiteSpace(db)) db = DefaultDatabase();
            switch (_verbo)
            {
                case "stats": return Stats(db);
                case "init-db": return InitDb(db);
                // Positionals[0] exists because validation already required exactly one
                // positional.
                case "ingest": return Ingest(o.Positionals[0], o.Value("--edition"), db);
                case "verify": return Verify(db, o.Value("--edition"), o.Value("--expect"));
                case "build":
                    string sal = o.Value("--out");
                    // Here the --without text is split on commas only. The trimming and
                    // lowercasing done during validation are not applied to what DocsBuild
                    // receives.
                    return Build(o.Positionals[0], string.IsNullOrWhiteSpace(sal) ? DefaultDatabase() : sal, o.Value("--without") == null ? new string[0] : o.Value("--without").Split(','));
                // Reached only if IsVerb accepts a verb that this switch does not list.
                default: return UsageError(new string[] { "unknown verb '" + args[0] + "'" });
            }
        }

        public static bool IsVerb(string a)
        {
            // Null is not a verb. Matching is case-insensitive, so this agrees with the lowercased
            // verb in Dispatch.
            if (a == null) return false;
            string v = a.ToLowerInvariant();
            return v == "stats" || v == "init-db" || v == "ingest" || v == "verify" || v == "build";
        }

        /// <summary>
        /// Returns a copy of the arguments without the first one. Dispatch only calls it when there
        /// is at least one argument.
        /// </summary>
        string[] Rest(string[] args)
        {
            List<string> r = new List<string>(args);
            r.RemoveAt(0);
            return r.ToArray();
        }

        /// <summary>
        /// An absent --format means text. "json" and "text" are matched case-insensitively. _json
        /// is set even on failure, where it stays false.
        /// </summary>
        bool ReadFormat(CliOptions o)
        {
            string f = o.Value("--format");
            _json = string.Equals(f, "json", StringComparison.OrdinalIgnoreCase);
            if (f != null && !_json && !string.Equals(f, "text", StringComparison.OrdinalIgnoreCase))
            {
                o.Problems.Add("--format must be 'text' or 'json', not '" + f + "'");
                return false;
            }
            return true;
        }

        static List<string> Unexpected(CliOptions o)
        {
            List<string> r = new List<string>();
            foreach (string p in o.Positionals) r.Add("unexpected argument '" + p + "'");
            return r;
        }

        /// <summary>
        /// The reasons of a database exception become codes 10 to 12. Text output puts the version
        /// line before the per-table summary.
        /// </summary>
        int Stats(string db)
        {
            DocsStats t;
            try { t = DocsStats.Read(db); } catch (DocsDatabaseException ex) { return DatabaseError(ex, db); }

            if (_json) _out.WriteLine(Line(t.ToJson(Envelope())));
            else
            {
                _out.WriteLine("vfpdocs " + DocsServer.Version());
                _out.WriteLine(t.ToText());
            }
            return Ok;
        }

        /// <summary>
        /// The path is made absolute first, so messages and the JSON "path" show the full location.
        /// The folder is created only when the path has a parent directory.
        /// </summary>
        int InitDb(string db)
        {
            string ruta;
            bool creada;
            try
            {
                ruta = Path.GetFullPath(db);
                string carpeta = Path.GetDirectoryName(ruta);
                if (!string.IsNullOrEmpty(carpeta)) Directory.CreateDirectory(carpeta);
            }
            catch (Exception ex)
            {
                // Any failure while resolving the path or creating its folder becomes code 13.
                return Fail(CannotWrite, "command", "cannot_write", "cannot create the folder of '" + db + "': " + ex.Message, "Pass with --db a path in a folder you can write to.");
            }
            try
            {
                // ReadWriteCreate lets a missing file be created. Create reports whether it built
                // the schema or found it already there, which decides between "created" and
                // "already there".
                using (SqliteConnection cn = DocsSchema.Open(ruta, SqliteOpenMode.ReadWriteCreate))
                {
                    creada = DocsSchema.Create(cn);
                }
            }
            catch (DocsDatabaseException ex)
            {
                // Schema problems found by the open or create go through DatabaseError. Any other
                // SQLite failure becomes code 13 just below.
                return DatabaseError(ex, ruta);
            }
            catch (SqliteException ex)
            {
                return Fail(CannotWrite, "command", "cannot_write", "cannot write the database '" + ruta + "': " + ex.Message, "Check that the file is not read-only or open elsewhere, or pass another path with --db.");
            }

            if (_json)
            {
                JsonObject r = Envelope();
                JsonObject b = new JsonObject();
                b["path"] = ruta;
                b["schemaVersion"] = DocsSchema.Version;
                r["database"] = b;
                r["created"] = creada;
                _out.WriteLine(Line(r));
            }
            else if (creada) _out.WriteLine("created " + ruta + " (schema version " + DocsSchema.Version + ")");
            else _out.WriteLine("already there: " + ruta + " (schema version " + DocsSchema.Version + ")");
            return Ok;
        }

        int Ingest(string fuente, string edicion, string db)
        {
            IngestReport reporte;
            try
            {
                // The first reader whose Handles accepts the path wins, in this fixed order, so
                // the order decides when two recognizers would accept the same path. Anything none
                // of them claims, including a folder, goes to the .chm reader.
                ISourceReader lector = HistorySourceReader.Handles(fuente) ? HistoryReader
                    : LckSourceReader.Handles(fuente) ? LckReader
                    : HeaderSourceReader.Handles(fuente) ? HeaderReader
                    : ApiExamplesSourceReader.Handles(fuente) ? ApiExamplesReader
                    : NotesSourceReader.Handles(fuente) ? NotesReader
                    : TermsSourceReader.Handles(fuente) ? TermsReader : Reader;
                reporte = DocsIngest.Run(db, fuente, edicion, lector, new IngestOptions());
            }
            catch (IngestException ex)
            {
                // The reason of the ingestion failure picks the exit code through CodeOf, and the
                // exception's recovery text is passed on.
                return Fail(CodeOf(ex.Reason), "command", ex.Reason, ex.Message, ex.Recovery);
            }
            catch (DocsDatabaseException ex)
            {
                return DatabaseError(ex, db);
            }

            if (_json) _out.WriteLine(Line(reporte.ToJson(Envelope())));
            else _out.WriteLine(reporte.ToText());
            return Ok;
        }

        /// <summary>
        /// The edition and the profile may each be null when --edition or --expect was not given.
        /// </summary>
        int Verify(string db, string edicion, string perfil)
        {
            VerifyReport reporte;
            try
            {
                reporte = DocsVerify.Run(db, edicion, perfil, Profiles);
            }
            catch (IngestException ex)
            {
                return Fail(CodeOf(ex.Reason), "command", ex.Reason, ex.Message, ex.Recovery);
            }
            catch (DocsDatabaseException ex)
            {
                return DatabaseError(ex, db);
            }

            if (_json) _out.WriteLine(Line(reporte.ToJson(Envelope())));
            else _out.WriteLine(reporte.ToText());

            // Passing exits 0. On failure, the full report is already on the output writer and a
            // summary follows on the error writer with code 20.
            if (reporte.Passed) return Ok;

            // Each failed check becomes "edition: name (found X, expected Y)", without the prefix
            // when the check has no edition. With 2 failures out of 30 checks, the first message
            // reads "the database failed 2 of 30 checks".
            List<string> fallos = reporte.Failed().Select(c => (c.Edition == null ? "" : c.Edition + ": ") + c.Name + " (found " + c.Found + ", expected " + c.Expected + ")").ToList();
            fallos.Insert(0, "the database failed " + fallos.Count + " of " + reporte.Checks.Count + " checks");
            return Fail(VerifyFailed, "command", "verify_failed", fallos.ToArray(), "Ingest the source again with 'vfpdocs ingest', or rebuild the database; the report on stdout names each failed check.");
        }

        // The reader for each kind the build manifest may name.
        public Dictionary<string, ISourceReader> Readers()
        {
            // Built fresh on each call, so a reader property replaced after construction is the
            // one the build uses. The keys are the kinds a manifest names.
            Dictionary<string, ISourceReader> r = new Dictionary<string, ISourceReader>();
            r["chm"] = Reader;
            r["terms"] = TermsReader;
            r["notes"] = NotesReader;
            r["history"] = HistoryReader;
            r["lck"] = LckReader;
            r["header"] = HeaderReader;
            r["api-examples"] = ApiExamplesReader;
            return r;
        }

        int Build(string manifiesto, string salida, string[] sin)
        {
            BuildReport reporte;
            try
            {
                // The excluded kinds and the verify profiles are handed on, and the
                // database-replacement steps run inside DocsBuild.
                reporte = DocsBuild.Run(manifiesto, salida, sin, Readers(), Profiles);
            }
            catch (BuildException ex)
            {
                // a build that failed has still a report (the verify it stopped in front of, or the
                // report of an ingest that failed): printed first, at the channel of a success
                if (ex.Report != null)
                {
                    // The partial report goes to the output writer in the chosen format before the
                    // error reaches the error writer, so a caller reading both gets the report and
                    // then the failure.
                    if (_json) _out.WriteLine(Line(ex.Report.ToJson(Envelope())));
                    else _out.WriteLine(ex.Report.ToText());
                }
                // The exit code comes from the exception, so a failing source can exit with its
                // ingest code instead of one fixed build code.
                return Fail(ex.ExitCode, "command", ex.Reason, ex.Messages.ToArray(), ex.Recovery);
            }
            catch (DocsDatabaseException ex)
            {
                // Database errors are reported against the output path, because build uses no
                // --db.
                return DatabaseError(ex, salida);
            }

            if (_json) _out.WriteLine(Line(reporte.ToJson(Envelope())));
            else _out.WriteLine(reporte.ToText());
            return Ok;
        }

        // the exit code of an ingestion failure: 14, 15, 16, 17 or 18; anything else is 19
        public static int CodeOf(string motivo)
        {
            // A switch on a null string goes to the default, so a null reason gives 19, as does
            // any unlisted reason. For example, "invalid_notes" gives 15.
            switch (motivo)
            {
                case "source_not_found": return SourceNotFound;
                case "not_a_help_source": return NotAHelpSource;
                case "invalid_terms": return NotAHelpSource;
                case "invalid_notes": return NotAHelpSource;
                case "invalid_history": return NotAHelpSource;
                case "invalid_lck": return NotAHelpSource;
                case "invalid_api_examples": return NotAHelpSource;
                case "no_7zip": return NoSevenZip;
                case "extract_failed": return ExtractFailed;
                case "unknown_edition": return UnknownEdition;
                default: return IngestFailed;
            }
        }

        int Version()
        {
            // The JSON form holds only "version", without the ok/verb envelope that the verbs use.
            if (_json)
            {
                JsonObject r = new JsonObject();
                r["version"] = DocsServer.Version();
                _out.WriteLine(Line(r));
            }
            else _out.WriteLine("vfpdocs " + DocsServer.Version());
            return Ok;
        }

        /// <summary>
        /// Every successful JSON answer starts with ok, verb and version, and each command then
        /// adds its own fields to this object.
        /// </summary>
        JsonObject Envelope()
        {
            JsonObject r = new JsonObject();
            r["ok"] = true;
            r["verb"] = _verbo;
            r["version"] = DocsServer.Version();
            return r;
        }

        int DatabaseError(DocsDatabaseException ex, string db)
        {
            // "no_database" gives 10, and its message is not prefixed with the path.
            // "schema_version" gives 12. Every other reason gives 11.
            switch (ex.Reason)
            {
                case "no_database":
                    return Fail(NoDatabase, "command", ex.Reason, ex.Message, "Create an empty database with 'vfpdocs init-db', or pass the path of an existing one with --db <file>.");
                case "schema_version":
                    return Fail(SchemaVersion, "command", ex.Reason, "'" + db + "': " + ex.Message, "Rebuild the database with this version of vfpdocs, or use the vfpdocs that built it.");
                default:
                    return Fail(InvalidDatabase, "command", ex.Reason, "'" + db + "': " + ex.Message, "Pass the path of a vfpdocs database with --db, or create one with 'vfpdocs init-db --db <new file>'.");
            }
        }

        int UsageError(string[] mensajes)
        {
            // The recovery text reaches only JSON output, because the text form skips it for code
            // 2. In text mode the help follows after a blank line, on the error writer.
            int r = Fail(Usage, "usage", null, mensajes, "Run 'vfpdocs --help' to see the verbs and their options.");
            if (!_json) { _err.WriteLine(""); _err.WriteLine(Help()); }
            return r;
        }

        /// <summary>
        /// Wraps a single message in an array, so both overloads produce the same output shape.
        /// </summary>
        int Fail(int codigo, string tipo, string motivo, string mensaje, string recovery)
        {
            return Fail(codigo, tipo, motivo, new string[] { mensaje }, recovery);
        }

        int Fail(int codigo, string tipo, string motivo, string[] mensajes, string recovery)
        {
            // JSON errors are one line on the error writer:
            // {"error":{"code","kind","reason"?,"messages":[...],"recovery"?}}. "reason" and
            // "recovery" are left out when null.
            if (_json)
            {
                JsonObject err = new JsonObject();
                err["code"] = codigo;
                err["kind"] = tipo;
                if (motivo != null) err["reason"] = motivo;
                JsonArray ms = new JsonArray();
                foreach (string m in mensajes) ms.Add(m);
                err["messages"] = ms;
                if (recovery != null) err["recovery"] = recovery;
                JsonObject r = new JsonObject();
                r["error"] = err;
                _err.WriteLine(Line(r));
            }
            else
            {
                // Text errors put one prefixed line per message, [USAGE] for code 2 and [ERROR]
                // otherwise, and then a [RECOVERY] line if there is one.
                string etiqueta = codigo == Usage ? "[USAGE] " : "[ERROR] ";
                foreach (string m in mensajes) _err.WriteLine(etiqueta + m);
                if (recovery != null && codigo != Usage) _err.WriteLine("[RECOVERY] " + recovery);
            }
            return codigo;
        }

        // The line goes out with Unicode escaped (\uXXXX), never as the raw character: PowerShell
        // reads by default the output of a command in a console of the system language, and the
        // text FoxPro writes is Spanish; the \u-escapes arrive intact and any consumer recovers
        // them.
        public static string Line(JsonNode n)
        {
            // The relaxed encoder leaves characters unescaped, and the loop below then escapes
            // every one above 0x7E, so the result is pure ASCII and still valid JSON.
            JsonSerializerOptions o = new JsonSerializerOptions();
            o.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
            string crudo = n.ToJsonString(o);
            StringBuilder s = new StringBuilder(crudo.Length);
            foreach (char c in crudo)
            {
                if (c > 0x7E) s.Append("\\u" + ((int)c).ToString("x4"));
                else s.Append(c);
            }
            return s.ToString();
        }

        // The command line. Works for any option list, so the tests share it with the verb
        // options.
        public static CliOptions Parse(string[] args, string[] conValor, string[] banderas)
        {
            CliOptions o = new CliOptions();
            HashSet<string> cv = new HashSet<string>(conValor, StringComparer.OrdinalIgnoreCase);
            HashSet<string> fl = new HashSet<string>(banderas, StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a.StartsWith("--"))
                {
                    // A name listed both as a flag and as a value option is treated as a flag.
                    if (fl.Contains(a)) o.Flags.Add(a);
                    else if (cv.Contains(a))
                    {
                        // The value must be the next argument and must not start with "--". In
                        // "--db --format json", --db gets a problem and --format is still parsed
                        // with "json".
                        if (i + 1 >= args.Length || args[i + 1].StartsWith("--")) o.Problems.Add("the option '" + a + "' needs a value");
                        else { o.Values[a] = args[i + 1]; i++; }
                    }
                    else o.Problems.Add("unknown option '" + a + "'");
                }
                else o.Positionals.Add(a);
            }
            return o;
        }

        public static string Help()
        {
            string v = DocsServer.Version();
            return "vfpdocs " + v + " -- the official Visual FoxPro 9 documentation, over MCP\n\n" +
                "  vfpdocs [--db <file>]            the MCP server, over stdio (the database can also come from VFPDOCS_DB)\n" +
                "  vfpdocs stats [--db <file>] [--format text|json]\n" +
                "                                   what the database holds, per table and per edition\n" +
                "  vfpdocs init-db [--db <file>] [--format text|json]\n" +
                "                                   create an empty database with the schema (safe to repeat)\n" +
                "  vfpdocs ingest <source> --edition <id> [--db <file>] [--format text|json]\n" +
                "                                   load a .chm (or the folder it was extracted to) into an edition:\n" +
                "                                   vfp9, vfpa, vfpa-x86 or vfpa-x64; the same source again changes nothing;\n" +
                "                                   a .json source is a search vocabulary (vocabulary\\vfp9.terms.json)\n" +
                "                                   or a set of field notes (notes\\vfp9.notes.json); a history.txt of\n" +
                "                                   VFP Advanced goes to vfpa-x86 or vfpa-x64, the edition of its line;\n" +
                "                                   the readme.txt of its x64 Library Construction Kit, to vfpa-x64;\n" +
                "                                   a .h file (pro_ext.h) is served whole as an MCP resource;\n" +
                "                                   Samples\\API\\examples.dbf adds its examples to the API routines of vfp9\n" +
                "  vfpdocs verify [--db <file>] [--edition <id>] [--expect <profile>] [--format text|json]\n" +
                "                                   check the database, check by check, without changing it; a known\n" +
                "                                   source is recognized by its sha256, or --expect vfpx-1.08|vfp9-sp2 forces it\n" +
                "  vfpdocs build <manifest.json> [--out <file>] [--without <kind,...>] [--format text|json]\n" +
                "                                   build a new database from the sources of a manifest, in its order,\n" +
                "                                   verify it, and only then replace --out (vfpdocs.db next to the exe)\n" +
                "                                   and write <out>.build.json; --without header,api-examples leaves\n" +
                "                                   those kinds out (kinds: chm, terms, notes, history, lck, header, api-examples)\n" +
                "  vfpdocs --version [--format text|json]\n" +
                "  vfpdocs --help\n\n" +
                "The database is vfpdocs.db next to vfpdocs.exe unless --db says otherwise.\n\n" +
                "Exit codes: 0 done, 2 bad command line, 4 internal failure, 10 no database,\n" +
                "11 not a vfpdocs database, 12 another schema version, 13 cannot write the database,\n" +
                "14 source not found, 15 not a Help source or not a valid vocabulary or notes file, 16 7-Zip not found,\n" +
                "17 extraction failed, 18 unknown edition, 19 ingestion failed (the database was left as it was),\n" +
                "20 verification failed (build: the database was not replaced), 21 build: the manifest is not valid\n" +
                "(every problem is listed; nothing was built). A build that fails on a source exits with that\n" +
                "source's ingest code.";
        }
    }

    /// <summary>
    /// Holds what Parse found: positionals in order, option values and flags keyed
    /// case-insensitively, and problems as user-facing messages.
    /// </summary>
    public class CliOptions
    {
        public List<string> Positionals
        {
            get;
            set;
        }

        public Dictionary<string, string> Values
        {
            get;
            set;
        }

        public HashSet<string> Flags
        {
            get;
            set;
        }

        public List<string> Problems
        {
            get;
            set;
        }

        public CliOptions()
        {
            Positionals = new List<string>();
            Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Flags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Problems = new List<string>();
        }

        /// <summary>
        /// Returns null when the option was absent or rejected. Callers use that null to mean "use
        /// the default".
        /// </summary>
        public string Value(string nombre)
        {
            string v;
            return Values.TryGetValue(nombre, out v) ? v : null;
        }

        /// <summary>
        /// True only for names Parse accepted as flags, in any casing.
        /// </summary>
        public bool Has(string nombre)
        {
            return Flags.Contains(nombre);
        }
    }
}
