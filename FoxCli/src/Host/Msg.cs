using System;
using System.Collections.Generic;
using System.Globalization;

namespace FoxCli.Host {
    /*
     * Los textos que pone el propio host: errores, opciones de --help, lo que
     * van imprimiendo las herramientas. Lo que CONTESTA un comando es suyo y
     * llega del servidor como viene.
     *
     * El idioma lo manda la CLI antes que el sistema: la CLI declara su idioma
     * en la cabecera (@foxcli-lang, o el texto libre), y el host le obedece.
     * FOXCLI_LANG sigue mandando encima: para herramientas que no lleven
     * cabecera. Si nadie dice nada, vale el idioma de la interfaz del sistema,
     * y si tampoco es uno de los tres, el ingles.
     *
     * Tres idiomas, y el ingles es el de reserva. Si una clave no existe, se
     * devuelve la clave misma.
     */
    public static class Msg {
        static string _lang = "";

        static Dictionary<string, string[]> _textos = new Dictionary<string, string[]>(StringComparer.Ordinal) {
            { "describe_help",        new[] {
                "Vuelca el esquema de comandos como JSON (para agentes)",
                "Dumps the command schema as JSON (for agents)",
                "Gibt das Befehlsschema als JSON aus (für Agenten)" } },
            { "format_needs_value",   new[] {
                "{0}: la opción '--format' necesita un valor",
                "{0}: option '--format' needs a value",
                "{0}: die Option '--format' braucht einen Wert" } },
            { "format_invalid",       new[] {
                "{0}: --format '{1}' no es válido. Valores: json, table, plain",
                "{0}: --format '{1}' is not valid. Values: json, table, plain",
                "{0}: --format '{1}' ist ungültig. Werte: json, table, plain" } },
            { "com_not_found",        new[] {
                "no se encuentra el componente COM '{0}'",
                "COM component '{0}' not found",
                "COM-Komponente '{0}' nicht gefunden" } },
            { "com_not_found_hint",   new[] {
                "comprueba que la DLL de VFP y el manifiesto están junto al .exe",
                "check that the VFP DLL and the manifest are next to the .exe",
                "prüfe, ob die VFP-DLL und das Manifest neben der .exe liegen" } },
            { "com_no_activate",      new[] {
                "no se pudo activar el componente COM '{0}'",
                "could not activate COM component '{0}'",
                "COM-Komponente '{0}' konnte nicht aktiviert werden" } },
            { "com_no_activate_hint", new[] {
                "comprueba que la DLL de VFP y el runtime están junto al .exe",
                "check that the VFP DLL and the runtime are next to the .exe",
                "prüfe, ob die VFP-DLL und die Laufzeit neben der .exe liegen" } },
            { "unknown_command",      new[] {
                "comando desconocido '{0}'",
                "unknown command '{0}'",
                "unbekannter Befehl '{0}'" } },
            { "no_dashes",            new[] {
                "los comandos van sin guiones: '{0}' es el comando '{1}' ({2} {1} ...)",
                "commands take no dashes: '{0}' is the command '{1}' ({2} {1} ...)",
                "Befehle stehen ohne Bindestriche: '{0}' ist der Befehl '{1}' ({2} {1} ...)" } },
            { "missing_command",      new[] {
                "falta el comando: la línea empieza por '{0}', y las opciones van detrás del comando ({1} <comando> {0} ...)",
                "missing command: the line starts with '{0}', and options go after the command ({1} <command> {0} ...)",
                "Befehl fehlt: die Zeile beginnt mit '{0}', und Optionen stehen hinter dem Befehl ({1} <Befehl> {0} ...)" } },
            { "no_dispatch",          new[] {
                "ningún comando atiende esta línea: no nombra un comando de la CLI, y la clase no tiene un método Run que la despache. Prueba --help",
                "no command handles this line: it names no command of the CLI, and the class has no Run method to dispatch it. Try --help",
                "kein Befehl bearbeitet diese Zeile: sie nennt keinen Befehl der CLI, und die Klasse hat keine Run-Methode, die sie verteilt. Versuche --help" } },
            { "code_usage",           new[] {
                "invocación mal formada",
                "malformed invocation",
                "fehlerhafter Aufruf" } },
            { "code_component",       new[] {
                "no se pudo activar el componente COM",
                "the COM component could not be activated",
                "die COM-Komponente konnte nicht aktiviert werden" } },
            { "code_host",            new[] {
                "fallo interno del host",
                "internal host failure",
                "interner Fehler des Hosts" } },
            { "code_cancel",          new[] {
                "cancelado con Ctrl+C",
                "cancelled with Ctrl+C",
                "mit Strg+C abgebrochen" } },
            { "host_code_warning",    new[] {
                "{0}: aviso: el comando devolvió {1}, que es un código del host ({2}). Lo que devuelve un comando es su exit code: usa del 10 al 125 para los tuyos, y Console.WriteLine() si querías escribir un resultado.",
                "{0}: warning: the command returned {1}, which is a host code ({2}). What a command returns is its exit code: use 10 to 125 for yours, and Console.WriteLine() if you meant to write a result.",
                "{0}: Warnung: der Befehl hat {1} zurückgegeben, einen Code des Hosts ({2}). Was ein Befehl zurückgibt, ist sein Exit-Code: nimm 10 bis 125 für deine, und Console.WriteLine(), wenn du ein Ergebnis ausgeben wolltest." } },
            { "unknown_error",        new[] {
                "error desconocido",
                "unknown error",
                "unbekannter Fehler" } },
            { "vfp_error",            new[] {
                "error en el comando VFP: {0}",
                "error in the VFP command: {0}",
                "Fehler im VFP-Befehl: {0}" } },
            { "mcp_no_stdin",         new[] {
                "aviso: este comando lee la entrada estándar, que bajo MCP no está disponible",
                "warning: this command reads standard input, which is not available under MCP",
                "Hinweis: dieser Befehl liest die Standardeingabe, die unter MCP nicht verfügbar ist" } },
            { "seal_evaluation",      new[] {
                "Hecho con FoxCli (evaluación) - vendor.example/foxcli",
                "Built with FoxCli (evaluation) - vendor.example/foxcli",
                "Erstellt mit FoxCli (Evaluierung) - vendor.example/foxcli" } },
            { "seal_licensed_to",     new[] {
                "con licencia de {0}",
                "licensed to {0}",
                "lizenziert für {0}" } },
            { "seal_no_license",      new[] {
                "{0}: no hay foxcli.lic",
                "{0}: no foxcli.lic",
                "{0}: keine foxcli.lic" } },
            { "seal_bad_license",     new[] {
                "{0}: la licencia no vale: {1}",
                "{0}: the license is not valid: {1}",
                "{0}: die Lizenz ist ungültig: {1}" } },
            { "seal_other_machine",   new[] {
                "{0}: la licencia es de la máquina {1}, y esta es la {2}",
                "{0}: the license is for machine {1}, and this one is {2}",
                "{0}: die Lizenz gilt für den Rechner {1}, und dieser ist {2}" } },
            { "seal_maint_expired",   new[] {
                "{0}: el mantenimiento venció el {1} y este host de FoxCli es del {2}: renuévalo para sellar con esta versión",
                "{0}: maintenance ended on {1} and this FoxCli host was built on {2}: renew it to seal with this version",
                "{0}: die Wartung endete am {1}, und dieser FoxCli-Host ist vom {2}: verlängere sie, um mit dieser Version zu siegeln" } },
            { "seal_no_seal",         new[] {
                "{0}: falta foxcli.seal junto a la licencia",
                "{0}: foxcli.seal is missing next to the license",
                "{0}: foxcli.seal fehlt neben der Lizenz" } },
            { "seal_bad_seal",        new[] {
                "{0}: el sello no vale: {1}",
                "{0}: the seal is not valid: {1}",
                "{0}: das Siegel ist ungültig: {1}" } },
            { "seal_mismatch",        new[] {
                "{0}: foxcli.seal no es de esta licencia",
                "{0}: foxcli.seal does not belong to this license",
                "{0}: foxcli.seal gehört nicht zu dieser Lizenz" } },
            { "mcp_internal",         new[] {
                "foxcli-mcp: fallo interno: {0}",
                "foxcli-mcp: internal error: {0}",
                "foxcli-mcp: interner Fehler: {0}" } },
            { "mcp_cli_path",         new[] {
                "foxcli-mcp: FOXCLI_MCP_CLI lleva el nombre de la CLI, sin ruta: '{0}'",
                "foxcli-mcp: FOXCLI_MCP_CLI takes the name of the CLI, without a path: '{0}'",
                "foxcli-mcp: FOXCLI_MCP_CLI enthält den Namen der CLI, ohne Pfad: '{0}'" } },
            { "mcp_no_manifest",      new[] {
                "foxcli-mcp: no encuentro el manifiesto de comandos de '{0}': {1}",
                "foxcli-mcp: cannot find the command manifest of '{0}': {1}",
                "foxcli-mcp: das Befehlsmanifest von '{0}' wurde nicht gefunden: {1}" } },
            { "mcp_exe_name",         new[] {
                "foxcli-mcp: este exe tiene que llamarse <cli>.mcp.exe y estar en la carpeta de la CLI, junto a <cli>.exe.commands.txt",
                "foxcli-mcp: this exe must be called <cli>.mcp.exe and sit in the CLI's folder, next to <cli>.exe.commands.txt",
                "foxcli-mcp: diese exe muss <cli>.mcp.exe heißen und im Ordner der CLI liegen, neben <cli>.exe.commands.txt" } },
            { "mcp_no_commands",      new[] {
                "foxcli-mcp: el manifiesto no declara ningún comando: {0}",
                "foxcli-mcp: the manifest declares no command: {0}",
                "foxcli-mcp: das Manifest deklariert keinen Befehl: {0}" } },
            { "mcp_serving",          new[] {
                "foxcli-mcp: sirviendo {0} {1} por stdio, {2} tools",
                "foxcli-mcp: serving {0} {1} over stdio, {2} tools",
                "foxcli-mcp: stelle {0} {1} über stdio bereit, {2} Tools" } },
            { "mcp_closing",          new[] {
                "foxcli-mcp: el servidor se está cerrando",
                "foxcli-mcp: the server is shutting down",
                "foxcli-mcp: der Server wird beendet" } },
            { "mcp_cancelled",        new[] {
                "foxcli-mcp: cancelado (Ctrl+C)",
                "foxcli-mcp: cancelled (Ctrl+C)",
                "foxcli-mcp: abgebrochen (Strg+C)" } },
            { "mcp_unknown_command",  new[] {
                "{0}: comando desconocido '{1}'",
                "{0}: unknown command '{1}'",
                "{0}: unbekannter Befehl '{1}'" } },
            { "mcp_after_failed",     new[] {
                "foxcli-mcp: AfterCommand falló: {0}",
                "foxcli-mcp: AfterCommand failed: {0}",
                "foxcli-mcp: AfterCommand ist fehlgeschlagen: {0}" } },
            { "mcp_exit_only",        new[] {
                "{0}: el comando terminó con exit {1}",
                "{0}: the command ended with exit {1}",
                "{0}: der Befehl endete mit Exit {1}" } },
            { "mcp_not_object",       new[] {
                "{0}: los argumentos de '{1}' tienen que ser un objeto y llegó {2}",
                "{0}: the arguments of '{1}' must be an object and got {2}",
                "{0}: die Argumente von '{1}' müssen ein Objekt sein, gekommen ist {2}" } },
            { "mcp_expects",          new[] {
                "{0}: '{1}' espera {2} y llegó {3}",
                "{0}: '{1}' expects {2} and got {3}",
                "{0}: '{1}' erwartet {2}, gekommen ist {3}" } },
            { "mcp_type_object",      new[] {
                "un objeto",
                "an object",
                "ein Objekt" } },
            { "mcp_type_array",       new[] {
                "un array",
                "an array",
                "ein Array" } },
            { "mcp_type_text",        new[] {
                "un texto",
                "a string",
                "ein Text" } },
            { "mcp_type_number",      new[] {
                "un número",
                "a number",
                "eine Zahl" } },
            { "mcp_type_boolean",     new[] {
                "un booleano",
                "a boolean",
                "ein Wahrheitswert" } },
            { "mcp_seal_evaluation",  new[] {
                "Hecho con FoxCli MCP (evaluación) - vendor.example/foxcli-mcp",
                "Built with FoxCli MCP (evaluation) - vendor.example/foxcli-mcp",
                "Erstellt mit FoxCli MCP (Evaluierung) - vendor.example/foxcli-mcp" } },
            { "mcpseal_no_license",   new[] {
                "{0}: no hay foxcli-mcp.lic (FoxCli MCP)",
                "{0}: no foxcli-mcp.lic (FoxCli MCP)",
                "{0}: keine foxcli-mcp.lic (FoxCli MCP)" } },
            { "mcpseal_bad_license",  new[] {
                "{0}: la licencia de FoxCli MCP no vale: {1}",
                "{0}: the FoxCli MCP license is not valid: {1}",
                "{0}: die Lizenz von FoxCli MCP ist ungültig: {1}" } },
            { "mcpseal_other_machine", new[] {
                "{0}: la licencia de FoxCli MCP es de la máquina {1}, y esta es la {2}",
                "{0}: the FoxCli MCP license is for machine {1}, and this one is {2}",
                "{0}: die Lizenz von FoxCli MCP gilt für den Rechner {1}, und dieser ist {2}" } },
            { "mcpseal_maint_expired", new[] {
                "{0}: el mantenimiento de FoxCli MCP venció el {1} y este host de FoxCli es del {2}: renuévalo para sellar el servidor MCP con esta versión",
                "{0}: FoxCli MCP maintenance ended on {1} and this FoxCli host was built on {2}: renew it to seal the MCP server with this version",
                "{0}: die Wartung von FoxCli MCP endete am {1}, und dieser FoxCli-Host ist vom {2}: verlängere sie, um den MCP-Server mit dieser Version zu siegeln" } },
            { "mcpseal_no_seal",      new[] {
                "{0}: falta foxcli-mcp.seal junto a la licencia",
                "{0}: foxcli-mcp.seal is missing next to the license",
                "{0}: foxcli-mcp.seal fehlt neben der Lizenz" } },
            { "mcpseal_bad_seal",     new[] {
                "{0}: el sello de FoxCli MCP no vale: {1}",
                "{0}: the FoxCli MCP seal is not valid: {1}",
                "{0}: das Siegel von FoxCli MCP ist ungültig: {1}" } },
            { "mcpseal_mismatch",     new[] {
                "{0}: foxcli-mcp.seal no es de esta licencia",
                "{0}: foxcli-mcp.seal does not belong to this license",
                "{0}: foxcli-mcp.seal gehört nicht zu dieser Lizenz" } },
            { "lic_why_key",          new[] {
                "este FoxCli no sabe validar licencias de este producto; instala una versión más reciente",
                "this FoxCli cannot validate licenses for this product; install a newer version",
                "dieses FoxCli kann Lizenzen für dieses Produkt nicht prüfen; installiere eine neuere Version" } },
            { "lic_why_signature",    new[] {
                "la firma no cuadra: el fichero se ha modificado o no lo emitió vendor.example",
                "the signature does not match: the file was modified or was not issued by vendor.example",
                "die Signatur stimmt nicht: die Datei wurde verändert oder nicht von vendor.example ausgestellt" } },
            { "lic_why_product",      new[] {
                "es la licencia de otro producto",
                "it is the license of another product",
                "es ist die Lizenz eines anderen Produkts" } },
            { "lic_why_damaged",      new[] {
                "el fichero no es una licencia, o está dañado o incompleto",
                "the file is not a license, or it is damaged or incomplete",
                "die Datei ist keine Lizenz oder ist beschädigt oder unvollständig" } },
            { "lic_why_expired",      new[] {
                "la licencia ha caducado",
                "the license has expired",
                "die Lizenz ist abgelaufen" } },
            { "tool_no_dll",          new[] {
                "foxcli: no existe la DLL '{0}'",
                "foxcli: the DLL '{0}' does not exist",
                "foxcli: die DLL '{0}' existiert nicht" } },
            { "tool_no_tlb",          new[] {
                "foxcli: no se pudo leer la type library: {0}",
                "foxcli: could not read the type library: {0}",
                "foxcli: die Typbibliothek konnte nicht gelesen werden: {0}" } },
            { "tool_no_coclass",      new[] {
                "foxcli: no se encontró ninguna coclase en '{0}'",
                "foxcli: no coclass found in '{0}'",
                "foxcli: keine Coclass in '{0}' gefunden" } },
            { "tool_no_source",       new[] {
                "foxcli: no existe el fuente '{0}'",
                "foxcli: the source '{0}' does not exist",
                "foxcli: die Quelle '{0}' existiert nicht" } },
            { "tool_cant_read",       new[] {
                "foxcli: no se pudo leer '{0}': {1}",
                "foxcli: could not read '{0}': {1}",
                "foxcli: '{0}' konnte nicht gelesen werden: {1}" } },
            { "tool_no_help",         new[] {
                "foxcli: '{0}' no tiene ninguna cláusula HELP",
                "foxcli: '{0}' has no HELP clause",
                "foxcli: '{0}' hat keine HELP-Klausel" } },
            { "tool_cant_write",      new[] {
                "foxcli: no se pudo escribir '{0}': {1}",
                "foxcli: could not write '{0}': {1}",
                "foxcli: '{0}' konnte nicht geschrieben werden: {1}" } },
            { "tool_nothing_to_doc",  new[] {
                "foxcli: '{0}' no declara ningún comando: no hay nada que documentar",
                "foxcli: '{0}' declares no command: there is nothing to document",
                "foxcli: '{0}' deklariert keinen Befehl: es gibt nichts zu dokumentieren" } },
            { "tool_no_manifest",     new[] {
                "foxcli: no existe el manifiesto '{0}'",
                "foxcli: the manifest '{0}' does not exist",
                "foxcli: das Manifest '{0}' existiert nicht" } },
            { "dashdash_before",      new[] {
                "'--' no puede ir delante del comando",
                "'--' cannot come before the command",
                "'--' darf nicht vor dem Befehl stehen" } },
            { "unknown_option",       new[] {
                "opción desconocida '{0}'{1}",
                "unknown option '{0}'{1}",
                "unbekannte Option '{0}'{1}" } },
            { "flag_no_value",        new[] {
                "'--{0}' es un flag y no lleva valor ('{1}')",
                "'--{0}' is a flag and takes no value ('{1}')",
                "'--{0}' ist ein Flag und nimmt keinen Wert ('{1}')" } },
            { "option_needs_value",   new[] {
                "la opción '--{0}' necesita un valor",
                "option '--{0}' needs a value",
                "die Option '--{0}' braucht einen Wert" } },
            { "unknown_short",        new[] {
                "opción desconocida '-{0}' (en '{1}')",
                "unknown option '-{0}' (in '{1}')",
                "unbekannte Option '-{0}' (in '{1}')" } },
            { "short_needs_value",    new[] {
                "la opción '-{0}' necesita un valor",
                "option '-{0}' needs a value",
                "die Option '-{0}' braucht einen Wert" } },
            { "not_integer",          new[] {
                "'{0} {1}' no es un entero",
                "'{0} {1}' is not an integer",
                "'{0} {1}' ist keine Ganzzahl" } },
            { "not_number",           new[] {
                "'{0} {1}' no es un número",
                "'{0} {1}' is not a number",
                "'{0} {1}' ist keine Zahl" } },
            { "not_date",             new[] {
                "'{0} {1}' no es una fecha: se escribe AAAA-MM-DD (2026-09-25), o con hora AAAA-MM-DDTHH:MM:SS{2}",
                "'{0} {1}' is not a date: write it YYYY-MM-DD (2026-09-25), or with a time YYYY-MM-DDTHH:MM:SS{2}",
                "'{0} {1}' ist kein Datum: man schreibt JJJJ-MM-TT (2026-09-25), oder mit Uhrzeit JJJJ-MM-TTTHH:MM:SS{2}" } },
            { "try_date",             new[] {
                ". Prueba con {0}",
                ". Try {0}",
                ". Versuche {0}" } },
            { "not_in_enum",          new[] {
                "'{0} {1}' no es válido. Valores: {2}",
                "'{0} {1}' is not valid. Values: {2}",
                "'{0} {1}' ist ungültig. Werte: {2}" } },
            { "missing_required",     new[] {
                "falta la opción requerida '--{0}'",
                "missing required option '--{0}'",
                "die Pflichtoption '--{0}' fehlt" } },
            { "missing_positionals",  new[] {
                "faltan argumentos posicionales para '{0}'",
                "missing positional arguments for '{0}'",
                "es fehlen Positionsargumente für '{0}'" } },
            { "extra_one",            new[] {
                "sobra el argumento {0}: '{1}' {2}",
                "extra argument {0}: '{1}' {2}",
                "überzähliges Argument {0}: '{1}' {2}" } },
            { "extra_many",           new[] {
                "sobran los argumentos {0}: '{1}' {2}",
                "extra arguments {0}: '{1}' {2}",
                "überzählige Argumente {0}: '{1}' {2}" } },
            { "takes_none",           new[] {
                "no lleva ninguno",
                "takes none",
                "nimmt keine" } },
            { "takes_one",            new[] {
                "lleva 1 posicional",
                "takes 1 positional",
                "nimmt 1 Positionsargument" } },
            { "takes_n",              new[] {
                "lleva {0} posicionales",
                "takes {0} positionals",
                "nimmt {0} Positionsargumente" } },
            { "did_you_mean",         new[] {
                ". Quizá querías '--{0}'",
                ". Did you mean '--{0}'?",
                ". Meintest du '--{0}'?" } },
            { "bad_default",          new[] {
                "el valor por defecto de '{0}' no vale: {1}",
                "the default value of '{0}' is not valid: {1}",
                "der Standardwert von '{0}' ist ungültig: {1}" } },
            { "usage",                new[] {
                "Uso: {0}",
                "Usage: {0}",
                "Aufruf: {0}" } },
            { "usage_general",        new[] {
                "{0} <comando> [opciones]",
                "{0} <command> [options]",
                "{0} <Befehl> [Optionen]" } },
            { "commands",             new[] {
                "Comandos:",
                "Commands:",
                "Befehle:" } },
            { "more_help",            new[] {
                "Usa '{0} <comando> --help' para el detalle de un comando.",
                "Use '{0} <command> --help' for the details of a command.",
                "Nutze '{0} <Befehl> --help' für die Details eines Befehls." } },
            { "examples",             new[] {
                "Ejemplos:",
                "Examples:",
                "Beispiele:" } },
            { "exit_codes",           new[] {
                "Códigos de salida:",
                "Exit codes:",
                "Exit-Codes:" } },
            { "options",              new[] {
                "Opciones:",
                "Options:",
                "Optionen:" } },
            { "arguments",            new[] {
                "Argumentos:",
                "Arguments:",
                "Argumente:" } },
            { "required",             new[] {
                "(requerido)",
                "(required)",
                "(erforderlich)" } },
            { "default",              new[] {
                "(por defecto: {0})",
                "(default: {0})",
                "(Standard: {0})" } },
            { "date_placeholder",     new[] {
                "AAAA-MM-DD",
                "YYYY-MM-DD",
                "JJJJ-MM-TT" } },

            // ---------- foxcli-docs: la cara entera
            { "docs_usage",           new[] {
                "## Uso",
                "## Usage",
                "## Aufruf" } },
            { "docs_cmd_th",          new[] {
                "| Comando | Qué hace |",
                "| Command | What it does |",
                "| Befehl | Was er tut |" } },
            { "docs_commands",        new[] {
                "## Comandos",
                "## Commands",
                "## Befehle" } },
            { "docs_host",            new[] {
                "## Lo que resuelve el host",
                "## What the host handles",
                "## Was der Host erledigt" } },
            { "docs_host_intro",      new[] {
                "Estas opciones las atiende FoxCli antes de llegar al código de la CLI, y valen igual en todos los comandos.",
                "FoxCli handles these options before reaching the CLI's code, and they work the same in every command.",
                "Diese Optionen bearbeitet FoxCli, bevor der Code der CLI erreicht wird, und sie gelten in allen Befehlen gleich." } },
            { "docs_host_th",         new[] {
                "| Opción | Qué hace |",
                "| Option | What it does |",
                "| Option | Was sie tut |" } },
            { "docs_host_help",       new[] {
                "| `--help`, `<comando> --help` | La ayuda general, o la de un comando |",
                "| `--help`, `<command> --help` | The general help, or that of a command |",
                "| `--help`, `<Befehl> --help` | Die allgemeine Hilfe oder die eines Befehls |" } },
            { "docs_host_version",    new[] {
                "| `--version` | La versión de la CLI y la del host |",
                "| `--version` | The version of the CLI and of the host |",
                "| `--version` | Die Version der CLI und die des Hosts |" } },
            { "docs_host_format",     new[] {
                "| `--format json`, `table` o `plain` | El formato de salida. Sin decir nada: `table` con una consola delante y `plain` si la salida va a un fichero; `json` solo si se pide |",
                "| `--format json`, `table` or `plain` | The output format. By default: `table` with a console in front and `plain` when the output goes to a file; `json` only when asked for |",
                "| `--format json`, `table` oder `plain` | Das Ausgabeformat. Ohne Angabe: `table` mit einer Konsole davor und `plain`, wenn die Ausgabe in eine Datei geht; `json` nur auf Wunsch |" } },
            { "docs_host_describe",   new[] {
                "| `describe` | El esquema de comandos en JSON, para que un agente o una herramienta descubra la CLI |",
                "| `describe` | The command schema in JSON, so an agent or a tool can discover the CLI |",
                "| `describe` | Das Befehlsschema als JSON, damit ein Agent oder ein Werkzeug die CLI entdecken kann |" } },
            { "docs_exit",            new[] {
                "## Códigos de salida",
                "## Exit codes",
                "## Exit-Codes" } },
            { "docs_exit_th",         new[] {
                "| Código | Significado |",
                "| Code | Meaning |",
                "| Code | Bedeutung |" } },
            { "docs_exit_0",          new[] {
                "| 0 | El comando terminó bien |",
                "| 0 | The command finished well |",
                "| 0 | Der Befehl ist gut beendet |" } },
            { "docs_exit_1",          new[] {
                "| 1 | El comando falló sin decir más: devolvió `.F.` |",
                "| 1 | The command failed without saying more: it returned `.F.` |",
                "| 1 | Der Befehl ist ohne weitere Angabe fehlgeschlagen: er gab `.F.` zurück |" } },
            { "docs_exit_2",          new[] {
                "| 2 | La línea de órdenes no vale: un comando desconocido, una opción que no existe, un valor que no es del tipo declarado o un argumento obligatorio que falta. No se llega a ejecutar nada |",
                "| 2 | The command line is not valid: an unknown command, an option that does not exist, a value that is not of the declared type or a missing required argument. Nothing is run |",
                "| 2 | Die Befehlszeile ist ungültig: ein unbekannter Befehl, eine Option, die es nicht gibt, ein Wert, der nicht den deklarierten Typ hat, oder ein fehlendes Pflichtargument. Es wird nichts ausgeführt |" } },
            { "docs_exit_3",          new[] {
                "| 3 | No se pudo activar el componente de VFP que lleva la CLI |",
                "| 3 | The VFP component the CLI carries could not be activated |",
                "| 3 | Die VFP-Komponente der CLI konnte nicht aktiviert werden |" } },
            { "docs_exit_4",          new[] {
                "| 4 | Fallo interno del host |",
                "| 4 | Internal host failure |",
                "| 4 | Interner Fehler des Hosts |" } },
            { "docs_exit_130",        new[] {
                "| 130 | Cancelado con Ctrl+C |",
                "| 130 | Cancelled with Ctrl+C |",
                "| 130 | Mit Strg+C abgebrochen |" } },
            { "docs_exit_more",       new[] {
                "Los códigos propios de cada comando están en su apartado.",
                "The codes of each command are in its own section.",
                "Die eigenen Codes jedes Befehls stehen in seinem Abschnitt." } },
            { "docs_footer",          new[] {
                "_Generado por FoxCli {0} a partir de los comentarios `*!*` de la CLI. Se regenera al compilar: no lo edites a mano._",
                "_Generated by FoxCli {0} from the CLI's `*!*` comments. It is regenerated on every build: do not edit it by hand._",
                "_Von FoxCli {0} aus den `*!*`-Kommentaren der CLI erzeugt. Wird bei jedem Kompilieren neu erzeugt: nicht von Hand bearbeiten._" } },
            { "docs_args_title",      new[] {
                "**Argumentos**",
                "**Arguments**",
                "**Argumente**" } },
            { "docs_args_th",         new[] {
                "| Argumento | Tipo | Descripción |",
                "| Argument | Type | Description |",
                "| Argument | Typ | Beschreibung |" } },
            { "docs_opts_title",      new[] {
                "**Opciones**",
                "**Options**",
                "**Optionen**" } },
            { "docs_opts_th",         new[] {
                "| Opción | Tipo | Descripción |",
                "| Option | Type | Description |",
                "| Option | Typ | Beschreibung |" } },
            { "docs_examples_title",  new[] {
                "**Ejemplos**",
                "**Examples**",
                "**Beispiele**" } },
            { "docs_exits_title",     new[] {
                "**Códigos de salida**",
                "**Exit codes**",
                "**Exit-Codes**" } },
            { "docs_examples_h",      new[] {
                "## Ejemplos",
                "## Examples",
                "## Beispiele" } },
            { "docs_required",        new[] {
                ", obligatorio",
                ", required",
                ", erforderlich" } },
            { "docs_default",         new[] {
                ", por defecto `{0}`",
                ", default `{0}`",
                ", Standard `{0}`" } },
            { "docs_or",              new[] {
                " o ",
                " or ",
                " oder " } },
            { "type_text",            new[] {
                "texto",
                "text",
                "Text" } },
            { "type_int",             new[] {
                "entero",
                "integer",
                "Ganzzahl" } },
            { "type_num",             new[] {
                "decimal",
                "decimal",
                "Dezimalzahl" } },
            { "type_date",            new[] {
                "fecha",
                "date",
                "Datum" } },
            { "w_readonly_where",     new[] {
                "'{0}': @readonly solo vale en el bloque *!* de un comando: se ignora",
                "'{0}': @readonly only counts in the *!* block of a command: ignored",
                "'{0}': @readonly gilt nur im *!*-Block eines Befehls: wird ignoriert" } },
            { "w_readonly_text",      new[] {
                "'{0}': @readonly va sola, sin nada detrás: se ignora",
                "'{0}': @readonly goes alone, with nothing after it: ignored",
                "'{0}': @readonly steht allein, ohne etwas dahinter: wird ignoriert" } },
            { "docs_readonly",        new[] {
                "*Solo lectura: no cambia nada.*",
                "*Read-only: it changes nothing.*",
                "*Nur lesend: ändert nichts.*" } },
            { "w_reserved",           new[] {
                "'{0}' está reservado para el servidor MCP, que lo llama después de cada llamada: no se publica como comando",
                "'{0}' is reserved for the MCP server, which calls it after every call: it is not published as a command",
                "'{0}' ist für den MCP-Server reserviert, der es nach jedem Aufruf aufruft: es wird nicht als Befehl veröffentlicht" } },
            { "w_help_wins",          new[] {
                "'{0}' tiene cláusula HELP y anotaciones *!*: gana HELP",
                "'{0}' has a HELP clause and *!* notes: HELP wins",
                "'{0}' hat eine HELP-Klausel und *!*-Anmerkungen: HELP gewinnt" } },
            { "w_object_param",       new[] {
                "'{0}' es público pero recibe un objeto, que no llega desde una línea de órdenes: no es un comando. Si es un ayudante, márcalo PROTECTED",
                "'{0}' is public but takes an object, which cannot come from a command line: it is not a command. If it is a helper, mark it PROTECTED",
                "'{0}' ist öffentlich, nimmt aber ein Objekt, das nicht aus einer Befehlszeile kommen kann: es ist kein Befehl. Wenn es eine Hilfsmethode ist, markiere sie als PROTECTED" } },
            { "w_example_empty",      new[] {
                "'{0}': @example sin nada detrás: se ignora",
                "'{0}': @example with nothing after it: ignored",
                "'{0}': @example ohne etwas dahinter: ignoriert" } },
            { "w_exit_nan",           new[] {
                "'{0}': @exit '{1}' no es un código numérico: se ignora",
                "'{0}': @exit '{1}' is not a numeric code: ignored",
                "'{0}': @exit '{1}' ist kein numerischer Code: ignoriert" } },
            { "w_exit_host",          new[] {
                "'{0}': el código {1} de @exit es del host (del 1 al 4 y el 130): los tuyos van del 10 al 125",
                "'{0}': code {1} in @exit belongs to the host (1 to 4 and 130): yours go from 10 to 125",
                "'{0}': der Code {1} in @exit gehört dem Host (1 bis 4 und 130): deine gehen von 10 bis 125" } },
            { "w_header_note",        new[] {
                "la cabecera de la CLI anota '{0}', que no es nada ahí: solo valen @example y @exit",
                "the CLI header notes '{0}', which means nothing there: only @example and @exit are valid",
                "der Kopf der CLI notiert '{0}', was dort nichts bedeutet: nur @example und @exit gelten" } },
            { "w_reserved_param",     new[] {
                "'{0}': el parámetro '{1}' se llama como una etiqueta reservada (@example, @exit) y no se puede anotar",
                "'{0}': the parameter '{1}' is named like a reserved tag (@example, @exit) and cannot be noted",
                "'{0}': der Parameter '{1}' heißt wie ein reserviertes Tag (@example, @exit) und kann nicht notiert werden" } },
            { "w_not_a_param",        new[] {
                "'{0}' anota @{1}, que no es un parámetro del método",
                "'{0}' notes @{1}, which is not a parameter of the method",
                "'{0}' notiert @{1}, das kein Parameter der Methode ist" } },
            { "w_verb_twice",         new[] {
                "el verbo '{0}' se declara más de una vez: el host se queda con el primero",
                "the verb '{0}' is declared more than once: the host keeps the first one",
                "das Verb '{0}' wird mehr als einmal deklariert: der Host behält das erste" } },
            { "w_flag_default",       new[] {
                "'{0}' da defecto a --{1}, que es un flag: se ignora",
                "'{0}' gives a default to --{1}, which is a flag: ignored",
                "'{0}' gibt --{1} einen Standardwert, aber es ist ein Flag: ignoriert" } },
            { "w_name_twice",         new[] {
                "'{0}' declara '{1}' más de una vez: el host busca por nombre, así que un valor pisa al otro",
                "'{0}' declares '{1}' more than once: the host looks up by name, so one value overwrites the other",
                "'{0}' deklariert '{1}' mehr als einmal: der Host sucht nach Namen, also überschreibt ein Wert den anderen" } },
            { "w_as_date",            new[] {
                "'{0}': {1} AS Date llega como DateTime por COM: sumarle 7 suma 7 SEGUNDOS. Declara AS Datetime, y usa TTOD() si quieres la fecha (TTOD(x) + 7)",
                "'{0}': {1} AS Date arrives as a DateTime through COM: adding 7 adds 7 SECONDS. Declare AS Datetime, and use TTOD() if you want the date (TTOD(x) + 7)",
                "'{0}': {1} AS Date kommt über COM als DateTime an: + 7 addiert 7 SEKUNDEN. Deklariere AS Datetime und nimm TTOD(), wenn du das Datum willst (TTOD(x) + 7)" } },
            { "w_as_unpassable",      new[] {
                "'{0}': {1} AS {2} no se puede pasar desde una línea de órdenes: se trata como texto",
                "'{0}': {1} AS {2} cannot be passed from a command line: it is treated as text",
                "'{0}': {1} AS {2} kann nicht aus einer Befehlszeile übergeben werden: es wird als Text behandelt" } },
            { "w_enum_not_text",      new[] {
                "'{0}': {1} declara un enumerado pero no es de texto",
                "'{0}': {1} declares an enumeration but is not text",
                "'{0}': {1} deklariert eine Aufzählung, ist aber kein Text" } },
            { "w_unpassable",         new[] {
                "'{0}': {1} no se puede pasar desde una línea de órdenes: se trata como texto",
                "'{0}': {1} cannot be passed from a command line: it is treated as text",
                "'{0}': {1} kann nicht aus einer Befehlszeile übergeben werden: es wird als Text behandelt" } },
            { "w_bad_default",        new[] {
                "'{0}': el defecto '={1}' de --{2} no vale para su tipo ({3})",
                "'{0}': the default '={1}' of --{2} is not valid for its type ({3})",
                "'{0}': der Standardwert '={1}' von --{2} passt nicht zu seinem Typ ({3})" } },
            { "w_token_ignored",      new[] {
                "token ignorado '{0}': una opción empieza por '-' y un posicional por '<'",
                "ignored token '{0}': an option starts with '-' and a positional with '<'",
                "ignoriertes Token '{0}': eine Option beginnt mit '-' und ein Positionsargument mit '<'" } },
            { "w_positional_open",    new[] {
                "posicional sin cerrar '{0}': falta '>'",
                "unclosed positional '{0}': '>' is missing",
                "nicht geschlossenes Positionsargument '{0}': '>' fehlt" } },
        };

        /* El declarado es lo que dice la cabecera de la CLI. Lo que mande
         * FOXCLI_LANG va encima: es para herramientas que no llevan cabecera. */
        public static void Resolve(string cDeclarado) {
            string cLang = Normaliza(Environment.GetEnvironmentVariable("FOXCLI_LANG"));
            if (cLang.Length == 0) cLang = Normaliza(cDeclarado);
            if (cLang.Length == 0) {
                try {
                    cLang = Normaliza(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
                } catch { cLang = ""; }
            }
            if (cLang.Length == 0) cLang = "en";
            _lang = cLang;
        }

        /* "es-ES" o "es": el idioma nomas, sin region ni codificacion. Lo que no
         * sea uno de estos tres vuelve vacio. */
        public static string Normaliza(string cLang) {
            if (string.IsNullOrEmpty(cLang)) return "";
            cLang = cLang.Trim().ToLowerInvariant();
            if (cLang.Length > 2) cLang = cLang.Substring(0, 2);
            return (cLang == "es" || cLang == "en" || cLang == "de") ? cLang : "";
        }

        public static string Lang {
            get {
                if (_lang.Length == 0) Resolve("");
                return _lang;
            }
        }

        public static string T(string cKey, params object[] aArgs) {
            string[] aT;
            if (!_textos.TryGetValue(cKey, out aT)) return cKey;  // sin texto: se ve la clave

            string cTexto;
            switch (Lang) {
                case "es": cTexto = aT[0]; break;
                case "de": cTexto = aT[2]; break;
                default:   cTexto = aT[1]; break;
            }
            if (aArgs == null || aArgs.Length == 0) return cTexto;
            return string.Format(CultureInfo.InvariantCulture, cTexto, aArgs);
        }
    }
}
