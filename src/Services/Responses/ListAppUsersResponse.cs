using CysaRio.Helpers.PortalLogic.Entities;

namespace CysaRio.Helpers.PortalLogic.Services.Responses;
/// <summary>
///
/// </summary>
public class ListAppUsersResponse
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
    public int RowCount { get; set; }
    /// <summary>
    ///
    /// </summary>
    public int PageCount { get; set; }
    /// <summary>
    ///
    /// </summary>
    public int ClientId { get; set; }
    /// <summary>
    ///
    /// </summary>
    public List<IApplicationUser> Users { get; set; } = new List<IApplicationUser>();
}
