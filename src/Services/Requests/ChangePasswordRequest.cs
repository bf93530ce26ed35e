namespace CysaRio.Helpers.PortalLogic.Services.Requests;
/// <summary>
///
/// </summary>
public class ChangePasswordRequest
{
    /// <summary>
    ///
    /// </summary>
    public int ApplicationUserId { get; set; }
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
    public bool ForceReset { get; set; } = false;
}
