/*
 * Catalog entry that adds a catalog id, description and code to the shared database-object fields.
 */
using CysaRio.Helpers.PortalLogic.Entities;

namespace CysaRio.Helpers.PortalLogic.Catalogs
{
    public class CatalogItem : AbstractDbObject, ICatalogItem
    {
        public int CatalogId { get; set; }
        public string Description { get; set; }
        public string Code { get; set; }
    }
}
