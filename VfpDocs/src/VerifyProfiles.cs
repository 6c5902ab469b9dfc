namespace VfpDocs;

// Figuras esperadas de una fuente, para el informe «vfpdocs verify».
//
// Las figuras se escriben por nombre y en una lista ordenada, no en un diccionario.
//
// Los perfiles se reconocen por el SHA-256 de la fuente y no por su nombre: el
// .chm extraido del CAB y el de la instalacion de VFP no son el mismo fichero.
public class VerifyProfile
{
    public string Name { get; set; } = null!;

    public string Sha256 { get; set; } = null!;

    public string Description { get; set; } = null!;

    public List<KeyValuePair<string, int>> Figures { get; set; } = null!;

    public VerifyProfile()
    {
        Figures = new List<KeyValuePair<string, int>>();
    }

    public VerifyProfile Add(string cifra, int valor)
    {
        Figures.Add(new KeyValuePair<string, int>(cifra, valor));
        return this;
    }
}

public static class VerifyProfiles
{
    // Orden fijo de las figuras.
    public static string[] FigureNames()
    {
        return new string[]{
            "topics",
            "errors",
            "errors_without_number",
            "sections_syntax",
            "sections_remarks",
            "sections_return",
            "sections_example",
            "sections_see_also",
            "sections_parameters",
            "examples",
            "members",
            "other"

        };
    }

    public static List<VerifyProfile> All()
    {
        var l = new List<VerifyProfile>();
        // Arguments after the description follow the order of FigureNames, from topics to other; a
        // value placed in the wrong position is silently checked against the wrong figure.
        l.Add(Make("vfpx-1.08", "1d12ac85f7603477887923584d9a4109eb7dedd3c14c71d60abf1cd2cec676f6", "VFPX Help file 1.08 (dv_foxhelp.chm of VFPX/HelpFile, commit b911ff1)", 4786, 853, 23, 2066, 2060, 957, 861, 3734, 1133, 4967, 3381, 4));
        l.Add(Make("vfp9-sp2", "569d6bf71bd8cde1c9a723e71d38ac887ee6dec9a328c92971065dffd79b0026", "the dv_foxhelp.chm installed with Visual FoxPro 9.0 SP2", 4777, 851, 23, 1963, 1957, 937, 832, 3726, 1092, 4828, 3381, 3));
        return l;
    }

    /// <summary>
    /// Make adds the figures in the same order as FigureNames, so a profile's Figures list lines up
    /// with that list entry by entry.
    /// </summary>
    public static VerifyProfile Make(string nombre, string sha256, string descripcion, int temas, int errores, int sinNumero, int sintaxis, int observaciones, int devuelve, int ejemplo, int veaseTambien, int parametros, int ejemplos, int miembros, int otros)
    {
        var p = new VerifyProfile();
        p.Name = nombre;
        p.Sha256 = sha256;
        p.Description = descripcion;
        p.Add("topics", temas).Add("errors", errores).Add("errors_without_number", sinNumero);
        p.Add("sections_syntax", sintaxis).Add("sections_remarks", observaciones).Add("sections_return", devuelve);
        p.Add("sections_example", ejemplo).Add("sections_see_also", veaseTambien).Add("sections_parameters", parametros);
        p.Add("examples", ejemplos).Add("members", miembros).Add("other", otros);
        return p;
    }

    public static VerifyProfile? Find(List<VerifyProfile> perfiles, string nombre)
    {
        // Names match without regard to case; if two profiles share a name, the first in the list
        // wins.
        return perfiles.FirstOrDefault(p => string.Equals(p.Name, nombre, StringComparison.OrdinalIgnoreCase));
    }

    public static VerifyProfile? BySha256(List<VerifyProfile> perfiles, string? hash)
    {
        // A source with no known hash gets no profile, so only the structure checks are run.
        if (hash == null)
        {
            return null;
        }
        // Hex case does not matter, so a lowercase or uppercase sha256 finds the same profile.
        return perfiles.FirstOrDefault(p => string.Equals(p.Sha256, hash, StringComparison.OrdinalIgnoreCase));
    }
}
