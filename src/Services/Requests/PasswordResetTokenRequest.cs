namespace CysaRio.Helpers.PortalLogic.Services.Requests;
/// <summary>
///
/// </summary>
public class PasswordResetTokenRequest
{
    /// <summary>
    ///
    /// </summary>
    public string? Username { get; set; }
    /// <summary>
    ///
    /// </summary>
    public string? RemoteAddress { get; set; }
}
