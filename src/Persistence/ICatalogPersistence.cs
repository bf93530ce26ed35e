/*
 * Builds a catalog list from a DataTable-returning call and a per-row mapper, identified by a key.
 */
using System.Data;
using CysaRio.Helpers.PortalLogic.Catalogs;

namespace CysaRio.Helpers.PortalLogic.Persistence
{
    public interface ICatalogPersistence
    {
        List<T> GetCatalog<T>(Func<DataTable> layerMethod, Func<DataRow, T> builderMethod, string key) where T : ICatalogItem;
    }
}
