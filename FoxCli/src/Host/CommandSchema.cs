/*
 * Parses a line-based manifest, where each line is a kind keyword followed by "|"-separated
 * fields, into a schema of commands with their options, flags, positionals, signature, doc lines,
 * examples and exit notes. It then renders general help, per-command help and usage lines from
 * that schema. Load reads the file and passes the text to Parse. Parse tracks a current command,
 * so opt, flg, pos and sig lines attach to the latest cmd line. Doc, exa and ext lines go to the
 * schema before the first cmd line and to the current command after it. Each help builder first
 * finds a label column width from its longest label, then formats every row through HelpRow at
 * that width.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FoxCli.Host;

public class CommandSchema
{
    public string CliName { get; set; }
    public string CliVersion { get; set; }
    /// <summary>
    /// Lang, Seal and McpSeal come from lng, sel and mcp lines and stay empty when those lines are
    /// absent.
    /// </summary>
    public string Lang { get; set; } = "";
    public string Seal { get; set; } = "";
    public string McpSeal { get; set; } = "";
    public List<CommandSpec> Commands { get; set; }
    public List<string> Doc { get; set; }
    public List<string> Examples { get; set; }
    public List<ExitNote> Exits { get; set; }

    public CommandSchema()
    {
        CliName = "";
        CliVersion = "";
        Commands = new List<CommandSpec>();
        Doc = new List<string>();
        Examples = new List<string>();
        Exits = new List<ExitNote>();
    }

    /// <summary>
    /// A manifest with header lines but no cmd line counts as empty, as does any schema returned by
    /// a failed Load.
    /// </summary>
    public bool IsEmpty => Commands.Count == 0;

    /// <summary>
    /// Doc lines are trimmed by Rest, so a whitespace-only doc line is skipped here. The result is
    /// empty when no schema-level doc line has text.
    /// </summary>
    public string Summary()
    {
        foreach (string line in Doc)
        {
            if (line.Length > 0)
            {
                return line;
            }
        }
        return "";
    }

    /// <summary> Loads the schema from a file. Missing or unreadable returns an empty schema. </summary>
    public static CommandSchema Load(string cPath)
    {
        // A missing file yields an empty schema instead of an exception; callers tell the two
        // apart only through IsEmpty.
        if (!File.Exists(cPath))
        {
            return new CommandSchema();
        }

        string cText;
        try
        {
            cText = Compartido.LeerCompartido(cPath, Encoding.UTF8);
        }
        catch
        {
            // Any read failure is treated the same as a missing file.
            return new CommandSchema();
        }
        return Parse(cText);
    }

    public static CommandSchema Parse(string cText)
    {
        var oSchema = new CommandSchema();
        if (string.IsNullOrEmpty(cText))
        {
            return oSchema;
        }

        // CRLF is folded to LF before splitting. The per-line Trim below also drops stray spaces
        // and a trailing CR.
        string[] aLines = cText.Replace("\r\n", "\n").Split('\n');
        // Stays null until the first cmd line, so opt, flg, pos and sig lines that come before any
        // command are dropped.
        CommandSpec? oCurrent = null;

        for (int nIndex = 0; nIndex < aLines.Length; nIndex++)
        {
            string cLine = aLines[nIndex].Trim();
            if (cLine.Length == 0 || cLine.StartsWith("#"))
            {
                continue;
            }

            string[] aParts = cLine.Split('|');
            // The kind is matched case-insensitively. Kinds not listed in the switch are ignored
            // silently.
            string cKind = aParts[0].Trim().ToLowerInvariant();

            switch (cKind)
            {
                case "cli":
                    if (aParts.Length > 1)
                    {
                        // A repeated cli, ver, lng, sel or mcp line overwrites the earlier value.
                        oSchema.CliName = aParts[1].Trim();
                    }
                    break;
                case "ver":
                    if (aParts.Length > 1)
                    {
                        oSchema.CliVersion = aParts[1].Trim();
                    }

                    break;
                case "lng":

                    if (aParts.Length > 1)
                    {
                        oSchema.Lang = aParts[1].Trim();
                    }

                    break;
                case "sel":

                    if (aParts.Length > 1)
                    {
                        oSchema.Seal = aParts[1].Trim();
                    }

                    break;
                case "mcp":

                    if (aParts.Length > 1)
                    {
                        oSchema.McpSeal = aParts[1].Trim();
                    }

                    break;
                case "cmd":
                    // Layout is VERB|METHOD|DESCRIPTION. For example, "cmd|list|DoList|Lists
                    // items" gives Verb "list", Method "DoList" and Description "Lists items".
                    // Missing fields become "".
                    oCurrent = new CommandSpec();
                    oCurrent.Verb = Field(aParts, 1);
                    oCurrent.Method = Field(aParts, 2);
                    oCurrent.Description = Field(aParts, 3);
                    oSchema.Commands.Add(oCurrent);
                    break;
                case "opt":
                    if (oCurrent == null)
                    {
                        break;
                    }

                    ArgSpec oOption = MakeArg(aParts);
                    oCurrent.Options.Add(oOption);
                    break;
                case "flg":
                    if (oCurrent == null)
                    {
                        break;
                    }

                    // Flags use their own layout, NAME|DESCRIPTION|ALIAS, not the MakeArg layout.
                    // For example, "flg|dry-run|Simulate|n" gives Name "dry-run", Alias "n" and
                    // TypeName "flag".
                    var oFlag = new ArgSpec();
                    oFlag.Name = Field(aParts, 1);
                    oFlag.TypeName = "flag";
                    oFlag.IsFlag = true;
                    oFlag.Description = Field(aParts, 2);
                    oFlag.Alias = Field(aParts, 3);
                    oCurrent.Options.Add(oFlag);
                    break;
                case "pos":
                    if (oCurrent == null)
                    {
                        break;
                    }

                    ArgSpec oPositional = MakeArg(aParts);
                    oCurrent.Positionals.Add(oPositional);
                    break;
                case "sig":
                    if (oCurrent == null)
                    {
                        break;
                    }

                    // The command is marked signed even when the list is empty. Blank items are
                    // skipped, so "sig|a, b,,c" stores a, b and c.
                    oCurrent.IsSigned = true;
                    string[] aItems = Field(aParts, 1).Split(',');
                    for (int nSignature = 0; nSignature < aItems.Length; nSignature++)
                    {
                        string cItem = aItems[nSignature];
                        if (cItem.Trim().Length > 0)
                        {
                            oCurrent.Signature.Add(cItem.Trim());
                        }
                    }
                    break;
                case "ann":
                    // Finds the verb by name among commands already parsed, so an ann line must
                    // come after its cmd line. The current command is left unchanged. Only the
                    // value "readonly" has an effect.
                    CommandSpec? oVerb = oSchema.FindCommand(Field(aParts, 1));
                    if (oVerb == null || !string.Equals(Field(aParts, 2), "readonly", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }

                    oVerb.IsReadOnly = true;
                    break;
                case "doc":
                    if (oCurrent == null)
                    {
                        oSchema.Doc.Add(Rest(aParts, 1));
                    }
                    else
                    {
                        oCurrent.Doc.Add(Rest(aParts, 1));
                    }

                    break;
                case "exa":
                    if (oCurrent == null)
                    {
                        oSchema.Examples.Add(Rest(aParts, 1));
                    }
                    else
                    {
                        oCurrent.Examples.Add(Rest(aParts, 1));
                    }

                    break;
                case "ext":
                    if (oCurrent == null)
                    {
                        // For example, "ext|2|Bad usage" stores code "2" with meaning "Bad usage".
                        // Pipes inside the meaning are kept by Rest.
                        oSchema.Exits.Add(new ExitNote(Field(aParts, 1), Rest(aParts, 2)));
                    }
                    else
                    {
                        oCurrent.Exits.Add(new ExitNote(Field(aParts, 1), Rest(aParts, 2)));
                    }

                    break;
            }
        }
        return oSchema;
    }

    /// <summary>
    /// An index past the end returns "", so short lines never throw and absent fields default to
    /// empty.
    /// </summary>
    private static string Field(string[] aParts, int nIndex)
    {
        if (nIndex >= aParts.Length)
        {
            return "";
        }
        return aParts[nIndex].Trim();
    }

    private static string Rest(string[] aParts, int nIndex)
    {
        if (nIndex >= aParts.Length)
        {
            return "";
        }
        // For example, parts ["doc", "a ", " b"] from index 1 join to "a | b".
        var oPart = new List<string>();
        for (int nJoin = nIndex; nJoin < aParts.Length; nJoin++)
        {
            oPart.Add(aParts[nJoin]);
        }
        // Rejoin the remaining fields to preserve the "|" chars of the prose text.
        return string.Join("|", oPart.ToArray()).Trim();
    }

    /// <summary> Common arg: NAME|TYPE|REQUIRED|DESCRIPTION[|ALIAS[|DEFAULT]]. </summary>
    private static ArgSpec MakeArg(string[] aParts)
    {
        // Required is true only for the exact text "1". For example,
        // "opt|level|low,high|1|Level|l|low" gives an enum with values low and high, required,
        // alias "l" and default "low".
        var oArg = new ArgSpec();
        oArg.Name = Field(aParts, 1);
        string cRawType = Field(aParts, 2);
        oArg.Required = Field(aParts, 3) == "1";
        oArg.Description = Field(aParts, 4);
        oArg.Alias = Field(aParts, 5);
        oArg.DefaultValue = Field(aParts, 6);

        if (string.IsNullOrEmpty(cRawType))
        {
            cRawType = "str";
        }

        // A comma anywhere in the type makes it an enum. Enum values keep their case, while other
        // type names are lowercased.
        if (cRawType.Contains(","))
        {
            oArg.TypeName = "enum";
            foreach (string cEnumValue in cRawType.Split(','))
            {
                if (cEnumValue.Trim().Length > 0)
                {
                    oArg.EnumValues.Add(cEnumValue.Trim());
                }
            }
        }
        else
        {
            oArg.TypeName = cRawType.ToLowerInvariant();
        }
        return oArg;
    }

    public CommandSpec? FindCommand(string cVerb)
    {
        // The match is case-insensitive and the first match wins, so a duplicated verb shadows its
        // later copies.
        foreach (CommandSpec oCmd in Commands)
        {
            if (string.Equals(oCmd.Verb, cVerb, StringComparison.OrdinalIgnoreCase))
            {
                return oCmd;
            }
        }
        return null;
    }

    // ---- GENERAL HELP -------------------------------------------------------

    /// <summary>
    /// General help. cHostVerb/cHostDesc add a host-owned verb to the list; when
    /// cHostVerb is empty no extra row is written.
    /// </summary>
    public string BuildHelp(string cExeName, string cHostVerb = "", string cHostDesc = "")
    {
        var oSb = new StringBuilder();
        oSb.AppendLine(cExeName + " -- " + CliName);
        if (Summary().Length > 0)
        {
            oSb.AppendLine(Summary());
        }

        oSb.AppendLine();
        oSb.AppendLine(Msg.T("usage", Msg.T("usage_general", cExeName)));
        oSb.AppendLine();
        oSb.AppendLine(Msg.T("commands"));

        // The column starts at 14 and widens to the longest label plus 2. Verbs "list" and
        // "export-all" keep 14, while "synchronize-all" (15 chars) raises it to 17. The host verb
        // is included in this measurement.
        int nCol = 14;
        foreach (CommandSpec oCmd in Commands)
        {
            if (oCmd.Verb.Length + 2 > nCol)
            {
                nCol = oCmd.Verb.Length + 2;
            }
        }

        if (cHostVerb.Length + 2 > nCol)
        {
            nCol = cHostVerb.Length + 2;
        }

        foreach (CommandSpec oCmd in Commands)
        {
            oSb.AppendLine(HelpRow(oCmd.Verb, nCol, oCmd.Description));
        }

        if (cHostVerb.Length > 0)
        {
            oSb.AppendLine(HelpRow(cHostVerb, nCol, cHostDesc));
        }

        // Only schema-level examples appear here. Per-command examples belong to BuildCommandHelp.
        AppendExamples(oSb, Examples);
        oSb.AppendLine();
        oSb.AppendLine(Msg.T("more_help", cExeName));
        return oSb.ToString();
    }

    private static void AppendExamples(StringBuilder oSb, List<string> aExamples)
    {
        if (aExamples.Count == 0)
        {
            return;
        }

        oSb.AppendLine();
        oSb.AppendLine(Msg.T("examples"));
        foreach (string cExample in aExamples)
        {
            oSb.AppendLine("  " + cExample);
        }
    }

    private static void AppendExits(StringBuilder oSb, List<ExitNote> aExits, int nCol)
    {
        if (aExits.Count == 0)
        {
            return;
        }

        oSb.AppendLine();
        oSb.AppendLine(Msg.T("exit_codes"));
        foreach (ExitNote oNote in aExits)
        {
            oSb.AppendLine(HelpRow(oNote.Code, nCol, oNote.Meaning));
        }
    }

    private static void AppendDoc(StringBuilder oSb, List<string> aDoc)
    {
        if (aDoc.Count == 0)
        {
            return;
        }

        oSb.AppendLine();
        foreach (string cLine in aDoc)
        {
            oSb.AppendLine(cLine);
        }
    }

    private static string HelpRow(string cLabel, int nCol, string cDesc)
    {
        // With no description the label is not padded. PadRight never truncates, so a label longer
        // than nCol simply runs into its description.
        if (string.IsNullOrEmpty(cDesc))
        {
            return "  " + cLabel;
        }

        return "  " + cLabel.PadRight(nCol) + cDesc;
    }

    /// <summary>
    /// Placeholder for a value-taking arg in usage/help text: the schema's own type
    /// word, except "date", which is spelled through Msg in the UI language.
    /// </summary>
    public static string Marcador(string cTypeName)
    {
        if (cTypeName == "date")
        {
            return Msg.T("date_placeholder");
        }
        return cTypeName;
    }

    // ---- DETAILED HELP (schema-derived) -------------------------------------

    public string BuildCommandHelp(string cExeName, CommandSpec oCmd)
    {
        var oSb = new StringBuilder();

        // Lists only required options, each with its type placeholder from Marcador, followed by
        // every positional: <name> when required, [name] when optional. Optional options are not
        // hinted here, unlike UsageLine.
        string cUsage = cExeName + " " + oCmd.Verb;
        foreach (ArgSpec oOpt in oCmd.Options)
        {
            if (oOpt.Required)
            {
                cUsage += " --" + oOpt.Name + " <" + Marcador(oOpt.TypeName) + ">";
            }
        }

        foreach (ArgSpec oPos in oCmd.Positionals)
        {
            if (oPos.Required)
            {
                cUsage += " <" + oPos.Name + ">";
            }
            else
            {
                cUsage += " [" + oPos.Name + "]";
            }
        }

        oSb.AppendLine(oCmd.Verb + " -- " + oCmd.Description);
        oSb.AppendLine();
        oSb.AppendLine(Msg.T("usage", cUsage));
        // The command's doc lines come right after the usage line and before the options table.
        AppendDoc(oSb, oCmd.Doc);

        // Starts at 28 and widens to fit option usage text and positional names. Exit codes reuse
        // this width without being measured themselves.
        int nCol = 28;
        foreach (ArgSpec oOpt in oCmd.Options)
        {
            if (OptionUsage(oOpt).Length + 2 > nCol)
            {
                nCol = OptionUsage(oOpt).Length + 2;
            }
        }

        foreach (ArgSpec oPos in oCmd.Positionals)
        {
            if (oPos.Name.Length + 2 > nCol)
            {
                nCol = oPos.Name.Length + 2;
            }
        }

        if (oCmd.Options.Count > 0)
        {
            oSb.AppendLine();
            oSb.AppendLine(Msg.T("options"));
            foreach (ArgSpec oOpt in oCmd.Options)
            {
                oSb.AppendLine(HelpRow(OptionUsage(oOpt), nCol, OptionNote(oOpt)));
            }
        }

        if (oCmd.Positionals.Count > 0)
        {
            oSb.AppendLine();
            oSb.AppendLine(Msg.T("arguments"));
            foreach (ArgSpec oPos in oCmd.Positionals)
            {
                oSb.AppendLine(HelpRow(oPos.Name, nCol, OptionNote(oPos)));
            }
        }

        AppendExamples(oSb, oCmd.Examples);
        AppendExits(oSb, oCmd.Exits, nCol);
        return oSb.ToString();
    }

    /// <summary>
    /// The usage line for one verb ("<exe> <verb> --required <type> <positional> [opciones]").
    /// lHuman swaps each type word for its localized spelling; otherwise the schema's
    /// own type word is kept.
    /// </summary>
    public static string UsageLine(string cExeName, CommandSpec oCmd, bool lHuman = false)
    {
        string cUsage = cExeName + " " + oCmd.Verb;
        // Set by any optional option, flags included, so the literal " [opciones]" suffix is added
        // once at most.
        bool lHasOpt = false;
        foreach (ArgSpec oOpt in oCmd.Options)
        {
            if (oOpt.Required)
            {
                cUsage += " --" + oOpt.Name + " <" + (lHuman ? TypeWord(oOpt) : oOpt.TypeName) + ">";
            }
            else
            {
                lHasOpt = true;
            }
        }

        foreach (ArgSpec oPos in oCmd.Positionals)
        {
            if (oPos.Required)
            {
                cUsage += " <" + oPos.Name + ">";
            }
            else
            {
                cUsage += " [" + oPos.Name + "]";
            }
        }

        if (lHasOpt)
        {
            cUsage += " [opciones]";
        }
        return cUsage;
    }

    /// <summary>The human spelling of an arg's type, or the enum values list.</summary>
    public static string TypeWord(ArgSpec oArg)
    {
        switch (oArg.TypeName)
        {
            case "str": return Msg.T("type_text");
            case "int": return Msg.T("type_int");
            case "num": return Msg.T("type_num");
            case "date": return Msg.T("type_date");
            // Enum values are shown joined by "|". Any other unrecognized type, such as "flag", is
            // returned as stored.
            case "enum": return string.Join("|", oArg.EnumValues.ToArray());
            default: return oArg.TypeName;
        }
    }

    private static string OptionUsage(ArgSpec oArg)
    {
        // For example, alias "l", name "level" and values low,high give "-l, --level low|high". A
        // flag gives only "--dry-run", and an int option gives "--count <int>".
        string cLeft = "";
        if (oArg.Alias.Length > 0)
        {
            cLeft = "-" + oArg.Alias + ", ";
        }

        cLeft = cLeft + "--" + oArg.Name;
        if (oArg.IsFlag)
        {
            return cLeft;
        }

        if (oArg.TypeName == "enum")
        {
            return cLeft + " " + string.Join("|", oArg.EnumValues.ToArray());
        }

        return cLeft + " <" + Marcador(oArg.TypeName) + ">";
    }

    private static string OptionNote(ArgSpec oArg)
    {
        // Joins the description, the required marker and the default text. The Trim calls keep an
        // empty description from leaving a leading space.
        string cNote = oArg.Description;
        if (oArg.Required)
        {
            cNote = (cNote + " " + Msg.T("required")).Trim();
        }

        if (oArg.DefaultValue.Length > 0)
        {
            cNote = (cNote + " " + Msg.T("default", oArg.DefaultValue)).Trim();
        }
        return cNote;
    }
}
