namespace CysaRio.Helpers.PortalLogic.Services.Responses;
/// <summary>
///
/// </summary>
public class CheckForDuplicateLoginResponse
{
    /// <summary>
    ///
    /// </summary>
    public string? Login { get; set; }
    /// <summary>
    ///
    /// </summary>
    public int? UserId { get; set; }
    /// <summary>
    ///
    /// </summary>
    public int? FoundId { get; set; }
    /// <summary>
    ///
    /// </summary>
    public bool DuplicateFound { get; set; }
}
