/*
 * Loads catalog lists through a caller-supplied data-layer delegate and turns each DataRow into an
 * ICatalogItem with a caller-supplied builder. The finished list is kept in the cache that
 * AbstractPersistence wraps under this class's region. The builders below fill CatalogId from a
 * named key column and then copy the shared catalog columns, so they can serve as builderMethod.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CysaRio.Helpers.Data;
using CysaRio.Helpers.PortalLogic.Providers;
using System.Data;
using CysaRio.Helpers.PortalLogic.Catalogs;

namespace CysaRio.Helpers.PortalLogic.Persistence
{
    public abstract class AbstractCatalogPersistence : AbstractPersistence, ICatalogPersistence
    {
        protected abstract override int DefaultCacheDuration { get; }
        protected ICatalogProvider CatalogProvider;
        protected abstract override string CacheRegion { get; }

        public AbstractCatalogPersistence(ICacheProvider cacheProvider, ICatalogProvider catalogProvider)
            : base(cacheProvider)
        {
            CatalogProvider = catalogProvider;
        }

        /// <summary>
        /// The cache is checked first, so layerMethod runs only on a miss or when BypassCache is
        /// set. A null or empty table returns null and caches nothing, so the next call queries
        /// again.
        /// </summary>
        public List<T> GetCatalog<T>(Func<DataTable> layerMethod, Func<DataRow, T> builderMethod, string key) where T : ICatalogItem
        {
            List<T> cached = FromCache<List<T>>(key);

            if (cached != null)
                return cached;

            DataTable raw = layerMethod.Invoke();

            if (raw.IsNullOrEmpty())
                return null;

            cached = raw.AsEnumerable()
                .Select(row => builderMethod.Invoke(row))
                .ToList();

            ToCache(key, cached);

            return cached;
        }

        /// <summary>
        /// Each column is copied only when it is present and non-null, so rows from narrower
        /// queries leave the item's existing values untouched.
        /// </summary>
        public static void DecorateCatalogObject(ICatalogItem item, DataRow row)
        {
            if (!row.IsNullOrMissing("Description"))
                item.Description = row.Field<string>("Description");

            if (!row.IsNullOrMissing("Code"))
                item.Code = row.Field<string>("Code");

            if (!row.IsNullOrMissing("DateAdded"))
                item.DateAdded = row.Field<DateTimeOffset>("DateAdded");

            if (!row.IsNullOrMissing("LastModified"))
                item.LastModified = row.Field<DateTimeOffset>("LastModified");

            if (!row.IsNullOrMissing("IsDeleted"))
                item.IsDeleted = row.Field<bool>("IsDeleted");
        }

        public virtual CatalogItem BuildCatalogItem(DataRow row, string primaryKey)
        {
            CatalogItem item = new CatalogItem();

            if (!row.IsNullOrMissing(primaryKey))
                item.CatalogId = row.Field<int>(primaryKey);

            DecorateCatalogObject(item, row);

            return item;
        }

        /// <summary>
        /// This is the generic twin of the builder above, for CatalogItem subclasses that have a
        /// parameterless constructor.
        /// </summary>
        public virtual T BuildCatalogItem<T>(DataRow row, string primaryKey) where T : CatalogItem, new()
        {
            T item = new T();

            if (!row.IsNullOrMissing(primaryKey))
                item.CatalogId = row.Field<int>(primaryKey);

            DecorateCatalogObject(item, row);

            return item;
        }
    }
}
