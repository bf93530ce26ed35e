namespace CysaRio.Helpers.PortalLogic.Services.Requests;
/// <summary>
///
/// </summary>
public class VerifyTokenRequest
{
    /// <summary>
    ///
    /// </summary>
    public Guid Token { get; set; }
    /// <summary>
    /// Maintained for backwards compatibility 
    /// </summary>
    public string? Username { get; set; }
    /// <summary>
    ///
    /// </summary>
    public string? RemoteAddress { get; set; }
}
