/*
 * Returns a named table as a DataTable, with an overload that also takes a client id.
 */
using System.Data;

namespace CysaRio.Helpers.PortalLogic.Providers;

public interface ICatalogProvider
{
    DataTable BaseQuery(string tableName);
    DataTable BaseQuery(string tableName, int clientId);
}
