/*
 * Loads catalog lists from a data source and caches them by key. GetCatalog returns a cached list
 * if there is one; otherwise it calls the supplied loader, maps each row with the supplied
 * builder, and caches the finished list. BuildCatalogItem and DecorateCatalogObject handle the
 * mapping of a single row: one sets the id from a named column, the other copies the shared
 * optional columns onto the item.
 */
using CysaRio.Helpers.PortalLogic.Catalogs;
using CysaRio.Helpers.PortalLogic.Providers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using CysaRio.Helpers.Data;

namespace CysaRio.Helpers.PortalLogic.Persistence
{
    public class CatalogPersistence : AbstractPersistence, ICatalogPersistence
    {
        private ICatalogProvider CatalogProvider;
        protected override int DefaultCacheDuration => 30;
        protected override string CacheRegion => "{65B71252-4AAF-4CF5-A580-33C693B555E9}";

        public CatalogPersistence(ICacheProvider cacheProvider,
                                ICatalogProvider catalogProvider)
                    : base(cacheProvider) 
            {
            CatalogProvider = catalogProvider;
        }

        public List<T> GetCatalog<T>(Func<DataTable> layerMethod, Func<DataRow, T> builderMethod, string key) where T : ICatalogItem
        {
            // On a cache hit, the stored list is returned and layerMethod is never called.
            List<T>  items = FromCache<List<T>>(key);
            if (items != null)
            {
                return items;
            }

            DataTable table = layerMethod.Invoke();
            // A null or empty table returns null rather than an empty list, and nothing is cached,
            // so every call queries the source again.
            if (table.IsNullOrEmpty())
            {
                return null;
            }

            // ToList builds the list right away, so the cache holds finished items rather than a
            // deferred query.
            items = table.AsEnumerable()
                            .Select(row => builderMethod.Invoke(row))
                            .ToList();
            ToCache(key, items);
            return items; 
        }

        /// <summary>
        /// Columns that are absent or null are skipped and leave the item's values unchanged; a
        /// column whose type differs from the one requested makes Field&lt;T&gt; throw.
        /// </summary>
        protected static void DecorateCatalogObject(ICatalogItem item, DataRow row)
        {
            // add catalog specfic properties
            if (!row.IsNullOrMissing("Description"))
            {
                item.Description= row.Field<string>("Description");
            }

            if (!row.IsNullOrMissing("Code"))
            {
                item.Code = row.Field<string>("Code");
            }

            if (!row.IsNullOrMissing("DateAdded"))
            {
                item.DateAdded = row.Field<DateTimeOffset>("DateAdded");
            }
            if (!row.IsNullOrMissing("LastModified"))
            {
                item.LastModified = row.Field<DateTimeOffset>("LastModified");
            }

            if (!row.IsNullOrMissing("IsDeleted"))
            {
                item.IsDeleted = row.Field<bool>("IsDeleted");
            }

        }

        public virtual CatalogItem BuildCatalogItem(DataRow row, string primaryKey)
        {
            CatalogItem item = new CatalogItem();

            // If the key column is absent or null, CatalogId keeps its default value.
            if (!row.IsNullOrMissing(primaryKey))
            {
                item.CatalogId = row.Field<Int32>(primaryKey);
            }
            DecorateCatalogObject(item, row);

            return item;
        }
    }
}
