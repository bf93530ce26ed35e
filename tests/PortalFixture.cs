/*
 * Shared xUnit collection fixture that starts one TdsServer for every test class in the "portal"
 * collection. It confirms the portal tables once at construction. It also hands out increasing
 * client ids, builds IUserProfileService instances from ad-hoc settings, and runs raw SQL for
 * setup and checks. Each Service call builds its own provider over the same database, so tests
 * with different settings still see the same rows.
 */
using System.Data;
using CysaRio.Helpers.PortalLogic;
using CysaRio.Helpers.PortalLogic.Entities;
using CysaRio.Helpers.PortalLogic.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SqlServerStandIn;
using Xunit;

namespace CysaRio.Helpers.PortalLogic.Tests;

/// <summary>
/// One SQL Server stand-in on 127.0.0.1 for all tests, with the portal tables confirmed the way a
/// host confirms them. Each test takes its own client id and logins, so tests never share rows.
/// </summary>
public sealed class PortalFixture : IDisposable
{
    /// <summary>
    /// Read and changed only through Interlocked.Increment, so ids stay unique even under
    /// concurrent calls. The first id issued is 1.
    /// </summary>
    private int lastClientId;

    /// <summary>
    /// Property initializers run before the constructor body, so the server is already listening
    /// when the constructor confirms the tables.
    /// </summary>
    public TdsServer Server { get; } = TdsServer.Start();
    public string ConnectionString => Server.ConnectionString();

    public PortalFixture()
    {
        // Uses the host-builder overload of ConfirmPortalLocgicDb. The builder is never built,
        // because only the schema work matters.
        Host.CreateApplicationBuilder().ConfirmPortalLocgicDb(ConnectionString);
    }

    /// <summary>
    /// Tests scope rows by these ids so that counts and listings never see another test's users.
    /// </summary>
    public int NewClientId() => Interlocked.Increment(ref lastClientId);

    /// <summary>The service as AddPortalLogic registers it, with the given PortalLogic settings.</summary>
    public IUserProfileService Service(params (string Key, string Value)[] settings)
    {
        // Each key gets the "PortalLogic:" prefix and the section is taken back out.
        // ("LockoutOptions:Enable", "true") becomes PortalLogic:LockoutOptions:Enable, which the
        // section sees as LockoutOptions:Enable.
        var section = new ConfigurationBuilder()
            .AddInMemoryCollection(settings.Select(s => KeyValuePair.Create("PortalLogic:" + s.Key, (string?)s.Value)))
            .Build().GetSection("PortalLogic");
        var services = new ServiceCollection().AddLogging();
        services.AddPortalLogic(ConnectionString, section);
        return services.BuildServiceProvider().GetRequiredService<IUserProfileService>();
    }

    public IApplicationUser Save(IUserProfileService service, int clientId, string login, string password = "Secret#1", string? firstName = null)
    {
        // DisplayName copies the login so the row has a display name without the caller supplying
        // one.
        var user = new ApplicationUser { ClientId = clientId, Login = login, Password = password, FirstName = firstName, DisplayName = login };
        var response = service.SaveApplicationUser(new ServiceRequest<IApplicationUser>(user));
        // Fails the calling test during setup if the save is refused, instead of at a later
        // unrelated assertion.
        Assert.Empty(response.Errors);
        return response.ResponseData;
    }

    public DataTable Query(string sql, params (string Name, object Value)[] parameters) => Query(ConnectionString, sql, parameters);

    /// <summary>
    /// Opens a fresh connection per call. DDL and INSERT statements also go through ExecuteReader
    /// and simply return an empty table.
    /// </summary>
    public static DataTable Query(string connectionString, string sql, params (string Name, object Value)[] parameters)
    {
        using var connection = new SqlConnection(connectionString);
        using var command = new SqlCommand(sql, connection);
        // Values are bound with AddWithValue, so the ADO.NET type comes from the CLR type of each
        // value.
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        connection.Open();
        var table = new DataTable();
        using (var reader = command.ExecuteReader()) table.Load(reader);
        return table;
    }

    /// <summary>
    /// Runs once, after the last test in the collection.
    /// </summary>
    public void Dispose() => Server.Dispose();
}

/// <summary>
/// Binds the name "portal" to the fixture. xUnit creates one PortalFixture for all classes marked
/// [Collection("portal")] and runs their tests one after another.
/// </summary>
[CollectionDefinition("portal")]
public sealed class PortalCollection : ICollectionFixture<PortalFixture>;
