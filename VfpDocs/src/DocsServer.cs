using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Nexum.Mcp.Server;

namespace VfpDocs
{
    // The vfpdocs server: the official documentation of Visual FoxPro 9, read from its
    // Microsoft Help 1.x file (help90.chm), over the Model Context Protocol. The database is the
    // one the ingest builds.
    public static class DocsServer
    {
        public const string Name = "vfpdocs"; // the key of the receiver's .mcp.json

        // The version reported by --version and by stats. It comes from the assembly version of
        // the executable.
        public static string Version()
        {
            Version v = typeof(DocsServer).Assembly.GetName().Version;
            return v == null ? "0.0.0" : v.Major + "." + v.Minor + "." + v.Build;
        }

        // The default server, without log text: what the protocol test builds.
        public static McpServer Build() { return Build(null); }

        public static McpServer Build(ILogger log)
        {
            // With no explicit path, the database is located from the folder of the executable.
            return Build(log, DocsQuery.Locate(null, AppContext.BaseDirectory));
        }

        // The server fixed to one database: its tools answer about that database. The editions
        // advertised in the instructions are the ones this database holds.
        public static McpServer Build(ILogger log, string db)
        {
            McpServerInfo info = new McpServerInfo(Name, DocsTools.Instructions(db));
            info.Version = Version();
            // The server is built without a logger when none is given.
            McpServer servidor = log == null ? new McpServer(info) : new McpServer(info, log);
            new DocsTools(db).Register(servidor);
            RegisterResources(servidor, db);
            return servidor;
        }

        // Registers the database's resources: nothing if it has none (a database built from
        // the mandatory sources only).
        //
        // The handlers read the database when asked: the same database means the same text.
        public static void RegisterResources(McpServer servidor, string db)
        {
            // One query object serves the listing and every later read, so each handler reads the
            // same database file this server was fixed to.
            DocsQuery q = new DocsQuery(db);
            List<string[]> rs;
            try { rs = q.Resources(); }
            catch (Exception) { return; } // a database of another shape: no resources, and its tools already report why
            foreach (string[] r in rs)
            {
                string uri = r[0];
                // The fields of a resource row are used by position: 0 the URI, 2, 7 and 4 go to
                // the resource as they stand; the handler reads the text each time it is asked,
                // not once at registration.
                servidor.AddResource(new McpResource(uri, r[2], r[7], r[4], (u, ct) => Task.FromResult(q.ResourceText(u))));
            }
        }
    }

    // The server's logger that passes on only warnings and errors to the inner logger.
    // Scopes are not forwarded.
    public class WarningsLogger : ILogger
    {
        ILogger _inner;

        public WarningsLogger(ILogger inner) { _inner = inner; }

        /// <summary>
        /// Only Warning, Error and Critical pass; None is excluded even though it ranks above
        /// Critical.
        /// </summary>
        public bool IsEnabled(LogLevel nivel) { return nivel != LogLevel.None && nivel >= LogLevel.Warning; }

        /// <summary>
        /// Scopes are dropped: a null scope is returned instead of a disposable.
        /// </summary>
        public IDisposable BeginScope<TState>(TState estado) { return null; }

        public void Log<TState>(LogLevel nivel, EventId eventId, TState estado, Exception excepcion, Func<TState, Exception, string> formateador)
        {
            if (IsEnabled(nivel)) _inner.Log(nivel, eventId, estado, excepcion, formateador);
        }
    }
}
