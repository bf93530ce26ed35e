using CysaRio.Helpers.PortalLogic.Enums;

namespace CysaRio.Helpers.PortalLogic.Services.Requests;
/// <summary>
///
/// </summary>
public class ListAppUsersRequest
{
    /// <summary>
    ///
    /// </summary>
    public int Page { get; set; }
    /// <summary>
    ///
    /// </summary>
    public int PageSize { get; set; }
    /// <summary>
    ///
    /// </summary>
    public int ClientId { get; set; }
    /// <summary>
    ///
    /// </summary>
    public bool IsAdmin { get; set; }
    /// <summary>
    ///
    /// </summary>
    public SortByType SortBy { get; set; }
}
