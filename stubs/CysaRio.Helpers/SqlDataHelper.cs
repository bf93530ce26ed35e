// Stand-in for the maker's CysaRio.Helpers.Data library, which no registry serves: only the members
// that CysaRio.Helpers.PortalLogic calls, written from those callers.
using System.Data;
using Microsoft.Data.SqlClient;

namespace CysaRio.Helpers.Data;

/// <summary>
/// Base of the data providers: builds commands on one shared connection and runs them, opening the
/// connection when it is closed and closing it again afterwards.
/// </summary>
public class SqlDataHelper
{
    public string ConnectionString { get; set; } = string.Empty;

    public SqlConnection? Connection { get; set; }

    public virtual SqlConnection NewConnection() => new SqlConnection(ConnectionString);

    public virtual SqlConnection NewConnection(string connectionString)
    {
        ConnectionString = connectionString;
        return NewConnection();
    }

    protected virtual SqlCommand NewCommand(string text, SqlConnection? connection, SqlTransaction? transaction)
    {
        return new SqlCommand(text, connection ?? Connection, transaction);
    }

    public virtual SqlCommand NewQuery(string text)
    {
        var command = NewCommand(text, null, null);
        command.CommandType = CommandType.Text;
        return command;
    }

    public virtual SqlCommand NewSproc(string text)
    {
        var command = NewCommand(text, null, null);
        command.CommandType = CommandType.StoredProcedure;
        return command;
    }

    /// <summary>
    /// A null value is sent as DBNull, since SqlClient leaves out a parameter whose value is null.
    /// </summary>
    public SqlParameter AddParameter(SqlCommand command, string name, SqlDbType type, object? value, ParameterDirection direction = ParameterDirection.Input)
    {
        var parameter = new SqlParameter(name, type) { Value = value ?? DBNull.Value, Direction = direction };
        command.Parameters.Add(parameter);
        return parameter;
    }

    public DataTable FillTable(SqlCommand command)
    {
        var table = new DataTable();
        Run(command, () => { using var reader = command.ExecuteReader(); table.Load(reader); });
        return table;
    }

    public T ExecuteScalar<T>(SqlCommand command)
    {
        object? result = null;
        Run(command, () => result = command.ExecuteScalar());
        return result is null or DBNull ? default! : (T)Convert.ChangeType(result, typeof(T));
    }

    public int ExecuteNonQuery(SqlCommand command)
    {
        int rows = 0;
        Run(command, () => rows = command.ExecuteNonQuery());
        return rows;
    }

    private static void Run(SqlCommand command, Action action)
    {
        bool opened = command.Connection.State == ConnectionState.Closed;
        if (opened)
        {
            command.Connection.Open();
        }
        try
        {
            action();
        }
        finally
        {
            if (opened)
            {
                command.Connection.Close();
            }
        }
    }
}
