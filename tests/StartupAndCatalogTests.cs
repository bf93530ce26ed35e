/*
 * Integration tests for schema confirmation and catalog reading against the shared fixture's
 * database. The first test also starts a second, empty server to show that ConfirmPortalLocgicDb
 * upgrades an existing partial table. The catalog tests build a uniquely named Catalogs table per
 * test and read it through CatalogPersistence, with memory and null caches and on a subclass of
 * the abstract base. They check what is cached under which key and when a reread happens.
 */
using System.Data;
using CysaRio.Helpers.PortalLogic.Catalogs;
using CysaRio.Helpers.PortalLogic.Persistence;
using CysaRio.Helpers.PortalLogic.Providers;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using SqlServerStandIn;
using Xunit;

namespace CysaRio.Helpers.PortalLogic.Tests;

[Collection("portal")]
public class StartupAndCatalogTests(PortalFixture portal)
{
    /// <summary>
    /// Lists the column names of one table in the Portal schema, so the two databases can be
    /// compared by column count.
    /// </summary>
    private static List<string> Columns(string connectionString, string table) => PortalFixture.Query(connectionString,
            "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = 'Portal' AND TABLE_NAME = @Table", ("@Table", table))
        .AsEnumerable().Select(row => row.Field<string>("COLUMN_NAME")!).ToList();

    [Fact]
    public void ConfirmPortalLocgicDb_CreatesBothTablesAndAddsMissingColumns()
    {
        Assert.Contains("LockoutStart", Columns(portal.ConnectionString, "ApplicationUsers"));
        Assert.Contains("ProcessingAddress", Columns(portal.ConnectionString, "PasswordResetTokens"));

        // A separate server whose ApplicationUsers table has only two columns and one existing
        // row, to exercise the add-missing-columns path.
        using var older = TdsServer.Start();
        string connectionString = older.ConnectionString();
        PortalFixture.Query(connectionString, "CREATE SCHEMA Portal");
        PortalFixture.Query(connectionString, "CREATE TABLE Portal.ApplicationUsers (UserId INT IDENTITY(1,1) PRIMARY KEY, [Login] VARCHAR(50) NOT NULL)");
        PortalFixture.Query(connectionString, "INSERT INTO Portal.ApplicationUsers ([Login]) VALUES (@Login)", ("@Login", "early"));

        // Here the IApplicationBuilder overload runs, on a builder over an empty service provider.
        new ApplicationBuilder(new ServiceCollection().BuildServiceProvider()).ConfirmPortalLocgicDb(connectionString);

        var row = PortalFixture.Query(connectionString, "SELECT [Login], IsEnabled, IsDeleted, FailedLoginAttempts FROM Portal.ApplicationUsers").Rows[0];
        // The existing row gets true and false in the added IsEnabled and IsDeleted columns, so
        // those columns bring defaults. FailedLoginAttempts stays NULL.
        Assert.Equal(("early", true, false, DBNull.Value), (row[0], row[1], row[2], row[3]));
        // After the upgrade the old table has as many columns as the one created fresh by the
        // fixture.
        Assert.Equal(Columns(portal.ConnectionString, "ApplicationUsers").Count, Columns(connectionString, "ApplicationUsers").Count);
        Assert.Contains("Token", Columns(connectionString, "PasswordResetTokens"));
    }

    /// <summary>A catalog persistence as a caller writes one on the abstract base.</summary>
    private sealed class ColorPersistence(ICacheProvider cache, ICatalogProvider provider) : AbstractCatalogPersistence(cache, provider)
    {
        /// <summary>
        /// The cache duration and region are the only members a subclass supplies. Reading and item
        /// building come from the base.
        /// </summary>
        protected override int DefaultCacheDuration => 10;
        protected override string CacheRegion => "Colors";
    }

    private string CreateCatalog()
    {
        // The "N" format is 32 hex digits with no hyphens, which makes the name unique per test
        // and usable inside brackets.
        string table = "Colors" + Guid.NewGuid().ToString("N");
        // SCHEMA_ID returns NULL when the schema is absent, so the schema is created only the
        // first time.
        if (portal.Query("SELECT SCHEMA_ID('Catalogs') AS Id").Rows[0][0] is DBNull) portal.Query("CREATE SCHEMA Catalogs");
        portal.Query($"CREATE TABLE Catalogs.[{table}] (ColorId INT, ClientId INT, Code VARCHAR(10), Description VARCHAR(50), IsDeleted BIT, DateAdded DATETIMEOFFSET)");
        AddColor(table, 1, 7, "RED");
        AddColor(table, 2, 8, "BLUE");
        // Three rows: RED for client 7, BLUE for client 8, and a deleted GONE for client 7 that
        // every read must skip.
        AddColor(table, 3, 7, "GONE", deleted: true);
        return table;
    }

    /// <summary>
    /// The table name is interpolated because identifiers cannot be SQL parameters. The values are
    /// bound as parameters, and Code doubles as Description.
    /// </summary>
    private void AddColor(string table, int id, int client, string code, bool deleted = false) => portal.Query(
        $"INSERT INTO Catalogs.[{table}] (ColorId, ClientId, Code, Description, IsDeleted, DateAdded) VALUES (@Id, @Client, @Code, @Code, @Deleted, SYSDATETIMEOFFSET())",
        ("@Id", id), ("@Client", client), ("@Code", code), ("@Deleted", deleted));

    [Fact]
    public void GetCatalog_ReadsLiveRowsCachesThemAndRereadsAfterRemoveItem()
    {
        string table = CreateCatalog();
        var provider = new CatalogProvider(portal.ConnectionString);
        var persistence = new CatalogPersistence(new MemoryCacheProvider(), provider);
        // The cache key is the table name, so every Load shares one entry.
        List<CatalogItem> Load() => persistence.GetCatalog(() => provider.BaseQuery(table), row => persistence.BuildCatalogItem(row, "ColorId"), table);

        var first = Load();
        Assert.Equal([(1, "RED"), (2, "BLUE")], first.Select(i => (i.CatalogId, i.Code)));
        AddColor(table, 4, 7, "GREEN");
        // GREEN is already in the table, but the cached list instance comes back unchanged.
        Assert.Same(first, Load());
        persistence.RemoveItem(table);
        // RemoveItem evicts the key, so this read sees RED, BLUE and GREEN.
        Assert.Equal(3, Load().Count);

        // The client-filtered query is cached under its own key, table + ".7", so the unfiltered
        // list cached under table is not returned. GONE stays out because it is deleted.
        var client = persistence.GetCatalog(() => provider.BaseQuery(table, 7), row => persistence.BuildCatalogItem(row, "ColorId"), table + ".7");
        Assert.Equal(["RED", "GREEN"], client.Select(i => i.Code));
    }

    [Fact]
    public void GetCatalog_WithNullCacheAndOnTheAbstractBaseReadsEachTime()
    {
        string table = CreateCatalog();
        var provider = new CatalogProvider(portal.ConnectionString);
        var uncached = new CatalogPersistence(new NullCacheProvider(), provider);
        var colors = new ColorPersistence(new MemoryCacheProvider(), provider);
        Assert.Equal(2, uncached.GetCatalog(() => provider.BaseQuery(table), row => uncached.BuildCatalogItem(row, "ColorId"), table).Count);
        Assert.Equal(2, colors.GetCatalog(() => provider.BaseQuery(table), row => colors.BuildCatalogItem<CatalogItem>(row, "ColorId"), table).Count);

        AddColor(table, 4, 7, "GREEN");
        // With NullCacheProvider nothing is kept, so the newly added GREEN shows up at once.
        Assert.Equal(3, uncached.GetCatalog(() => provider.BaseQuery(table), row => uncached.BuildCatalogItem(row, "ColorId"), table).Count);
        // The subclass caches like CatalogPersistence and still returns the two rows read before
        // GREEN.
        Assert.Equal(2, colors.GetCatalog(() => provider.BaseQuery(table), row => colors.BuildCatalogItem<CatalogItem>(row, "ColorId"), table).Count);
        colors.RemoveItem(table);
        Assert.Equal(3, colors.GetCatalog(() => provider.BaseQuery(table), row => colors.BuildCatalogItem<CatalogItem>(row, "ColorId"), table).Count);
        // Client 99 has no rows, and GetCatalog returns null in that case, not an empty list.
        Assert.Null(uncached.GetCatalog(() => provider.BaseQuery(table, 99), row => uncached.BuildCatalogItem(row, "ColorId"), "none"));
    }
}
