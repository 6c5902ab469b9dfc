/*
 * Wraps one SqliteCommand created on the given connection and optional transaction, and binds
 * positional values to parameters named $1, $2 and so on before each execution. Run, Scalar and
 * Reader each bind first and then execute, so one instance can be run again with new values.
 */
using Microsoft.Data.Sqlite;

namespace VfpDocs;

/// <summary>Comodin para enlazar parametros por posicion: $1, $2, $3.</summary>
public class Sql
{
    private SqliteCommand _cmd;

    public Sql(SqliteConnection con, SqliteTransaction? tx, string texto)
    {
        _cmd = con.CreateCommand();
        _cmd.Transaction = tx;
        _cmd.CommandText = texto;
    }

    private void Bind(object?[] valores)
    {
        // Parameters are rebuilt only when the number of values changes; with the same count, the
        // existing $n parameters are reused and only their values are replaced.
        if (_cmd.Parameters.Count != valores.Length)
        {
            _cmd.Parameters.Clear();
            for (int posicion = 1; posicion <= valores.Length; posicion++)
            {
                _cmd.Parameters.Add(new SqliteParameter("$" + posicion, null));
            }
        }
        for (int i = 0; i < valores.Length; i++)
        {
            // A null value becomes DBNull so that SQLite receives NULL for it.
            _cmd.Parameters[i].Value = valores[i] ?? DBNull.Value;
        }
    }

    public int Run(params object?[] valores)
    {
        Bind(valores);
        return _cmd.ExecuteNonQuery();
    }

    public object? Scalar(params object?[] valores)
    {
        Bind(valores);
        return _cmd.ExecuteScalar();
    }

    public SqliteDataReader Reader(params object?[] valores)
    {
        Bind(valores);
        return _cmd.ExecuteReader();
    }
}
