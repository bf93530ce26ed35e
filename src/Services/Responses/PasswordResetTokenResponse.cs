using CysaRio.Helpers.PortalLogic.Entities;

namespace CysaRio.Helpers.PortalLogic.Services.Responses;
/// <summary>
///
/// </summary>
public class PasswordResetTokenResponse
{
    /// <summary>
    ///
    /// </summary>
    public PasswordResetToken? Token { get; set; }
}
