namespace VfpDocs;

/// <summary>
/// Una entrada del mapa del sitio de la ayuda.
/// </summary>
public class SitemapEntry
{
    /// <summary>
    /// Nesting level of the entry in the site map.
    /// </summary>
    public int Depth { get; set; }
    public string Name { get; set; }
    public string Keyword { get; set; }
    public string Href { get; set; }
    public string Target { get; set; }
}
