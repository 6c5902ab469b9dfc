using HtmlAgilityPack;

namespace VfpDocs;

/// <summary>
/// Lee un topic de la ayuda: sus secciones —aunque se llamen igual, cada una
/// ocupa su sitio en el orden en que aparece—, su cuerpo en Markdown, sus
/// ejemplos y sus vínculos.
/// </summary>
public class TopicReader
{
    Topic _topic;
    List<HtmlNode> _nodos; // los nodos de la sección abierta
    bool _abierta;
    string _kind, _heading, _sourceId;
    string _pendiente; // el encabezado h1 con que puede abrirse la siguiente
    bool _parametros;  // estamos dentro de la tabla de parámetros

    public static Topic Read(string fichero, string html)
    {
        return new TopicReader().Parse(fichero, html);
    }

    public static Topic ReadFile(string ruta)
    {
        // The file is read as UTF-8 without requiring a BOM, and the file name becomes the topic
        // id.
        return Read(System.IO.Path.GetFileName(ruta),
                    System.IO.File.ReadAllText(ruta, new System.Text.UTF8Encoding(false)));
    }

    TopicReader()
    {
        _nodos = new List<HtmlNode>();
    }

    Topic Parse(string fichero, string html)
    {
        _topic = new Topic();
        _topic.Id = System.IO.Path.GetFileNameWithoutExtension(fichero);

        int n;
        // Stray '<' characters are escaped before parsing so the parser does not read them as
        // tags; the count is kept on the topic.
        string limpio = HtmlText.EscapeStrayLessThan(html ?? "", out n);
        _topic.StrayLessThan = n;

        var doc = new HtmlDocument();
        doc.LoadHtml(limpio);

        var titulo = doc.DocumentNode.SelectSingleNode("//title");
        _topic.Title = titulo == null ? "" : MarkdownRenderer.PlainText(titulo);

        var main = doc.GetElementbyId("mainBody");
        if (main == null)
        {
            // Sin mainBody no hay topic que leer: solo el título.
            _topic.HasMainBody = false;
            _topic.Summary = "";
            return _topic;
        }
        _topic.HasMainBody = true;
        _topic.Summary = Summary(main);

        Walk(main);

        // Lo que sigue a mainBody, hasta el pie, también es del topic.
        for (var nodo = main.NextSibling; nodo != null; nodo = nodo.NextSibling)
        {
            if (nodo.NodeType == HtmlNodeType.Element && nodo.Id == "footer")
                break;
            Visit(nodo);
        }
        // This last Close writes out whatever section is still open at the end.
        Close();

        return _topic;
    }

    void Walk(HtmlNode nodo)
    {
        foreach (HtmlNode h in nodo.ChildNodes) Visit(h);
    }

    void Visit(HtmlNode h)
    {
        if (h.NodeType == HtmlNodeType.Comment || MarkdownRenderer.IsIgnored(h)) return;

        if (h.NodeType == HtmlNodeType.Element)
        {
            if (IsSection(h))
            {
                Close();
                string kind = KindOf(h.Id);
                // A heading seen just before the section takes precedence; otherwise a default
                // from the kind is used, which may be null.
                Open(kind, _pendiente ?? DefaultHeading(kind), h.Id);
                _pendiente = null;
                // The section is closed straight after its own content, so nothing that follows it
                // can be added to it.
                Walk(h);
                Close();
                return;
            }
            // El encabezado de una sección va fuera de ella, justo delante.
            if (IsHeading(h))
            {
                // The open section closes at the heading. The heading text waits in _pendiente
                // until the next section or the next loose content uses it.
                Close();
                string t = MarkdownRenderer.PlainText(h);
                // Blank heading text is kept as null rather than "".
                _pendiente = t.Length == 0 ? null : t;
                return;
            }
            // El subencabezado de la tabla de parámetros abre esa sección; los
            // demás siguen cayendo al cuerpo suelto.
            if (IsSubHeading(h))
            {
                if (IsParametersHeading(h))
                {
                    Close();
                    Open(SectionKind.Parameters, "Parameters", null);
                    _parametros = true;
                    return;
                }
                // Otro subencabezado cierra una tabla de parámetros abierta.
                if (_parametros) Close();
            }
            // Un nodo que lleva estructura del topic dentro se recorre por dentro.
            if (HasStructureInside(h))
            {
                Walk(h);
                return;
            }
        }

        Loose(h);
    }

    /// <summary>
    /// Contenido suelto: va a la sección abierta, o abre una de cuerpo.
    /// </summary>
    void Loose(HtmlNode h)
    {
        if (!_abierta)
        {
            if (h.NodeType == HtmlNodeType.Text &&
                string.IsNullOrWhiteSpace(MarkdownRenderer.Decode(((HtmlTextNode)h).Text)))
                return; // un blanco suelto no abre una sección
            Open(SectionKind.Body, _pendiente, null);
            _pendiente = null;
        }
        _nodos.Add(h);
    }

    void Open(string kind, string heading, string sourceId)
    {
        _abierta = true;
        _kind = kind;
        _heading = heading;
        _sourceId = sourceId;
        _parametros = false; // una tabla de parámetros no cruza una sección
        _nodos.Clear();
    }

    void Close()
    {
        if (!_abierta) { _nodos.Clear(); return; }
        // Pos equals the count of sections kept so far, so positions stay dense even when empty
        // sections are dropped.
        int pos = _topic.Sections.Count;
        string cuerpo = string.Join("\n\n", MarkdownRenderer.Blocks(_nodos));
        if (_kind == SectionKind.SeeAlso) cuerpo = AsList(cuerpo);
        // A section is kept if it has a source id or is Parameters, even with an empty body;
        // otherwise an empty body drops it.
        bool hay = _sourceId != null || _kind == SectionKind.Parameters || cuerpo.Trim().Length > 0;
        if (hay)
        {
            _topic.Sections.Add(new TopicSection
            {
                Pos = pos,
                Kind = _kind,
                Heading = _heading,
                Body = cuerpo,
                SourceId = _sourceId,
            });
            // Collect runs before _nodos is cleared, because it reads the same nodes.
            Collect(pos);
        }
        _abierta = false;
        _parametros = false;
        _nodos.Clear();
    }

    /// <summary>
    /// Convierte en ítem de lista cada línea de See Also que no lo sea ya ni
    /// sea un encabezado.
    /// </summary>
    static string AsList(string cuerpo)
    {
        string[] lin = cuerpo.Split('\n');
        for (int i = 0; i < lin.Length; i++)
        {
            string l = lin[i];
            if (l.Length > 0 && !l.StartsWith("#") && !l.StartsWith("- "))
                lin[i] = "- " + l;
        }
        return string.Join("\n", lin);
    }

    /// <summary>
    /// Apunta los ejemplos y los vínculos de la sección con su posición,
    /// saltando lo que cae bajo contenido ignorado.
    /// </summary>
    void Collect(int pos)
    {
        foreach (HtmlNode h in _nodos)
        {
            if (h.NodeType != HtmlNodeType.Element) continue;
            foreach (HtmlNode n in h.DescendantsAndSelf())
            {
                if (n.NodeType != HtmlNodeType.Element || MarkdownRenderer.IsIgnored(n)) continue;
                // Ancestors are checked only up to the section node's parent, since the nodes
                // above it were already filtered when they were visited.
                if (MarkdownRenderer.IsUnderIgnored(n, h.ParentNode)) continue;

                if (n.Name == "pre")
                    _topic.Examples.Add(new TopicExample
                    {
                        Pos = _topic.Examples.Count,
                        Section = pos,
                        Code = MarkdownRenderer.PreText(n),
                    });
                else if (n.Name == "a")
                {
                    string target = LinkTarget(n.GetAttributeValue("href", ""));
                    if (target != null)
                        _topic.Links.Add(new TopicLink
                        {
                            Target = target,
                            Text = MarkdownRenderer.PlainText(n),
                            Section = pos,
                        });
                }
            }
        }
    }

    /// <summary>
    /// El id del topic al que apunta un href <c>/html/….htm</c>, sin el ancla;
    /// null si el href no tiene esa forma.
    /// </summary>
    public static string LinkTarget(string href)
    {
        if (href == null || !href.StartsWith("/html/", StringComparison.OrdinalIgnoreCase)) return null;
        string destino = href.Substring("/html/".Length);
        int hash = destino.IndexOf('#');
        if (hash >= 0) destino = destino.Substring(0, hash);
        // The length check rejects a bare ".htm": "/html/abc.htm#x" gives "abc", while
        // "/html/.htm" gives null.
        if (!destino.EndsWith(".htm", StringComparison.OrdinalIgnoreCase) || destino.Length <= 4) return null;
        return destino.Substring(0, destino.Length - 4);
    }

    /// <summary>
    /// Sección de verdad: un <c>div</c> cuyo id acaba en <c>Section</c> o
    /// empieza por <c>sectionSection</c>, salvo <c>mainSection</c>.
    /// </summary>
    public static bool IsSection(HtmlNode h)
    {
        if (h.NodeType != HtmlNodeType.Element || h.Name != "div") return false;
        string id = h.Id;
        // mainSection is excluded so that the wrapper is walked through rather than taken as one
        // body section.
        if (string.IsNullOrEmpty(id) || id == "mainSection") return false;
        return id.EndsWith("Section", StringComparison.Ordinal)
            || id.StartsWith("sectionSection", StringComparison.Ordinal);
    }

    static bool IsHeading(HtmlNode h)
    {
        return h.Name == "h1" && h.HasClass("heading");
    }

    static bool IsSubHeading(HtmlNode h)
    {
        return h.Name == "h4" && h.HasClass("subHeading");
    }

    /// <summary>El subencabezado «Parameters» de la tabla de parámetros.</summary>
    static bool IsParametersHeading(HtmlNode h)
    {
        return IsSubHeading(h) && string.Equals(MarkdownRenderer.PlainText(h), "Parameters",
                                                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// ¿Algún descendiente es una sección, un encabezado, el de parámetros o el pie?
    /// </summary>
    static bool HasStructureInside(HtmlNode h)
    {
        foreach (HtmlNode n in h.Descendants())
        {
            if (n.NodeType != HtmlNodeType.Element) continue;
            // Only the Parameters subheading counts here; other h4 subheadings stay part of plain
            // content.
            if (IsSection(n) || IsHeading(n) || IsParametersHeading(n) || n.Id == "footer") return true;
        }
        return false;
    }

    public static string KindOf(string id)
    {
        switch (id)
        {
            case "syntaxSection": return SectionKind.Syntax;
            case "returnValueSection": return SectionKind.ReturnValue;
            case "remarksSection": return SectionKind.Remarks;
            case "codeExampleSection": return SectionKind.Example;
            case "seeAlsoSection": return SectionKind.SeeAlso;
            // Any id not listed, including sectionSection ids, maps to body.
            default: return SectionKind.Body;
        }
    }

    static string DefaultHeading(string kind)
    {
        switch (kind)
        {
            case "syntax": return "Syntax";
            case "return": return "Return Value";
            case "remarks": return "Remarks";
            case "example": return "Example";
            case "see_also": return "See Also";
            default: return null;
        }
    }

    /// <summary>
    /// El primer párrafo con texto que hay fuera de las notas y de lo ignorado,
    /// saltando los <c>p class="vfpx"</c>.
    /// </summary>
    static string Summary(HtmlNode main)
    {
        foreach (HtmlNode n in main.Descendants("p"))
        {
            // Descendants is in document order, so the first p with text is chosen, even a nested
            // one.
            if (n.HasClass("vfpx")) continue;
            if (MarkdownRenderer.IsUnderIgnored(n, main)) continue;
            if (IsInAlert(n, main)) continue;

            string t = MarkdownRenderer.PlainText(n);
            if (t.Length > 0) return t;
        }
        return "";
    }

    static bool IsInAlert(HtmlNode n, HtmlNode raiz)
    {
        for (HtmlNode p = n.ParentNode; p != null && p != raiz; p = p.ParentNode)
            if (p.Name == "div" && p.HasClass("alert")) return true;
        return false;
    }
}
