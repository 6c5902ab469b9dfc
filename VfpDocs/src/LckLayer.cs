/*
 * Turns a parsed readme into rows for the vfpa-x64 edition in two steps. Plan reads the database
 * to decide, for each routine, whether exactly one vfp9 api_routine article already serves it, and
 * which mentioned names resolve to vfp9 topics. Write then uses that plan inside the caller's
 * transaction: it replaces this edition's topics that come from lck sources, writes an annotate
 * row over each existing article or a new api_routine topic, adds concept topics, and rebuilds
 * both full-text tables. WriteHeader stores a header file as a resource under the URI that the new
 * See Also lists cite.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VfpDocs
{
    /// <summary>
    /// Carries the lookup results from Plan to Write; all three maps start empty and only gain
    /// entries for names that resolved.
    /// </summary>
    public class LckPlan
    {
        /// <summary>
        /// Maps a routine name to the id of the vfp9 article that gets annotated instead of a new
        /// topic.
        /// </summary>
        public Dictionary<string, string> BaseIds { get; set; }
        /// <summary>
        /// Maps a mentioned routine name to {id, title} of the vfp9 topic it resolved to; names
        /// that found nothing are absent.
        /// </summary>
        public Dictionary<string, string[]> Named { get; set; }
        /// <summary>
        /// Maps an article id to {kind, name, title}, copied so the annotate row can repeat them.
        /// </summary>
        public Dictionary<string, string[]> Base { get; set; }

        public LckPlan()
        {
            BaseIds = new Dictionary<string, string>();
            Named = new Dictionary<string, string[]>();
            Base = new Dictionary<string, string[]>();
        }
    }

    // ------------------------------------------------------------------------
    //  The routines of the readme: a routine the VFP 9 edition already serves
    //  as an article keeps that article and gains a Syntax section with its
    //  prototype and origin; any other routine becomes a topic of topics.kind
    //  'api_routine', in the menu "VFP Advanced (x64) > API Library
    //  Construction".
    // ------------------------------------------------------------------------
    public static class LckLayer
    {
        public const string TocPath = "VFP Advanced (x64) > API Library Construction";

        /// <summary>
        /// Lowercases the name, turns each run of characters outside a-z and 0-9 into one hyphen
        /// and trims hyphens at both ends, so "_Foo Bar()" gives "lck-x64-foo-bar".
        /// </summary>
        public static string Id(string nombre)
        {
            string s = Regex.Replace(nombre.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
            return "lck-x64-" + s;
        }

        /// <summary>
        /// A null or empty date drops the comma clause and leaves only the fixed sentence.
        /// </summary>
        public static string Origin(string fecha)
        {
            return "From the VFP Advanced (x64) Library Construction Kit readme"
                + (string.IsNullOrEmpty(fecha) ? "" : ", " + fecha)
                + "; that readme is the only documentation of this routine served "
                + "here.";
        }

        /// <summary>
        /// Each routine's own name is looked up once for the annotate decision. Every name that a
        /// routine or concept mentions goes through Name, which skips names already resolved. All
        /// lookups search only the vfp9 edition.
        /// </summary>
        public static LckPlan Plan(SqliteConnection con, LckFile f)
        {
            LckPlan p = new LckPlan();
            List<string> vfp9 = new List<string> { "vfp9" };
            foreach (LckRoutine r in f.Routines)
            {
                ServedTopic article = Find(con, vfp9, r.Name);
                if (article != null)
                {
                    p.BaseIds[r.Name] = article.Id;
                    p.Base[article.Id] = new[] { article.Kind, article.Name, article.Title };
                }
                Name(con, vfp9, r.Names, p);
            }
            foreach (LckConcept k in f.Concepts) Name(con, vfp9, k.Names, p);
            return p;
        }

        /// <summary>
        /// Accepts a hit only when it matched by name or alias and exactly one topic matched; any
        /// other kind of match, no hit, or several hits give null.
        /// </summary>
        private static ServedTopic Find(SqliteConnection con, List<string> cadena, string nombre)
        {
            LookupResult r = new LookupResult();
            List<ServedTopic> hits = DocsQuery.FindByName(con, cadena, nombre, "api_routine", r);
            return (r.MatchedBy == "name" || r.MatchedBy == "alias") && hits.Count == 1 ? hits[0] : null;
        }

        /// <summary>
        /// Only names that resolved are stored, so a name that finds nothing is queried again each
        /// time another routine or concept mentions it.
        /// </summary>
        private static void Name(SqliteConnection con, List<string> cadena, List<string> nombres, LckPlan p)
        {
            foreach (string n in nombres)
                if (!p.Named.ContainsKey(n))
                {
                    ServedTopic t = Find(con, cadena, n);
                    if (t != null) p.Named[n] = new[] { t.Id, t.Title };
                }
        }

        // The names a body mentions that are served as topics.
        private static List<string[]> SeeAlso(List<string> nombres, LckPlan p, bool conCabecera)
        {
            List<string[]> r = new List<string[]>();
            foreach (string n in nombres)
            {
                string[] hit;
                // Keeps the order of the given names and leaves out unresolved ones, so the result
                // may be empty.
                if (p.Named.TryGetValue(n, out hit) && hit != null) r.Add(hit);
            }
            return r;
        }

        /// <summary>
        /// Must run inside tx, with p built by Plan from the same f. The first delete removes this
        /// edition's topics whose source row has the lck kind, so ingesting again replaces those
        /// topics instead of adding to them.
        /// </summary>
        public static void Write(SqliteConnection con, SqliteTransaction tx, long idFuente, LckFile f, LckPlan p)
        {
            const string ed = LckSourceReader.Edition;
            new Sql(con, tx, "DELETE FROM topics WHERE edition = $1 AND source IN (SELECT id FROM sources WHERE kind = $2)")
                .Run(ed, LckSourceReader.KindName);
            Sql ti = new Sql(con, tx, "INSERT INTO topics(edition, id, source, kind, name, title, summary, toc_path, layer) VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9)");
            Sql se = new Sql(con, tx, "INSERT INTO sections(edition, topic, pos, kind, heading, body) VALUES ($1, $2, $3, $4, $5, $6)");
            // OR IGNORE makes a link insert that would break a constraint on links be skipped
            // instead of failing the transaction.
            Sql ln = new Sql(con, tx, "INSERT OR IGNORE INTO links(edition, from_topic, to_topic, label) VALUES ($1, $2, $3, $4)");

            string cabecera = "The prototype is in pro_ext.h of VFP Advanced (64-bit): the MCP resource "
                + HeaderSourceReader.Uri("pro_ext.h", ed) + ".";
            string origen = Origin(f.Date);

            foreach (LckRoutine r in f.Routines)
            {
                // The version line goes first in the code fence only when a version exists and the
                // prototype does not already contain it. When no FASTCALL line was found, the
                // prototype is all the code lines, version included, so the version is not
                // repeated.
                string body = "```c\n" + (r.Version == null || r.Prototype.Contains(r.Version) ? "" : r.Version + "\n")
                    + r.Prototype + "\n```";
                string baseId;
                p.BaseIds.TryGetValue(r.Name, out baseId);
                if (baseId != null)
                {
                    // The article keeps its kind, name and title; the
                    // prototype comes with it, in Syntax.
                    string[] prev = p.Base[baseId];
                    // The annotate row reuses the article id in this edition, with no summary and
                    // no toc path, and gets one Syntax section with the prototype and the origin
                    // sentence.
                    ti.Run(ed, baseId, idFuente, prev[0], prev[1], prev[2], null, null, "annotate");
                    se.Run(ed, baseId, 1, "syntax", "VFP Advanced (x64)", body + "\n\n" + origen);
                    continue;
                }
                // For example, "_Foo" becomes "Foo" and then "lck-x64-foo".
                string nuevo = Id(r.Name.TrimStart('_'));
                // With no prose paragraphs, both body and summary fall back to a sentence built
                // from the item title. Otherwise the summary is only the first paragraph and the
                // body holds all of them.
                string resumen = r.Paragraphs.Count > 0 ? string.Join("\n\n", r.Paragraphs) : HistoryText.Sentence(r.ItemTitle);
                ti.Run(ed, nuevo, idFuente, "api_routine", r.Name, r.Name + "( ) API Library Routine",
                    r.Paragraphs.Count > 0 ? r.Paragraphs[0] : HistoryText.Sentence(r.ItemTitle),
                    TocPath, "add");
                se.Run(ed, nuevo, 1, "syntax", "Syntax", body);
                se.Run(ed, nuevo, 2, "body", null, resumen + "\n\n" + origen);
                List<string[]> vec = SeeAlso(r.Names, p, true);
                // Each line reads "- title (id)". The header line is always appended, so every new
                // routine topic has a See Also section even when no name resolved.
                List<string> lineas = vec.Select(x => "- " + x[1] + " (" + x[0] + ")").ToList();
                lineas.Add("- " + cabecera);
                se.Run(ed, nuevo, 3, "see_also", "See Also", string.Join("\n", lineas));
                foreach (string[] x in vec) ln.Run(ed, nuevo, x[0], "see_also");
            }

            // A section with code and no routine: a topic of its own, in the
            // same menu.
            foreach (LckConcept k in f.Concepts)
            {
                // The concept id comes from the section title, which also serves as name, title
                // and summary. See Also is added only when some call named in the body resolved.
                string nuevo = Id(k.Title);
                ti.Run(ed, nuevo, idFuente, "concept", k.Title, k.Title, k.Title, TocPath, "add");
                se.Run(ed, nuevo, 1, "body", null, k.Body);
                List<string[]> vec = SeeAlso(k.Names, p, false);
                if (vec.Count > 0)
                {
                    se.Run(ed, nuevo, 2, "see_also", "See Also",
                        string.Join("\n", vec.Select(x => "- " + x[1] + " (" + x[0] + ")")));
                    foreach (string[] x in vec) ln.Run(ed, nuevo, x[0], "see_also");
                }
            }

            // The full-text tables are rebuilt for the whole edition, not only the rows written
            // above. This must come after all the inserts so that those rows get indexed.
            new Sql(con, tx, "DELETE FROM topics_fts WHERE edition = $1").Run(ed);
            new Sql(con, tx, "INSERT INTO topics_fts(name, title, summary, edition, topic) SELECT name, title, summary, edition, id FROM topics WHERE edition = $1").Run(ed);
            new Sql(con, tx, "DELETE FROM sections_fts WHERE edition = $1").Run(ed);
            new Sql(con, tx, "INSERT INTO sections_fts(heading, body, edition, topic, pos) SELECT heading, body, edition, topic, pos FROM sections WHERE edition = $1").Run(ed);
        }

        public static void WriteHeader(SqliteConnection con, SqliteTransaction tx, string edicion, long idFuente, SourceData f)
        {
            string fichero = Path.GetFileName(f.Path);
            string uri = HeaderSourceReader.Uri(fichero, edicion);
            new Sql(con, tx, "DELETE FROM resources WHERE uri = $1").Run(uri);
            new Sql(con, tx, "INSERT INTO resources(uri, edition, name, file, mime, content, bytes, sha256, source) VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9)")
                .Run(uri, edicion, fichero.ToLowerInvariant() + " (" + edicion + ")", fichero.ToLowerInvariant(),
                    HeaderSourceReader.Mime, f.Header, f.Header.Length, f.Sha256, idFuente);
        }
    }
}
