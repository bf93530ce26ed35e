namespace CysaRio.Helpers.PortalLogic.Persistence;

/// <summary>
/// One page of a paged list, with the paging figures it was cut from.
/// </summary>
public class PageSet<T>
{
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int PageCount { get; set; }
    public int RecordCount { get; set; }
    public List<T> List { get; set; } = new List<T>();
}
