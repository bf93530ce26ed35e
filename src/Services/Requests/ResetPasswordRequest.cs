namespace CysaRio.Helpers.PortalLogic.Services.Requests;
/// <summary>
///
/// </summary>
public class ResetPasswordRequest
{
    /// <summary>
    ///
    /// </summary>
    public Guid Token { get; set; }
    /// <summary>
    ///
    /// </summary>
    public string Password { get; set; } = string.Empty;
    /// <summary>
    ///
    /// </summary>
    public string RemoteAddress { get; set; } = string.Empty;
    /// <summary>
    ///
    /// </summary>
    public bool RequireReset { get; set; } = false;
}
