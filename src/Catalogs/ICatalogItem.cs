namespace CysaRio.Helpers.PortalLogic.Catalogs
{
    /// <summary>
    /// The columns DecorateCatalogObject copies onto any catalog item.
    /// </summary>
    public interface ICatalogItem
    {
        string Description { get; set; }
        string Code { get; set; }
        DateTimeOffset DateAdded { get; set; }
        DateTimeOffset LastModified { get; set; }
        bool IsDeleted { get; set; }
    }
}
