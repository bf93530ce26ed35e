namespace CysaRio.Helpers.PortalLogic.Options;

/// <summary>
/// The provider receives these values as integers. The units come from the provider, not from this
/// class.
/// </summary>
public class LockoutOptions
{
    /// <summary>
    /// Enable the lockout feature
    /// </summary>
    public bool Enable { get; set; }
    /// <summary>
    /// Period of time to check for failed attempts
    /// </summary>
    public int PollingInterval { get; set; } = 15;
    /// <summary>
    /// Period of time for which to lock an account
    /// </summary>
    public int LockoutPeriod { get; set; } = 60;
    /// <summary>
    /// Maximum number of failed attempts before locking an account
    /// </summary>
    public int MaxFailedAttempts { get; set; } = 5;
}
