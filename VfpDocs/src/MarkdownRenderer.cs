using HtmlAgilityPack;

namespace VfpDocs;

/// <summary>
/// HTML de un topic de la ayuda a Markdown, por recursión sobre el árbol.
/// </summary>
public static class MarkdownRenderer
{
    /// <summary>
    /// Etiquetas tratadas como bloque.
    /// </summary>
    static HashSet<string> _block;

    /// <summary>
    /// Contenido que no va dentro del topic. Ligado a la etiqueta, no al id.
    /// </summary>
    static HashSet<string> _skip;

    static MarkdownRenderer()
    {
        // Matching ignores case, so "P" and "p" are treated alike. Names with a prefix such as
        // ddue:steps must match in full.
        _block = new HashSet<string>([
            "p", "div", "pre", "table", "tbody", "thead", "tfoot", "tr", "td",
            "th", "dl", "dt", "dd", "ul", "ol", "li",
            "h1", "h2", "h3", "h4", "h5", "h6", "blockquote", "hr",
            "center", "form", "fieldset", "address",
            "description", "sections", "section", "content", "procedure",
            "conclusion", "comments", "steps", "ddue:steps",
            "explicitvalidationerror", "caption",
            "dir", "menu", "xmp", "listing",
        ], StringComparer.OrdinalIgnoreCase);

        _skip = new HashSet<string>([
            "script", "style", "noscript",
            "input", "img", "del",
            "head", "title", "link", "meta",
            "button", "select", "textarea",
            "object", "embed", "iframe",
        ], StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>True si el nodo es un comentario o contenido que no entra en el topic.</summary>
    public static bool IsIgnored(HtmlNode n)
    {
        if (n.NodeType == HtmlNodeType.Comment) return true;
        if (n.NodeType != HtmlNodeType.Element) return false;
        if (_skip.Contains(n.Name)) return true;

        string id = n.Id;
        if (id == "footer" || id == "allHistory") return true;

        return n.HasClass("copyCode");
    }

    /// <summary>True si algún ancestro de n, hasta llegar a raíz exclusiva, es contenido que no entra.</summary>
    public static bool IsUnderIgnored(HtmlNode n, HtmlNode raiz)
    {
        // The walk stops before root, so root itself is never tested. A null root checks every
        // ancestor.
        for (HtmlNode p = n.ParentNode; p != null && p != raiz; p = p.ParentNode)
            if (IsIgnored(p)) return true;
        return false;
    }

    /// <summary>
    /// Texto plano del subárbol: las entidades resueltas y los saltos de línea
    /// internos plegados a un solo blanco.
    /// </summary>
    public static string PlainText(HtmlNode n)
    {
        var sb = new System.Text.StringBuilder();
        if (n.NodeType == HtmlNodeType.Text) CollectText(n, sb);
        else foreach (HtmlNode h in n.ChildNodes) CollectText(h, sb);
        return Collapse(sb.ToString()).Trim();
    }

    static void CollectText(HtmlNode n, System.Text.StringBuilder sb)
    {
        if (n.NodeType == HtmlNodeType.Text)
        {
            sb.Append(Decode(((HtmlTextNode)n).Text));
            return;
        }
        if (IsIgnored(n)) return;
        // A br becomes a blank in plain text, so two words on either side of it do not run
        // together.
        if (n.NodeType == HtmlNodeType.Element && n.Name == "br") { sb.Append(' '); return; }
        foreach (HtmlNode h in n.ChildNodes) CollectText(h, sb);
    }

    /// <summary>
    /// Resuelve las referencias de carácter y cambia el espacio duro por uno normal.
    /// </summary>
    public static string Decode(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Non-breaking spaces become ordinary spaces so that Collapse and Trim treat them as
        // blanks.
        return HtmlEntity.DeEntitize(s).Replace('\u00A0', ' ');
    }

    /// <summary>Cualquier racha de blancos pasa a ser un solo espacio.</summary>
    public static string Collapse(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        bool blanco = false;
        foreach (char c in s)
        {
            if (char.IsWhiteSpace(c))
            {
                if (!blanco) { sb.Append(' '); blanco = true; }
                continue;
            }
            sb.Append(c);
            blanco = false;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Texto de un bloque de código, con sus tabs y espacios tal cual y cada
    /// <br> como el salto de línea que es.
    /// </summary>
    public static string PreText(HtmlNode pre)
    {
        var sb = new System.Text.StringBuilder();
        CollectPre(pre, sb);
        // CRLF is normalised first, so the leading-newline check and Split('\n') callers see a
        // single newline style.
        string s = sb.ToString().Replace("\r\n", "\n").Replace('\u00A0', ' ');
        // Only one leading newline is dropped, since the line break right after an opening pre tag
        // is not part of the content.
        if (s.StartsWith("\n")) s = s.Substring(1);
        return s;
    }

    static void CollectPre(HtmlNode n, System.Text.StringBuilder sb)
    {
        foreach (HtmlNode h in n.ChildNodes)
        {
            if (h.NodeType == HtmlNodeType.Text)
                sb.Append(HtmlEntity.DeEntitize(((HtmlTextNode)h).Text));
            else if (h.NodeType == HtmlNodeType.Element)
            {
                // Elements inside a pre are followed for their text, except ignored ones such as a
                // copyCode control.
                if (h.Name == "br") sb.Append('\n');
                else if (!IsIgnored(h)) CollectPre(h, sb);
            }
        }
    }

    /// <summary>
    /// Recorre una secuencia de nodos y devuelve sus bloques. Es el motor
    /// único: lo que va dentro de una celda de tabla o de un ítem de lista se
    /// renderiza igual que el cuerpo de un topic.
    /// </summary>
    public static List<string> Blocks(IEnumerable<HtmlNode> nodos)
    {
        var bloques = new List<string>();
        var linea = new System.Text.StringBuilder();
        foreach (HtmlNode n in nodos)
        {
            // Inline nodes build up one line; a block first flushes that line so the text keeps
            // its place before the block.
            if (IsInline(n)) Inline(n, linea);
            else { Flush(linea, bloques); Block(n, bloques); }
        }
        // The last flush keeps text that trails after the final block.
        Flush(linea, bloques);
        return bloques;
    }

    static bool IsInline(HtmlNode n)
    {
        // Text and comment nodes are inline; Inline drops comments, so they never break a line.
        if (n.NodeType != HtmlNodeType.Element) return true;
        if (_block.Contains(n.Name)) return false;
        // Ignored elements count as inline so that they vanish in Inline without splitting the
        // surrounding text into two blocks.
        if (IsIgnored(n)) return true;
        // Un elemento que contiene un bloque (una tabla, un p) no es de texto:
        // se recorre como bloque.
        foreach (HtmlNode d in n.Descendants())
            if (d.NodeType == HtmlNodeType.Element && _block.Contains(d.Name)) return false;
        return true;
    }

    static void Flush(System.Text.StringBuilder linea, List<string> bloques)
    {
        if (linea.Length == 0) return;
        var lineas = new List<string>();
        foreach (string l in linea.ToString().Split('\n'))
        {
            // Each br-separated line is collapsed and trimmed, and empty lines are dropped, so a
            // run of br tags gives no blank lines.
            string t = Collapse(l).Trim();
            if (t.Length > 0) lineas.Add(t);
        }
        linea.Clear();
        // An all-blank buffer adds nothing, which keeps empty blocks out of the output.
        if (lineas.Count > 0) bloques.Add(string.Join("\n", lineas));
    }

    static void Block(HtmlNode n, List<string> bloques)
    {
        // Text that reaches this point is dropped; Blocks only hands text to Inline.
        if (n.NodeType != HtmlNodeType.Element || IsIgnored(n)) return;

        switch (n.Name)
        {
            case "pre":
                bloques.Add(Fence(PreText(n)));
                break;

            case "table":
                Table(n, bloques);
                break;

            case "dl":
                DefinitionList(n, bloques);
                break;

            case "ul": ListBlock(n, false, bloques); break;
            case "ol": ListBlock(n, true, bloques); break;

            // h1 and h2 both become level 2, which leaves level 1 free; h6 shares level 5.
            case "h1": case "h2": Heading(n, "##", bloques); break;
            case "h3": Heading(n, "###", bloques); break;
            case "h4": Heading(n, "####", bloques); break;
            case "h5": case "h6": Heading(n, "#####", bloques); break;

            case "hr":
                bloques.Add("---");
                break;

            case "blockquote":
            {
                var dentro = Blocks(n.ChildNodes);
                if (dentro.Count > 0) bloques.Add(Quote(dentro));
                break;
            }

            case "div":
                // An alert div becomes a quote, and a labelheading div becomes a bold line; any
                // other div is rendered as plain blocks.
                if (n.HasClass("alert"))
                    Alert(n, bloques);
                else if (n.HasClass("labelheading")) // el rótulo de un bloque de código
                {
                    string t = PlainText(n);
                    if (t.Length > 0) bloques.Add("**" + EscapeText(t) + "**");
                }
                else
                    bloques.AddRange(Blocks(n.ChildNodes));
                break;

            default:
                bloques.AddRange(Blocks(n.ChildNodes));
                break;
        }
    }

    /// <summary>
    /// Un bloque cercado. La marca crece mientras el código la contenga.
    /// </summary>
    public static string Fence(string codigo)
    {
        string marca = "```";
        while (codigo.Contains(marca)) marca += "`";
        // Trailing newlines are trimmed so the closing fence sits right under the last code line.
        return marca + "\n" + codigo.TrimEnd('\n', '\r') + "\n" + marca;
    }

    static void Heading(HtmlNode n, string marca, List<string> bloques)
    {
        string t = PlainText(n);
        if (t.Length > 0) bloques.Add(marca + " " + EscapeText(t));
    }

    /// <summary>
    /// Una nota de la ayuda, como cita: el título sale del encabezado, o del
    /// alt de su imagen, o es «Note»; después va el contenido de cada celda.
    /// </summary>
    static void Alert(HtmlNode n, List<string> bloques)
    {
        string titulo = "";
        var th = n.Descendants("th").FirstOrDefault();
        // A trailing colon is removed, so "Note:" gives the title "Note".
        if (th != null) titulo = PlainText(th).TrimEnd(':').Trim();
        if (titulo.Length == 0) // sin encabezado de texto: vale el alt de la imagen
        {
            var img = n.Descendants("img").FirstOrDefault();
            if (img != null) titulo = img.GetAttributeValue("alt", "").Trim();
        }
        if (titulo.Length == 0) titulo = "Note";

        var dentro = new List<string>();
        dentro.Add("**" + EscapeText(titulo) + "**");
        // Only the alert's own cells: a table nested in a cell is rendered with that cell's
        // blocks, so its cells are skipped here.
        foreach (HtmlNode td in n.Descendants("td").Where(td => td.Ancestors().TakeWhile(a => a != n).All(a => a.Name != "td")))
            dentro.AddRange(Blocks(td.ChildNodes));
        bloques.Add(Quote(dentro));
    }

    static string Quote(List<string> dentro)
    {
        var lin = new List<string>();
        foreach (string b in dentro)
        {
            // A bare ">" line between blocks keeps them as separate paragraphs inside one quote.
            if (lin.Count > 0) lin.Add(">");
            foreach (string l in b.Split('\n'))
                lin.Add(l.Length == 0 ? ">" : "> " + l);
        }
        return string.Join("\n", lin);
    }

    /// <summary>
    /// Una tabla a tubos.
    ///
    /// <para>Cuando hay un bloque de código dentro, la tabla se deshace y cada
    /// celda se renderiza por separado: dentro de una celda de tabla la cerca
    /// no puede entrar.</para>
    ///
    /// <para>Las líneas de cada celda se unen con « · ».</para>
    /// </summary>
    static void Table(HtmlNode n, List<string> bloques)
    {
        var filas = Rows(n);

        // Any pre anywhere in the table, even in a nested table, switches to cell-by-cell output
        // with no pipes.
        if (n.Descendants("pre").Any())
        {
            foreach (HtmlNode fila in filas)
                foreach (HtmlNode celda in Cells(fila))
                    bloques.AddRange(Blocks(celda.ChildNodes));
            return;
        }

        var tabla = new List<List<string>>();
        int cols = 0;
        foreach (HtmlNode fila in filas)
        {
            var celdas = new List<string>();
            foreach (HtmlNode celda in Cells(fila))
            {
                string t = string.Join("\n", Blocks(celda.ChildNodes));
                var lineas = new List<string>();
                foreach (string l in t.Split('\n'))
                {
                    string li = Collapse(l).Trim();
                    if (li.Length > 0) lineas.Add(li);
                }
                // Cell lines are joined with " · " because a pipe row cannot hold a newline;
                // literal pipes are escaped so they do not split the cell.
                celdas.Add(string.Join(" · ", lineas).Replace("|", "\\|"));
            }
            // Rows with no td or th are skipped, and cols records the widest row.
            if (celdas.Count > 0) { tabla.Add(celdas); cols = Math.Max(cols, celdas.Count); }
        }
        if (tabla.Count == 0) return;

        var tubos = new List<string>();
        for (int i = 0; i < tabla.Count; i++)
        {
            var celdas = tabla[i];
            while (celdas.Count < cols) celdas.Add("");
            tubos.Add("| " + string.Join(" | ", celdas) + " |");
            // The separator always goes after the first row, even when that row holds td cells
            // rather than th.
            if (i == 0) // la cabecera es la primera fila
            {
                var sep = new System.Text.StringBuilder("|");
                for (int k = 0; k < cols; k++) sep.Append(" --- |");
                tubos.Add(sep.ToString());
            }
        }
        bloques.Add(string.Join("\n", tubos));
    }

    /// <summary>
    /// Las filas propias de la tabla, saltando las que trae en tablas anidadas.
    /// </summary>
    static List<HtmlNode> Rows(HtmlNode tabla)
    {
        var filas = new List<HtmlNode>();
        foreach (HtmlNode tr in tabla.Descendants("tr"))
        {
            HtmlNode p = tr.ParentNode;
            while (p != null && p.Name != "table") p = p.ParentNode;
            if (p == tabla) filas.Add(tr);
        }
        return filas;
    }

    static List<HtmlNode> Cells(HtmlNode tr)
    {
        var celdas = new List<HtmlNode>();
        foreach (HtmlNode h in tr.ChildNodes)
            if (h.NodeType == HtmlNodeType.Element && (h.Name == "td" || h.Name == "th"))
                celdas.Add(h);
        return celdas;
    }

    /// <summary>
    /// Una lista de definiciones: cada <c>dt</c> como ítem en negrita y los
    /// bloques de su <c>dd</c> sangrados debajo.
    /// </summary>
    static void DefinitionList(HtmlNode n, List<string> bloques)
    {
        var lin = new List<string>();
        foreach (HtmlNode h in n.ChildNodes)
        {
            if (h.NodeType != HtmlNodeType.Element || IsIgnored(h)) continue;
            if (h.Name == "dt")
            {
                string t = PlainText(h);
                if (t.Length > 0) lin.Add("- **" + EscapeText(t) + "**");
                continue;
            }
            // Una línea en blanco entre el nombre y su descripción.
            foreach (string b in Blocks(h.ChildNodes)) { lin.Add(""); lin.Add(Indent(b, "  ")); }
        }
        // Trim('\n') removes the leading blank line that appears when a dd comes before any dt.
        if (lin.Count > 0) bloques.Add(string.Join("\n", lin).Trim('\n'));
    }

    /// <summary>
    /// Los ítems, cada uno con sus bloques propios y sangrados bajo la marca.
    /// </summary>
    static void ListBlock(HtmlNode n, bool ordenada, List<string> bloques)
    {
        var partes = new List<string>();
        int i = 1;
        foreach (HtmlNode h in n.ChildNodes)
        {
            if (h.NodeType != HtmlNodeType.Element || h.Name != "li") continue;
            var dentro = Blocks(h.ChildNodes);
            // An empty item is skipped without using up a number, so the numbering has no gaps.
            if (dentro.Count == 0) continue;

            // The indent matches the marker width: "- " gives 2 spaces and "10. " gives 4.
            string marca = ordenada ? i + ". " : "- ";
            string sangria = new string(' ', marca.Length);
            var sb = new System.Text.StringBuilder();
            for (int k = 0; k < dentro.Count; k++)
            {
                // The first block goes on the marker line, so the indent just added to its first
                // line is cut back off.
                if (k == 0) { string b = Indent(dentro[0], sangria); sb.Append(marca + b.Substring(sangria.Length)); }
                else sb.Append("\n\n" + Indent(dentro[k], sangria));
            }
            partes.Add(sb.ToString());
            i++;
        }
        if (partes.Count > 0) bloques.Add(string.Join("\n", partes));
    }

    static string Indent(string bloque, string sangria)
    {
        string[] lin = bloque.Split('\n');
        for (int i = 0; i < lin.Length; i++) if (lin[i].Length > 0) lin[i] = sangria + lin[i];
        return string.Join("\n", lin);
    }

    /// <summary>
    /// Escapa el signo <c>&lt;</c> del texto para que no se lea como HTML.
    /// </summary>
    public static string EscapeText(string s)
    {
        // Only "<" is escaped; other Markdown characters in the text are passed through as they
        // are.
        return s.Replace("<", "\\<");
    }

    static void Inline(HtmlNode n, System.Text.StringBuilder sb)
    {
        if (n.NodeType == HtmlNodeType.Text)
        {
            // The text is decoded first, then collapsed and escaped, so an entity-encoded "<" is
            // escaped as well.
            sb.Append(EscapeText(Collapse(Decode(((HtmlTextNode)n).Text))));
            return;
        }
        if (n.NodeType != HtmlNodeType.Element || IsIgnored(n)) return;

        switch (n.Name)
        {
            case "br":
                sb.Append('\n');
                break;

            case "strong": case "b":
                Wrap(n, sb, "**");
                break;

            case "em": case "cite": case "dfn": case "var": case "i":
                Wrap(n, sb, "*");
                break;

            case "tt": case "code": case "samp": case "kbd":
            {
                string t = PlainText(n);
                if (t.Length > 0)
                {
                    // The fence is one backtick longer than the longest run in the text, so that
                    // run does not close the span; a space keeps an edge backtick off the fence.
                    string cerca = "`";
                    while (t.Contains(cerca)) cerca += "`";
                    string borde = t.StartsWith('`') || t.EndsWith('`') ? " " : "";
                    sb.Append(cerca + borde + t + borde + cerca);
                }
                break;
            }

            case "span":
                if (n.HasClass("parameter"))
                {
                    Wrap(n, sb, "*");
                    break;
                }
                Children(n, sb);
                break;

            default:
                Children(n, sb);
                break;
        }
    }

    static void Children(HtmlNode n, System.Text.StringBuilder sb)
    {
        foreach (HtmlNode h in n.ChildNodes) Inline(h, sb);
    }

    /// <summary>
    /// Envuelve el contenido con la marca, dejando los blancos de los extremos
    /// fuera de ella.
    /// </summary>
    static void Wrap(HtmlNode n, System.Text.StringBuilder sb, string marca)
    {
        var dentro = new System.Text.StringBuilder();
        Children(n, dentro);
        string s = dentro.ToString();
        string c = s.Trim();
        // Edge blanks are moved outside the markers: " foo " becomes " **foo** ", because Markdown
        // does not accept emphasis that starts or ends with a blank.
        if (c.Length == 0) { sb.Append(s); return; }
        if (char.IsWhiteSpace(s[0])) sb.Append(' ');
        sb.Append(marca + c + marca);
        if (char.IsWhiteSpace(s[s.Length - 1])) sb.Append(' ');
    }
}
