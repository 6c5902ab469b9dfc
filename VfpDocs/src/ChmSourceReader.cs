using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Nexum.Mcp.Server.Core;

namespace VfpDocs;

/// <summary>
/// Reads the official dv_foxhelp.chm from Microsoft and normalizes it into SourceData. The .chm
/// may be a file (decompressed with 7-Zip) or a folder already extracted; vfpdocs detects 7-Zip
/// automatically, and 7z.exe, like dv_foxhelp.chm, is a user-installed program that vfpdocs
/// never downloads.
/// </summary>
public class ChmSourceReader : ISourceReader
{
    public string Kind => "chm";

    /// <summary>Candidate paths of 7-Zip, in order: directories of the PATH first, then the
    /// standard installation directories of Windows.</summary>
    public List<string> SevenZipCandidates { get; set; } = DefaultSevenZipCandidates();

    /// <summary>Parent directory for the temporary extraction folders (the system one by default).</summary>
    public string TempRoot { get; set; } = Path.GetTempPath();

    /// <summary>
    /// Builds the candidate list once, when the reader is created; later changes to PATH are not
    /// seen unless SevenZipCandidates is replaced. Duplicates are harmless because FindSevenZip
    /// returns the first hit.
    /// </summary>
    public static List<string> DefaultSevenZipCandidates()
    {
        var paths = new List<string>();
        var path = Environment.GetEnvironmentVariable("PATH");
        if (path != null)
        {
            // Each PATH entry is trimmed and blank entries (from ";;" or a trailing separator) are
            // skipped, so an empty directory never turns into a bare relative "7z.exe".
            foreach (var carpeta in path.Split(Path.PathSeparator))
            {
                if (!string.IsNullOrWhiteSpace(carpeta))
                    paths.Add(Path.Combine(carpeta.Trim(), "7z.exe"));
            }
        }
        // The Program Files entries come after PATH, so a 7z.exe on the PATH wins over an
        // installed copy.
        paths.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                               "7-Zip", "7z.exe"));
        // ProgramW6432 is the 64-bit Program Files even from a process that reports them as
        // x86; it may be absent.
        paths.Add(Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432") ?? "",
                               "7-Zip", "7z.exe"));
        // When ProgramW6432 is absent the previous entry is just the relative "7-Zip\7z.exe",
        // which resolves against the current directory.
        paths.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                               "7-Zip", "7z.exe"));
        return paths;
    }

    /// <summary>Path of 7z.exe, or null if it is not installed.</summary>
    public string? FindSevenZip()
    {
        // Order matters: the first existing candidate is returned, so the list order is the search
        // priority.
        foreach (var candidato in SevenZipCandidates)
        {
            try
            {
                if (File.Exists(candidato)) return candidato;
            }
            catch (Exception)
            {
                // An invalid path (more than one drive letter, control characters…): not found.
            }
        }
        return null;
    }

    public string? QuickHash(string ruta)
    {
        try
        {
            // Only .chm files are hashed: other files (an .htm of a help tree, for example)
            // are not data sources of this reader.
            var abs = Path.GetFullPath(ruta);
            // A folder or a non-.chm file yields null, so only a .chm file is fingerprinted here;
            // Open hashes folders itself.
            return File.Exists(abs) && abs.EndsWith(".chm", StringComparison.OrdinalIgnoreCase)
                ? FileHash(abs) : null;
        }
        catch (Exception) { return null; }   // not a path this reader handles
    }

    public SourceData Open(string ruta)
    {
        var abs = Path.GetFullPath(ruta);
        // A folder is checked before the file case, so a directory whose name ends in .chm is read
        // as an extracted folder.
        if (Directory.Exists(abs))                            // an already extracted folder
        {
            RequireHelpFolder(abs, abs);
            // An extracted folder is read in place and has no temporary folder to delete; its hash
            // covers every file in it.
            return FromFolder(abs, abs, null, FolderHash(abs));
        }
        if (!File.Exists(abs))
            throw new IngestException("source_not_found", $"there is no file or folder at '{abs}'",
                "Pass the path of a .chm file or of the folder where it was extracted.");
        if (!abs.EndsWith(".chm", StringComparison.OrdinalIgnoreCase))
            throw new IngestException("not_a_help_source", $"'{abs}' is not a .chm file",
                "Pass a .chm file (dv_foxhelp.chm) or the folder where it was extracted.");

        // 7-Zip is looked for only after the path is known to be a .chm, so a folder source never
        // needs it.
        var siete = FindSevenZip();
        if (siete == null)
            throw new IngestException("no_7zip",
                "7-Zip (7z.exe) was not found in the PATH nor in Program Files, and it is needed " +
                "to extract a .chm",
                "Install 7-Zip (https://www.7-zip.org, for example 'winget install 7zip.7zip'), " +
                "or extract the .chm yourself ('7z x dv_foxhelp.chm -o<folder>') and pass the folder.");

        // The hash is taken from the .chm itself, not from the extraction, so the same file gives
        // the same hash whatever 7-Zip writes.
        var hash = FileHash(abs);
        // Unique extraction folder inside TempRoot.
        string tempRoot = Path.Combine(TempRoot, "vfpdocs-ingest-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The temporary folder is created inside the try block, so any failure from here on
            // deletes it.
            Directory.CreateDirectory(tempRoot);
            Extract(siete, abs, tempRoot);
            // On success the temporary folder is kept and recorded in SourceData.TempFolder;
            // whoever owns the result deletes it.
            return FromFolder(abs, tempRoot, tempRoot, hash);
        }
        catch (Exception ex)
        {
            SourceData.DeleteFolder(tempRoot);
            // An IngestException already carries its own code and hint, so it is rethrown
            // unchanged; anything else is wrapped as extract_failed with the cause kept.
            if (ex is IngestException) throw;
            throw new IngestException("extract_failed", $"could not read '{abs}': {ex.Message}",
                "Check that the file is a valid .chm, or extract it with 7-Zip and pass the folder.", ex);
        }
    }

    /// <summary>An extracted .chm is a folder with an html folder and a table of contents (.hhc).</summary>
    private static void RequireHelpFolder(string ruta, string carpeta)
    {
        // Both an html subfolder and at least one .hhc file at the top level are required; .hhc
        // files in subfolders do not count.
        if (!Directory.Exists(Path.Combine(carpeta, "html"))
            || Directory.GetFiles(carpeta, "*.hhc").Length == 0)
        {
            throw new IngestException("not_a_help_source",
                $"'{ruta}' is not an extracted Help file: it needs an html folder and a .hhc table of contents",
                "Pass a .chm file, or the folder where 7-Zip extracted it ('7z x dv_foxhelp.chm -o<folder>').");
        }
    }

    /// <summary>Reads an extracted folder into SourceData; a temporary work folder is recorded
    /// so that it is deleted afterwards.</summary>
    private static SourceData FromFolder(string ruta, string carpeta, string? temporal, string hash)
    {
        // This is checked again after extraction so that a .chm that 7-Zip unpacked into something
        // other than a help tree is reported as not_a_help_source.
        RequireHelpFolder(ruta, carpeta);
        var fuente = new SourceData
        {
            Path = ruta,
            Kind = "chm",
            Sha256 = hash,
            TempFolder = temporal,
            Content = HelpFolder.Read(carpeta),
        };
        // The license depends on the footer text read from the help pages, so it is set after
        // Content is filled in.
        fuente.License = SourceLicense.For(fuente.Content.Footer);
        return fuente;
    }

    private static void Extract(string siete, string chm, string destino)
    {
        var info = new ProcessStartInfo(siete)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,     // never inherit stdout of a live stdio MCP
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        info.ArgumentList.Add("x");
        info.ArgumentList.Add(chm);
        // 7-Zip takes the output folder attached to -o with no space; ArgumentList quotes the
        // whole token if the path has spaces.
        info.ArgumentList.Add("-o" + destino);
        // -y answers every prompt with yes, so 7-Zip never waits on stdin.
        info.ArgumentList.Add("-y");

        using var proceso = Process.Start(info)!;
        // Both streams are drained asynchronously before waiting; if one were read only after
        // exit, a full pipe buffer could block 7-Zip and the wait would time out.
        var salida = proceso.StandardOutput.ReadToEndAsync();
        var errores = proceso.StandardError.ReadToEndAsync();
        // 300_000 ms is the 5 minutes quoted in the message below.
        if (!proceso.WaitForExit(300_000))
        {
            // Kill(true) also ends child processes. A failure to kill is ignored so that the
            // timeout error is what gets reported.
            try { proceso.Kill(true); } catch (Exception) { }
            throw new IngestException("extract_failed",
                $"7-Zip did not finish extracting '{chm}' in 5 minutes",
                "Extract the .chm yourself ('7z x dv_foxhelp.chm -o<folder>') and pass the folder.");
        }
        if (proceso.ExitCode != 0)
        {
            var error = (errores.Result + " " + salida.Result).Trim();
            // The message keeps only the first 300 characters of 7-Zip's output.
            if (error.Length > 300) error = error[..300];
            throw new IngestException("extract_failed",
                $"7-Zip could not extract '{chm}' (exit code {proceso.ExitCode}): {error}",
                "Check that the file is a valid .chm, or extract it with 7-Zip and pass the folder.");
        }
    }

    /// <summary>Sha256 of a file, in lowercase hex.</summary>
    public static string FileHash(string ruta)
    {
        using var flujo = File.OpenRead(ruta);
        return Convert.ToHexString(SHA256.HashData(flujo)).ToLowerInvariant();
    }

    /// <summary>Sha256 over the full content of a folder: relative path + hash of each file, in order.</summary>
    public static string FolderHash(string carpeta)
    {
        // A trailing separator is trimmed so the +1 below always skips exactly one separator
        // before the relative path.
        var raiz = Path.GetFullPath(carpeta).TrimEnd(Path.DirectorySeparatorChar);
        var lineas = new List<string>();
        foreach (var archivo in Directory.GetFiles(raiz, "*", SearchOption.AllDirectories))
        {
            // Relative paths are lowercased and use '/', so the same tree gives the same hash
            // whatever the casing or separator. Two files that differ only in case produce two
            // lines with the same name.
            var rel = archivo[(raiz.Length + 1)..].Replace(Path.DirectorySeparatorChar, '/').ToLowerInvariant();
            lineas.Add($"{rel} {FileHash(archivo)}");
        }
        // Ordinal sorting makes the hash independent of file-system enumeration order and of
        // culture. For example, lines "a.htm <h1>" and "html/b.htm <h2>" are joined by "\n" and
        // hashed as UTF-8.
        lineas.Sort(StringComparer.Ordinal);
        var bruto = System.Text.Encoding.UTF8.GetBytes(string.Join("\n", lineas));
        return Convert.ToHexString(SHA256.HashData(bruto)).ToLowerInvariant();
    }
}
