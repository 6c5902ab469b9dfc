using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace FoxCli.Host
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ConsoleBridge
    {
        /// <summary>
        /// Static, so a single Ctrl+C handler marks every bridge instance as cancelled, and nothing
        /// in this class ever resets it.
        /// </summary>
        private static bool  _cancelled = false;
        private bool _eof      = false;
        private int  _exitCode = 0;
        private string _format = "table";

        // Modo de captura: si está activo, la shell usa TextWriter en
        // vez de System.Console. El modo por defecto (usado por fox.exe) no cambia.
        private bool _captura = false;
        /// <summary>
        /// The three captured streams are set only by the test constructor. In default mode they
        /// stay null, and every path checks _captura first.
        /// </summary>
        private TextWriter _salida;   // Out capturado
        private TextWriter _error;    // Error capturado
        private TextReader _entrada;  // Stdin capturado
        /// <summary>
        /// Keeps the missing-stdin warning to one per bridge, however many reads follow.
        /// </summary>
        private bool _avisado = false;

        public ConsoleBridge()
        {
            _eof      = false;
            _exitCode = 0;
            _format   = "table";
            _captura  = false;
            _avisado  = false;
        }

        // Constructor para inyección en tests.
        public ConsoleBridge(TextWriter salida, TextWriter error, TextReader entrada)
            : this()
        {
            // Capture mode only reroutes I/O; format, exit code and EOF keep the defaults set by
            // the parameterless constructor chained above.
            _captura = true;
            _salida  = salida;
            _error   = error;
            _entrada = entrada;
        }

        // Destinos de salida activos. Reproducen exactamente System.Console.Out y
        // System.Console.Error salvo en modo de captura, donde apuntan a TextWriter.
        private TextWriter Salida()  { return _captura ? _salida : Console.Out; }
        private TextWriter Errores() { return _captura ? _error  : Console.Error; }

        // Aviso único cuando el modo de captura no tiene entrada simulada.
        // En modo por defecto no se usa.
        private void AvisaSinEntrada()
        {
            if (!_avisado) {
                _avisado = true;
                // Writes straight to _error, which is only valid because this is reached only from
                // capture mode.
                _error.WriteLine(Msg.T("mcp_no_stdin"));
            }
        }

        public static void OnCancel(object sender, ConsoleCancelEventArgs e)
        {
            _cancelled = true;
            // Setting Cancel keeps the process alive so the command can poll IsCancelled and
            // finish cleanly instead of being killed.
            e.Cancel   = true;
        }

        public void Write(object oValue = null)
        {
            Salida().Write(Texto(oValue));
        }

        public void WriteLine(object oValue = null)
        {
            Salida().WriteLine(Texto(oValue));
        }

        public void Error(object oValue = null)
        {
            Errores().WriteLine(Texto(oValue));
        }

        // Convierte un valor COM (Missing, DBNull, lógicos, fechas, números) a texto.
        internal static string Texto(object oValue)
        {
            // Missing is what COM passes for an omitted optional argument, so it prints as empty
            // text like null.
            if (oValue == null || oValue is System.Reflection.Missing) return "";
            if (oValue is DBNull)     return ".NULL.";
            if (oValue is string)     return (string)oValue;
            if (oValue is bool)       return (bool)oValue ? ".T." : ".F.";
            if (oValue is DateTime) {
                DateTime dt = (DateTime)oValue;
                // A midnight time prints as a date only, e.g. 2024-03-05; any other time adds the
                // clock part, e.g. 2024-03-05T14:30:00.
                if (dt.TimeOfDay == TimeSpan.Zero)
                    return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                return dt.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
            }
            // Invariant culture keeps numbers stable across locales, so 1.5 prints as "1.5", never
            // "1,5".
            if (oValue is IFormattable)
                return ((IFormattable)oValue).ToString(null, CultureInfo.InvariantCulture);
            return oValue.ToString();
        }

        // En modo de captura se lee de la TextReader simulada, no de la consola.
        public object ReadLine()
        {
            string cLine;
            if (_captura) {
                // Capture without a reader behaves like end of input after one warning.
                if (_entrada == null) { AvisaSinEntrada(); cLine = null; }
                else { cLine = _entrada.ReadLine(); }
            } else {
                cLine = Console.In.ReadLine();
            }
            // End of input is reported as DBNull rather than null, and it latches Eof.
            if (cLine == null) {
                _eof = true;
                return DBNull.Value;
            }
            return cLine;
        }

        public bool Eof()
        {
            return _eof;
        }

        public object Prompt(string cLabel = "")
        {
            // The label is skipped in capture mode so captured output holds only what the command
            // writes.
            if (_captura) return ReadLine();  // sin etiqueta (misma regla que la password)
            Console.Out.Write(cLabel);
            return ReadLine();
        }

        public string ReadPassword(string cLabel = "")
        {
            if (_captura) {
                object oLinea = ReadLine();
                // At end of input ReadLine returns DBNull, which becomes an empty password here.
                return oLinea is string ? (string)oLinea : "";
            }
            Console.Out.Write(cLabel);
            var loBuilder = new StringBuilder();

            while (true) {
                ConsoleKeyInfo info = Console.ReadKey(intercept: true);

                if (info.Key == ConsoleKey.Enter)
                    break;

                if (info.Key == ConsoleKey.Backspace) {
                    if (loBuilder.Length > 0) {
                        // Only shrinks when there is something to erase. "\b \b" backs up, blanks
                        // the asterisk and backs up again.
                        loBuilder.Length--;
                        Console.Out.Write("\b \b");
                    }
                } else if (info.KeyChar != '\0') {
                    // Every other key with a character, Tab included, is appended as its KeyChar;
                    // arrows, Home, End or Delete carry none and are skipped.
                    loBuilder.Append(info.KeyChar);
                    Console.Out.Write("*");
                }
            }

            Console.Out.WriteLine();
            return loBuilder.ToString();
        }

        // En modo de captura la entrada y la salida no son la consola, así que
        // se consideran siempre redirigidas.
        public bool IsInputRedirected()   { return _captura || Console.IsInputRedirected; }
        public bool IsOutputRedirected()  { return _captura || Console.IsOutputRedirected; }

        public int Width()
        {
            int anchoConsola = 80;
            if (_captura) return anchoConsola;
            // WindowWidth can throw when there is no real console window, so the width falls back
            // to 80 columns.
            try { anchoConsola = Console.WindowWidth; } catch { anchoConsola = 80; }
            return anchoConsola;
        }

        public bool IsCancelled()
        {
            return _cancelled;
        }

        public string Format()
        {
            return _format;
        }

        public bool IsJson()
        {
            return _format == "json";
        }

        public string JsonEscape(string cText)
        {
            return OutputFormat.JsonEscape(cText);
        }

        public void SetFormat(string cFormat)
        {
            if (OutputFormat.IsValid(cFormat)) {
                // Stored trimmed and lower-cased, so IsJson and the "table" checks compare against
                // the normalised form. Invalid values leave the current format unchanged.
                _format = cFormat.Trim().ToLowerInvariant();
            }
        }

        public void SetColor(string cColor)
        {
            // Color codes are written only to an interactive console in table format, so
            // redirected, captured or JSON output stays plain.
            if (_captura || Console.IsOutputRedirected) return;
            if (_format != "table") return;
            try {
                // An unknown color name makes Enum.Parse throw; the color is then left as it was.
                Console.ForegroundColor = (ConsoleColor)Enum.Parse(typeof(ConsoleColor), cColor, ignoreCase: true);
            } catch { }
        }

        public void ResetColor()
        {
            if (_captura || Console.IsOutputRedirected) return;
            if (_format != "table") return;
            Console.ResetColor();
        }

        public void SetExitCode(int nCode)
        {
            _exitCode = nCode;
        }

        public int GetExitCode()
        {
            return _exitCode;
        }
    }
}
