/*
 * Maps user and password-reset rows from an IUserProfileProvider into ApplicationUser and
 * PasswordResetToken objects and keeps per-user cache entries. Lookups always query the provider
 * and build the object from the first row. Users are then cached under "User.{id}", or under the
 * email for the email lookup. SaveUser routes writes to InsertUser or UpdateUser based on UserId.
 * Updates and password changes evict cached entries before calling the provider, and failures
 * whose message mentions "unique" surface as DuplicateCredentialsException.
 */
using CysaRio.Helpers.Data;
using CysaRio.Helpers.PortalLogic.Entities;
using CysaRio.Helpers.PortalLogic.Enums;
using CysaRio.Helpers.PortalLogic.Providers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CysaRio.Helpers.PortalLogic.Persistence;

public class UserProfilePersistence : AbstractPersistence, IUserProfilePersistence
{
    protected override string CacheRegion => "User Profiles";
    protected override int DefaultCacheDuration => 5;
    protected IUserProfileProvider Provider { get; set; }

    public UserProfilePersistence(ICacheProvider cacheProvider, IUserProfileProvider provider) : base(cacheProvider)
    {
        Provider = provider;
    }

    /// <summary>
    /// Copies each present, non-null column onto a new ApplicationUser, and absent columns leave
    /// property defaults, so partial result sets are accepted. The RoleId column feeds Role, and
    /// Password is never read, so built users carry a null password.
    /// </summary>
    public virtual IApplicationUser BuildUserProfile(DataRow row)
    {
        var item = new ApplicationUser();
        if (!row.IsNullOrMissing("UserId"))
        {
            item.UserId = row.Field<int>("UserId");
        }
        if (!row.IsNullOrMissing("DisplayName"))
        {
            item.DisplayName= row.Field<string>("DisplayName");
        }
        if (!row.IsNullOrMissing("Email"))
        {
            item.Email = row.Field<string>("Email");
        }
        if (!row.IsNullOrMissing("IsEnabled"))
        {
            item.IsEnabled = row.Field<bool>("IsEnabled");
        }
        if (!row.IsNullOrMissing("ClientId"))
        {
            item.ClientId = row.Field<int>("ClientId");
        }
        if (!row.IsNullOrMissing("ContactId"))
        {
            item.ContactId = row.Field<int>("ContactId");
        }
        if (!row.IsNullOrMissing("RoleId"))
        {
            item.Role= row.Field<int>("RoleId");
        }
        if (!row.IsNullOrMissing("IsDeleted"))
        {
            item.IsDeleted = row.Field<bool>("IsDeleted");
        }
        if (!row.IsNullOrMissing("TwoFactorEnabled"))
        {
            item.TwoFactorEnabled = row.Field<bool>("TwoFactorEnabled");
        }
        if (!row.IsNullOrMissing("CellPhone"))
        {
            item.CellPhone = row.Field<string>("CellPhone");
        }
        if (!row.IsNullOrMissing("LastLogin"))
        {
            item.LastLogin = row.Field<DateTimeOffset?>("LastLogin");
        }
        if (!row.IsNullOrMissing("DateAdded"))
        {
            item.DateAdded = row.Field<DateTimeOffset>("DateAdded");
        }
        if (!row.IsNullOrMissing("LastModified"))
        {
            item.LastModified= row.Field<DateTimeOffset>("LastModified");
        }
        if (!row.IsNullOrMissing("Login"))
        {
            item.Login = row.Field<string>("Login");
        }
        if (!row.IsNullOrMissing("FirstName"))
        {
            item.FirstName = row.Field<string>("FirstName");
        }
        if (!row.IsNullOrMissing("LastName"))
        {
            item.LastName = row.Field<string>("LastName");
        }
        if (!row.IsNullOrMissing("ResetRequired"))
        {
            item.ResetRequired = row.Field<bool>("ResetRequired");
        }
        return item;
    }

    /// <summary>
    /// Uses the same column-by-column mapping for reset tokens. A missing Token column leaves
    /// Guid.Empty, and a missing DateProcessed leaves the default DateTimeOffset.
    /// </summary>
    public virtual PasswordResetToken BuildResetToken(DataRow row)
    {
        var item = new PasswordResetToken();
        if (!row.IsNullOrMissing("Token"))
        {
            item.Token = row.Field<Guid>("Token");
        }
        if (!row.IsNullOrMissing("Username"))
        {
            item.Username = row.Field<string>("Username");
        }
        if (!row.IsNullOrMissing("DateAdded"))
        {
            item.DateAdded = row.Field<DateTimeOffset>("DateAdded");
        }
        if (!row.IsNullOrMissing("Processed"))
        {
            item.Processed = row.Field<bool>("Processed");
        }
        if (!row.IsNullOrMissing("DateProcessed"))
        {
            item.DateProcessed = row.Field<DateTimeOffset>("DateProcessed");
        }
        if (!row.IsNullOrMissing("RequestingAddress"))
        {
            item.RequestingAddress = row.Field<string>("RequestingAddress");
        }
        if (!row.IsNullOrMissing("ProcessingAddress"))
        {
            item.ProcessingAddress = row.Field<string>("ProcessingAddress");
        }
        return item;
    }

    public virtual IApplicationUser? SelectUserById(int userId)
    {
        string key = $"User.{userId}";
        // An empty login asks the provider to select by id. The cache is written here but never
        // read, so every call reaches the provider.
        DataTable dt = Provider.SelectApplicationUser(userId, "");
        if (dt.IsNullOrEmpty())
        { 
            return null;
        }
        // Only the first row is used if the provider returns several.
        IApplicationUser item = BuildUserProfile(dt.Rows[0]);
        ToCache(key, item);
        return item;
    }

    public virtual IApplicationUser? SelectUserByLoginName(string login)
    {
        // An id of zero plus a login asks the provider to match by login. The cache key then uses
        // the id from the returned row.
        DataTable dt = Provider.SelectApplicationUser(0, login);
        if (dt.IsNullOrEmpty())
        {
            return null;
        }
        IApplicationUser item = BuildUserProfile(dt.Rows[0]);
        string key = $"User.{item.UserId}";
        ToCache(key, item);
        return item;
    }

    public virtual IApplicationUser? SelectApplicationUserByEmail(string email)
    {
        DataTable dt = Provider.SelectApplicationUserByEmail(email);
        if (dt.IsNullOrEmpty())
        {
            return null;
        }
        IApplicationUser item = BuildUserProfile(dt.Rows[0]);
        string key = "User." + item.Email;
        ToCache(key, item);
        return item;
    }

    public virtual IApplicationUser? SelectUserByLogin(string email, string password, int clientId)
    {
        // Delegates to the two-argument SelectUserByCredentials, so its empty-argument checks and
        // caching apply.
        return SelectUserByCredentials(email, password);
    }

    protected virtual int InsertUser(IApplicationUser user)
    {
        if (user == null)
        {
            throw new ArgumentNullException(nameof(user));
        }
        // Null strings are sent as empty strings, and IsEnabled and IsDeleted are not passed on
        // insert.
        int id = Provider.SaveNewApplicationUser(user.ClientId, user.ContactId, user.Role, user.Email ?? string.Empty, 
            user.Password ?? string.Empty, user.DisplayName ?? string.Empty, user.TwoFactorEnabled,
            user.CellPhone ?? string.Empty, user.Login ?? string.Empty, user.FirstName ?? string.Empty, user.LastName ?? string.Empty, user.ResetRequired);

        // A returned id of zero is treated as failure, and the exception message is just "user".
        if (id == 0)
        {
            throw new Exception(nameof(user));
        }
        // The new id is written back onto the caller's object before that object is cached under
        // "User.{id}".
        user.UserId = id;
        string key = $"User.{id}";
        ToCache(key, user);
        return id;
    }

    protected virtual void UpdateUser(IApplicationUser user)
    {
        if (user == null)
        {
            throw new ArgumentNullException(nameof(user));
        }
        // Zero and negative ids are rejected here, so a negative id routed from SaveUser still
        // throws.
        if (user.UserId <= 0)
        {
            throw new Exception("No User Id specified to update");
        }
        // ClearItem receives the key after it passes through WrapKey, while ToCache elsewhere
        // receives the bare key. The entry is evicted before the provider write.
        string key = WrapKey($"User.{user.UserId}");
        _cache.ClearItem(key);
        Provider.UpdateApplicationUser(user.UserId, user.ClientId, user.ContactId, user.Role, user.Email ?? string.Empty,
            user.IsEnabled, user.IsDeleted, user.DisplayName ?? string.Empty, user.TwoFactorEnabled,
            user.CellPhone ?? string.Empty, user.Login??string.Empty, user.FirstName ?? string.Empty, 
            user.LastName ?? string.Empty, user.ResetRequired);
    }

    public virtual int SaveUser(IApplicationUser user)
    {
        try
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }
            // An id of 0 marks a new user. Any other value, including a negative one, goes to
            // UpdateUser.
            if (user.UserId == 0)
            {
                user.UserId = InsertUser(user);
            }
            else
            {
                UpdateUser(user);
            }
            return user.UserId;
        }
        catch (Exception ex)
        {
            // Any exception whose message contains "unique" in any letter case becomes
            // DuplicateCredentialsException. Everything else is rethrown with its original stack
            // trace.
            if (ex.Message.Contains("unique", StringComparison.CurrentCultureIgnoreCase))
            {
                throw new DuplicateCredentialsException();
            }
            throw;
        }
    }

    public virtual PageSet<IApplicationUser> PageApplicationUsers(int clientId, int page, int pageSize, bool isAdmin, SortByType sortBy = SortByType.None)
    {
        // sortBy is sent as its integer value, and totalRows comes back through the out parameter.
        DataTable dt = Provider.PageApplicationUsers(page, pageSize, clientId, isAdmin, (int)sortBy, out int totalRows);
        if (dt.IsNullOrEmpty())
        {
            // Returns null rather than an empty page when the provider returns no rows.
            return null;
        }
        List<IApplicationUser> list = dt.AsEnumerable().Select(X => BuildUserProfile(X)).ToList();
        // PageCount rounds up: 45 rows at pageSize 20 gives 2.25, so 3 pages. pageSize must be
        // positive, because zero makes the quotient infinite and Convert.ToInt32 throws.
        return new PageSet<IApplicationUser>()
        {
            Page = page,
            PageSize = pageSize,
            PageCount = Convert.ToInt32(Math.Ceiling(Convert.ToDouble(totalRows) / pageSize)),
            RecordCount = totalRows,
            List = list,
        };
    }

    public virtual void UpdateUserPassword(string newPassword, int userId, bool requireReset)
    {
        // Evicts this user's cached profile before the password changes.
        string key = WrapKey($"User.{userId}");
        _cache.ClearItem(key);
        Provider.UpdateUserPassword(newPassword, userId, requireReset);
    }

    public virtual void UpdateUserPassword(string newPassword, string username, bool requireReset)
    {
        // Only a username is known here and cache keys use ids or emails, so the whole cache is
        // cleared instead of one entry.
        _cache.ClearAll();
        Provider.UpdateUserPassword(newPassword, username, requireReset);
    }

    public virtual PasswordResetToken RequestPasswordToken(string userName, string remoteAddress)
    {
        // The first returned row becomes the token, and the result is null when the provider
        // returns none.
        DataTable dt = Provider.RequestPasswordToken(userName, remoteAddress);
        if (dt.IsNullOrEmpty())
        {
            return null;
        }
        return BuildResetToken(dt.Rows[0]);
    }

    public virtual void ProcessPasswordToken(Guid token, string remoteAddres)
    {
        Provider.ProcessPasswordToken(token, remoteAddres);
    }

    public virtual PasswordResetToken? SelectPasswordToken(Guid token)
    {
        DataTable dt = Provider.SelectPasswordToken(token);
        if (dt.IsNullOrEmpty())
        {
            return null;
        }
        return BuildResetToken(dt.Rows[0]);
    }

    public virtual int UserCount(int clientId)
    {
        return Provider.GetUserCount(clientId);
    }

    public virtual void DeleteUser(int userId)
    {
        Provider.DeleteUser(userId);
    }

    public int CheckForDuplicateLogin(string loginName, int? userId)
    {
        // Returns the provider's value unchanged, and userId may be null.
        return Provider.CheckForDuplicateLogin(loginName, userId);
    }

    public IApplicationUser? SelectUserByCredentials(string login, string password)
    {
        // An empty string is rejected just like null, and both throw ArgumentNullException.
        if (string.IsNullOrEmpty(login))
            throw new ArgumentNullException(nameof(login));
        if (string.IsNullOrEmpty(password))
            throw new ArgumentNullException(nameof(password));
        DataTable dt = Provider.SelectApplicationUserByCredentials(login, password);
        if (dt.IsNullOrEmpty())
        {
            return null;
        }
        IApplicationUser item = BuildUserProfile(dt.Rows[0]);
        string key = $"User.{item.UserId}";
        ToCache(key, item);
        return item;
    }

    public IApplicationUser? SelectUserByCredentials(string login, string password, int lockoutPeriod, int maxFailedAttempts, int pollingPeriod)
    {
        if (string.IsNullOrEmpty(login))
            throw new ArgumentNullException(nameof(login));
        if (string.IsNullOrEmpty(password))
            throw new ArgumentNullException(nameof(password));
        // The lockout values are passed to the provider unchanged. This method never reads
        // LockoutOptions itself, whose defaults are 60, 5 and 15.
        DataTable dt = Provider.SelectApplicationUserByCredentialsWithLockout(login, password, lockoutPeriod, maxFailedAttempts, pollingPeriod);
        if (dt.IsNullOrEmpty())
        {
            // A null result does not say why no row came back.
            return null;
        }
        IApplicationUser item = BuildUserProfile(dt.Rows[0]);
        string key = $"User.{item.UserId}";
        ToCache(key, item);
        return item;
    }

    public void ClearLockout(int userId)
    {
        // The named argument picks which identifier the provider clears the lockout by.
        Provider.ClearLockout(userId: userId);
    }

    public void ClearLockout(string login)
    {
        Provider.ClearLockout(login: login);
    }
}

/// <summary>
/// Thrown by SaveUser in place of an exception whose message mentions "unique". It carries no
/// message or inner exception.
/// </summary>
public class DuplicateCredentialsException : Exception
{
    public DuplicateCredentialsException() : base()
    {

    }
}
