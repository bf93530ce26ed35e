/*
 * Puts request and response handling around an IUserProfilePersistence for login, listing and
 * selecting users, saving users, changing passwords, password reset tokens, deletion, duplicate
 * login checks and clearing lockouts. Each public method throws ArgumentNullException for a null
 * request. Inside a try block, exceptions from persistence become error messages on the returned
 * response and are not rethrown. The options from the constructor decide whether login uses
 * lockout settings and whether passwords are checked for complexity. A reset runs through
 * RequestPasswordResetToken, then VerifyResetToken if wanted, then ProcessPasswordReset, and the
 * last two accept a token for 20 minutes after its DateAdded.
 */
using System;
using System.Collections.Generic;
using CysaRio.Helpers.PortalLogic.Entities;
using CysaRio.Helpers.PortalLogic.Enums;
using CysaRio.Helpers.PortalLogic.Services;
using CysaRio.Helpers.PortalLogic.Services.Requests;
using CysaRio.Helpers.PortalLogic.Services.Responses;
using CysaRio.Helpers.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using CysaRio.Helpers.PortalLogic.Options;
using CysaRio.Helpers.PortalLogic.Persistence;

namespace CysaRio.Helpers.PortalLogic.Services;
/// <summary>
///
/// </summary>
public class UserProfileService : IUserProfileService
{
    /// <summary>
    ///
    /// </summary>
    protected IUserProfilePersistence Persistence;
    /// <summary>
    ///
    /// </summary>
    protected readonly ILogger<IUserProfileService> Logger;
    /// <summary>
    /// The options value is taken once in the constructor, so every call on this instance uses that
    /// same snapshot.
    /// </summary>
    private readonly PortalLogicOptions Options;
    /// <summary>
    ///
    /// </summary>
    /// <param name="logger"></param>
    /// <param name="options"></param>
    /// <param name="persistence"></param>
    public UserProfileService(ILogger<IUserProfileService> logger, IOptions<PortalLogicOptions> options, IUserProfilePersistence persistence)
    {
        Persistence = persistence;
        Logger = logger;
        Options = options.Value;
    }
    /// <summary>
    ///
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public virtual ServiceResponse<LoginResponseData> Login(ServiceRequest<LoginRequestData> request)
    {
        if (null == request)
        { throw new ArgumentNullException(nameof(request)); }
        var serviceResponse = new ServiceResponse<LoginResponseData>(new LoginResponseData());
        // The submitted username and password are copied into the response before any check, so
        // they are present on every path that returns it.
        serviceResponse.ResponseData.Username = request.RequestData.Username;
        serviceResponse.ResponseData.Password = request.RequestData.Password;
        try
        {
            // If either value is null or empty, the method returns an error and persistence is
            // never called.
            if (string.IsNullOrEmpty(request.RequestData.Username) || string.IsNullOrEmpty(request.RequestData.Password))
            {
                serviceResponse.AddError("User credentials missing");
                return serviceResponse;
            }
            var userName = request.RequestData.Username!;
            var password = request.RequestData.Password!;
            IApplicationUser? persistedUser = null;
            // Lockout applies only when LockoutOptions exists and Enable is true; a missing
            // LockoutOptions falls back to the plain credential lookup.
            if (Options.LockoutOptions == null || !Options.LockoutOptions.Enable)
            {
                persistedUser = Persistence.SelectUserByCredentials(userName, password);
            }
            else
            {
                var lockoutPeriod = Options.LockoutOptions.LockoutPeriod;
                var pollingInterval = Options.LockoutOptions.PollingInterval;
                var maxFailedAttempts = Options.LockoutOptions.MaxFailedAttempts;
                // The period, attempt limit and polling interval are passed through unchanged, and
                // persistence decides how they are applied.
                persistedUser = Persistence.SelectUserByCredentials(userName, password, lockoutPeriod, maxFailedAttempts, pollingInterval);
            }
            // A null user, meaning no match, is not treated as an error: the response has no
            // errors and User stays null, so callers must check User and not only the error list.
            // A disabled user gets an error, and User is never set.
            if (persistedUser != null)
            {
                if (!persistedUser.IsEnabled)
                {
                    serviceResponse.AddError("Account not enabled.");
                    return serviceResponse;
                }
            }
            serviceResponse.ResponseData.User = persistedUser;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            serviceResponse.AddError(ex.Message);
        }
        return serviceResponse;
    }
    /// <summary>
    ///
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public virtual ServiceResponse<ListAppUsersResponse> ListApplicationUsers(ServiceRequest<ListAppUsersRequest> request)
    {
        if (null == request)
        { throw new ArgumentNullException(nameof(request)); }
        var serviceResponse = new ServiceResponse<ListAppUsersResponse>(new ListAppUsersResponse());
        try
        {
            serviceResponse.ResponseData.PageSize = request.RequestData.PageSize;
            serviceResponse.ResponseData.Page = request.RequestData.Page;
            serviceResponse.ResponseData.ClientId = request.RequestData.ClientId;
            // These defaults remain if persistence returns null, so an empty result reads as one
            // page with zero rows.
            serviceResponse.ResponseData.PageCount = 1;
            serviceResponse.ResponseData.RowCount = 0;
            var users = Persistence.PageApplicationUsers(request.RequestData.ClientId, request.RequestData.Page, request.RequestData.PageSize, request.RequestData.IsAdmin, request.RequestData.SortBy);
            if (users != null)
            {
                serviceResponse.ResponseData.PageCount = users.PageCount;
                serviceResponse.ResponseData.RowCount = users.RecordCount;
                // Users starts as an empty list and is only added to, so a null or empty page
                // leaves it empty and never null.
                if (!users.List.IsNullOrEmpty())
                {
                    serviceResponse.ResponseData.Users.AddRange(users.List);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            serviceResponse.AddError(ex.Message);
        }
        return serviceResponse;
    }

    /// <summary>
    ///
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public virtual ServiceResponse<IApplicationUser> SelectApplicationUsers(ServiceRequest<SelectAppUserRequest> request)
    {
        if (null == request)
        { throw new ArgumentNullException(nameof(request)); }
        var serviceResponse = new ServiceResponse<IApplicationUser>();
        try
        {
            var login = request.RequestData.Login;
            // A positive AppUserId takes priority; with an ID of 0 and a Login of x, the lookup
            // goes by login, and a null login is passed as an empty string.
            var user = request.RequestData.AppUserId > 0
                ? Persistence.SelectUserById(request.RequestData.AppUserId)
                : Persistence.SelectUserByLoginName(login ?? string.Empty);
            // When no user is found, ResponseData keeps its default and no error is added, so not
            // found looks like success apart from the missing data.
            if (user != null)
            {
                serviceResponse.ResponseData = user;
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            serviceResponse.AddError(ex.Message);
        }
        return serviceResponse;
    }
    /// <summary>
    ///
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public virtual ServiceResponse<int> GetUserCount(ServiceRequest<int> request)
    {
        if (null == request)
        { throw new ArgumentNullException(nameof(request)); }
        var serviceResponse = new ServiceResponse<int>();
        try
        {
            // The request value is passed straight to UserCount, and persistence decides what it
            // means.
            serviceResponse.ResponseData = Persistence.UserCount(request.RequestData);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            serviceResponse.AddError(ex.Message);
        }
        return serviceResponse;
    }
    /// <summary>
    ///
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public virtual ServiceResponse<IApplicationUser> SaveApplicationUser(ServiceRequest<IApplicationUser> request)
    {
        if (null == request)
        { throw new ArgumentNullException(nameof(request)); }

        var user = request.RequestData;

        var serviceResponse = new ServiceResponse<IApplicationUser>();
        try
        {
            // Complexity is checked only when UserId is 0, so saves of existing users skip the
            // rule even when they carry a password.
            if (user.UserId == 0)
            {
                if (Options.PasswordComplexity?.Enabled ?? false)
                {
                    var checker = new PasswordComplexityChecker(Options.PasswordComplexity!);
                    if (!checker.CheckPassword(user.Password))
                    {
                        serviceResponse.AddError("Password does not satisfy password complexity rules.");
                        return serviceResponse;
                    }
                }
            }
            Persistence.SaveUser(user);
            serviceResponse.ResponseData = user;
        }
        catch (DuplicateCredentialsException)
        {
            serviceResponse.AddError("Duplicate user was detected");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            serviceResponse.AddError(ex.Message);
        }
        return serviceResponse;
    }
    /// <summary>
    ///
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public virtual ServiceResponse<bool> UpdateUserPassword(ServiceRequest<ChangePasswordRequest> request)
    {
        if (null == request)
        { throw new ArgumentNullException(nameof(request)); }
        var serviceResponse = new ServiceResponse<bool>();
        // The request is refused only when both identifiers are missing. These checks run outside
        // the try block and return errors without touching persistence.
        if (string.IsNullOrEmpty(request.RequestData.Username) && request.RequestData.ApplicationUserId < 1)
        {
            serviceResponse.AddError("Missing user identifier");
            return serviceResponse;
        }
        if (string.IsNullOrEmpty(request.RequestData.Password))
        {
            serviceResponse.AddError("Missing required password");
            return serviceResponse;
        }
        try
        {
            var password = request.RequestData.Password!;
            var userId = request.RequestData.ApplicationUserId;
            // Username can still be null here when only an ID was given. It is used only when the
            // ID is not positive, and then the check above has already shown it is non-empty.
            var userName = request.RequestData.Username!;
            var forceReset = request.RequestData.ForceReset;
            if (Options.PasswordComplexity?.Enabled ?? false)
            {
                var checker = new PasswordComplexityChecker(Options.PasswordComplexity!);
                if (!checker.CheckPassword(password))
                {
                    serviceResponse.AddError("Password does not satisfy password complexity rules.");
                    return serviceResponse;
                }

            }
            // When both are present the ID wins; for example, ID 7 with a username updates user 7
            // by ID and the name is ignored.
            if (userId > 0)
            {
                Persistence.UpdateUserPassword(password, userId, forceReset);
            }
            else
            {
                Persistence.UpdateUserPassword(password, userName, forceReset);
            }
            // True is set only after the update call returns without throwing; every error path
            // leaves the default false.
            serviceResponse.ResponseData = true;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            serviceResponse.AddError(ex.Message);
        }
        return serviceResponse;
    }
    /// <summary>
    ///
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public virtual ServiceResponse<PasswordResetTokenResponse> RequestPasswordResetToken(ServiceRequest<PasswordResetTokenRequest> request)
    {
        if (null == request)
        { throw new ArgumentNullException(nameof(request)); }
        var serviceResponse = new ServiceResponse<PasswordResetTokenResponse>(new PasswordResetTokenResponse());
        try
        {
            // Username and address are passed as given, even when null, and a null token from
            // persistence is returned without an error.
            var passwordToken = Persistence.RequestPasswordToken(request.RequestData.Username, request.RequestData.RemoteAddress);
            serviceResponse.ResponseData.Token = passwordToken;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            serviceResponse.AddError(ex.Message);
        }
        return serviceResponse;
    }
    /// <summary>
    ///
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public virtual ServiceResponse<VerifyTokenResponse> VerifyResetToken(ServiceRequest<VerifyTokenRequest> request)
    {
        if( null == request) { throw new ArgumentNullException(nameof(request)); }
        var serviceResponse = new ServiceResponse<VerifyTokenResponse>(new VerifyTokenResponse());
        try
        {
            var token = Persistence.SelectPasswordToken(request.RequestData.Token);
            if (token == null)
            {
                serviceResponse.ResponseData.ResponseStatus = VerifyTokenResponseStatus.Failure;
            }
            else
            {
                // determine if token has not expired yet
                var now = DateTimeOffset.Now;
                // A token added at 10:00 gives Success up to and including 10:20, because the
                // comparison is strictly greater, and Expired after that; a token that isn't found
                // gives Failure.
                if (now > token.DateAdded.ToUniversalTime().AddMinutes(20))
                {
                    serviceResponse.ResponseData.ResponseStatus = VerifyTokenResponseStatus.Expired;
                }
                else
                {
                    serviceResponse.ResponseData.ResponseStatus = VerifyTokenResponseStatus.Success;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            serviceResponse.AddError(ex.Message);
        }
        return serviceResponse;
    }
    /// <summary>
    /// 
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public virtual ServiceResponse<bool> ProcessPasswordReset(ServiceRequest<ResetPasswordRequest> request)
    {
        if (null == request)
        { throw new ArgumentNullException(nameof(request)); }
        var serviceResponse = new ServiceResponse<bool>();
        try
        {
            // The token must exist and be within the 20 minutes VerifyResetToken allows, and its
            // user must exist.
            var passwordResetToken = Persistence.SelectPasswordToken(request.RequestData.Token);
            // The comparison matches VerifyResetToken, so a token exactly 20 minutes old is still
            // accepted here.
            if (passwordResetToken == null || DateTimeOffset.Now > passwordResetToken.DateAdded.ToUniversalTime().AddMinutes(20))
            {
                serviceResponse.AddError("Unable to verify request token.");
                serviceResponse.ResponseData = false;
                return serviceResponse;
            }
            // A missing or expired token and a missing user give the same message, so the reply
            // does not tell which one failed.
            var applicationUser = Persistence.SelectUserByLoginName(passwordResetToken.Username);
            if (applicationUser == null)
            {
                serviceResponse.AddError("Unable to verify request token.");
                serviceResponse.ResponseData = false;
                return serviceResponse;
            }
            // Complexity is checked only after the token and user pass, so a bad token is never
            // answered with a complexity message.
            if (Options.PasswordComplexity?.Enabled ?? false)
            {
                var checker = new PasswordComplexityChecker(Options.PasswordComplexity!);
                if (!checker.CheckPassword(request.RequestData.Password))
                {
                    serviceResponse.AddError("Password does not satisfy password complexity rules.");
                    // False is set on each failure path even though it is the default, so every
                    // early return states the result explicitly.
                    serviceResponse.ResponseData = false;
                    return serviceResponse;
                }

            }
            // The password is changed before the token is processed; if ProcessPasswordToken
            // throws, the new password is already stored while the response reports false with the
            // error.
            Persistence.UpdateUserPassword(request.RequestData.Password, applicationUser.UserId, request.RequestData.RequireReset);
            // The token is passed to ProcessPasswordToken with the caller's address only after a
            // successful password update.
            Persistence.ProcessPasswordToken(request.RequestData.Token, request.RequestData.RemoteAddress);
            serviceResponse.ResponseData = true;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            serviceResponse.ResponseData = false;
            serviceResponse.AddError(ex.Message);
        }
        return serviceResponse;
    }
    /// <summary>
    ///
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public ServiceResponse DeleteUser(ServiceRequest<int> request)
    {
        if (null == request)
        { throw new ArgumentNullException(nameof(request)); }
        // IDs below 1 throw before persistence is reached, unlike most input problems in this
        // class, which come back as response errors.
        if (request.RequestData < 1)
        { throw new ArgumentOutOfRangeException(nameof(request)); }
        var serviceResponse = new ServiceResponse();
        try
        {
            Persistence.DeleteUser(request.RequestData);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            serviceResponse.AddError(ex.Message);
        }
        return serviceResponse;
    }
    /// <summary>
    ///
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public ServiceResponse<CheckForDuplicateLoginResponse> CheckForDuplicateLogin(ServiceRequest<CheckForDuplicateLoginRequest> request)
    {
        if (null == request)
        { throw new ArgumentNullException(nameof(request)); }
        // A blank or whitespace login throws outside the try block, so the caller gets an
        // exception and no response.
        if (string.IsNullOrWhiteSpace(request.RequestData.Login))
        { throw new ArgumentNullException(nameof(request.RequestData.Login)); }
        var serviceResponse = new ServiceResponse<CheckForDuplicateLoginResponse>(new CheckForDuplicateLoginResponse());
        try
        {
            serviceResponse.ResponseData.Login = request.RequestData.Login;
            serviceResponse.ResponseData.UserId = request.RequestData.UserId;
            var duplicateFound = Persistence.CheckForDuplicateLogin(loginName: request.RequestData.Login, userId: request.RequestData.UserId);
            // Persistence returns a user ID, and any positive value means the login exists; zero
            // or less leaves DuplicateFound false.
            if (duplicateFound > 0)
            {
                // A null UserId counts as 0. For UserId 5, a match on 5 is the same user and not a
                // duplicate, while a match on 7 sets DuplicateFound and replaces the response
                // UserId with 7.
                if (duplicateFound == request.RequestData.UserId.GetValueOrDefault())
                { // the duplicate login was found for the same identifier
                    serviceResponse.ResponseData.DuplicateFound = false;
                }
                else
                {
                    serviceResponse.ResponseData.DuplicateFound = true;
                    serviceResponse.ResponseData.UserId = duplicateFound;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            serviceResponse.AddError(ex.Message);
        }
        return serviceResponse;
    }

    /// <summary>
    ///
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public ServiceResponse ClearLockout(ServiceRequest<int> request)
    {
        if (null == request)
        { throw new ArgumentNullException(nameof(request)); }
        // IDs below 1 throw before persistence is reached, as in DeleteUser.
        if (request.RequestData < 1)
        { throw new ArgumentOutOfRangeException(nameof(request.RequestData)); }
        var serviceResponse = new ServiceResponse();
        try
        {
            Persistence.ClearLockout(request.RequestData);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            serviceResponse.AddError(ex.Message);
        }
        return serviceResponse;
    }

}
