/*
 * Entity-level contract between the user-profile service and storage. Users are read by id, login
 * or credentials, saved, paged, counted, checked for duplicate logins, cleared of lockout and
 * deleted, and reset tokens are issued, read and marked processed. The credential lookup has an
 * overload that also takes a lockout period, a failed-attempt limit and a polling period.
 * PageApplicationUsers uses SortByType.None unless told otherwise.
 */
using CysaRio.Helpers.PortalLogic.Entities;
using CysaRio.Helpers.PortalLogic.Enums;

namespace CysaRio.Helpers.PortalLogic.Persistence;

public interface IUserProfilePersistence
{
    IApplicationUser? SelectUserById(int userId);
    IApplicationUser? SelectUserByLoginName(string login);
    IApplicationUser? SelectUserByCredentials(string login, string password);
    IApplicationUser? SelectUserByCredentials(string login, string password, int lockoutPeriod, int maxFailedAttempts, int pollingPeriod);
    int SaveUser(IApplicationUser user);
    PageSet<IApplicationUser> PageApplicationUsers(int clientId, int page, int pageSize, bool isAdmin, SortByType sortBy = SortByType.None);
    void UpdateUserPassword(string newPassword, int userId, bool requireReset);
    void UpdateUserPassword(string newPassword, string username, bool requireReset);
    PasswordResetToken RequestPasswordToken(string userName, string remoteAddress);
    void ProcessPasswordToken(Guid token, string remoteAddres);
    PasswordResetToken? SelectPasswordToken(Guid token);
    int UserCount(int clientId);
    void DeleteUser(int userId);
    int CheckForDuplicateLogin(string loginName, int? userId);
    void ClearLockout(int userId);
}
