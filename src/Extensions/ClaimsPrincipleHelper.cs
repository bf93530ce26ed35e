/*
 * Extension methods that read numeric user and client ids from a ClaimsPrincipal's claims and
 * check roles by enum value.
 */
using CysaRio.Helpers.PortalLogic.Enums;
using System;
using System.Linq;
using System.Security.Claims;

namespace CysaRio.Helpers.PortalLogic.Extensions;

public static class ClaimsPrincipleHelper
{
    public static int UserId(this ClaimsPrincipal user)
    {
        if (user == null)
        {
            return 0;
        }
        string value = user.Claims.FirstOrDefault(claim => claim.Type == ClaimTypes.NameIdentifier)?.Value ?? "0";
        // A null principal, a missing NameIdentifier claim and a non-numeric value all yield 0.
        return int.TryParse(value, out int id) ? id : 0;
    }

    public static int ClientId(this ClaimsPrincipal user)
    {
        if (user == null)
        {
            return -1;
        }
        string value = user.Claims.FirstOrDefault(claim => claim.Type == "ClientId")?.Value ?? "-1";
        // The same fallbacks here give -1 instead of 0.
        return int.TryParse(value, out int id) ? id : -1;
    }

    public static bool IsInRole(this ClaimsPrincipal user, ApplicationRole role)
    {
        if (user == null)
        {
            return false;
        }
        // Roles are matched by the enum's numeric value as text, so a role value of 2 checks the
        // role "2".
        return user.IsInRole(((int)role).ToString());
    }
}
