namespace CysaRio.Helpers.PortalLogic.Enums;

/// <summary>
/// Role claims hold the numeric value of a member, as ClaimsPrincipleHelper.IsInRole compares it.
/// </summary>
public enum ApplicationRole
{
    Administrator = 1,
    User = 2,
}
