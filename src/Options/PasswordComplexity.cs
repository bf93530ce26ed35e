namespace CysaRio.Helpers.PortalLogic.Options;

/// <summary>
/// Default settings require 6 characters and at least one character type.
/// </summary>
public class PasswordComplexity
{
    /// <summary>
    /// Enable password complexity checking
    /// </summary>
    public bool Enabled { get; set; }
    /// <summary>
    /// Minimum number of characters required for a password
    /// </summary>
    public int MinimumCharacters { get; set; } = 6;
    /// <summary>
    /// Require one or more lowercase characters
    /// </summary>
    public bool RequireLowercase { get; set; }
    /// <summary>
    /// Require one or more uppercase characters
    /// </summary>
    public bool RequireUppercase { get; set; }
    /// <summary>
    /// Require one or more numbers
    /// </summary>
    public bool RequireNumbers { get; set; }
    /// <summary>
    /// Require one or more special characters
    /// </summary>
    public bool RequireSpecialCharacters { get; set; }
    /// <summary>
    /// Number of character types (lowercase, uppercase, numbers, special) required
    /// </summary>
    public int RequiredCharacterTypes { get; set; } = 1;
}
