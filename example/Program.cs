// Uses the library the way a host application does: settings, AddPortalLogic, the table check at
// start-up, then the user-profile service from the container.
using CysaRio.Helpers.PortalLogic;
using CysaRio.Helpers.PortalLogic.Entities;
using CysaRio.Helpers.PortalLogic.Services;
using CysaRio.Helpers.PortalLogic.Services.Requests;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// Starts a host at the application's base directory, registers the library with the "Portal"
// connection string and the "PortalLogic" section, then calls the user-profile service in order.
// It saves a user, saves a second one with the password "abc", logs in twice, lists client 1's
// users, and requests a reset token that is then verified. Each call wraps its input in a
// ServiceRequest and prints ResponseData or Errors. The later calls find the user by the login
// saved first.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
// The ! only silences the nullable warning; a missing "Portal" entry still passes null on.
string connectionString = builder.Configuration.GetConnectionString("Portal")!;
builder.Services.AddPortalLogic(connectionString, builder.Configuration.GetSection("PortalLogic"));
builder.ConfirmPortalLocgicDb(connectionString);
using var host = builder.Build();
var users = host.Services.GetRequiredService<IUserProfileService>();

// Stamping the login with the UTC time to the millisecond keeps runs against one database apart:
// at 14:03:07.250 the login is ada140307250.
string login = $"ada{DateTime.UtcNow:HHmmssfff}";
var saved = users.SaveApplicationUser(new ServiceRequest<IApplicationUser>(new ApplicationUser
{
    ClientId = 1, Login = login, Password = "Engine#42", DisplayName = "Ada Lovelace", FirstName = "Ada", LastName = "Lovelace", Email = $"{login}@example.org",
}));
Console.WriteLine($"Saved {login}: user id {saved.ResponseData?.UserId} {string.Join("; ", saved.Errors)}");

// The x suffix keeps this login apart from the first one, so the password and the missing profile
// fields are what differ.
var weak = users.SaveApplicationUser(new ServiceRequest<IApplicationUser>(new ApplicationUser { ClientId = 1, Login = login + "x", Password = "abc" }));
Console.WriteLine($"Weak password: {string.Join("; ", weak.Errors)}");

var good = users.Login(new ServiceRequest<LoginRequestData>(new LoginRequestData { Username = login, Password = "Engine#42" }));
Console.WriteLine($"Login with the right password: {good.ResponseData.User?.DisplayName ?? "no user"}, last login {good.ResponseData.User?.LastLogin:u}");
var bad = users.Login(new ServiceRequest<LoginRequestData>(new LoginRequestData { Username = login, Password = "wrong" }));
Console.WriteLine($"Login with a wrong password: {bad.ResponseData.User?.DisplayName ?? "no user"}");

var list = users.ListApplicationUsers(new ServiceRequest<ListAppUsersRequest>(new ListAppUsersRequest { ClientId = 1, Page = 1, PageSize = 10 }));
Console.WriteLine($"Client 1 has {list.ResponseData.RowCount} user(s) on {list.ResponseData.PageCount} page(s): {string.Join(", ", list.ResponseData.Users.Select(u => u.Login))}");

var token = users.RequestPasswordResetToken(new ServiceRequest<PasswordResetTokenRequest>(new PasswordResetTokenRequest { Username = login, RemoteAddress = "127.0.0.1" }));
Console.WriteLine($"Reset token: {token.ResponseData.Token?.Token}");
// A null Token from the previous call throws here, because ! does not guard the member access.
var verified = users.VerifyResetToken(new ServiceRequest<VerifyTokenRequest>(new VerifyTokenRequest { Token = token.ResponseData.Token!.Token }));
Console.WriteLine($"Token check: {verified.ResponseData.ResponseStatus}");
