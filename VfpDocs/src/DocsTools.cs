/*
 * Exposes the vfpdocs documentation database to MCP agents as seven read-only tools. Register adds
 * each name from Tools() with its Description, Schema and Annotations, and a handler that calls
 * Dispatch. Dispatch sends each call to a per-tool method. That method checks its arguments
 * through Text and Argument, asks the single shared DocsQuery, and shapes the answer with helpers
 * such as LookupJson, TopicJson, ChoicesJson and Cut. Those helpers keep character budgets and
 * report anything left out in a 'truncated' object. Every answer is wrapped by Good, Bad or
 * Failure in an envelope with ok and tool, plus either data or error.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Nexum.Mcp.Server;

namespace VfpDocs;

/// <summary>Las siete tools y el servidor vfpdocs.</summary>
public class DocsTools {
    // ---- Los nombres: el contrato con los agentes ------------
    public const string ToolLookup = "lookup";
    /// <summary>
    /// These strings are what agents call; Tools, Description, Schema and Dispatch each switch on
    /// them, so a new name needs a case in every one of those places.
    /// </summary>
    public const string ToolGetTopic = "get_topic";
    public const string ToolExplainError = "explain_error";
    public const string ToolDocsInfo = "docs_info";

    // ---- Las tools 4-7 -------------------------------------------------
    public const string ToolSearch = "search";
    public const string ToolGetExamples = "get_examples";
    public const string ToolListMembers = "list_members";

    /// <summary>
    /// Error code Dispatch uses for any exception that is not a QueryException, after it has logged
    /// the exception to the diagnostic writer.
    /// </summary>
    public const string InternalError = "internal_error";

    /// <summary>
    /// One DocsQuery, built in the constructor and shared by every tool call and by the Query
    /// property.
    /// </summary>
    DocsQuery _query;
    /// <summary>
    /// Receives only the full text of unexpected exceptions caught in Dispatch; agents never see
    /// it.
    /// </summary>
    System.IO.TextWriter _diagnostico;

    /// <summary>
    /// Prefix that marks a resource as a copy of the C header; Instructions matches it
    /// case-insensitively and strips it to show each edition as '/edition'.
    /// </summary>
    const string HeaderUri = "vfpdocs://pro_ext.h/";

    /// <summary>
    /// Sends diagnostics to standard error when no writer is given.
    /// </summary>
    public DocsTools(string db) : this(db, Console.Error) { }

    public DocsTools(string db, System.IO.TextWriter diagnostico) {
        _query = new DocsQuery(db);
        _diagnostico = diagnostico;
    }

    /// <summary>
    /// Returns the same DocsQuery instance the tools use.
    /// </summary>
    public DocsQuery Query => _query;

    /// <summary>Lo que el agente lee antes de usar la tool: pro_ext.h y los ejemplos
    /// de las API son recursos, no tools, y no los encontraría por su cuenta.
    /// Sin base, con las cabeceras de vfp9 y vfpa-x64 y con los ejemplos de las API.</summary>
    public static string Instructions() => Instructions(new[] { HeaderUri + "vfp9", HeaderUri + "vfpa-x64" }, true);

    /// <summary>Las instrucciones con las cabeceras y los ejemplos de las API que hay en la base dada.</summary>
    public static string Instructions(string db) {
        // Header URIs found in the database, in the order Resources returns them.
        var cabeceras = new List<string>();
        var conEjemplos = false;
        // Any exception leaves the lists as gathered so far, so a failure in HasApiExamples still
        // keeps the headers already collected.
        try {
            var query = new DocsQuery(db);
            foreach (var r in query.Resources())
                if (r[0].StartsWith(HeaderUri, StringComparison.OrdinalIgnoreCase)) cabeceras.Add(r[0]);
            conEjemplos = query.HasApiExamples();
        } catch (Exception) { } // sin base, sin cabeceras ni ejemplos
        return Instructions(cabeceras, conEjemplos);
    }

    /// <summary>
    /// Builds the server instructions as fixed text, then adds a header sentence only when there
    /// are header URIs and an API-examples sentence only when ejemplosApi is true.
    /// </summary>
    static string Instructions(IList<string> cabeceras, bool ejemplosApi) {
        var s = "vfpdocs serves the official Visual FoxPro 9 SP2 documentation, offline and read-only. "
            + "VFP has many near-identical commands and functions, and their clauses, parameter order, return types and defaults are easy to misremember: check here instead of trusting memory.\n\n"
            + "When to call:\n"
            + "- Before you write a VFP command or function whose syntax you are not sure of, call " + ToolLookup + " with its name. It returns the syntax, the parameters, the return value and any warning before the syntax, without remarks or examples.\n"
            + "- Whenever VFP reports an error number or message, call " + ToolExplainError + " with the number or the text.\n"
            + "- When you know what you want to do but not the name, call " + ToolSearch + " with a few words (write string to file); then lookup the name it gives you. A name you already know goes to " + ToolLookup + ", not to " + ToolSearch + ".\n"
            + "- To read the rest of a topic (remarks, see also), call " + ToolGetTopic + " with its id and the sections you need; for working code, call " + ToolGetExamples + " with the name.\n"
            + "- For the properties, events and methods of a base class (Form, CommandButton), call " + ToolListMembers + ".\n"
            + "- " + ToolDocsInfo + " says which editions and sources are loaded.\n\n"
            + "Names match loosely: STRTOFILE, strtofile() and STRTOFILE( ) are the same, and a clause such as ENDSCAN leads to its command. "
            + "When a name has several topics (SELECT), lookup returns the choices: call it again with kind, or call " + ToolGetTopic + " with one id.\n"
            + "The edition is vfp9 unless you pass another. Content from vfpa, vfpa-x86 or vfpa-x64 carries its edition and does not apply to VFP 9. Long answers are cut and say so in 'truncated', with what to ask for next.\n\n"
            + "Field notes: " + ToolLookup + ", " + ToolGetTopic + " and " + ToolExplainError + " may return 'notes'. A note is written by the vfpdocs project, "
            + "not by Microsoft, and every note was measured by running VFP; its 'origin' says on which engines. Notes are kept apart from the documentation text and are never cut. "
            + "Read them before you write the code: where a note and the documentation disagree, the note is what VFP did when it was measured, so follow the note.\n\n"
            + "VFP Advanced: with edition vfpa, vfpa-x86 or vfpa-x64 you also see its Fixes (kind fix, named 'Fix 426' or "
            + "fix426) and the SYS(9xxx) functions they add. They come from the history.txt of each VFP Advanced line: a Fix has its number, title and dates, "
            + "and the VFP 9 topics its title names in 'fix.relatedTopics', but not its explanation, which is not part of what vfpdocs serves. "
            + "A Fix in vfpa-x86 or vfpa-x64 only exists in that line.";
        if (cabeceras.Count > 0) {
            var list = cabeceras[0];
            for (var i = 1; i < cabeceras.Count; i++)
                list += (i == cabeceras.Count - 1 ? " and /" : ", /") + cabeceras[i].Substring(HeaderUri.Length);
            s += " The C header pro_ext.h is an MCP resource (" + list + ").";
        }
        if (ejemplosApi) s += " " + ToolGetExamples + " of an API routine adds the C and VFP examples of Samples\\API.";
        return s;
    }

    /// <summary>Los nombres de las tools, en el orden del catálogo.</summary>
    public static string[] Tools() => new[] {
        ToolLookup, ToolSearch, ToolGetTopic, ToolGetExamples,
        ToolListMembers, ToolExplainError, ToolDocsInfo };

    /// <summary>La descripción de cada tool: lo que el agente lee para decidir cuándo
    /// llamarla. Qué busca, qué devuelve, cuándo no.</summary>
    public static string Description(string tool) {
        // Register takes names only from Tools(), so every one of them needs a case here or
        // registration throws.
        switch (tool) {
            case ToolLookup:
                return "Look up a Visual FoxPro command, function, property, event, method, system variable or object by its exact name "
                    + "(STRTOFILE, SET SAFETY, _SCREEN, SYS(2015), #DEFINE, ENDSCAN). Returns its syntax, parameters and return value in Markdown, "
                    + "plus the list of its other sections, which you can read with " + ToolGetTopic + ". No remarks or examples: ask " + ToolGetTopic + " for them. "
                    + "Right after the summary come its 'notes', if it has any: vfpdocs field notes, measured on VFP, never cut. "
                    + "If the name has several topics, returns the choices (id, title, kind, and their notes); call again with kind, or call " + ToolGetTopic + " with an id. "
                    + "If nothing has that name, fails with not_found and the closest names.";
            case ToolGetTopic:
                return "Read a documentation topic in Markdown: whole, or only the sections you ask for (syntax, parameters, return, remarks, example, see_also, body). "
                    + "Takes the id that " + ToolLookup + ", " + ToolExplainError + " or a choice list gave you. The topic's vfpdocs field notes, if any, come in 'notes', "
                    + "apart from the Microsoft text in 'markdown'.";
            case ToolExplainError:
                return "Explain a Visual FoxPro error. With a number (1925, or 'Error 1925'): the topic of that error, with its message and text. "
                    + "With words of the message: the errors whose message contains them, including the ones that have no number; one if the text is exact or only one matches, otherwise the choices. "
                    + "The error's vfpdocs field notes, if any, come in 'notes'.";
            case ToolDocsInfo:
                return "What documentation is loaded: the vfpdocs and schema versions, each edition with its counts (topics, Fixes of VFP Advanced...), and each source with its file name, SHA-256, dates and license.";

            case ToolSearch:
                return "Full-text search of the documentation, for when you know what you want to do but not the name of the command or function "
                    + "('write string to file', 'number of records in table'). Returns the best topics first (id, title, kind, name, summary, path, matchedIn, and a short snippet when the match came from the body), never the body itself; matchedIn 'terms' means the hit came from vfpdocs' own search vocabulary, and 'notes' from one of its field notes, not from the Microsoft text. Read a hit with " + ToolLookup + " or " + ToolGetTopic + ". "
                    + "A name or alias that matches exactly always comes first. Words only: no operators or quotes.";
            case ToolGetExamples:
                return "The official code examples of a command or function, by its name (SCAN, ALINES): each with the code exactly as the documentation has it and the sentence that introduces it. "
                    + "If what you pass is not a name, finds the examples whose text matches those words.";
            case ToolListMembers:
                return "The properties, events and methods of a Visual FoxPro base class or object (Form, CommandButton, Grid, _SCREEN), grouped, each with the id of its topic. "
                    + "'kind' keeps one group. Without 'class', returns the list of the classes.";

            default:
                throw new ArgumentException($"unknown tool '{tool}'");
        }
    }

    /// <summary>El input schema de cada tool (JSON), descrito campo a campo.
    /// Los parámetros opcionales se exponen siempre con su valor por defecto.</summary>
    public static JsonObject Schema(string tool) {
        // props collects the input fields and req the names of the required ones; both go into the
        // final schema even when empty.
        var props = new JsonObject();
        var req = new JsonArray();

        switch (tool) {
            case ToolLookup:
                props["name"] = Property("string", "The name to look up, as you would write it in code: STRTOFILE, strtofile(), SET SAFETY, _SCREEN, SYS(2015), Caption.");
                var kindL = Property("string", "Only topics of this kind. Use it to choose among several topics with the same name.");
                // The enum comes from the same TopicKind.All() list that Lookup checks 'kind'
                // against, so the schema and the check agree.
                kindL["enum"] = Strings(TopicKind.All());
                props["kind"] = kindL;
                props["edition"] = EditionProperty();
                req.Add("name");
                break;

            case ToolSearch:
                props["query"] = Property("string", "A few words about what you want to do, or a name: 'write string to file', 'SET EXACT'.");
                var kindS = Property("string", "Only topics of this kind.");
                kindS["enum"] = Strings(TopicKind.All());
                props["kind"] = kindS;
                props["edition"] = EditionProperty();
                // The text says 1 to 25 on its own, while minimum, maximum and default come from
                // DocsLimits, which Search also enforces.
                var limit = Property("integer", "How many topics to return, from 1 to 25.");
                limit["minimum"] = 1;
                limit["maximum"] = DocsLimits.SearchMax;
                limit["default"] = DocsLimits.SearchDefault;
                props["limit"] = limit;
                req.Add("query");
                break;

            case ToolGetTopic:
                props["id"] = Property("string", "The topic id, from lookup, explain_error or a choice list.");
                // Each item's enum is SectionKind.All(), the list GetTopic checks every item of
                // 'sections' against.
                var sections = Property("array", "Only these sections, in the topic's order. Leave it out for the whole topic.");
                var items = new JsonObject();
                items["type"] = "string";
                items["enum"] = Strings(SectionKind.All());
                sections["items"] = items;
                props["sections"] = sections;
                props["edition"] = EditionProperty();
                req.Add("id");
                break;

            // docs_info takes no arguments: its schema has empty properties and an empty required
            // array.
            case ToolDocsInfo:
                break;

            case ToolGetExamples:
                props["name_or_query"] = Property("string", "The name of a command or function (SCAN, ALINES), or words of what the example should do.");
                props["edition"] = EditionProperty();
                req.Add("name_or_query");
                break;

            // Nothing is required here; without 'class', ListMembers returns the list of classes.
            case ToolListMembers:
                props["class"] = Property("string", "The base class or object: Form, CommandButton, 'command button', _SCREEN. Leave it out for the list of the classes.");
                var kindM = Property("string", "Only members of this kind.");
                // These three kinds are written out by hand, and ListMembers checks against the
                // same three strings.
                kindM["enum"] = Strings(new[] { "property", "event", "method" });
                props["kind"] = kindM;
                props["edition"] = EditionProperty();
                break;

            case ToolExplainError:
                var numero = new JsonObject();
                // A type union, because ExplainError accepts either a JSON integer or a string
                // holding the number or words of the message.
                numero["type"] = new JsonArray { "integer", "string" };
                numero["description"] = "The error number (1925, or 'Error 1925'), or words of the error message.";
                props["number_or_text"] = numero;
                props["edition"] = EditionProperty();
                req.Add("number_or_text");
                break;

            default:
                throw new ArgumentException($"unknown tool '{tool}'");
        }

        // Every schema is an object with 'properties' and 'required', including the empty one for
        // docs_info.
        var schema = new JsonObject();
        schema["type"] = "object";
        schema["properties"] = props;
        schema["required"] = req;
        return schema;
    }

    static JsonObject Property(string tipo, string descripcion) {
        var p = new JsonObject();
        p["type"] = tipo;
        p["description"] = descripcion;
        return p;
    }

    /// <summary>
    /// The declared default is only advice to the agent: when 'edition' is absent, the tool methods
    /// pass null on to DocsQuery.
    /// </summary>
    static JsonObject EditionProperty() {
        var e = Property("string", "The edition: vfp9 (the default), vfpa, vfpa-x86 or vfpa-x64. A VFPA edition sees VFP 9 too, and marks what is its own with its edition.");
        e["default"] = "vfp9";
        return e;
    }

    /// <summary>
    /// Copies the strings in order into a new JsonArray; used for enums, aliases, search words and
    /// error lists.
    /// </summary>
    static JsonArray Strings(IEnumerable<string> valores) {
        var a = new JsonArray();
        foreach (var v in valores) a.Add(v);
        return a;
    }

    /// <summary>Las anotaciones de cada tool: todas de solo lectura.</summary>
    public static McpToolAnnotations Annotations(string tool) => new McpToolAnnotations {
        Title = tool,
        ReadOnlyHint = true, DestructiveHint = false, IdempotentHint = true, OpenWorldHint = false };

    /// <summary>Registra las siete tools en un McpServer.</summary>
    public McpServer Register(McpServer servidor) {
        // Registers in catalogue order; the schema is serialized to a JSON string for AddTool.
        foreach (var tool in Tools())
            servidor.AddTool(tool, Description(tool), Schema(tool).ToJsonString(), Annotations(tool), HandlerFor(tool));
        return servidor;
    }

    /// <summary>
    /// The handler runs Dispatch synchronously and returns an already completed task.
    /// </summary>
    McpToolHandler HandlerFor(string tool)
        => (args, ct) => Task.FromResult(Dispatch(tool, args));

    /// <summary>Ejecuta una tool: el dominio falla en datos (isError: true).</summary>
    public JsonNode Dispatch(string tool, JsonNode args) {
        // Domain failures (bad arguments, not found) come as QueryException and become an error
        // envelope built by Failure; any other exception is logged and answered as internal_error.
        try {
            // A null args passes through to the tool methods, but a present value that is not a
            // JSON object, such as an array, is rejected as bad_argument.
            if (args != null && args is not JsonObject)
                throw Argument("the arguments must be a JSON object, not " + args.ToJsonString());
            switch (tool) {
                case ToolLookup: return Lookup(args);
                case ToolGetTopic: return GetTopic(args);
                case ToolExplainError: return ExplainError(args);
                case ToolDocsInfo: return DocsInfo();
                case ToolSearch: return Search(args);
                case ToolGetExamples: return GetExamples(args);
                case ToolListMembers: return ListMembers(args);
                // An unknown tool name is answered with an error envelope directly instead of
                // through an exception.
                default: return Bad(tool, "bad_argument", $"unknown tool '{tool}'",
                    "Call one of " + string.Join(", ", Tools()) + ".");
            }
        } catch (QueryException ex) {
            return Failure(tool, ex);
        } catch (Exception ex) {
            // The full exception, stack included, goes only to the diagnostic writer; the agent
            // gets a generic message.
            _diagnostico.WriteLine($"[VFPDOCS] {tool} failed: {ex}");
            return Bad(tool, InternalError, "vfpdocs failed while answering " + tool + ".",
                "Retry once; if it fails again, check the database with 'vfpdocs verify' and read the server's stderr log.");
        }
    }

    // ----------------------------------------------------------------
    //  Tools
    // ----------------------------------------------------------------

    JsonNode Lookup(JsonNode args) {
        const string tool = ToolLookup;
        var name = Text(args, "name", true);
        var kind = Text(args, "kind", false);
        // kind is checked here so that a bad value fails with the list of valid kinds before any
        // query runs.
        if (kind != null && !TopicKind.All().Contains(kind))
            throw Argument("'kind' must be one of " + string.Join(", ", TopicKind.All()) + ", not '" + kind + "'");
        var edicion = Text(args, "edition", false);

        // A QueryException thrown by the query leaves this method and reaches Dispatch, which
        // turns it into a Failure envelope.
        var found = _query.Lookup(name, kind, edicion);
        // No single topic means the name matched several, so the answer is the choice list plus
        // how the name was matched.
        if (found.Topic == null) {
            var choices = ChoicesJson(found.Choices, "Several topics match '" + name + "'. Call lookup again with kind, or call get_topic with the id of the one you want.");
            choices["matchedBy"] = found.MatchedBy;
            return Good(tool, choices);
        }
        return Good(tool, LookupJson(found.Topic, found.MatchedBy));
    }

    JsonNode GetTopic(JsonNode args) {
        const string tool = ToolGetTopic;
        var id = Text(args, "id", true);
        var edicion = Text(args, "edition", false);
        // null means the whole topic; a list means only those section kinds.
        List<string> types = null;
        var raw = McpArgs.Node(args, "sections");
        if (raw != null) {
            // 'sections' must be a JSON array; a single string such as "syntax" is rejected.
            if (raw is not JsonArray lista) throw Argument("'sections' must be an array of section kinds, such as [\"syntax\", \"remarks\"]");
            types = new List<string>();
            foreach (var t in lista) {
                string s = null;
                // Each item must be a JSON string in SectionKind.All(); a JSON null item is
                // reported as 'null'. An empty array passes and leaves types empty, so TopicJson
                // skips every section and returns only the header.
                if (t is JsonValue a && a.TryGetValue(out s) && SectionKind.All().Contains(s)) types.Add(s);
                else throw Argument("each item of 'sections' must be one of " + string.Join(", ", SectionKind.All()) + ", not " + (t == null ? "null" : t.ToJsonString()));
            }
        }
        var topic = _query.GetTopic(id, types, edicion);
        return Good(tool, TopicJson(topic, types));
    }

    JsonNode ExplainError(JsonNode args) {
        const string tool = ToolExplainError;
        var raw = McpArgs.Node(args, "number_or_text");
        if (raw == null) throw Argument("'number_or_text' is required: an error number such as 1925, or words of the error message");
        // -1 means no number; the query receives either a number or a text, never both.
        int numero = -1;
        string texto = null;
        // A JSON integer is read as long; a value that cannot be read as long or as string falls
        // to the final else and is rejected.
        if (raw is JsonValue v && v.TryGetValue(out long n)) {
            numero = (int)n;
            // The range is checked on the long n, so a value far outside int range fails here and
            // the truncated int is never used.
            if (n < 0 || n > 99999) throw Argument("'number_or_text' is not an error number: " + n);
        } else if (raw is JsonValue w && w.TryGetValue(out string s)) {
            if (string.IsNullOrWhiteSpace(s)) throw Argument("'number_or_text' is empty: pass an error number such as 1925, or words of the error message");
            if (s.Length > DocsLimits.ArgumentChars) throw Argument("'number_or_text' is longer than " + DocsLimits.ArgumentChars + " characters");
            // Accepts a bare number of 1 to 5 digits with an optional 'error' word, '#', spaces
            // and a trailing dot, so 'Error 1925', '#1925' and ' 1925. ' all become 1925. 'Error
            // 1925: File is not open' fails the match and is searched as text.
            var solo = Regex.Match(s, @"^\s*(?:error\s*)?#?\s*(\d{1,5})\s*\.?\s*$", RegexOptions.IgnoreCase);
            if (solo.Success) { numero = int.Parse(solo.Groups[1].Value); texto = null; }
            else texto = s;
        } else {
            throw Argument("'number_or_text' must be a number or a string, not " + raw.ToJsonString());
        }
        var edicion = Text(args, "edition", false);

        var found = _query.ExplainError(numero, texto, edicion);
        // No single error means several matched; each match becomes a choice with its number,
        // message and topic id.
        if (found.Error == null) {
            var choices = new JsonArray();
            foreach (var e in found.Matches) {
                var h = new JsonObject();
                // Errors without a number carry a negative Number and are output with a JSON null
                // number.
                h["number"] = e.Number < 0 ? null : (JsonNode)e.Number;
                h["message"] = e.Message;
                h["id"] = e.Topic.Id;
                h["title"] = e.Topic.Title;
                Mark(h, e.Topic, e.Topic.Edition);
                choices.Add(h);
            }
            var o = new JsonObject();
            o["choices"] = choices;
            o["count"] = found.Total;
            // Total counts every match while Matches holds only those returned, so a larger Total
            // means the list was capped.
            if (found.Total > found.Matches.Count)
                o["truncated"] = Truncated($"only the first {found.Matches.Count} of {found.Total} are listed; use more words of the message to narrow it");
            o["hint"] = "Several errors match. Call explain_error with the number of the one you want.";
            return Good(tool, o);
        }

        // The single error is answered as its topic JSON with number and message placed first.
        var one = TopicJson(found.Error.Topic, null);
        var head = new JsonObject();
        head["number"] = found.Error.Number < 0 ? null : (JsonNode)found.Error.Number;
        head["message"] = found.Error.Message;
        // Each property is moved in two steps, removed from 'one' and then set on head, because a
        // JsonNode can have only one parent. ToList takes a snapshot so the object is not changed
        // while it is being enumerated.
        foreach (var extra in one.ToList()) { one.Remove(extra.Key); head[extra.Key] = extra.Value; }
        return Good(tool, head);
    }

    JsonNode Search(JsonNode args) {
        const string tool = ToolSearch;
        var query = Text(args, "query", true);
        var kind = Text(args, "kind", false);
        if (kind != null && !TopicKind.All().Contains(kind))
            throw Argument("'kind' must be one of " + string.Join(", ", TopicKind.All()) + ", not '" + kind + "'");
        var edicion = Text(args, "edition", false);
        // Without 'limit' the default from DocsLimits is used; a present limit must be read as a
        // long within 1 to SearchMax.
        int tope = DocsLimits.SearchDefault;
        var raw = McpArgs.Node(args, "limit");
        if (raw != null) {
            if (raw is not JsonValue lj || !lj.TryGetValue(out long n) || n < 1 || n > DocsLimits.SearchMax)
                throw Argument("'limit' must be a whole number from 1 to " + DocsLimits.SearchMax + ", not " + raw.ToJsonString());
            tope = (int)n;
        }

        // At most 'tope' hits come back, each with its topic, where it matched and an optional
        // snippet.
        var hits = _query.Search(query, kind, edicion, tope);
        var results = new JsonArray();
        foreach (var h in hits) {
            // Only the head and summary of each topic are sent, never its body.
            var o = Head(h.Topic);
            o["summary"] = h.Topic.Summary;
            o["matchedIn"] = h.MatchedIn;
            if (h.Snippet != null) o["snippet"] = h.Snippet;
            results.Add(o);
        }
        var output = new JsonObject();
        output["results"] = results;
        output["count"] = hits.Count;
        // Returns the words FtsQuery.Words takes from the query, so the agent can see what was
        // searched.
        output["words"] = Strings(FtsQuery.Words(query));
        if (hits.Count == 0)
            output["hint"] = "Nothing matches those words. Use fewer or other words, or " + ToolLookup + " a name you know.";
        return Good(tool, output);
    }

    JsonNode GetExamples(JsonNode args) {
        const string tool = ToolGetExamples;
        var texto = Text(args, "name_or_query", true);
        var edicion = Text(args, "edition", false);
        return Good(tool, ExamplesJson(_query.Examples(texto, edicion)));
    }

    /// <summary>El JSON de los ejemplos que pide un agente: las opciones si el nombre
    /// no es único; si no, la lista, con hasta 12000 caracteres de código y texto: los
    /// ejemplos que no caben se dejan fuera y se dice cuántos y con qué pedirlos.</summary>
    public static JsonObject ExamplesJson(ExamplesResult r) {
        // When the name is ambiguous, only the choice list is returned and no examples.
        if (r.Choices.Count > 0)
            return ChoicesJson(r.Choices, "Several topics have that name. Call get_examples with the exact name of the one you want, such as its title, "
                + "or call get_topic with its id and sections=[\"example\"].");
        var topics = new JsonArray();
        // One character budget is shared across every topic's examples; each example costs the
        // length of its code plus its caption.
        int budget = DocsLimits.ExamplesChars;
        int dropped = 0, total = 0;
        foreach (var set in r.Sets) {
            var o = Head(set.Topic);
            var examples = new JsonArray();
            foreach (var e in set.Examples) {
                total++;
                int cost = e.Code.Length + (e.Caption == null ? 0 : e.Caption.Length);
                // An example that does not fit is skipped but a later smaller one can still fit:
                // with a budget of 1000 and examples of 800, 500 and 150, the first is kept (200
                // left), the second dropped, the third kept (50 left).
                if (cost > budget) { dropped++; continue; }
                budget -= cost;
                var item = new JsonObject();
                // language is set only for examples that have a title.
                if (e.Title != null) { item["title"] = e.Title; item["language"] = e.Language; }
                item["caption"] = e.Caption;
                item["code"] = e.Code;
                if (e.Origin != null) item["source"] = e.Origin;
                Mark(item, set.Topic, e.Edition);
                examples.Add(item);
            }
            o["examples"] = examples;
            // A topic is listed even when every one of its examples was dropped; its 'examples'
            // array is then empty.
            topics.Add(o);
        }
        var output = new JsonObject();
        output["matchedBy"] = r.ByName ? "name" : ToolSearch;
        output["topics"] = topics;
        // count is the number of examples actually sent, not the number found.
        output["count"] = total - dropped;
        if (total == 0)
            output["hint"] = "This topic has no code examples. Its remarks may help: " + ToolGetTopic + " with sections=[\"remarks\"].";
        if (dropped > 0)
            output["truncated"] = Truncated($"{dropped} of {total} examples are left out; read them with {ToolGetTopic}(id, sections=[\"example\"])");
        return output;
    }

    JsonNode ListMembers(JsonNode args) {
        const string tool = ToolListMembers;
        var className = Text(args, "class", false);
        var kind = Text(args, "kind", false);
        // The same three kinds as the schema's enum; anything else fails before the query runs.
        if (kind != null && kind != "property" && kind != "event" && kind != "method")
            throw Argument("'kind' must be property, event or method, not '" + kind + "'");
        var edicion = Text(args, "edition", false);

        return Good(tool, MembersJson(_query.Members(className, kind, edicion)));
    }

    /// <summary>Los miembros de una clase que pide un agente: con clase, sus miembros
    /// agrupados, hasta 400; sin clase, las clases.</summary>
    public static JsonObject MembersJson(MembersResult r) {
        var o = new JsonObject();
        // A null ClassName means no class was asked for, so the answer lists each class with its
        // 'members' value.
        if (r.ClassName == null) {
            var classes = new JsonArray();
            foreach (var c in r.Classes) {
                var item = new JsonObject();
                item["class"] = c.Key;
                item["members"] = c.Value;
                classes.Add(item);
            }
            o["classes"] = classes;
            o["count"] = r.Classes.Count;
            o["hint"] = "Call list_members with one of these classes.";
            return o;
        }
        o["class"] = r.ClassName;
        // count is the full number of members, even when only the first DocsLimits.Members are
        // grouped below.
        o["count"] = r.Members.Count;
        var porGrupo = new Dictionary<string, JsonObject>();
        var marcados = new JsonObject();
        foreach (var m in r.Members.Take(DocsLimits.Members)) {
            // 'event' becomes 'events' and 'method' becomes 'methods'; 'property' is replaced by
            // 'properties' on the next line.
            var group = m.Kind + (m.Kind == "property" ? "" : "s");
            if (m.Kind == "property") group = "properties";
            if (!porGrupo.ContainsKey(group)) porGrupo[group] = new JsonObject();
            // A repeated name within a group keeps the topic id of the last member with that name.
            porGrupo[group][m.Name] = m.TopicId; // nombre → id del tema: para leerlo con get_topic
            // Members whose edition differs from the result's Root edition are listed by name
            // under 'editions'.
            if (m.Edition != r.Root) marcados[m.Name] = m.Edition;
        }
        // Only the three known groups are output, always in the order properties, events, methods,
        // and only when they have members.
        foreach (var group in new[] { "properties", "events", "methods" })
            if (porGrupo.ContainsKey(group)) o[group] = porGrupo[group];
        if (marcados.Count > 0) o["editions"] = marcados;
        if (r.Members.Count > DocsLimits.Members)
            o["truncated"] = Truncated($"only the first {DocsLimits.Members} of {r.Members.Count} members are listed; pass kind to get one group");
        o["hint"] = "Each member maps to the id of its topic: read it with " + ToolGetTopic + ", or lookup the member's name.";
        return o;
    }

    JsonNode DocsInfo() {
        const string tool = ToolDocsInfo;
        var info = _query.Info();
        var list = _query.Sources();
        var database = new JsonObject();
        // Only the file name of the database is shown, without its directory.
        database["file"] = Path.GetFileName(info.Path);
        database["bytes"] = info.Bytes;
        var o = new JsonObject();
        o["version"] = DocsServer.Version();
        o["schemaVersion"] = info.SchemaVersion;
        o["database"] = database;
        var editions = new JsonArray();
        foreach (var e in info.Editions) {
            var row = new JsonObject();
            row["id"] = e.Id;
            row["name"] = e.Name;
            row["parent"] = e.Parent;
            // Each edition reports this fixed list of count keys, in this order, read from its
            // Counts.
            foreach (var kind in new[] { "topics", "sections", "examples", "keywords", "errors", "members", "notes",
                    "terms", "fixes", "history", "resources", "api_examples" })
                row[kind] = e.Counts[kind];
            editions.Add(row);
        }
        o["editions"] = editions;
        var sources = new JsonArray();
        foreach (var s in list) {
            var row = new JsonObject();
            // Source rows are positional: edition, kind, file, SHA-256, ingestion time, license,
            // file date and content date. The two dates are left out when null.
            row["edition"] = s[0];
            row["kind"] = s[1];
            row["file"] = s[2];
            row["sha256"] = s[3];
            row["ingestedAt"] = s[4];
            row["license"] = s[5];
            if (s[6] != null) row["fileDate"] = s[6];
            if (s[7] != null) row["contentDate"] = s[7];
            sources.Add(row);
        }
        o["sources"] = sources;
        var resources = new JsonArray();
        foreach (var r in _query.Resources()) {
            var row = new JsonObject();
            row["uri"] = r[0];
            row["edition"] = r[1];
            // Column 5 holds the size as text; long.Parse throws if it is null or not numeric, and
            // Dispatch then answers internal_error.
            row["bytes"] = long.Parse(r[5]);
            row["sha256"] = r[6];
            resources.Add(row);
        }
        o["resources"] = resources; // los recursos MCP que el agente lee (vfpdocs://...)
        // Cómo se cruzó cada ejemplo de las API con su tema: por la descripción o por el nombre,
        // y los que quedaron sin tema con el porqué. Omitida si no hay ninguno.
        var cruce = _query.ApiExampleRecords();
        // Each record holds the example's xname, its topic (null when unmatched), how it was
        // matched and the reason.
        if (cruce.Count > 0) {
            var ejemplosApi = new JsonObject();
            ejemplosApi["records"] = cruce.Count;
            ejemplosApi["byDescription"] = cruce.Count(x => x[2] == "description");
            ejemplosApi["byXname"] = cruce.Count(x => x[2] == "xname");
            var sinLibro = new JsonArray();
            foreach (var x in cruce.Where(x => x[1] == null))
                sinLibro.Add(new JsonObject { ["xname"] = x[0], ["reason"] = x[3] });
            ejemplosApi["unmatched"] = sinLibro;
            o["apiExamples"] = ejemplosApi;
        }
        return Good(tool, o);
    }

    // ---- JSON de tema y choices (párrafo 4.7) --------------------------

    /// <summary>El tema en compacto: id, título, tipo, nombre, el resumen, la sintaxis, el
    /// valor devuelto y los parámetros; de las secciones, solo la lista.</summary>
    public static JsonObject LookupJson(ServedTopic t, string porDonde) {
        // Head fields, aliases, summary, notes, Fix history and API example count come first; the
        // intro is added only when Intro returns text.
        var o = Head(t);
        o["aliases"] = Strings(t.Aliases);
        o["summary"] = t.Summary;
        o["notes"] = NotesJson(t);
        HistoryJson(o, t);
        ApiExamplesJson(o, t);
        var intro = Intro(t);
        if (intro != null) o["intro"] = intro;

        // Notes are never cut, so their length comes out of the budget first; if the notes alone
        // exceed LookupChars, room starts at 0.
        var room = Math.Max(0, DocsLimits.LookupChars - NotesChars(t));
        var cut = new List<string>();
        // Pairs of output key and section kind, filled in this order: syntax, then the 'return'
        // kind under 'returns', then parameters. Each one uses up room for the ones after it.
        foreach (var s in new[] { new[] { "syntax", "syntax" }, new[] { "returns", "return" }, new[] { "parameters", "parameters" } }) {
            var text = Join(t, s[1]);
            // With room 1000, a syntax of 300 leaves 700, and a return of 900 is cut to 700 or
            // less. Parameters may then get room 0, where Cut returns an empty string and
            // parameters is listed as cut.
            if (text != null && text.Length > room) { text = Cut(text, room); cut.Add(s[1]); }
            room = Math.Max(0, room - (text == null ? 0 : text.Length));
            o[s[0]] = text;
        }
        var rest = new JsonArray();
        // Lists every section, including syntax, return and parameters, with its length only, so
        // the agent can ask get_topic for the rest.
        foreach (var sec in t.Sections) {
            var item = new JsonObject();
            item["kind"] = sec.Kind;
            item["heading"] = sec.Heading;
            item["chars"] = sec.Body.Length;
            Mark(item, t, sec.Edition);
            rest.Add(item);
        }
        o["sections"] = rest;
        o["matchedBy"] = porDonde;
        if (cut.Count > 0)
            o["truncated"] = Truncated("cut: " + string.Join(", ", cut) + "; read them whole with " + ToolGetTopic + "(id, sections=[" + string.Join(", ", cut.Select(c => "\"" + c + "\"")) + "])");
        return o;
    }

    /// <summary>El arranque del tema: el texto de las secciones de cuerpo que van al principio,
    /// de la misma edición que el tema, sin el resumen. Null si no hay o si pasa de 600 caracteres.</summary>
    public static string Intro(ServedTopic t) {
        var text = new List<string>();
        foreach (var s in t.Sections) {
            // The intro is the run of leading body sections in the topic's own edition; the first
            // non-body or other-edition section ends it, while blank bodies are skipped without
            // ending it.
            if (s.Kind != "body") break;                             // el arranque acaba en la primera seccion
            if (s.Edition != t.Edition) break;                       // y no se mezcla entre ediciones
            if (!string.IsNullOrWhiteSpace(s.Body))
                text.Add(string.IsNullOrEmpty(s.Heading) ? s.Body.Trim() : "**" + s.Heading + "**\n\n" + s.Body.Trim());
        }
        var intro = string.Join("\n\n", text);
        // If the intro begins with the summary, that part is removed so the summary is not sent
        // twice; the comparison is ordinal and case-sensitive.
        if (!string.IsNullOrEmpty(t.Summary) && intro.StartsWith(t.Summary.Trim(), StringComparison.Ordinal))
            intro = intro.Substring(t.Summary.Trim().Length).Trim();
        // An empty intro, or one longer than IntroChars, yields null and LookupJson leaves 'intro'
        // out.
        return intro.Length == 0 || intro.Length > DocsLimits.IntroChars ? null : intro;
    }

    /// <summary>El tema entero o acotado por secciones: el Markdown va completo hasta 16000 caracteres
    /// y, si cabe, no se marca nada; si no, se corta en un límite de sección y se dice cuáles faltan
    /// y con qué sections se piden.</summary>
    public static JsonObject TopicJson(ServedTopic t, IList<string> tipos) {
        var o = Head(t);
        o["notes"] = NotesJson(t);
        HistoryJson(o, t);
        ApiExamplesJson(o, t);
        // The Markdown starts from the topic's header; the sections follow, each preceded by a
        // blank line.
        var sb = new StringBuilder(t.Header());
        var dejadas = new List<ServedSection>();
        ServedSection cortada = null;
        foreach (var s in t.Sections) {
            // Sections of kinds not asked for are skipped without counting as left out.
            if (tipos != null && !tipos.Contains(s.Kind)) continue;
            // Once one section has been cut or left out, every later included section is left out
            // too, so the Markdown never skips a section and then goes on.
            if (cortada != null || dejadas.Count > 0) { dejadas.Add(s); continue; }
            var parte = "\n\n" + t.SectionText(s);
            if (sb.Length + parte.Length <= DocsLimits.TopicChars) sb.Append(parte);
            else {
                var queda = DocsLimits.TopicChars - sb.Length;
                // A section is cut only if more than 200 characters of room remain: with 150 left
                // it is left out whole and named in 'truncated' instead.
                if (queda > 200) { sb.Append(Cut(parte, queda)); cortada = s; }
                else dejadas.Add(s);
            }
        }
        o["markdown"] = sb.ToString();
        if (cortada != null || dejadas.Count > 0) {
            var que = new List<string>();
            // Sections are named by heading, or by kind when the heading is empty.
            if (cortada != null) que.Add("the section '" + (string.IsNullOrEmpty(cortada.Heading) ? cortada.Kind : cortada.Heading) + "' is cut");
            if (dejadas.Count > 0) que.Add("left out: " + string.Join(", ", dejadas.Select(s => string.IsNullOrEmpty(s.Heading) ? s.Kind : s.Heading)));
            var tipos2 = new List<ServedSection>();
            if (cortada != null) tipos2.Add(cortada);
            tipos2.AddRange(dejadas);
            // The suggested request uses distinct kinds, so it may bring back more sections of the
            // same kind than the ones that were cut.
            var son = string.Join("\", \"", tipos2.Select(s => s.Kind).Distinct());
            o["truncated"] = Truncated(string.Join("; ", que) + "; ask for them with " + ToolGetTopic + "(id, sections=[\"" + son + "\"])");
        }
        return o;
    }

    public static JsonObject ChoicesJson(List<ServedTopic> temas, string pista) {
        var choices = new JsonArray();
        // At most DocsLimits.Choices are listed, but count is the full number and 'truncated' says
        // so.
        foreach (var t in temas.Take(DocsLimits.Choices)) {
            var o = new JsonObject();
            o["id"] = t.Id;
            o["title"] = t.Title;
            o["kind"] = t.Kind;
            o["name"] = t.Name;
            Mark(o, t, t.Edition);
            // Notes are included only when the topic has some, which keeps each choice short.
            if (t.Notes.Count > 0) o["notes"] = NotesJson(t); // la nota sirve para decidir por cual ir
            choices.Add(o);
        }
        var output = new JsonObject();
        output["choices"] = choices;
        output["count"] = temas.Count;
        if (temas.Count > DocsLimits.Choices)
            output["truncated"] = Truncated($"only the first {DocsLimits.Choices} of {temas.Count} are listed; pass kind to narrow it");
        output["hint"] = pista;
        return output;
    }

    /// <summary>Las notas de campo que lleva un tema: siempre enteras (nunca se
    /// cortan), cada una con su origen y su edición.</summary>
    public static JsonArray NotesJson(ServedTopic t) {
        // Each note is sent whole with its id, text and origin, and with its edition when Mark
        // gives one.
        var notes = new JsonArray();
        foreach (var n in t.Notes) {
            var o = new JsonObject();
            o["id"] = n.Id;
            o["text"] = n.Text;
            o["origin"] = n.Origin; // sobre qué motores se comprobó
            Mark(o, t, n.Edition);
            notes.Add(o);
        }
        return notes;
    }

    /// <summary>El bloque `fix` del tema de un Fix de VFPA, con su número, fechas en cada línea,
    /// enlace y los temas que nombra; y `fixes`, los Fixes que tiene el tema.</summary>
    public static void HistoryJson(JsonObject o, ServedTopic t) {
        // The 'fix' block appears only on a Fix topic; 'dates' holds only the 32-bit and 64-bit
        // dates that exist, and is an empty object when there are neither.
        if (t.Fix != null) {
            var fix = new JsonObject();
            fix["number"] = t.Fix.Number;
            fix["date"] = t.Fix.Date;
            var fechas = new JsonObject();
            if (t.Fix.DateX86 != null) fechas["32-bit"] = t.Fix.DateX86;
            if (t.Fix.DateX64 != null) fechas["64-bit"] = t.Fix.DateX64;
            fix["dates"] = fechas;
            fix["link"] = t.Fix.Link;
            var related = new JsonArray();
            // Related entries are pairs of topic id and title.
            foreach (var r in t.Fix.Related) { var a = new JsonObject(); a["id"] = r[0]; a["title"] = r[1]; related.Add(a); }
            fix["relatedTopics"] = related;
            o["fix"] = fix;
        }
        if (t.Fixes.Count > 0) {
            var fixes = new JsonArray();
            // Each Fix entry is positional: id, name, date and edition.
            foreach (var f in t.Fixes) {
                var a = new JsonObject();
                a["id"] = f[0]; a["name"] = f[1]; a["date"] = f[2]; a["edition"] = f[3];
                fixes.Add(a);
            }
            o["fixes"] = fixes;
        }
    }

    /// <summary>`apiExamples`: cuántos ejemplos de las API tiene el tema; se piden
    /// con get_examples. Omitida si no tiene ninguno.</summary>
    public static void ApiExamplesJson(JsonObject o, ServedTopic t) {
        // Sets only the count; the examples themselves are fetched with get_examples.
        if (t.ApiExamples.Count > 0) o["apiExamples"] = t.ApiExamples.Count;
    }

    /// <summary>
    /// Counts note text plus origin, the part of the lookup budget the notes take.
    /// </summary>
    static int NotesChars(ServedTopic t) => t.Notes.Sum(n => n.Text.Length + n.Origin.Length);

    // ---- JSON ----------------------------------------------------------

    static JsonObject Head(ServedTopic t) {
        // Common head of every topic in answers: id, title, kind, name, edition when marked, and
        // its path in the table of contents.
        var o = new JsonObject();
        o["id"] = t.Id;
        o["title"] = t.Title;
        o["kind"] = t.Kind;
        o["name"] = t.Name;
        Mark(o, t, t.Edition);
        o["path"] = t.TocPath;
        return o;
    }

    static void Mark(JsonObject o, ServedTopic t, string edicion) {
        var mark = t.Mark(edicion);
        // 'edition' is set only when ServedTopic.Mark returns a value for that edition.
        if (mark != null) o["edition"] = mark;
    }

    /// <summary>
    /// Joins every section of the kind that has a non-blank body, in topic order and separated by
    /// blank lines. A section gets an '[edition]' line before it when Mark returns a value; null
    /// when there are none.
    /// </summary>
    static string Join(ServedTopic t, string kind) {
        var parts = new List<string>();
        foreach (var s in t.Sections)
            if (s.Kind == kind && !string.IsNullOrWhiteSpace(s.Body)) {
                var mark = t.Mark(s.Edition);
                parts.Add(mark == null ? s.Body : "[" + mark + "]\n\n" + s.Body);
            }
        return parts.Count == 0 ? null : string.Join("\n\n", parts);
    }

    /// <summary>El texto cortado en `tope` caracteres o antes, por el último final de párrafo que
    /// quepa (sin meter un ```...``` dentro), y por el último final de línea si no cabe ninguno.</summary>
    public static string Cut(string texto, int tope) {
        // The break point is the last blank line within the limit, rejected while the next
        // paragraph starts with whitespace or the point falls inside a code fence. Each rejection
        // steps back to an earlier blank line until one is below tope/4.
        if (texto.Length <= tope) return texto;
        int i = texto.LastIndexOf("\n\n", Math.Max(0, tope - 1), StringComparison.Ordinal);
        while (i >= tope / 4 && (char.IsWhiteSpace(texto[i + 2]) || DentroDeCodigo(texto, i))) {
            var antes = i == 0 ? -1 : texto.LastIndexOf("\n\n", i - 1, StringComparison.Ordinal);
            i = antes;
        }
        // If no usable blank line is at or above tope/4, the last single newline is used. If that
        // is below tope/2, the text is cut at exactly tope. With tope 100: a usable blank line at
        // 30 gives a cut at 30. With only one at 20, a newline at 60 gives 60, and none at or
        // above 50 gives 100.
        if (i < tope / 4) {
            i = texto.LastIndexOf('\n', Math.Max(0, tope - 1));
            if (i < tope / 2) i = tope;
        }
        // Trailing whitespace is removed, so the result is never longer than tope.
        return texto.Substring(0, i).TrimEnd();
    }

    /// <summary>Si el punto `i` cae dentro de un bloque de código de Markdown.</summary>
    static bool DentroDeCodigo(string texto, int i) {
        // Counts the ``` fences that start before i; an odd count means i lies inside an open code
        // block.
        int ticks = 0;
        for (int p = 0; ; ) {
            var a = texto.IndexOf("```", p, StringComparison.Ordinal);
            if (a < 0 || a >= i) break;
            ticks++;
            p = a + 3;
        }
        return ticks % 2 == 1;
    }

    /// <summary>
    /// Every 'truncated' value is an object with true and a detail that says what is missing and
    /// how to ask for it.
    /// </summary>
    static JsonObject Truncated(string que) {
        var o = new JsonObject();
        o["truncated"] = true;
        o["detail"] = que;
        return o;
    }

    static string Text(JsonNode args, string clave, bool obligatorio) {
        var raw = McpArgs.Node(args, clave);
        // A missing or JSON null argument is an error only when required; otherwise it is null.
        if (raw == null) { if (obligatorio) throw Argument("'" + clave + "' is required"); return null; }
        string s = null;
        // A value that is present but not a string, such as a number or an array, is rejected with
        // its JSON shown.
        if (raw is not JsonValue v || !v.TryGetValue(out s)) throw Argument("'" + clave + "' must be a string, not " + raw.ToJsonString());
        // A blank optional argument is treated as absent, so an empty 'kind' or 'edition' acts as
        // if it were not passed.
        if (string.IsNullOrWhiteSpace(s)) { if (obligatorio) throw Argument("'" + clave + "' is empty"); return null; }
        // The length is checked before trimming, so surrounding spaces count toward ArgumentChars.
        if (s.Length > DocsLimits.ArgumentChars) throw Argument("'" + clave + "' is longer than " + DocsLimits.ArgumentChars + " characters");
        return s.Trim();
    }

    /// <summary>
    /// Every argument error is a QueryException with code bad_argument, which Dispatch sends to
    /// Failure as an error result.
    /// </summary>
    static QueryException Argument(string mensaje) => new QueryException("bad_argument", mensaje,
        "Fix the argument as the message says and call again; the tool's input schema lists them all.");

    // ---- Sobres JSON de la respuesta -----------------------------------

    public static JsonNode Good(string tool, JsonNode datos) {
        // A successful answer is the envelope ok, tool, data, serialized and sent as text content.
        var o = new JsonObject();
        o["ok"] = true;
        o["tool"] = tool;
        o["data"] = datos;
        return McpToolResult.Text(Serialize(o));
    }

    /// <summary>
    /// Same envelope shape as Failure, but built from plain strings instead of a QueryException.
    /// </summary>
    public static JsonNode Bad(string tool, string codigo, string mensaje, string recovery)
        => McpToolResult.Error(Serialize(BadJson(tool, codigo, mensaje, recovery)));

    public static string Serialize(JsonNode n) {
        var options = new JsonSerializerOptions();
        options.Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
        return n.ToJsonString(options);
    }

    /// <summary>Sobre de fallo: ok a false, la tool, el código de error, el mensaje y,
    /// si lo hay, cómo recuperarse.</summary>
    static JsonObject BadJson(string tool, string codigo, string mensaje, string recovery) {
        var o = new JsonObject();
        o["ok"] = false;
        o["tool"] = tool;
        o["error"] = codigo;
        o["message"] = mensaje;
        // 'recovery' is left out when it is null or blank.
        if (!string.IsNullOrWhiteSpace(recovery)) o["recovery"] = recovery;
        return o;
    }

    static JsonNode Failure(string tool, QueryException ex) {
        var o = BadJson(tool, ex.Code, ex.Message, ex.Recovery);
        // Only not_found errors carry 'suggestions', the closest names.
        if (ex.Code == "not_found") o["suggestions"] = Strings(ex.Suggestions);
        if (ex.Editions.Count > 0) o["editions"] = Strings(ex.Editions);
        // Only the 'choices' array of ChoicesJson is used, so its count, truncation note and hint
        // are not sent. DeepClone is needed because that array already belongs to the object
        // ChoicesJson built.
        if (ex.Choices.Count > 0) o["choices"] = ChoicesJson(ex.Choices, ex.Recovery)["choices"].DeepClone();
        return McpToolResult.Error(Serialize(o));
    }
}
