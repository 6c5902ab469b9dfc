namespace VfpDocs {
    using Microsoft.Data.Sqlite;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    // The queries that serve vfpdocs: lookup, get_topic, explain_error, search,
    // get_examples, list_members, the sources and the resources.
    //
    // Every query takes an edition, defaulting to vfp9. An edition may build on
    // another (its parent): its own topics overlay the parent's, and whatever it
    // did not change is read from the parent.
    //
    // The database is opened read-only (see Open()).
    public class DocsQuery {
        public const String NotFound = "not_found";
        public const String Ambiguous = "ambiguous";
        public const String BadArgument = "bad_argument";
        public const String NoDatabase = "no_database";
        public const String UnknownEdition = "unknown_edition";
        public const String DefaultEdition = "vfp9";
        public const String DatabaseVariable = "VFPDOCS_DB";

        public String DatabasePath { get; set; }

        public DocsQuery(String db) {
            DatabasePath = System.IO.Path.GetFullPath(db);
        }

        // Where the database comes from: the path given as argument, else the
        // VFPDOCS_DB variable, else vfpdocs.db next to the executable.
        public static String Locate(String argumento, String carpetaExe) {
            // Relative paths resolve against the current directory, not the executable's folder.
            // Only the default name is placed next to the executable.
            if (!String.IsNullOrWhiteSpace(argumento)) return System.IO.Path.GetFullPath(argumento);
            var desde = Environment.GetEnvironmentVariable(DatabaseVariable);
            if (!String.IsNullOrWhiteSpace(desde)) return System.IO.Path.GetFullPath(desde);
            return System.IO.Path.Combine(carpetaExe, DocsSchema.DefaultFileName);
        }

        // A name, trimmed, single-spaced and upper-cased
        // ("write string  to file" -> "WRITE STRING TO FILE").
        public static String Normalize(String nombre) {
            if (nombre == null) return "";
            // Any whitespace run, tabs and line breaks included, becomes a single space.
            var limpio = Regex.Replace(nombre.Trim(), @"\s+", " ");
            // Typing the parentheses is harmless: _ALLTRIM() is _ALLTRIM
            limpio = Regex.Replace(limpio, @"\(\s+", "(");
            limpio = Regex.Replace(limpio, @"\s+\)", ")");
            // The call-parentheses check runs after the inner spaces are removed, so "_ALLTRIM( )"
            // also reduces to "_ALLTRIM".
            if (limpio.EndsWith("()")) limpio = limpio.Substring(0, limpio.Length - 2).TrimEnd();
            return limpio.ToUpperInvariant();
        }

        // Looks a name up in an edition: by name, then by keyword or title.
        // kind narrows it to one kind. When the edition has no such topic, the
        // editions that do have it are named.
        public LookupResult Lookup(String nombre, String? kind, String edicion) {
            using var con = Open();
            var cadena = Chain(con, edicion);
            var r = new LookupResult();
            var topics = FindByName(con, cadena, nombre, kind, r);
            if (topics.Count == 0) {
                var reason = "no topic is named '" + nombre + "'" + (kind == null ? "" : " with kind '" + kind + "'") + " in the edition '" + cadena[0] + "'";
                var en = OtherEditions(con, cadena, nombre, kind);
                if (en.Count > 0) {
                    var e = new QueryException(NotFound, reason + "; it exists in " + String.Join(", ", en),
                        "Call lookup again with edition '" + en[0] + "' to read it. It belongs to " + String.Join(", ", en) + ", not to '" + cadena[0] + "': do not use it in code for '" + cadena[0] + "'.");
                    e.Editions.AddRange(en);
                    throw e;
                }
                var err = new QueryException(NotFound, reason, "Check the spelling, or call search with words from the topic; the suggestions are the closest names.");
                err.Suggestions.AddRange(Suggest(con, cadena, nombre, DocsLimits.Suggestions));
                throw err;
            }
            // Notes are added to at most the first 30 topics; any further choices come back
            // without notes.
            foreach (var t in topics.Take(DocsLimits.Choices)) AddNotes(con, cadena, t);
            if (topics.Count == 1) r.Topic = topics[0]; else r.Choices.AddRange(topics);
            return r;
        }

        // One topic by id; what is not an id is resolved as a name like lookup,
        // and if it is ambiguous the choices come back.
        public ServedTopic GetTopic(String id, IList<String> tipos, String edicion) {
            using var con = Open();
            var cadena = Chain(con, edicion);
            var t = Resolve(con, cadena, id);
            if (t == null) {
                var r = new LookupResult();
                var topics = FindByName(con, cadena, id, null, r);
                if (topics.Count == 1) t = topics[0];
                else if (topics.Count > 1) {
                    var amb = new QueryException(Ambiguous, "'" + id + "' is not a topic id, and as a name it matches " + topics.Count + " topics", "Call get_topic again with the id of one of the choices.");
                    amb.Choices.AddRange(topics);
                    throw amb;
                }
                else {
                    var err = new QueryException(NotFound, "there is no topic with the id '" + id + "' in the edition '" + cadena[0] + "'", "Get the id from lookup or search, and call get_topic with it.");
                    err.Suggestions.AddRange(Suggest(con, cadena, id, DocsLimits.Suggestions));
                    throw err;
                }
            }
            AddNotes(con, cadena, t);
            return t;
        }

        // An error message, or its number, to its topics. By number, the error of
        // the edition or of the first edition of its chain that has it. By text,
        // every error whose message contains it, and the error topics that have
        // no numbered error; an exact or single match is served whole.
        public ErrorResult ExplainError(int numero, String texto, String edicion) {
            using var con = Open();
            var cadena = Chain(con, edicion);
            var r = new ErrorResult();
            if (texto == null) {
                // The first edition of the chain, starting from the one asked, that defines the
                // number wins.
                foreach (var ed in cadena) {
                    using var rd = new Sql(con, null, "SELECT message, topic FROM errors WHERE edition = $1 AND number = $2").Reader(ed, numero);
                    if (rd.Read()) r.Error = MakeError(con, cadena, numero, rd.GetString(0), rd.GetString(1));
                    if (r.Error != null) break;
                }
                // A number whose topic does not resolve is reported as not found, the same as a
                // missing number.
                if (r.Error == null || r.Error.Topic == null)
                    throw new QueryException(NotFound, "there is no error " + numero + " in the edition '" + cadena[0] + "'", "Check the number; if you have the text of the message, call explain_error with the text instead.");
                r.Total = 1;
                return r;
            }
            var buscado = MessageKey(texto);
            // Text made only of spaces, quotes or periods normalizes to empty and is refused. An
            // empty key would otherwise be contained in every message.
            if (buscado.Length == 0) throw new QueryException(BadArgument, "the text of the error is empty", "Pass an error number, or words of the message.");
            var hallados = new List<ServedError>();
            var vistos = new HashSet<String>();
            var enCadena = InChain(cadena, 1);
            var filtro = new List<Object>();
            filtro.AddRange(cadena);
            using (var rd = new Sql(con, null, "SELECT number, message, topic FROM errors WHERE edition IN (" + enCadena + ") ORDER BY number").Reader(filtro.ToArray())) {
                while (rd.Read()) {
                    // Rows are read in number order across the chain, and only the first error per
                    // topic is kept. An error number shared by several editions with the same
                    // topic is reported once.
                    if (MessageKey(rd.GetString(1)).Contains(buscado) && vistos.Add(rd.GetString(2))) hallados.Add(new ServedError { Number = rd.GetInt32(0), Message = rd.GetString(1), Topic = new ServedTopic { Id = rd.GetString(2) } });
                }
            }
            // Topics of kind error that no errors row points to can still match by name or title.
            // Number -1 marks them as having no number.
            using (var rd = new Sql(con, null, "SELECT t.id, coalesce(t.name, t.title) FROM topics t WHERE t.edition IN (" + enCadena + ") AND t.kind = 'error' AND NOT EXISTS (SELECT 1 FROM errors e WHERE e.topic = t.id AND e.edition IN (" + enCadena + ")) ORDER BY 2").Reader(filtro.ToArray())) {
                while (rd.Read()) {
                    if (MessageKey(rd.GetString(1)).Contains(buscado) && vistos.Add(rd.GetString(0))) hallados.Add(new ServedError { Number = -1, Message = rd.GetString(1), Topic = new ServedTopic { Id = rd.GetString(0) } });
                }
            }
            if (hallados.Count == 0) throw new QueryException(NotFound, "no error message contains '" + texto.Trim() + "' in the edition '" + cadena[0] + "'", "Use fewer words, without the names that VFP puts in the message (file, alias or field names), or call search.");
            // An error whose message key equals the text exactly is served whole, even when other
            // messages contain it too.
            var exacto = hallados.FirstOrDefault(x => MessageKey(x.Message) == buscado);
            // With no exact match, a single partial match is also served whole.
            if (exacto == null && hallados.Count == 1) exacto = hallados[0];
            r.Total = hallados.Count;
            if (exacto != null) r.Error = MakeError(con, cadena, exacto.Number, exacto.Message, exacto.Topic.Id);
            else foreach (var x in hallados.Take(DocsLimits.ErrorChoices)) {
                var tema = Resolve(con, cadena, x.Topic.Id);
                // The topic is resolved only for listed matches and may come back null if its id
                // does not resolve.
                x.Topic = tema;
                r.Matches.Add(x);
            }
            return r;
        }

        public DocsStats Info() {
            // Opening checks that the file exists and passes the schema check, and reports a
            // NoDatabase error if not. The connection is closed at once, and the statistics are
            // read from the path.
            using (Open()) { }
            return DocsStats.Read(DatabasePath);
        }

        // Edition, kind, file name, hash, ingestion date, license, file date and
        // content date of each source the database was built from.
        public List<String[]> Sources() {
            using var con = Open();
            var filas = new List<String[]>();
            using (var rd = new Sql(con, null, "SELECT edition, kind, path, sha256, ingested_at, license, file_date, content_date FROM sources ORDER BY edition, id").Reader()) {
                while (rd.Read()) filas.Add(new[] { rd.GetString(0), rd.GetString(1), FileName(rd.GetString(2)), rd.GetString(3), rd.GetString(4), rd.IsDBNull(5) ? null : rd.GetString(5), rd.IsDBNull(6) ? null : rd.GetString(6), rd.IsDBNull(7) ? null : rd.GetString(7) });
            }
            return filas;
        }

        // uri, edition, name, file, mime, bytes, sha256 and a description of each
        // resource, for resources/list.
        public List<String[]> Resources() {
            using var con = Open();
            var filas = new List<String[]>();
            var contenidos = new Dictionary<String, String>();
            using (var rd = new Sql(con, null, "SELECT uri, edition, name, file, mime, bytes, sha256, content FROM resources ORDER BY file, edition").Reader()) {
                while (rd.Read()) {
                    filas.Add(new[] { rd.GetString(0), rd.GetString(1), rd.GetString(2), rd.GetString(3), rd.GetString(4), rd.GetInt64(5).ToString(), rd.GetString(6), null });
                    // Latin-1 maps every byte to one character, so any content decodes without
                    // loss or exceptions.
                    contenidos[rd.GetString(0)] = Encoding.Latin1.GetString((Byte[])rd.GetValue(7));
                }
            }
            // Descriptions are built after all rows are read, because a row compares itself with
            // vfp9's row for the same file.
            foreach (var f in filas) f[7] = Describe(f, filas, contenidos);
            return filas;
        }

        // Whether the database holds any examples from api_examples.dbf.
        public Boolean HasApiExamples() {
            using var con = Open();
            // The count comes back as a boxed integer and is compared through its text.
            return new Sql(con, null, "SELECT count(*) FROM api_examples").Scalar().ToString() != "0";
        }

        // One record per row of the API examples: the name it was matched on,
        // the topic it went to, how it was matched and why.
        public List<String[]> ApiExampleRecords() {
            using var con = Open();
            var filas = new List<String[]>();
            using (var rd = new Sql(con, null, "SELECT xname, topic, matched_by, reason FROM api_example_records ORDER BY edition, pos").Reader()) {
                while (rd.Read()) filas.Add(new[] { rd.GetString(0), Text(rd, 1), Text(rd, 2), Text(rd, 3) });
            }
            return filas;
        }

        // The content of a resource, as Latin-1 text.
        public String ResourceText(String uri) {
            using var con = Open();
            var b = new Sql(con, null, "SELECT content FROM resources WHERE uri = $1").Scalar(uri);
            if (b == null || b is DBNull) throw new QueryException(NotFound, "there is no resource '" + uri + "'", "Call resources/list for the resources there are.");
            return Encoding.Latin1.GetString((Byte[])b);
        }

        // What a resource is, and how it differs from vfp9's copy of the same file.
        private static String Describe(String[] f, List<String[]> filas, Dictionary<String, String> contenidos) {
            // Formatted with the invariant group separator; 12345 bytes reads as "12,345".
            var bytes = Int64.Parse(f[5]).ToString("N0", CultureInfo.InvariantCulture);
            if (f[1] == DefaultEdition)
                return f[3] + " of Visual FoxPro 9 SP2 (Samples\\API), the C header of the API Library Construction Kit: the prototypes of the API library routines, " + bytes + " bytes. VFP Advanced (32-bit) installs the same file, byte for byte.";
            var frase = f[3] + " of " + Product(f[1]) + " (Samples\\API), the C header of its API Library Construction Kit, " + bytes + " bytes.";
            // vfp9's copy of the same file, if there is one: the routines this
            // edition's copy declares that vfp9's does not.
            var copiaVfp9 = filas.FirstOrDefault(x => x[3] == f[3] && x[1] == DefaultEdition);
            if (copiaVfp9 != null) {
                // f[6] is sha256, so equal hashes are reported as the same file without reading
                // either content.
                if (copiaVfp9[6] == f[6]) return frase + " The same file as the one of vfp9, byte for byte.";
                var rutinasVfp9 = Routines(contenidos[copiaVfp9[0]]);
                // Only routine names missing from vfp9's copy are listed; routines that vfp9
                // declares but this copy drops are not mentioned.
                var propias = Routines(contenidos[f[0]]).Where(x => !rutinasVfp9.Contains(x)).ToList();
                if (propias.Count > 0) frase += " It declares " + propias.Count + " routines that the one of vfp9 does not: " + String.Join(", ", propias) + ".";
            }
            return frase;
        }

        private static String Product(String edicion) => edicion switch {
            "vfpa-x64" => "VFP Advanced (64-bit)",
            "vfpa-x86" => "VFP Advanced (32-bit)",
            "vfpa" => "VFP Advanced",
            _ => edicion,
        };

        // The routines a header declares FASTCALL: names that start with '_',
        // each once, in order.
        public static List<String> Routines(String texto) {
            var r = new List<String>();
            // A name must start with "_" and a letter and be followed by "(". A repeated
            // declaration is listed once, at its first place.
            foreach (Match m in Regex.Matches(texto, @"FASTCALL\s+(_[A-Za-z][A-Za-z0-9_]*)\s*\(")) {
                if (!r.Contains(m.Groups[1].Value)) r.Add(m.Groups[1].Value);
            }
            return r;
        }

        // The last component of a source path, whatever the slashes.
        public static String FileName(String ruta) {
            if (String.IsNullOrEmpty(ruta)) return ruta;
            // Trailing slashes are dropped first, so "a\\b\\" gives "b". A null or empty path
            // comes back unchanged.
            var sin = ruta.TrimEnd('\\', '/');
            var i = sin.LastIndexOfAny(new[] { '\\', '/' });
            return i < 0 ? sin : sin.Substring(i + 1);
        }

        private SqliteConnection Open() {
            if (!System.IO.File.Exists(DatabasePath)) throw new QueryException(NoDatabase,
                "there is no documentation database at '" + System.IO.Path.GetFileName(DatabasePath) + "' next to vfpdocs",
                "Build it with 'vfpdocs ingest <dv_foxhelp.chm> --edition vfp9', or point the server to one with --db <file> or the VFPDOCS_DB variable, and restart it.");
            SqliteConnection? con = null;
            try {
                con = DocsSchema.Open(DatabasePath, SqliteOpenMode.ReadOnly);
                DocsSchema.Check(con);
            }
            catch (Exception e) {
                // A connection that opened but failed the check is disposed before the error is
                // raised, so the file is not left held.
                con?.Dispose();
                throw new QueryException(NoDatabase, "the documentation database cannot be used: " + e.Message,
                    "Rebuild it with 'vfpdocs ingest', check it with 'vfpdocs verify', and restart the server.");
            }
            return con;
        }

        // The edition and the editions it builds on, as the ids a query filters by,
        // the edition itself first. Reaching the root, or repeating one, stops the
        // chain; an edition the database does not know is refused.
        public static List<String> Chain(SqliteConnection con, String edicion) {
            var ed = String.IsNullOrWhiteSpace(edicion) ? DefaultEdition : edicion.Trim().ToLowerInvariant();
            var cadena = new List<String>();
            // The Contains test stops a parent cycle: a chain a -> b -> a ends as [a, b] instead
            // of looping.
            for (var e = ed; e != null && !cadena.Contains(e); ) {
                // A null scalar means the edition has no row and the walk ends. The coalesce turns
                // a missing parent into "", which marks the root.
                var b = new Sql(con, null, "SELECT coalesce(parent, '') FROM editions WHERE id = $1").Scalar(e);
                if (b == null) break;
                cadena.Add(e);
                // The edition itself comes first, so index 0 is the edition asked and the last
                // index is the root. Callers rely on both ends.
                e = b.ToString() == "" ? null : b.ToString();
            }
            // An empty chain can only mean the first edition asked for is unknown; a known edition
            // always adds at least itself.
            if (cadena.Count == 0) {
                var qué = new List<String>();
                using (var rd = new Sql(con, null, "SELECT id FROM editions ORDER BY id").Reader()) {
                    while (rd.Read()) qué.Add(rd.GetString(0));
                }
                throw new QueryException(UnknownEdition, "the edition '" + ed + "' does not exist", "Use one of " + String.Join(", ", qué) + ", or leave edition out for vfp9.");
            }
            return cadena;
        }

        /// <summary>
        /// Builds the placeholder list for an IN clause, numbered from desde; a chain of three from
        /// 2 gives "$2, $3, $4". The caller's parameter list must hold the chain at exactly those
        /// positions, after any parameters numbered below desde.
        /// </summary>
        private static String InChain(List<String> cadena, int desde) => String.Join(", ", Enumerable.Range(desde, cadena.Count).Select(i => "$" + i));

        // The topic by id: the row of the first edition of the chain that has it,
        // annotate rows skipped. The sections of the editions before it are
        // added after its own.
        public static ServedTopic? Resolve(SqliteConnection con, List<String> cadena, String id) {
            if (String.IsNullOrWhiteSpace(id)) return null;
            var filas = new Dictionary<String, String[]>();
            var filtro = new List<Object>();
            filtro.Add(id.Trim());
            filtro.AddRange(cadena);
            using (var rd = new Sql(con, null, "SELECT edition, layer, kind, name, title, summary, toc_path FROM topics WHERE id = $1 AND edition IN (" + InChain(cadena, 2) + ")").Reader(filtro.ToArray())) {
                while (rd.Read()) filas[rd.GetString(0)] = new[] { rd.GetString(1), rd.GetString(2), Text(rd, 3), rd.GetString(4), Text(rd, 5), Text(rd, 6) };
            }
            var corte = -1;
            for (var i = 0; i < cadena.Count; i++)
                if (filas.ContainsKey(cadena[i]) && filas[cadena[i]][0] != "annotate") { corte = i; break; }
            if (corte < 0) return null;
            var fila = filas[cadena[corte]];
            // Root is always the last chain entry, whatever edition supplied the row. AddHistory
            // compares Edition with Root to tell root topics apart.
            var t = new ServedTopic { Id = id.Trim(), Edition = cadena[corte], Root = cadena[cadena.Count - 1], Kind = fila[1], Name = fila[2], Title = fila[3], Summary = fila[4], TocPath = fila[5] };
            // A topic of the root edition gets the aliases its title and toc path give.
            if (corte == cadena.Count - 1) t.Aliases.AddRange(TopicClassifier.Classify(t.Title, t.TocPath, false).Aliases);
            AddSections(con, t, cadena[corte]);
            AddHistory(con, cadena, t);
            // Only api_routine topics get API examples. Kind comes from the base row, so an
            // edition that changes the kind also changes this.
            if (t.Kind == "api_routine") AddApiExamples(con, cadena, t);
            // The sections of editions nearer the start, annotate rows included, are appended
            // after the base row's own. Walking from corte - 1 down to 0 puts the edition asked
            // for last.
            for (var i = corte - 1; i >= 0; i--) if (filas.ContainsKey(cadena[i])) AddSections(con, t, cadena[i]);
            return t;
        }

        // The fix history of a topic: a fix gets its record and related topics;
        // a root topic the fixes of the editions above it that name it; any
        // other topic the fixes it links to.
        private static void AddHistory(SqliteConnection con, List<String> cadena, ServedTopic t) {
            if (t.Kind == "fix") {
                using (var rd = new Sql(con, null, "SELECT number, date, date_x86, date_x64, link FROM fixes WHERE edition = $1 AND id = $2").Reader(t.Edition, t.Id)) {
                    if (rd.Read()) t.Fix = new ServedFix { Number = rd.GetInt32(0), Date = rd.GetString(1), DateX86 = Text(rd, 2), DateX64 = Text(rd, 3), Link = Text(rd, 4) };
                }
                if (t.Fix != null) {
                    var quien = new List<String>();
                    using (var rd = new Sql(con, null, "SELECT to_topic FROM links WHERE edition = $1 AND from_topic = $2 AND label = $3 ORDER BY rowid").Reader(t.Edition, t.Id, "related")) {
                        while (rd.Read()) quien.Add(rd.GetString(0));
                    }
                    foreach (var q in quien) {
                        // Related topics are resolved over the whole chain. Ids that do not
                        // resolve are dropped, not reported.
                        var rel = Resolve(con, cadena, q);
                        if (rel != null) t.Fix.Related.Add(new[] { rel.Id, rel.Title });
                    }
                }
                return;
            }
            // A root topic in a chain of one has no editions above it, so no fixes are searched
            // for it.
            if (t.Edition == t.Root) {
                if (cadena.Count > 1) {
                    var filtro = new List<Object>();
                    filtro.Add(t.Id);
                    filtro.Add("related");
                    // The fixes that name a root topic come from every edition except the root.
                    // The chain minus its last entry fills $3 onwards, after the id ($1) and the
                    // label ($2).
                    filtro.AddRange(cadena.Take(cadena.Count - 1));
                    using (var rd = new Sql(con, null, HistoryText.FixesNamingSql(InChain(cadena.Take(cadena.Count - 1).ToList(), 3))).Reader(filtro.ToArray())) {
                        while (rd.Read()) t.Fixes.Add(new[] { rd.GetString(0), rd.GetString(1), rd.GetString(2), rd.GetString(3) });
                    }
                }
                return;
            }
            using (var rd = new Sql(con, null, "SELECT l.to_topic, x.name, f.date, x.edition FROM links l JOIN topics x ON x.edition = l.edition AND x.id = l.to_topic JOIN fixes f ON f.edition = x.edition AND f.id = x.id WHERE l.edition = $1 AND l.from_topic = $2 AND l.label = $3 ORDER BY l.rowid").Reader(t.Edition, t.Id, "fix")) {
                while (rd.Read()) t.Fixes.Add(new[] { rd.GetString(0), rd.GetString(1), rd.GetString(2), rd.GetString(3) });
            }
        }

        // Code from api_examples.dbf, the root edition's first.
        private static void AddApiExamples(SqliteConnection con, List<String> cadena, ServedTopic t) {
            var filtro = new List<Object>();
            filtro.Add(t.Id);
            filtro.AddRange(cadena);
            var filas = new List<Tuple<String, ServedExample>>();
            using (var rd = new Sql(con, null, "SELECT edition, language, title, description, code FROM api_examples WHERE topic = $1 AND edition IN (" + InChain(cadena, 2) + ") ORDER BY pos").Reader(filtro.ToArray())) {
                while (rd.Read()) {
                    var ex = new ServedExample { Edition = rd.GetString(0), Language = rd.GetString(1), Title = rd.GetString(2), Caption = Text(rd, 3), Code = rd.GetString(4), Origin = "Samples\\API\\examples.dbf of Visual FoxPro 9" };
                    filas.Add(Tuple.Create(ex.Edition, ex));
                }
            }
            // The root edition's examples come first, then each edition toward the start. Within
            // an edition, the order by pos is kept.
            for (var i = cadena.Count - 1; i >= 0; i--) { var ed = cadena[i]; t.ApiExamples.AddRange(filas.Where(x => x.Item1 == ed).Select(x => x.Item2)); }
        }

        // The non-empty sections of a topic in an edition, in order.
        private static void AddSections(SqliteConnection con, ServedTopic t, String edicion) {
            using (var rd = new Sql(con, null, "SELECT pos, kind, heading, body FROM sections WHERE edition = $1 AND topic = $2 ORDER BY pos").Reader(edicion, t.Id)) {
                while (rd.Read()) {
                    var s = new ServedSection { Pos = rd.GetInt32(0), Kind = rd.GetString(1), Heading = Text(rd, 2), Body = rd.GetString(3), Edition = edicion };
                    // A section is kept when it has either a heading or a body. One that is blank
                    // in both is dropped.
                    if (!String.IsNullOrWhiteSpace(s.Body) || !String.IsNullOrWhiteSpace(s.Heading)) t.Sections.Add(s);
                }
            }
        }

        // The topics named by the query: exact name first, then an alias, then
        // keyword, then title; kind narrows it. A topic is reported once, in id
        // order within each step. r.MatchedBy says which step found them.
        public static List<ServedTopic> FindByName(SqliteConnection con, List<String> cadena, String nombre, String? kind, LookupResult r) {
            var normal = Normalize(nombre);
            var topics = new List<ServedTopic>();
            if (normal.Length == 0) return topics;
            // The normalized name, and the name with its spaces collapsed and its
            // own case; the comparison is caseless.
            string[][] criterios = {
                new[] { "name", "SELECT DISTINCT id FROM topics WHERE (name = $1 COLLATE NOCASE OR name = $2 COLLATE NOCASE) AND edition IN (" + InChain(cadena, 3) + ")" },
                new[] { "keyword", "SELECT DISTINCT topic FROM keywords WHERE (keyword = $1 COLLATE NOCASE OR keyword = $2 COLLATE NOCASE) AND edition IN (" + InChain(cadena, 3) + ")" },
                new[] { "title", "SELECT DISTINCT id FROM topics WHERE (title = $1 COLLATE NOCASE OR title = $2 COLLATE NOCASE) AND edition IN (" + InChain(cadena, 3) + ")" },
            };
            var filtro = new List<Object>();
            filtro.Add(normal);
            // The second parameter keeps the caller's own case and inner punctuation, so a name
            // stored with "()" still matches when it is typed that way. COLLATE NOCASE folds only
            // ASCII letters.
            filtro.Add(Regex.Replace(nombre.Trim(), @"\s+", " "));
            filtro.AddRange(cadena);
            foreach (var criterio in criterios) {
                var ids = new List<String>();
                using (var rd = new Sql(con, null, criterio[1]).Reader(filtro.ToArray())) {
                    while (rd.Read()) ids.Add(rd.GetString(0));
                }
                // Ids are resolved in ordinal order, and a topic already found by an earlier step
                // is never added again.
                foreach (var id in ids.OrderBy(x => x, StringComparer.Ordinal)) {
                    var t = Resolve(con, cadena, id);
                    if (t == null) continue;
                    // kind is compared after Resolve, so it filters on the kind of the base row,
                    // not of every edition's row.
                    if (kind != null && t.Kind != kind) continue;
                    if (topics.Any(x => x.Id == t.Id)) continue;
                    topics.Add(t);
                }
                // After the names, the topics found by keyword whose aliases are
                // the name itself.
                if (criterio[0] == "name") {
                    // de records how many topics the exact-name step found. MatchedBy says "alias"
                    // only when name found none.
                    var de = topics.Count;
                    ids.Clear();
                    using (var rd = new Sql(con, null, criterios[1][1]).Reader(filtro.ToArray())) {
                        while (rd.Read()) ids.Add(rd.GetString(0));
                    }
                    foreach (var id in ids.OrderBy(x => x, StringComparer.Ordinal)) {
                        var t = Resolve(con, cadena, id);
                        if (t == null) continue;
                        if (kind != null && t.Kind != kind) continue;
                        if (topics.Any(x => x.Id == t.Id)) continue;
                        // A keyword may only mention the name; an alias spells it.
                        if (t.Aliases.Any(a => Normalize(a) == normal)) topics.Add(t);
                    }
                    // After the name step, a hit by name or alias stops the search, and keyword
                    // and title are not tried on their own.
                    if (topics.Count > 0) {
                        r.MatchedBy = de > 0 ? "name" : "alias";
                        break;
                    }
                }
                if (topics.Count > 0) { r.MatchedBy = criterio[0]; break; }
            }
            if (topics.Count == 0) {
                // A command may be indexed by its keyword "<name> command".
                if (kind == null || kind == "command") {
                    // The fallback looks up keywords such as "SCAN COMMAND" and "SCAN command",
                    // and keeps only topics of kind command.
                    filtro[0] = normal + " COMMAND";
                    filtro[1] = Regex.Replace(nombre.Trim(), @"\s+", " ") + " command";
                    var ids = new List<String>();
                    using (var rd = new Sql(con, null, criterios[1][1]).Reader(filtro.ToArray())) {
                        while (rd.Read()) ids.Add(rd.GetString(0));
                    }
                    foreach (var id in ids.OrderBy(x => x, StringComparer.Ordinal)) {
                        var t = Resolve(con, cadena, id);
                        if (t != null && t.Kind == "command" && !topics.Any(x => x.Id == t.Id)) topics.Add(t);
                    }
                    if (topics.Count > 0) r.MatchedBy = "keyword";
                }
            }
            return topics;
        }

        // The editions outside the chain that have a topic named as asked, when
        // the edition asked does not; only topics of editions outside the chain count.
        private static List<String> OtherEditions(SqliteConnection con, List<String> cadena, String nombre, String? kind) {
            var todas = new List<String>();
            using (var rd = new Sql(con, null, "SELECT id FROM editions ORDER BY id").Reader()) {
                while (rd.Read()) todas.Add(rd.GetString(0));
            }
            var r = new List<String>();
            foreach (var o in todas) {
                // Editions already in the chain are skipped, because their topics would have been
                // found by the lookup itself.
                if (cadena.Contains(o)) continue;
                // Each other edition is searched over its own chain. A hit counts only if it comes
                // from an edition outside the chain asked for, so a topic inherited from a shared
                // parent does not name that edition.
                var hallados = FindByName(con, Chain(con, o), nombre, kind, new LookupResult());
                if (hallados.Any(t => !cadena.Contains(t.Edition))) r.Add(o);
            }
            return r;
        }

        // Up to maximum names of the edition, within a third of the name's letters
        // (at least 2) of edit distance, or starting with it; closest first.
        public static List<String> Suggest(SqliteConnection con, List<String> cadena, String nombre, int maximo) {
            var normal = Normalize(nombre);
            var r = new List<String>();
            if (normal.Length == 0) return r;
            // Names are collected caselessly, so "Alines" and "ALINES" in two editions count as
            // one candidate.
            var nombres = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            var filtro = new List<Object>();
            filtro.AddRange(cadena);
            using (var rd = new Sql(con, null, "SELECT DISTINCT name FROM topics WHERE name IS NOT NULL AND edition IN (" + InChain(cadena, 1) + ")").Reader(filtro.ToArray())) {
                while (rd.Read()) nombres.Add(rd.GetString(0));
            }
            // The tolerance is a third of the normalized name's length, but at least 2. "ALINES"
            // (6) allows 2 edits, and a 15-letter name allows 5.
            var limite = Math.Max(2, normal.Length / 3);
            var puntuados = new List<Tuple<int, String>>();
            foreach (var n in nombres) {
                var v = n.ToUpperInvariant();
                // A name that starts with the query scores 0 and ranks with exact names. Ties go
                // to the shorter name, then to ordinal order.
                var d = v.StartsWith(normal) ? 0 : Distance(normal, v);
                if (d <= limite) puntuados.Add(Tuple.Create(d, n));
            }
            r.AddRange(puntuados.OrderBy(p => p.Item1).ThenBy(p => p.Item2.Length).ThenBy(p => p.Item2, StringComparer.Ordinal).Take(maximo).Select(p => p.Item2));
            return r;
        }

        // Levenshtein distance between two strings.
        public static int Distance(String a, String b) {
            // Only two rows of the edit table are kept and swapped after each row. Memory stays
            // proportional to b's length; time is proportional to the product of both lengths.
            var fila = new int[b.Length + 1];
            var nueva = new int[b.Length + 1];
            for (var j = 0; j <= b.Length; j++) fila[j] = j;
            for (var i = 1; i <= a.Length; i++) {
                nueva[0] = i;
                for (var j = 1; j <= b.Length; j++) {
                    var coste = a[i - 1] == b[j - 1] ? 0 : 1;
                    nueva[j] = Math.Min(Math.Min(fila[j] + 1, nueva[j - 1] + 1), fila[j - 1] + coste);
                }
                var t = fila; fila = nueva; nueva = t;
            }
            // After the last swap, fila holds the final row, so fila[b.Length] is the distance.
            return fila[b.Length];
        }

        // An error message, normalized for matching: spaces collapsed to one,
        // quotes, periods and spaces trimmed from both ends, upper-cased.
        public static String MessageKey(String? texto) {
            if (texto == null) return "";
            // Quotes, periods and spaces are trimmed in any mix from both ends. "'File is in
            // use.'" gives FILE IS IN USE.
            var limpio = Regex.Replace(texto, @"\s+", " ").Trim().Trim('"', '\'', '.', ' ');
            return limpio.ToUpperInvariant();
        }

        private static ServedError MakeError(SqliteConnection con, List<String> cadena, int numero, String mensaje, String? tema) {
            var e = new ServedError { Number = numero, Message = mensaje, Topic = Resolve(con, cadena, tema ?? "") };
            if (e.Topic != null) AddNotes(con, cadena, e.Topic);
            return e;
        }

        // The notes whose symbols name the topic (by name and kind, and title
        // where the symbol has one); a topic without a name gets none. A note of
        // an edition nearer the start of the chain replaces one with the same id.
        public static void AddNotes(SqliteConnection con, List<String> cadena, ServedTopic t) {
            t.Notes.Clear();
            // A topic without a name has nothing to match note symbols against. Notes already on
            // it are still cleared first, so a topic resolved twice does not keep stale notes.
            if (String.IsNullOrEmpty(t.Name)) return;
            var filtro = new List<Object>();
            filtro.Add(t.Name);
            filtro.Add(t.Kind);
            filtro.Add(t.Title);
            filtro.AddRange(cadena);
            var porId = new Dictionary<String, ServedNote>();
            var orden = new Dictionary<String, Tuple<int, int>>();
            // A symbol with an empty title matches any topic of that name and kind. One with a
            // title matches only that title.
            using (var rd = new Sql(con, null, "SELECT DISTINCT n.edition, n.id, n.pos, n.text, n.origin FROM notes n JOIN note_symbols s ON s.edition = n.edition AND s.note = n.id WHERE s.name = $1 COLLATE NOCASE AND s.kind = $2 AND (s.title = '' OR s.title = $3) AND n.edition IN (" + InChain(cadena, 4) + ")").Reader(filtro.ToArray())) {
                while (rd.Read()) {
                    var ed = cadena.IndexOf(rd.GetString(0));
                    var id = rd.GetString(1);
                    // For the same note id, a row of an edition nearer the start of the chain
                    // (lower index) replaces the one kept. Rows can arrive in any order, so the
                    // index is compared rather than relying on read order.
                    if (!porId.ContainsKey(id) || cadena.IndexOf(porId[id].Edition) > ed) {
                        porId[id] = new ServedNote { Edition = rd.GetString(0), Id = id, Text = rd.GetString(3), Origin = rd.GetString(4) };
                        // The first sort key is the negated chain index, so notes from the root
                        // sort first and those of the edition asked for sort last. Inside an
                        // edition, notes follow pos, then id.
                        orden[id] = Tuple.Create(-ed, rd.GetInt32(2));
                    }
                }
            }
            t.Notes.AddRange(porId.Values.OrderBy(n => orden[n.Id].Item1).ThenBy(n => orden[n.Id].Item2).ThenBy(n => n.Id, StringComparer.Ordinal));
        }

        private static String? Text(SqliteDataReader q, int i) => q.IsDBNull(i) ? null : q.GetString(i);

        // Full-text search over the whole chain. First the topics that carry
        // every word somewhere (their own text or their terms) are found; then
        // the query is run with AND and, if that does not fill the limit, with
        // OR, over the topics, their terms, the notes and the sections. Each
        // table's BM25 score is weighted, and a topic keeps its lowest score and
        // where it was found. Topics found by name come first, then those with
        // every word, then by score.
        public List<SearchHit> Search(String consulta, String? kind, String edicion, int limite) {
            using var con = Open();
            var cadena = Chain(con, edicion);
            var palabras = FtsQuery.Words(consulta);
            if (palabras.Count == 0) throw new QueryException(BadArgument, "the query has no words to search for", "Pass words, a name or a phrase: 'write string to file', 'SET EXACT', '_screen'.");
            var kinds = Kinds(con, cadena);
            var puntos = new Dictionary<String, double>();
            var donde = new Dictionary<String, String>();
            var todas = new HashSet<String>();
            var enCadena = InChain(cadena, 2);
            var filtro = new List<Object>();
            // Slot $1 holds the MATCH expression and is replaced for each word and each pass. The
            // chain fills $2 onwards, matching InChain(cadena, 2).
            filtro.Add(null);
            filtro.AddRange(cadena);
            // Which words each topic carries, in its own text or its terms.
            var porPalabra = new Dictionary<String, HashSet<String>>();
            foreach (var p in palabras) {
                // Each word is matched alone, so a topic can be seen to carry all the words even
                // when they sit in different tables.
                filtro[0] = FtsQuery.Build(new[] { p }, "AND");
                foreach (var tabla in new[] { "topics_fts", "terms_fts" }) {
                    using var rd = new Sql(con, null, "SELECT topic FROM " + tabla + " WHERE " + tabla + " MATCH $1 AND edition IN (" + enCadena + ")").Reader(filtro.ToArray());
                    while (rd.Read()) {
                        HashSet<String>? qué = null;
                        if (!porPalabra.TryGetValue(rd.GetString(0), out qué)) porPalabra[rd.GetString(0)] = qué = new HashSet<String>();
                        qué.Add(p);
                    }
                }
            }
            // A topic is in todas only when every distinct word of the query hit it in topics_fts
            // or terms_fts.
            foreach (var b in porPalabra) if (b.Value.Count == palabras.Count) todas.Add(b.Key);
            foreach (var criterio in new[] { "AND", "OR" }) {
                filtro[0] = FtsQuery.Build(palabras, criterio);
                // Within a table BM25 runs low to high, so only a lower score
                // replaces one already kept, and it says where the topic was found.
                using var temaLector = new Sql(con, null, "SELECT topic, bm25(topics_fts, " + Num(SearchWeights.Name) + ", " + Num(SearchWeights.Title) + ", " + Num(SearchWeights.Summary) + ", 0, 0) FROM topics_fts WHERE topics_fts MATCH $1 AND edition IN (" + enCadena + ")").Reader(filtro.ToArray());
                while (temaLector.Read()) {
                    if (Keep(puntos, temaLector.GetString(0), temaLector.GetDouble(1))) donde[temaLector.GetString(0)] = "topic";
                }
                using var termLector = new Sql(con, null, "SELECT topic, bm25(terms_fts, 1, 0, 0) FROM terms_fts WHERE terms_fts MATCH $1 AND edition IN (" + enCadena + ")").Reader(filtro.ToArray());
                while (termLector.Read()) {
                    // Multiplying the negative bm25 score by 3 makes term hits rank stronger than
                    // an equal topic-text hit.
                    if (Keep(puntos, termLector.GetString(0), termLector.GetDouble(1) * SearchWeights.Terms)) donde[termLector.GetString(0)] = "terms";
                }
                using var noteLector = new Sql(con, null, NotesMatchSql(enCadena, "t.id, bm25(notes_fts, 1, 0, 0)")).Reader(filtro.ToArray());
                while (noteLector.Read()) {
                    // Notes keep their raw score. The factor 1 only keeps the pattern of the other
                    // tables.
                    if (Keep(puntos, noteLector.GetString(0), noteLector.GetDouble(1) * SearchWeights.Notes)) donde[noteLector.GetString(0)] = "notes";
                }
                using var seccionLector = new Sql(con, null, "SELECT topic, bm25(sections_fts, " + Num(SearchWeights.Heading) + ", " + Num(SearchWeights.Body) + ", 0, 0, 0) FROM sections_fts WHERE sections_fts MATCH $1 AND edition IN (" + enCadena + ")").Reader(filtro.ToArray());
                while (seccionLector.Read()) {
                    // The factor 0.5 pulls section scores toward zero, so a section hit ranks
                    // weaker than the same score in a topic's text or terms.
                    if (Keep(puntos, seccionLector.GetString(0), seccionLector.GetDouble(1) * SearchWeights.Sections)) donde[seccionLector.GetString(0)] = "section";
                }
                // Every topic the AND pass scores carries all the words somewhere, so it joins
                // todas as well.
                if (criterio == "AND") todas.UnionWith(puntos.Keys);
                // The OR pass is skipped only when the AND pass already has limite topics of the
                // requested kind, and every topic in todas has a score. Otherwise OR adds broader
                // matches, but Keep lets none of them push out a better score.
                if (puntos.Keys.Count(id => kind == null || KindOf(kinds, id) == kind) >= limite && todas.All(id => puntos.ContainsKey(id))) break;
            }
            // Unless the query is about errors, each score is weighted by the kind of its topic.
            if (!palabras.Any(w => w.StartsWith("error"))) {
                foreach (var id in puntos.Keys.ToList()) puntos[id] = puntos[id] * SearchWeights.KindFactor(KindOf(kinds, id));
            }
            // The topics that the query names come first.
            var exactos = ExactIds(con, cadena, consulta);
            // The order is: topics the query names exactly, then topics with every word, then
            // score ascending (best first), then id for a stable order.
            var ids = exactos.Concat(puntos.Keys.Where(id => !exactos.Contains(id)).OrderBy(id => todas.Contains(id) ? 0 : 1).ThenBy(id => puntos[id]).ThenBy(id => id, StringComparer.Ordinal));
            var r = new List<SearchHit>();
            foreach (var id in ids) {
                var t = Resolve(con, cadena, id);
                if (t == null) continue;
                if (kind != null && t.Kind != kind) continue;
                if (r.Any(h => h.Topic.Id == t.Id)) continue;
                // A topic found only by name has no FTS score and reports 0.
                var h = new SearchHit { Topic = t, Score = puntos.ContainsKey(id) ? puntos[id] : 0 };
                if (exactos.Contains(id)) h.MatchedIn = "name";
                else switch (donde.ContainsKey(id) ? donde[id] : "") {
                    case "section": h.MatchedIn = "section"; h.Snippet = SnippetOf(con, cadena, id, palabras); break;
                    case "terms": h.MatchedIn = "terms"; break;
                    case "notes": h.MatchedIn = "notes"; h.Snippet = NoteSnippetOf(con, cadena, id, palabras); break;
                    default: h.MatchedIn = "topic"; break;
                }
                r.Add(h);
                if (r.Count >= limite) break;
            }
            return r;
        }

        // Keeps the lower of a topic's scores (BM25 runs low to high); true when
        // s is the one kept.
        private static bool Keep(Dictionary<String, double> puntos, String id, double s) {
            // FTS5's bm25() returns lower (more negative) values for better matches. A score kept
            // here therefore always stands for the best match seen for the topic.
            double actual;
            if (puntos.TryGetValue(id, out actual) && s >= actual) return false;
            puntos[id] = s;
            return true;
        }

        private static String Num(double v) => v.ToString("0.0###", CultureInfo.InvariantCulture);

        // The kind of each topic of the chain, annotate rows left out; the row of
        // the edition nearest the start of the chain wins.
        private static Dictionary<String, String> Kinds(SqliteConnection con, List<String> cadena) {
            var r = new Dictionary<String, String>();
            var filtro = new List<Object>();
            filtro.AddRange(cadena);
            var filas = new List<String[]>();
            using (var rd = new Sql(con, null, "SELECT id, kind, edition, layer FROM topics WHERE edition IN (" + InChain(cadena, 1) + ")").Reader(filtro.ToArray())) {
                while (rd.Read()) filas.Add(new[] { rd.GetString(0), rd.GetString(1), rd.GetString(2), rd.GetString(3) });
            }
            // Rows are applied from the root toward the start, so the edition nearest the start
            // writes last and its kind wins. Annotate rows are excluded because they do not define
            // the kind.
            foreach (var f in filas.Where(x => x[3] != "annotate").OrderByDescending(x => cadena.IndexOf(x[2]))) r[f[0]] = f[1];
            return r;
        }

        private static String? KindOf(Dictionary<String, String> kinds, String id) {
            String? k = null;
            return kinds.TryGetValue(id, out k) ? k : null;
        }

        private List<String> ExactIds(SqliteConnection con, List<String> cadena, String consulta) {
            var r = new List<String>();
            var busqueda = new LookupResult();
            var por_nombre = FindByName(con, cadena, consulta, null, busqueda);
            // Topics count as named only when the match was by name or alias; keyword and title
            // matches stay in the scored ranking.
            if (busqueda.MatchedBy == "name" || busqueda.MatchedBy == "alias") r.AddRange(por_nombre.Select(t => t.Id));
            var clave = Ellipsis(Normalize(consulta));
            if (clave.Length > 0) {
                var filtro = new List<Object>();
                filtro.AddRange(cadena);
                // A second route for names written with "...": both sides have the ellipsis turned
                // into a space. For example, "DO FORM...NAME" and "do form name" both give "DO
                // FORM NAME".
                using var rd = new Sql(con, null, "SELECT DISTINCT id, name FROM topics WHERE name LIKE '%...%' AND edition IN (" + InChain(cadena, 1) + ") ORDER BY id").Reader(filtro.ToArray());
                while (rd.Read()) {
                    if (Ellipsis(Normalize(rd.GetString(1))) == clave && !r.Contains(rd.GetString(0))) r.Add(rd.GetString(0));
                }
            }
            return r;
        }

        // The name with its '...' written as a space.
        private static String Ellipsis(String nombre) => Regex.Replace(nombre.Replace("...", " "), @"\s+", " ").Trim();

        // The full-text match over the notes, joined to the topics their symbols
        // name (DocsSchema.SymbolMatches), selecting the given columns.
        private static String NotesMatchSql(String enCadena, String columnas) {
            return "SELECT " + columnas + " FROM notes_fts JOIN note_symbols s ON s.edition = notes_fts.edition AND s.note = notes_fts.note"
                 + " JOIN topics t ON t.edition IN (" + enCadena + ") AND " + DocsSchema.SymbolMatches("s", "t")
                 + " WHERE notes_fts MATCH $1 AND notes_fts.edition IN (" + enCadena + ")";
        }

        // The snippet of the best matching note of a topic.
        private static String NoteSnippetOf(SqliteConnection con, List<String> cadena, String id, List<String> palabras) {
            var filtro = new List<Object>();
            filtro.Add(FtsQuery.Build(palabras, "OR"));
            filtro.AddRange(cadena);
            filtro.Add(id);
            var enCadena = InChain(cadena, 2);
            // snippet() returns up to 16 tokens of column 0 with empty highlight marks and "..."
            // where text is cut.
            var columnas = NotesMatchSql(enCadena, "snippet(notes_fts, 0, '', '', '...', " + DocsLimits.SnippetWords + ")");
            // The parameters are the query as $1, the chain as $2 to $(n+1), and the id last. With
            // a chain of two, the id is $4.
            var por = " AND t.id = $" + (cadena.Count + 2) + " ORDER BY bm25(notes_fts) LIMIT 1";
            var b = new Sql(con, null, columnas + por).Scalar(filtro.ToArray());
            // Whitespace runs in the snippet are folded to single spaces.
            return (b == null || b is DBNull) ? null : Regex.Replace(b.ToString() ?? "", @"\s+", " ").Trim();
        }

        // The snippet of the best matching section of a topic.
        private static String SnippetOf(SqliteConnection con, List<String> cadena, String id, List<String> palabras) {
            var filtro = new List<Object>();
            filtro.Add(FtsQuery.Build(palabras, "OR"));
            // Here the id is $2 and the chain starts at $3. The order differs from NoteSnippetOf,
            // so each list must match its own SQL.
            filtro.Add(id);
            filtro.AddRange(cadena);
            var b = new Sql(con, null, "SELECT snippet(sections_fts, 1, '', '', '...', " + DocsLimits.SnippetWords + ") FROM sections_fts WHERE sections_fts MATCH $1 AND topic = $2 AND edition IN (" + InChain(cadena, 3) + ") ORDER BY rank LIMIT 1").Scalar(filtro.ToArray());
            return (b == null || b is DBNull) ? null : Regex.Replace(b.ToString() ?? "", @"\s+", " ").Trim();
        }

        // The examples of a topic named by the query, or the choices when the
        // name is ambiguous; otherwise the examples of up to five topics whose
        // example sections match the words.
        public ExamplesResult Examples(String nombreOConsulta, String? edicion) {
            using var con = Open();
            var cadena = Chain(con, edicion);
            var r = new ExamplesResult();
            var busqueda = new LookupResult();
            var nombrados = FindByName(con, cadena, nombreOConsulta, null, busqueda);
            // More than one named topic returns choices and no examples. The caller must pick by
            // id.
            if (nombrados.Count > 1) {
                r.ByName = true;
                r.Choices.AddRange(nombrados);
                return r;
            }
            if (nombrados.Count == 1) {
                r.ByName = true;
                r.Sets.Add(ExamplesOf(nombrados[0]));
                return r;
            }
            var palabras = FtsQuery.Words(nombreOConsulta);
            if (palabras.Count == 0) throw new QueryException(BadArgument, "the name or query has no words to search for", "Pass the name of a command or function (SCAN, ALINES), or words of what the example should do.");
            // The topics of the best matching example sections, AND first, then OR.
            var cod = new List<String>();
            var filtro = new List<Object>();
            filtro.Add(null);
            filtro.AddRange(cadena);
            foreach (var criterio in new[] { "AND", "OR" }) {
                filtro[0] = FtsQuery.Build(palabras, criterio);
                // Only sections of kind example count. The join back to sections provides that
                // kind, which sections_fts does not carry.
                using (var rd = new Sql(con, null, "SELECT f.topic FROM sections_fts f JOIN sections s ON s.edition = f.edition AND s.topic = f.topic AND s.pos = f.pos WHERE sections_fts MATCH $1 AND f.edition IN (" + InChain(cadena, 2) + ") AND s.kind = 'example' ORDER BY bm25(sections_fts, " + Num(SearchWeights.Heading) + ", " + Num(SearchWeights.Body) + ", 0, 0, 0)").Reader(filtro.ToArray())) {
                    while (rd.Read() && cod.Count < DocsLimits.ExampleTopics) if (!cod.Contains(rd.GetString(0))) cod.Add(rd.GetString(0));
                }
                // The OR pass runs only when AND found fewer than five topics. It appends to the
                // AND results instead of replacing them.
                if (cod.Count >= DocsLimits.ExampleTopics) break;
            }
            foreach (var id in cod) {
                var t = Resolve(con, cadena, id);
                if (t == null) continue;
                var set = ExamplesOf(t);
                // A matched topic whose example sections hold no fenced code, and which has no API
                // examples, is left out.
                if (set.Examples.Count > 0) r.Sets.Add(set);
            }
            if (r.Sets.Count == 0) throw new QueryException(NotFound, "no topic is named '" + nombreOConsulta.Trim() + "', and no example matches those words", "Use the name of a command or function, or other words; search finds the topic, and get_examples takes its name.");
            return r;
        }

        // The examples a topic carries: the code fences of its example sections,
        // then its API examples.
        public static ExampleSet ExamplesOf(ServedTopic t) {
            var set = new ExampleSet { Topic = t };
            foreach (var s in t.Sections) {
                if (s.Kind != "example") continue;
                foreach (var e in CodeBlocks(s.Body)) { e.Edition = s.Edition; set.Examples.Add(e); }
            }
            set.Examples.AddRange(t.ApiExamples);
            return set;
        }

        // The fenced code blocks of a markdown text, each with the last paragraph
        // of the prose before it (up to 400 characters) as its caption.
        public static List<ServedExample> CodeBlocks(String markdown) {
            var r = new List<ServedExample>();
            if (String.IsNullOrEmpty(markdown)) return r;
            var texto = markdown.Replace("\r\n", "\n");
            var desde = 0;
            // The closing fence must repeat the opening indentation and the same number of
            // backticks, through backreferences 1 and 2. The info string after the opening fence
            // is ignored.
            foreach (Match f in Regex.Matches(texto, @"(?ms)^([ ]*)(`{3,})[^\n]*\n(.*?)\n\1\2[ ]*$")) {
                var prosa = texto.Substring(desde, f.Index - desde).Trim();
                // The prose for the next block starts after this fence, so a caption never reaches
                // back past an earlier block.
                desde = f.Index + f.Length;
                var e = new ServedExample();
                // An indented fence has its indentation removed from each line.
                var sangria = f.Groups[1].Value.Length;
                var líneas = f.Groups[3].Value.Split('\n');
                // A line loses the fence's indentation only when that prefix is all whitespace. A
                // line indented less than the fence is kept as it is.
                e.Code = String.Join("\n", líneas.Select(l => l.Length >= sangria && String.IsNullOrWhiteSpace(l.Substring(0, sangria)) ? l.Substring(sangria) : l));
                if (prosa.Length > 0) {
                    var partes = Regex.Split(prosa, @"\n\s*\n");
                    var ultimo = partes[partes.Length - 1].Trim();
                    // A last paragraph longer than 400 characters gives no caption, rather than a
                    // cut-down one.
                    if (ultimo.Length > 0 && ultimo.Length <= DocsLimits.CaptionChars) e.Caption = ultimo;
                }
                r.Add(e);
            }
            return r;
        }

        // The members of a class over the edition chain, or the list of the
        // classes when no class is given. A member is reported once per kind.
        public MembersResult Members(String clase, String? kind, String edicion) {
            using var con = Open();
            var cadena = Chain(con, edicion);
            var r = new MembersResult { Root = cadena[cadena.Count - 1] };
            var filtro = new List<Object>();
            filtro.AddRange(cadena);
            var clases = new List<KeyValuePair<String, int>>();
            using (var rd = new Sql(con, null, "SELECT class, count(*) FROM members WHERE edition IN (" + InChain(cadena, 1) + ") GROUP BY class ORDER BY class").Reader(filtro.ToArray())) {
                while (rd.Read()) clases.Add(new KeyValuePair<String, int>(rd.GetString(0), rd.GetInt32(1)));
            }
            if (String.IsNullOrWhiteSpace(clase)) {
                r.Classes.AddRange(clases);
                return r;
            }
            var buscada = NormalizeClass(clase);
            var nombre = clases.Select(c => c.Key).FirstOrDefault(c => NormalizeClass(c) == buscada);
            if (nombre == null) {
                var e = new QueryException(NotFound, "there is no base class named '" + clase.Trim() + "'", "Use one of the suggestions, or call list_members without class to get the list of the classes.");
                var cerca = Math.Max(2, buscada.Length / 3);
                var puntuados = new List<Tuple<int, String>>();
                foreach (var c in clases) {
                    var v = NormalizeClass(c.Key);
                    // An empty normalized class name would be a prefix of every class, so it goes
                    // to the distance check instead.
                    var d = buscada.Length > 0 && v.StartsWith(buscada) ? 0 : Distance(buscada, v);
                    if (d <= cerca) puntuados.Add(Tuple.Create(d, c.Key));
                }
                e.Suggestions.AddRange(puntuados.OrderBy(x => x.Item1).ThenBy(x => x.Item2, StringComparer.Ordinal).Take(DocsLimits.Suggestions).Select(x => x.Item2));
                throw e;
            }
            r.ClassName = nombre;
            var filtroClase = new List<Object>();
            filtroClase.Add(nombre);
            filtroClase.AddRange(cadena);
            var vistos = new HashSet<String>();
            using (var rd = new Sql(con, null, "SELECT member, kind, topic, edition FROM members WHERE class = $1 AND edition IN (" + InChain(cadena, 2) + ")").Reader(filtroClase.ToArray())) {
                var todos = new List<ServedMember>();
                while (rd.Read()) {
                    var m = new ServedMember { Name = rd.GetString(0), Kind = rd.GetString(1), TopicId = rd.IsDBNull(2) ? null : rd.GetString(2), Edition = rd.GetString(3) };
                    todos.Add(m);
                }
                // Rows are sorted by chain index first, so the edition nearest the start keeps a
                // member when several editions list it with the same kind.
                foreach (var m in todos.OrderBy(x => cadena.IndexOf(x.Edition)).ThenBy(x => x.Kind).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)) {
                    if (kind != null && m.Kind != kind) continue;
                    // Member names are compared caselessly within a kind; the same name under
                    // another kind is a separate member.
                    if (!vistos.Add(m.Kind + ":" + m.Name.ToUpperInvariant())) continue;
                    r.Members.Add(m);
                }
            }
            // The final order is kind, then name, regardless of the edition each member came from.
            r.Members.Sort((a, b) => a.Kind != b.Kind ? String.CompareOrdinal(a.Kind, b.Kind) : String.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return r;
        }

        // A class name as it is compared: 'commandbutton', 'CommandButton Control'
        // and 'Command Button Object' are the same class.
        public static String NormalizeClass(String clase) {
            if (clase == null) return "";
            // Only one trailing word is removed, and then all spaces. "Command Button Object"
            // becomes "COMMANDBUTTON".
            var quitar = Regex.Replace(clase.Trim(), @"\s+(Object|Control|Class|Base Class)$", "", RegexOptions.IgnoreCase);
            return Regex.Replace(quitar, @"\s+", "").ToUpperInvariant();
        }
    }
}
