using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace FoxCli.Host
{
    // Resultado de activar o despachar un comando: código de salida, tipo de
    // error (vacío si no hubo error), mensajes y valor devuelto.
    internal class Despacho
    {
        internal int      Code     { get; set; }
        internal string   Kind     { get; set; }
        internal string[] Messages { get; set; }
        internal object   Result   { get; set; }

        /// <summary>
        /// Success is defined by an empty Kind, not by Code, so an OK result may still carry a
        /// nonzero exit code.
        /// </summary>
        internal bool Ok { get { return String.IsNullOrEmpty(Kind); } }

        internal Despacho(int nCode, string cKind, string[] aMsgs, object oResult)
        {
            Code     = nCode;
            Kind     = cKind;
            Messages = aMsgs;
            Result   = oResult;
        }
    }

    // Activación CLSID/ProgID y despacho del componente COM.
    internal static class CommandInvoker
    {
        private const int EXIT_OK          = 0;
        private const int EXIT_COMMAND     = 1;
        private const int EXIT_USAGE       = 2;
        private const int EXIT_NO_COMPONENT = 3;
        private const int EXIT_HOST_ERROR  = 4;
        /// <summary>
        /// 130 follows the shell convention of 128 plus SIGINT (2).
        /// </summary>
        private const int EXIT_CANCELLED   = 130;
        /// <summary>
        /// The standard DISPID error raised when the component exposes no member with the requested
        /// name.
        /// </summary>
        private const int DISP_E_UNKNOWNNAME = unchecked((int)0x80020006); // Run/oCon/oArgs ausentes.

        // Activa el componente COM (CLSID del manifiesto, ProgID como respaldo).
        // Devuelve null si todo va bien; si no, un Despacho con código 3.
        internal static Despacho Activar(string cExePath, string cCli,
                                         out Type oType, out object oVfp)
        {
            oType = null;
            oVfp  = null;

            // The environment variables override discovery; the manifest CLSID is tried first and
            // the ProgID is the fallback.
            string cClsid  = Environment.GetEnvironmentVariable("FOXCLI_CLSID");
            if (String.IsNullOrEmpty(cClsid)) {
                cClsid = ComDiscovery.ReadClsidFromManifest(cExePath + ".manifest");
            }

            string cProgId = Environment.GetEnvironmentVariable("FOXCLI_PROGID");
            if (String.IsNullOrEmpty(cProgId)) {
                cProgId = Compartido.ProgIdDe(cCli);
            }

            if (!String.IsNullOrEmpty(cClsid)) {
                // The CLSID string must be a valid GUID here, or the Guid constructor throws.
                oType = Type.GetTypeFromCLSID(new Guid(cClsid), false);
            }
            if (oType == null) {
                oType = Type.GetTypeFromProgID(cProgId, false);
            }
            if (oType == null) {
                return new Despacho(EXIT_NO_COMPONENT, "component",
                    new [] { Msg.T("com_not_found", cProgId),
                             Msg.T("com_not_found_hint") }, null);
            }

            try {
                oVfp = Activator.CreateInstance(oType);
            } catch (Exception loEx) {
                // Both outs are cleared on failure so callers never hold a half-activated
                // component.
                oType = null;
                oVfp  = null;
                return new Despacho(EXIT_NO_COMPONENT, "component", new [] {
                    Msg.T("com_no_activate", cProgId),
                    loEx.Message,
                    Msg.T("com_no_activate_hint") }, null);
            }
            return null;
        }

        // Despacha el comando sobre un componente ya activado y devuelve el
        // resultado ya clasificado: Code listo para devolver, o Kind de error con
        // sus Messages.
        internal static Despacho Ejecutar(Type oType, object oVfp, CommandSchema oSchema,
                                          ConsoleBridge oCon, ArgsBridge oArgs)
        {
            try {
                object oResult = Dispatch(oType, oVfp, oSchema, oCon, oArgs);
                // Only a successful dispatch reaches ToExitCode, so cancellation is checked just
                // on this path.
                return new Despacho(ToExitCode(oResult, oCon), "", new string[0], oResult);
            } catch (TargetInvocationException loOuter) {
                // Reflection wraps errors raised inside the component, so the inner exception
                // carries the real message.
                return ErrorVfp(loOuter.InnerException);
            } catch (SinDespachoException loEx) {
                return new Despacho(EXIT_USAGE, "usage", new [] { loEx.Message }, null);
            } catch (COMException loCom) {
                return ErrorVfp(loCom);
            } catch (Exception loEx) {
                return new Despacho(EXIT_HOST_ERROR, "host", new [] { loEx.Message }, null);
            }
        }

        private static Despacho ErrorVfp(Exception loEx)
        {
            string cMensaje = loEx != null ? loEx.Message : Msg.T("unknown_error");
            return new Despacho(EXIT_COMMAND, "command", new [] { Msg.T("vfp_error", cMensaje) }, null);
        }

        // Elige el punto de entrada: si el comando está firmado en el esquema,
        // despacha por su método; si no, por Run(oCon, oArgs).
        // Los errores VFP suben sin capturar como TargetInvocationException.
        internal static object Dispatch(Type oType, object oVfp, CommandSchema oSchema,
                                        ConsoleBridge oCon, ArgsBridge oArgs)
        {
            CommandSpec loCommand = null;
            if (oArgs.IsSchemaDriven()) {
                loCommand = oSchema.FindCommand(oArgs.MatchedCommand());
            }

            // oCon y oArgs viajan siempre, se haya podido declarar o no el esquema.
            TrySetProperty(oType, oVfp, "oCon",  oCon);
            TrySetProperty(oType, oVfp, "oArgs", oArgs);

            // A command not found in the schema, or found but unsigned, falls back to the generic
            // Run entry point.
            if (loCommand == null || !loCommand.IsSigned) {
                try {
                    return oType.InvokeMember("Run", BindingFlags.InvokeMethod, null, oVfp,
                                              new object[] { oCon, oArgs });
                } catch (COMException loEx) {
                    // Only a missing Run becomes a usage error; any other COM failure is rethrown
                    // unchanged.
                    if (loEx.ErrorCode == DISP_E_UNKNOWNNAME) {
                        throw new SinDespachoException(Msg.T("no_dispatch"));
                    }
                    throw;
                }
            }

            // A logical result is mapped to its exit code by ToExitCode, as Run's is.
            return oType.InvokeMember(loCommand.Method, BindingFlags.InvokeMethod, null,
                                      oVfp, oArgs.SignatureValues(loCommand));
        }

        private static void TrySetProperty(Type oType, object oVfp, string cName, object oValue)
        {
            try {
                // Failures are ignored because a component may not declare these properties; Run
                // still receives them as arguments.
                oType.InvokeMember(cName, BindingFlags.SetProperty, null, oVfp, new object[] { oValue });
            } catch { }
        }

        internal static int ToExitCode(object oResult, ConsoleBridge oCon)
        {
            // The value set through SetExitCode is used only when the result is null or not
            // convertible to an integer.
            int nCode = oCon.GetExitCode();
            if (oResult != null) {
                // Any convertible result wins, e.g. a returned 3 overrides an exit code set
                // earlier; a logical one, from Run or a signed method, maps .T. to 0 and .F. to 1.
                try { nCode = oResult is bool ? ((bool)oResult ? 0 : 1) : Convert.ToInt32(oResult); } catch { }
            }
            // Un comando interrumpido con Ctrl+C no debe volver como éxito aunque devuelva 0.
            if (nCode == 0 && oCon.IsCancelled()) {
                return EXIT_CANCELLED;
            }
            return nCode;
        }
    }

    internal class SinDespachoException : Exception
    {
        public SinDespachoException(string cMsg) : base(cMsg) { }
    }
}
