namespace CysaRio.Helpers.PortalLogic.Services.Requests;
/// <summary>
///
/// </summary>
public class CheckForDuplicateLoginRequest
{
    /// <summary>
    ///
    /// </summary>
    public string? Login { get; set; }
    /// <summary>
    ///
    /// </summary>
    public int? UserId { get; set; }
}
