using System.Security.Cryptography;
using System.Text;

namespace VfpDocs;

/// <summary>Construye el texto canonico sobre el que se calcula el fingerprint.</summary>
/// <remarks>
/// Si el orden o el formato de alguna linea cambian, todos los fingerprints guardados
/// en la base dejan de ser comparables. Esta clase es el contrato.
/// </remarks>
public class FingerprintBuilder
{
    private StringBuilder _sb;

    public FingerprintBuilder()
    {
        _sb = new StringBuilder();
    }

    private void Field(string? v)
    {
        // A null field is written as \x02 so it never hashes the same as an empty string; every
        // field ends in \x1F, so adjacent values cannot run together.
        _sb.Append(v == null ? "\x02" : v).Append("\x1F");
    }

    private void Record(string etiqueta)
    {
        // Each record opens with \x1E and its letter, so a record's fields cannot be read as
        // belonging to the next record.
        _sb.Append("\x1E").Append(etiqueta).Append("\x1F");
    }

    public void Topic(string kind, string name, string title, string summary, string? path)
    {
        Record("T"); Field(kind); Field(name); Field(title); Field(summary); Field(path);
    }

    public void Section(int pos, string kind, string heading, string body)
    {
        Record("S"); Field(pos.ToString()); Field(kind); Field(heading); Field(body);
    }

    public void Example(int pos, string code)
    {
        Record("E"); Field(pos.ToString()); Field(code);
    }

    public void Link(string destino, string texto)
    {
        Record("L"); Field(destino); Field(texto);
    }

    public string Hash()
    {
        // The result is always 64 lowercase hex characters, the form the stored fingerprints are
        // compared against.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_sb.ToString()))).ToLowerInvariant();
    }
}
