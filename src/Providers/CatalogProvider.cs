/*
 * Reads all rows of one table in the configured schema through the SqlDataHelper base and returns
 * them as a DataTable, keeping only rows whose IsDeleted is 0 and, in one overload, one ClientId.
 * Schema and table names pass through EscapeIdentifier before being placed inside square brackets,
 * while the client ID goes in as a typed parameter. Connections are built from the stored
 * ConnectionString, and NewCommand makes sure one is stored before the base builds the command.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using CysaRio.Helpers.Data;

namespace CysaRio.Helpers.PortalLogic.Providers;
/// <summary>
///
/// </summary>
public class CatalogProvider : SqlDataHelper, ICatalogProvider
{
    /// <summary>
    ///
    /// </summary>
    public string Schema { get; set; } = "Catalogs";
    /// <summary>
    ///
    /// </summary>
    /// <param name="connectionString"></param>
    public CatalogProvider(string connectionString)
    {
        ConnectionString = connectionString;
    }
    /// <summary>
    /// 
    /// </summary>
    /// <param name="connectionString"></param>
    /// <returns></returns>
    public override SqlConnection NewConnection(string connectionString)
    {
        // This overwrites the stored connection string, so every later connection this provider
        // makes uses the new one as well.
        ConnectionString = connectionString;
        return NewConnection();
    }
    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    public override SqlConnection NewConnection()
    {
        return new SqlConnection(ConnectionString);
    }
    /// <summary>
    /// 
    /// </summary>
    /// <param name="text"></param>
    /// <param name="connection"></param>
    /// <param name="transaction"></param>
    /// <returns></returns>
    protected override SqlCommand NewCommand(string text, SqlConnection? connection, SqlTransaction? transaction)
    {
        // A connection passed in replaces the stored one; a new connection is created from
        // ConnectionString only when none is stored.
        if (connection != null)
        {
            Connection = connection;
        }
        if (Connection == null)
        {
            Connection = NewConnection();
        }
        return base.NewCommand(text, connection, transaction);
    }
    /// <summary>
    ///
    /// </summary>
    /// <param name="tableName"></param>
    /// <returns></returns>
    public DataTable BaseQuery(string tableName)
    {
        var sqlText = $"SELECT * FROM [{EscapeIdentifier(Schema)}].[{EscapeIdentifier(tableName)}] WHERE [IsDeleted] = 0;";
        using (var query = NewQuery(sqlText))
        {
            return FillTable(query);
        }
    }
    /// <summary>
    ///
    /// </summary>
    /// <param name="tableName"></param>
    /// <param name="clientId"></param>
    /// <returns></returns>
    public DataTable BaseQuery(string tableName, int clientId)
    {
        var sqlText = $"SELECT * FROM [{EscapeIdentifier(Schema)}].[{EscapeIdentifier(tableName)}] WHERE [IsDeleted] = 0 AND [ClientId] = @ClientId;";
        using (var query = NewQuery(sqlText))
        {
            AddParameter(query, "@ClientId", SqlDbType.Int, clientId);
            return FillTable(query);
        }
    }

    private static string EscapeIdentifier(string? name)
    {
        // Each closing bracket is doubled so a name cannot end the bracketed identifier early; for
        // example, a]b becomes a]]b, and a null name becomes an empty identifier.
        return (name ?? string.Empty).Replace("]", "]]");
    }
}
