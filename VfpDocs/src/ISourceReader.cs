using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using HtmlAgilityPack;

namespace VfpDocs
{
    // how the ingestion reads the source of an edition
    public interface ISourceReader
    {
        // "chm", "folder", "vocabulary", "notes", "history", "lck", "header" or "api-examples"
        string Kind { get; }

        // throws an IngestException (source_not_found, 14; not_a_help_source or invalid_terms /
        // invalid_notes / invalid_history / invalid_lck / invalid_api_examples, 15; no_7zip, 16; extract_failed,
        // 17), or returns the data
        SourceData Open(string ruta);

        // cheap identity of a source, for the cache of what is already ingested
        string QuickHash(string ruta);
    }
}
