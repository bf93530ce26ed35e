/*
 * Raw-value counterpart of IUserProfilePersistence: calls take plain column values and return
 * DataTables, scalars or nothing, so mapping rows to entities is left to the caller.
 */
using System.Data;

namespace CysaRio.Helpers.PortalLogic.Providers;

public interface IUserProfileProvider
{
    /// <summary>
    /// Creates a user from separate values and returns an int; unlike UpdateApplicationUser, it
    /// takes no user id and no enabled or deleted flags.
    /// </summary>
    int SaveNewApplicationUser(int clientId, int contactId, int roleId, string email, string password, string displayName, bool twoFactorEnabled, string cellPhone, string login, string firstName, string lastName, bool resetRequired);
    void UpdateApplicationUser(int userId, int clientId, int contactId, int roleId, string email, bool isEnabled, bool isDeleted, string displayName, bool twoFactorEnabled, string cellPhone, string login, string firstName, string lastName, bool resetRequired);
    DataTable SelectApplicationUser(int userId, string login = "");
    DataTable SelectApplicationUserByEmail(string Email);
    DataTable SelectApplicationUserByCredentials(string login, string password);
    DataTable SelectApplicationUserByCredentialsWithLockout(string login, string password, int lockoutPeriod, int maxFailedAttempts, int pollingPeriod);
    /// <summary>
    /// The page comes back as rows, with the total count returned through rowCount; sortBy is a
    /// plain int here, where the persistence contract uses SortByType.
    /// </summary>
    DataTable PageApplicationUsers(int page, int pageSize, int clientId, bool isAdmin, int sortBy, out int rowCount);
    void UpdateUserPassword(string newPassword, int userId, bool requireReset);
    void UpdateUserPassword(string newPassword, string userName, bool requireReset);
    DataTable RequestPasswordToken(string userName, string remoteAddress);
    void ProcessPasswordToken(Guid token, string remoteAddres);
    DataTable SelectPasswordToken(Guid token);
    int GetUserCount(int clientId);
    void DeleteUser(int userId);
    int CheckForDuplicateLogin(string login, int? userId);
    void ClearLockout(string? login = null, int? userId = null);
}
