using System;

namespace CysaRio.Helpers.PortalLogic.Services.Requests;
/// <summary>
///
/// </summary>
public class SelectAppUserRequest
{
    /// <summary>
    ///
    /// </summary>
    public int AppUserId { get; set; }
    /// <summary>
    /// We no longer care about the IsAdmin flag
    /// </summary>
    [Obsolete("We no longer care about the IsAdmin flag", false)]
    public bool IsAdmin { get; set; }
    /// <summary>
    /// We no longer care about the ClientId flag
    /// </summary>
    [Obsolete("We no longer care about the ClientId flag", false)]
    public int ClientId { get; set; }
    /// <summary>
    ///
    /// </summary>
    public string? Login { get; set; }
}
