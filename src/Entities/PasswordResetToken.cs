/*
 * Password reset request record built from provider rows, recording who asked, when, and whether
 * and from which address it was processed.
 */
using System;

namespace CysaRio.Helpers.PortalLogic.Entities;

public class PasswordResetToken
{
    public virtual Guid Token { get; set; }
    public virtual string Username { get; set; }
    public virtual DateTimeOffset DateAdded { get; set; }
    public virtual bool Processed { get; set; }
    public virtual DateTimeOffset DateProcessed { get; set; }
    public virtual string? RequestingAddress { get; set; }
    public virtual string? ProcessingAddress { get; set; }
}
