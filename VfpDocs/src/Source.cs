using System;
using System.Collections.Generic;
using System.IO;

namespace VfpDocs
{
    // Everything that can be wrong with an index or with the source it is built from.
    public class IngestException : Exception
    {
        public string Reason { get; set; }

        // What to do to get a working index.
        public string Recovery { get; set; }

        public IngestException(string reason, string message, string recovery)
            : base(message)
        {
            Reason = reason;
            Recovery = recovery;
        }

        /// <summary>
        /// Keeps the underlying failure as InnerException.
        /// </summary>
        public IngestException(string reason, string message, string recovery, Exception inner)
            : base(message, inner)
        {
            Reason = reason;
            Recovery = recovery;
        }
    }

    // A source that has been read from the disk: a folder, or the files of one.
    public class SourceData : IDisposable
    {
        public string Path { get; set; }
        public string Kind { get; set; }
        public string Sha256 { get; set; }
        public string License { get; set; }

        // The topics, contents and index read from the help folder.
        public HelpContent Content { get; set; }

        public List<TermEntry> Terms { get; set; }
        public List<NoteEntry> Notes { get; set; }

        // Null when the source has none.
        public HistoryFile History { get; set; }

        // Null when the source has none.
        public LckFile Lck { get; set; }

        public byte[] Header { get; set; }

        // Null when the source has none.
        public ApiExamplesFile ApiExamples { get; set; }

        // Non-null only when this object owns a folder to be removed.
        public string TempFolder { get; set; }

        /// <summary>
        /// Removes the temporary folder once; later calls do nothing because TempFolder is cleared.
        /// </summary>
        public void Dispose()
        {
            if (TempFolder != null) {
                DeleteFolder(TempFolder);
                TempFolder = null;
            }
        }

        /// <summary>
        /// Every failure while deleting is swallowed, so Dispose never throws because of it.
        /// </summary>
        public static void DeleteFolder(string carpeta)
        {
            try {
                if (Directory.Exists(carpeta)) {
                    Directory.Delete(carpeta, true);
                }
            } catch (Exception) {
            }
        }
    }
}
