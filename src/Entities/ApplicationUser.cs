/*
 * User profile record whose virtual properties are filled by
 * UserProfilePersistence.BuildUserProfile and read back when a user is inserted or updated.
 */
using System;

namespace CysaRio.Helpers.PortalLogic.Entities;

public class ApplicationUser : IApplicationUser
{
    public virtual int UserId { get; set; }
    public virtual int ClientId { get; set; }
    public virtual int ContactId { get; set; }
    public virtual int Role { get; set; }
    public virtual string? Email { get; set; }
    /// <summary>
    /// BuildUserProfile never sets this, and only InsertUser sends it.
    /// </summary>
    public virtual string? Password { get; set; }
    public virtual bool IsEnabled { get; set; }
    public virtual bool IsDeleted { get; set; }
    public virtual string? DisplayName { get; set; }
    public virtual bool TwoFactorEnabled { get; set; }
    public virtual string? CellPhone { get; set; }
    /// <summary>
    /// Only LastLogin is nullable. DateAdded and LastModified stay at DateTimeOffset.MinValue when
    /// no column fills them.
    /// </summary>
    public virtual DateTimeOffset? LastLogin { get; set; }
    public virtual DateTimeOffset DateAdded { get; set; }
    public virtual DateTimeOffset LastModified { get; set; }
    public virtual string? Login { get; set; }
    public virtual string? FirstName { get; set; }
    public virtual string? LastName { get; set; }
    public virtual bool ResetRequired { get; set; }
}
