/*
 * Groups the password complexity and lockout settings into one options object.
 */
namespace CysaRio.Helpers.PortalLogic.Options;

public class PortalLogicOptions
{
    public PasswordComplexity PasswordComplexity { get; set; }
    public LockoutOptions LockoutOptions { get; set; }
}
