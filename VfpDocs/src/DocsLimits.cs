using System.Data.Common;
using System.Text.Json.Nodes;
using Nexum.Mcp.Server;

namespace VfpDocs
{
    // The caps of the answers, in one place.
    public static class DocsLimits
    {
        /// <summary>
        /// These are caps on counts and characters of the answers; an answer longer than its cap is
        /// cut to it.
        /// </summary>
        public const int LookupChars = 6000;

        // topic: the most characters of one topic.
        public const int TopicChars = 16000;

        /// <summary>
        /// Choices and ErrorChoices cap lists of candidates; Suggestions caps the close matches
        /// offered.
        /// </summary>
        public const int Choices = 30;
        public const int ErrorChoices = 20;
        public const int Suggestions = 5;
        public const int ArgumentChars = 300;
        public const int IntroChars = 600;

        // vfpdocs_search: results by default and the most one call can ask for.
        public const int SearchDefault = 10;
        /// <summary>
        /// A call asking for more than this gets at most this many results.
        /// </summary>
        public const int SearchMax = 25;

        /// <summary>
        /// QueryWords caps the words taken from a query; SnippetWords caps the words around a hit.
        /// </summary>
        public const int QueryWords = 12;
        public const int SnippetWords = 16;

        // vfpdocs_examples: at most 5 topics with examples and 12000 characters of code per answer.
        public const int ExampleTopics = 5;
        public const int ExamplesChars = 12000;
        public const int CaptionChars = 400;
        public const int Members = 400;
    }
}
