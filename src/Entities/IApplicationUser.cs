/*
 * Describes a portal user account as the service and persistence contracts pass it: user, client
 * and contact ids, role, login and contact fields, account flags and timestamps, all settable.
 * Among the timestamps, only LastLogin is nullable.
 */
using System;

namespace CysaRio.Helpers.PortalLogic.Entities;

public interface IApplicationUser
{
    int UserId { get; set; }
    int ClientId { get; set; }
    int ContactId { get; set; }
    int Role { get; set; }
    string? Email { get; set; }
    string? Password { get; set; }
    bool IsEnabled { get; set; }
    bool IsDeleted { get; set; }
    string? DisplayName { get; set; }
    bool TwoFactorEnabled { get; set; }
    string? CellPhone { get; set; }
    DateTimeOffset? LastLogin { get; set; }
    DateTimeOffset DateAdded { get; set; }
    DateTimeOffset LastModified { get; set; }
    string? Login { get; set; }
    string? FirstName { get; set; }
    string? LastName { get; set; }
    bool ResetRequired { get; set; }
}
