namespace CysaRio.Helpers.PortalLogic.Services.Requests;
/// <summary>
///
/// </summary>
public class LoginRequestData
{
    /// <summary>
    ///
    /// </summary>
    public string? Username { get; set; }
    /// <summary>
    ///
    /// </summary>
    public string? Password { get; set; }
}
