namespace CysaRio.Helpers.PortalLogic.Services.Responses;
/// <summary>
///
/// </summary>
public class VerifyTokenResponse
{
    /// <summary>
    ///
    /// </summary>
    public VerifyTokenResponseStatus ResponseStatus { get; set; }
}
