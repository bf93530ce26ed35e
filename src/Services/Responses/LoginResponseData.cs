using CysaRio.Helpers.PortalLogic.Entities;

namespace CysaRio.Helpers.PortalLogic.Services.Responses;
/// <summary>
///
/// </summary>
public class LoginResponseData
{
    /// <summary>
    ///
    /// </summary>
    public string? Username { get; set; }
    /// <summary>
    ///
    /// </summary>
    public string? Password { get; set; }
    /// <summary>
    ///
    /// </summary>
    public IApplicationUser? User { get; internal set; }
}
