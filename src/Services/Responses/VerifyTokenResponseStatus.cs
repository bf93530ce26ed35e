/*
 * Outcome of verifying a reset token: success, failure or expiry.
 */
namespace CysaRio.Helpers.PortalLogic.Services.Responses;

public enum VerifyTokenResponseStatus
{
    Success,
    Failure,
    Expired,
}
