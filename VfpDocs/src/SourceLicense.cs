using System.Linq;
using HtmlAgilityPack;
using Microsoft.Data.Sqlite;
using Nexum.Mcp.Server.Core;
using VfpDocs;

namespace VfpDocs
{
    // The license notice that goes with what is served.
    //
    // There are two editions of the help: the VFPX help file and the
    // Microsoft original. Each gets its own notice, chosen by the footer
    // its pages carry; what vfpdocs itself wrote gets a notice of its own.
    static public class SourceLicense
    {
        public const string Vfpx =
            "Visual FoxPro 9.0 SP2 documentation (c) Microsoft Corporation, placed under the Creative Commons Attribution 3.0 Unported license (https://creativecommons.org/licenses/by/3.0/). Source: VFP 9 SP2 Help file, VFPX edition v1.08, maintained by the VFPX community (https://github.com/VFPX/HelpFile); community additions are under the Shared Source License for VFPX. Converted to Markdown and indexed by vfpdocs: the original formatting has been changed. Microsoft and VFPX do not endorse this product.";

        public const string Microsoft =
            "Visual FoxPro 9.0 SP2 documentation (c) Microsoft Corporation, placed under the Creative Commons Attribution 3.0 Unported license (https://creativecommons.org/licenses/by/3.0/) as published by the VFPX Help file project (https://github.com/VFPX/HelpFile). Source: the VFP 9 SP2 Help file installed with Visual FoxPro. Converted to Markdown and indexed by vfpdocs: the original formatting has been changed. Microsoft does not endorse this product.";

        public const string Unknown =
            "unknown: the source carries no license notice that vfpdocs recognizes";

        // Written by vfpdocs, not by Microsoft: the catalogue of search terms
        // and the field notes.
        public const string Vocabulary =
            "vfpdocs vocabulary: search terms written by the vfpdocs project for the commands and functions of Visual FoxPro. They are not part of the Microsoft documentation and are used only to find topics.";

        public const string Notes =
            "vfpdocs field notes: short notes written by the vfpdocs project, each one backed by a test program run on Visual FoxPro. They are not part of the Microsoft documentation, and they are served apart from it.";

        /// <summary>
        /// Any value that is not one of the two known footers, null included, gives the Unknown
        /// notice.
        /// </summary>
        public static string For(string pie)
        {
            switch (pie) {
                case HelpFolder.FooterVfpx: return Vfpx;
                case HelpFolder.FooterMicrosoft: return Microsoft;
                default: return Unknown;
            }
        }
    }
}
