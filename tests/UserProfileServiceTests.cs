/*
 * Integration tests for IUserProfileService against the shared portal database. Each test takes
 * fresh client ids or unique logins, saves its users through the fixture, and then drives one
 * service operation. The operations covered are saving, login, lockout, password complexity,
 * paging and sorting, selection, counting, password change, reset tokens, deletion and duplicate
 * checks. Tests that need non-default options build a second service from extra settings, while
 * rows are shared through the one database.
 */
using CysaRio.Helpers.PortalLogic.Entities;
using CysaRio.Helpers.PortalLogic.Enums;
using CysaRio.Helpers.PortalLogic.Services;
using CysaRio.Helpers.PortalLogic.Services.Requests;
using CysaRio.Helpers.PortalLogic.Services.Responses;
using Xunit;

namespace CysaRio.Helpers.PortalLogic.Tests;

[Collection("portal")]
public class UserProfileServiceTests(PortalFixture portal)
{
    /// <summary>
    /// xUnit makes a new class instance per test, so each test gets its own service with default
    /// settings.
    /// </summary>
    private readonly IUserProfileService service = portal.Service();

    private static ServiceRequest<T> Request<T>(T data) => new(data);

    /// <summary>
    /// Yields null whenever the login is refused. Most checks of wrong passwords, lockouts and
    /// deletions reduce to that.
    /// </summary>
    private IApplicationUser? Login(string login, string? password, IUserProfileService? through = null) =>
        (through ?? service).Login(Request(new LoginRequestData { Username = login, Password = password })).ResponseData.User;

    [Fact]
    public void SaveApplicationUser_InsertsChecksComplexityRefusesDuplicatesAndUpdates()
    {
        int client = portal.NewClientId();
        var user = portal.Save(service, client, "save.one");
        Assert.True(user.UserId > 0);

        var strict = portal.Service(("PasswordComplexity:Enabled", "true"), ("PasswordComplexity:RequiredCharacterTypes", "3"));
        // "abcdefgh" holds only lowercase letters, one character type against the required three.
        var weak = strict.SaveApplicationUser(Request<IApplicationUser>(new ApplicationUser { ClientId = client, Login = "save.weak", Password = "abcdefgh" }));
        Assert.Equal(["Password does not satisfy password complexity rules."], weak.Errors);
        // The refused user is never stored, so looking it up by login gives null.
        Assert.Null(service.SelectApplicationUsers(Request(new SelectAppUserRequest { Login = "save.weak" })).ResponseData);

        // Same client and login as save.one. The duplicate is reported even though the password
        // "x" differs.
        var duplicate = service.SaveApplicationUser(Request<IApplicationUser>(new ApplicationUser { ClientId = client, Login = "save.one", Password = "x" }));
        Assert.Equal(["Duplicate user was detected"], duplicate.Errors);

        user.DisplayName = "Renamed";
        user.IsEnabled = true;
        // The user now has a UserId, so this save updates the stored row instead of inserting a
        // new one.
        Assert.Empty(service.SaveApplicationUser(Request(user)).Errors);
        var stored = service.SelectApplicationUsers(Request(new SelectAppUserRequest { AppUserId = user.UserId })).ResponseData;
        Assert.Equal("Renamed", stored.DisplayName);
        // Only save.one exists for the client, because the weak and duplicate saves stored
        // nothing.
        Assert.Equal(1, service.GetUserCount(Request(client)).ResponseData);
    }

    [Theory]
    [InlineData("MinimumCharacters", "8", "Ab1#xyz", false)]
    [InlineData("RequiredCharacterTypes", "4", "Abcdef12", false)]
    [InlineData("RequiredCharacterTypes", "4", "Abcdef1#", true)]
    [InlineData("RequireUppercase", "true", "abcdef12", false)]
    [InlineData("RequireLowercase", "true", "ABCDEF12", false)]
    [InlineData("RequireNumbers", "true", "Abcdefgh", false)]
    [InlineData("RequireSpecialCharacters", "true", "Abcdefg1", false)]
    [InlineData("RequireSpecialCharacters", "true", "abcdef-1", true)]
    public void PasswordComplexity_AppliesEachRuleWhenChangingPasswords(string rule, string value, string password, bool accepted)
    {
        var strict = portal.Service(("PasswordComplexity:Enabled", "true"), ("PasswordComplexity:" + rule, value));
        var user = portal.Save(service, portal.NewClientId(), $"complex.{Guid.NewGuid():N}");
        var response = strict.UpdateUserPassword(Request(new ChangePasswordRequest { ApplicationUserId = user.UserId, Password = password }));
        Assert.Equal(accepted, response.ResponseData);
        // A rejected password is not stored, so logging in with it fails and the old password
        // stays in force.
        Assert.Equal(accepted, Login(user.Login!, password) != null);
    }

    [Fact]
    public void Login_ChecksPasswordCredentialsAndEnabledAccount()
    {
        int client = portal.NewClientId();
        var user = portal.Save(service, client, "login.one");
        var found = Login("login.one", "Secret#1");
        Assert.Equal(user.UserId, found!.UserId);
        // A successful login stamps LastLogin on the returned user.
        Assert.NotNull(found.LastLogin);
        // The password compare is case-sensitive, so "secret#1" does not match "Secret#1".
        Assert.Null(Login("login.one", "secret#1"));

        var missing = service.Login(Request(new LoginRequestData { Username = "login.one", Password = "" }));
        Assert.Equal(["User credentials missing"], missing.Errors);

        // The login query itself only matches enabled accounts, so a disabled one finds no user.
        user.IsEnabled = false;
        service.SaveApplicationUser(Request(user));
        var disabled = service.Login(Request(new LoginRequestData { Username = "login.one", Password = "Secret#1" }));
        Assert.Null(disabled.ResponseData.User);
    }

    [Fact]
    public void Lockout_LocksAfterTooManyFailuresUntilClearLockout()
    {
        var guarded = portal.Service(("LockoutOptions:Enable", "true"), ("LockoutOptions:MaxFailedAttempts", "2"));
        var user = portal.Save(service, portal.NewClientId(), "lock.one");
        Assert.NotNull(Login("lock.one", "Secret#1", guarded));
        // With a limit of two, the first two failures leave the account open (see the next test)
        // and the third locks it.
        for (int i = 0; i < 3; i++) Assert.Null(Login("lock.one", "wrong", guarded));
        Assert.Null(Login("lock.one", "Secret#1", guarded));

        // Once the lockout period has passed, failures count again and lock the account again.
        portal.Query("UPDATE Portal.ApplicationUsers SET LockoutStart = DATEADD(MINUTE, -61, SYSDATETIMEOFFSET()) WHERE UserId = @Id", ("@Id", user.UserId));
        for (int i = 0; i < 3; i++) Assert.Null(Login("lock.one", "wrong", guarded));
        // Moving LockoutStart back 61 minutes ended the lock, and three new failures locked the
        // account again.
        Assert.Null(Login("lock.one", "Secret#1", guarded));

        Assert.Empty(guarded.ClearLockout(Request(user.UserId)).Errors);
        Assert.NotNull(Login("lock.one", "Secret#1", guarded));
        // Zero is refused as a user id before any database work.
        Assert.Throws<ArgumentOutOfRangeException>(() => guarded.ClearLockout(Request(0)));
    }

    [Fact]
    public void Lockout_FailuresBelowTheLimitDoNotLock()
    {
        var guarded = portal.Service(("LockoutOptions:Enable", "true"), ("LockoutOptions:MaxFailedAttempts", "2"));
        portal.Save(service, portal.NewClientId(), "lock.two");
        // Exactly two failures, equal to the limit, still let the correct password in.
        for (int i = 0; i < 2; i++) Assert.Null(Login("lock.two", "wrong", guarded));
        Assert.NotNull(Login("lock.two", "Secret#1", guarded));
    }

    [Theory]
    [InlineData(SortByType.FirstName, "b,c", 1)]
    [InlineData(SortByType.FirstName, "a", 2)]
    [InlineData(SortByType.FirstNameDescending, "a,c", 1)]
    [InlineData(SortByType.LastName, "a,b", 1)]
    [InlineData(SortByType.LastNameDescending, "c,b", 1)]
    [InlineData(SortByType.Login, "a,b", 1)]
    [InlineData(SortByType.LoginDescending, "c,b", 1)]
    [InlineData(SortByType.DisplayName, "c,a", 1)]
    [InlineData(SortByType.DisplayNameDescending, "b,a", 1)]
    public void ListApplicationUsers_PagesInEachSortOrder(SortByType sortBy, string expected, int page)
    {
        int client = portal.NewClientId();
        // Prefixing logins with the client id keeps them unique across test cases and runs on the
        // shared database.
        string prefix = $"list{client}.";
        // login, first name, last name, display name
        foreach (var (login, first, last, display) in new[] { ("a", "Zoe", "Adams", "Middle"), ("b", "Anna", "Brown", "Zed"), ("c", "Mia", "Clark", "Able") })
        {
            service.SaveApplicationUser(Request<IApplicationUser>(new ApplicationUser
            { ClientId = client, Login = prefix + login, Password = "p", FirstName = first, LastName = last, DisplayName = display }));
        }
        var response = service.ListApplicationUsers(Request(new ListAppUsersRequest { ClientId = client, Page = page, PageSize = 2, SortBy = sortBy }));
        Assert.Equal(expected.Split(',').Select(l => prefix + l), response.ResponseData.Users.Select(u => u.Login));
        Assert.Equal(3, response.ResponseData.RowCount);
        // Three rows at two per page give a page count of 2, rounded up.
        Assert.Equal(2, response.ResponseData.PageCount);
    }

    [Fact]
    public void ListApplicationUsers_WithoutClientListsEveryClient()
    {
        int first = portal.NewClientId(), second = portal.NewClientId();
        portal.Save(service, first, $"all{first}");
        portal.Save(service, second, $"all{second}");
        // ClientId 0 with IsAdmin set drops the client filter.
        var response = service.ListApplicationUsers(Request(new ListAppUsersRequest { ClientId = 0, Page = 1, PageSize = 1000, IsAdmin = true }));
        Assert.Contains(response.ResponseData.Users, u => u.ClientId == first);
        Assert.Contains(response.ResponseData.Users, u => u.ClientId == second);
        // The page size covers every row, so the total row count equals the number of users
        // returned.
        Assert.Equal(response.ResponseData.Users.Count, response.ResponseData.RowCount);

        var empty = service.ListApplicationUsers(Request(new ListAppUsersRequest { ClientId = portal.NewClientId(), Page = 1, PageSize = 10 }));
        Assert.Empty(empty.ResponseData.Users);
        Assert.Equal(0, empty.ResponseData.RowCount);
    }

    [Fact]
    public void SelectApplicationUsers_ByIdAndByLogin()
    {
        var user = portal.Save(service, portal.NewClientId(), "select.one", firstName: "Sel");
        var byId = service.SelectApplicationUsers(Request(new SelectAppUserRequest { AppUserId = user.UserId })).ResponseData;
        var byLogin = service.SelectApplicationUsers(Request(new SelectAppUserRequest { Login = "select.one" })).ResponseData;
        // IsEnabled comes back true even though Save never set it.
        Assert.Equal(("select.one", "Sel", true), (byId.Login, byId.FirstName, byId.IsEnabled));
        Assert.Equal(user.UserId, byLogin.UserId);
        Assert.Null(service.SelectApplicationUsers(Request(new SelectAppUserRequest { Login = "select.nobody" })).ResponseData);
    }

    [Fact]
    public void GetUserCount_CountsOnlyTheGivenClientsUsers()
    {
        int first = portal.NewClientId(), second = portal.NewClientId();
        portal.Save(service, first, $"count{first}.a");
        portal.Save(service, first, $"count{first}.b");
        portal.Save(service, second, $"count{second}.a");
        // Each count covers only its own client, 2 and 1.
        Assert.Equal((2, 1), (service.GetUserCount(Request(first)).ResponseData, service.GetUserCount(Request(second)).ResponseData));
    }

    [Fact]
    public void UpdateUserPassword_ByIdAndByUsername()
    {
        var user = portal.Save(service, portal.NewClientId(), "password.one");
        Assert.True(service.UpdateUserPassword(Request(new ChangePasswordRequest { ApplicationUserId = user.UserId, Password = "Second#2" })).ResponseData);
        Assert.Null(Login("password.one", "Secret#1"));
        Assert.NotNull(Login("password.one", "Second#2"));

        var byName = service.UpdateUserPassword(Request(new ChangePasswordRequest { Username = "password.one", Password = "Third#3", ForceReset = true }));
        Assert.True(byName.ResponseData);
        // ForceReset marks the account, and the next login returns it with ResetRequired set.
        Assert.True(Login("password.one", "Third#3")!.ResetRequired);

        var unknown = service.UpdateUserPassword(Request(new ChangePasswordRequest { Username = "password.nobody", Password = "x" }));
        Assert.Equal(["Unable to locate user"], unknown.Errors);
        // With neither an id nor a username the request is refused before any password checks.
        Assert.Equal(["Missing user identifier"], service.UpdateUserPassword(Request(new ChangePasswordRequest { Password = "x" })).Errors);
        Assert.Equal(["Missing required password"], service.UpdateUserPassword(Request(new ChangePasswordRequest { ApplicationUserId = user.UserId })).Errors);
    }

    [Fact]
    public void PasswordResetTokens_RequestVerifyAndProcess()
    {
        portal.Save(service, portal.NewClientId(), "reset.one");
        var token = service.RequestPasswordResetToken(Request(new PasswordResetTokenRequest { Username = "reset.one", RemoteAddress = "10.0.0.1" })).ResponseData.Token!;
        Assert.Equal("reset.one", token.Username);
        var again = service.RequestPasswordResetToken(Request(new PasswordResetTokenRequest { Username = "reset.one" })).ResponseData.Token!;
        // While the first token is still open and fresh, a second request returns that same token.
        Assert.Equal(token.Token, again.Token);
        // An unknown user gets no token, and the response carries no error text to check.
        Assert.Null(service.RequestPasswordResetToken(Request(new PasswordResetTokenRequest { Username = "reset.nobody" })).ResponseData.Token);

        VerifyTokenResponseStatus Verify(Guid id) => service.VerifyResetToken(Request(new VerifyTokenRequest { Token = id })).ResponseData.ResponseStatus;
        Assert.Equal(VerifyTokenResponseStatus.Success, Verify(token.Token));
        Assert.Equal(VerifyTokenResponseStatus.Failure, Verify(Guid.NewGuid()));

        // The address of the processing request is stored separately from the one that requested
        // the token.
        var processed = service.ProcessPasswordReset(Request(new ResetPasswordRequest { Token = token.Token, Password = "Reset#9", RemoteAddress = "10.0.0.2" }));
        Assert.True(processed.ResponseData);
        Assert.NotNull(Login("reset.one", "Reset#9"));
        var row = portal.Query("SELECT Processed, ProcessingAddress FROM Portal.PasswordResetTokens WHERE Token = @Token", ("@Token", token.Token)).Rows[0];
        Assert.Equal((true, "10.0.0.2"), ((bool)row["Processed"], (string)row["ProcessingAddress"]));

        var unknown = service.ProcessPasswordReset(Request(new ResetPasswordRequest { Token = Guid.NewGuid(), Password = "x" }));
        Assert.Equal(["Unable to verify request token."], unknown.Errors);
        Assert.False(unknown.ResponseData);
    }

    [Fact]
    public void PasswordResetTokens_OlderThanTwentyMinutesExpireAndAreNotReused()
    {
        portal.Save(service, portal.NewClientId(), "reset.old");
        var token = service.RequestPasswordResetToken(Request(new PasswordResetTokenRequest { Username = "reset.old" })).ResponseData.Token!;
        // Moves the token 21 minutes into the past, beyond the twenty-minute lifetime.
        portal.Query("UPDATE Portal.PasswordResetTokens SET DateAdded = DATEADD(MINUTE, -21, SYSDATETIMEOFFSET()) WHERE Token = @Token", ("@Token", token.Token));

        var status = service.VerifyResetToken(Request(new VerifyTokenRequest { Token = token.Token })).ResponseData.ResponseStatus;
        Assert.Equal(VerifyTokenResponseStatus.Expired, status);
        var late = service.ProcessPasswordReset(Request(new ResetPasswordRequest { Token = token.Token, Password = "Late#1" }));
        // An expired token is refused with the same message as an unknown one.
        Assert.Equal(["Unable to verify request token."], late.Errors);
        Assert.False(late.ResponseData);
        Assert.Null(Login("reset.old", "Late#1"));
        var fresh = service.RequestPasswordResetToken(Request(new PasswordResetTokenRequest { Username = "reset.old" })).ResponseData.Token!;
        // An expired token is not handed out again, so the new request creates a new one.
        Assert.NotEqual(token.Token, fresh.Token);
    }

    [Fact]
    public void DeleteUser_RemovesUserFromSelectLoginAndCount()
    {
        int client = portal.NewClientId();
        var user = portal.Save(service, client, "delete.one");
        Assert.Empty(service.DeleteUser(Request(user.UserId)).Errors);
        Assert.Null(service.SelectApplicationUsers(Request(new SelectAppUserRequest { AppUserId = user.UserId })).ResponseData);
        Assert.Null(Login("delete.one", "Secret#1"));
        // The deleted user no longer counts toward the client's total.
        Assert.Equal(0, service.GetUserCount(Request(client)).ResponseData);
        Assert.Throws<ArgumentOutOfRangeException>(() => service.DeleteUser(Request(0)));
    }

    [Fact]
    public void CheckForDuplicateLogin_ReportsAnotherHolderButNotTheCaller()
    {
        int client = portal.NewClientId();
        var holder = portal.Save(service, client, "dup.one");
        var other = portal.Save(service, client, "dup.two");
        CheckForDuplicateLoginResponse Check(int? userId) =>
            service.CheckForDuplicateLogin(Request(new CheckForDuplicateLoginRequest { Login = "dup.one", UserId = userId })).ResponseData;

        // The request names other's id, so holder's match on dup.one is reported together with
        // holder's id.
        var duplicate = Check(other.UserId);
        Assert.True(duplicate.DuplicateFound);
        Assert.Equal(holder.UserId, duplicate.UserId);
        // A user is never reported as a duplicate of their own login.
        Assert.False(Check(holder.UserId).DuplicateFound);
        var withoutId = Check(null);
        Assert.Equal((true, holder.UserId), (withoutId.DuplicateFound, withoutId.UserId));
        // A whitespace-only login throws ArgumentNullException instead of returning a response.
        Assert.Throws<ArgumentNullException>(() => service.CheckForDuplicateLogin(Request(new CheckForDuplicateLoginRequest { Login = " " })));
    }
}
