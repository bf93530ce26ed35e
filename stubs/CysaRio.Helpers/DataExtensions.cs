// Stand-in for the maker's CysaRio.Helpers.Data library, which no registry serves: only the members
// that CysaRio.Helpers.PortalLogic calls, written from those callers.
using System.Data;

namespace CysaRio.Helpers.Data;

/// <summary>Marks an entity that is loaded from a data row.</summary>
public interface IDbObject
{
    void Hydrate(DataRow row);
}

public static class DataExtensions
{
    /// <summary>True when the row's table has no such column or the row holds null in it.</summary>
    public static bool IsNullOrMissing(this DataRow row, string column)
    {
        return !row.Table.Columns.Contains(column) || row.IsNull(column);
    }

    public static bool IsNullOrEmpty(this DataTable? table)
    {
        return table == null || table.Rows.Count == 0;
    }
}
