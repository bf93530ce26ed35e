using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace CysaRio.Helpers.PortalLogic.Builders
{
    /// <summary>
    /// Keeps [Portal].[ApplicationUsers] in the layout the user-profile queries read and write.
    /// </summary>
    public class AppUserTableProcessor : AbstractTablerBuilderProcessor
    {
        private readonly ILogger? logger;

        public AppUserTableProcessor(string connectionString, ILogger? logger = null) : base(connectionString)
        {
            this.logger = logger;
        }

        protected override string tableName => "ApplicationUsers";
        protected override string tableSchema => "Portal";

        // Every type clause is one that ALTER TABLE ... ADD accepts on a table that already has rows.
        protected override Dictionary<string, string> GetRequiredColumns() => new Dictionary<string, string>
        {
            ["UserId"] = "INT IDENTITY(1,1) NOT NULL",
            ["ClientId"] = "INT NOT NULL DEFAULT 0",
            ["ContactId"] = "INT NOT NULL DEFAULT 0",
            ["RoleId"] = "INT NOT NULL DEFAULT 0",
            ["Email"] = "VARCHAR(256) NULL",
            ["Password"] = "VARBINARY(64) NULL",
            ["DisplayName"] = "VARCHAR(256) NULL",
            ["TwoFactorEnabled"] = "BIT NOT NULL DEFAULT 0",
            ["CellPhone"] = "VARCHAR(32) NULL",
            ["LastLogin"] = "DATETIMEOFFSET NULL",
            ["DateAdded"] = "DATETIMEOFFSET NOT NULL DEFAULT SYSDATETIMEOFFSET()",
            ["LastModified"] = "DATETIMEOFFSET NOT NULL DEFAULT SYSDATETIMEOFFSET()",
            ["Login"] = "VARCHAR(256) NULL",
            ["FirstName"] = "VARCHAR(128) NULL",
            ["LastName"] = "VARCHAR(128) NULL",
            ["ResetRequired"] = "BIT NOT NULL DEFAULT 0",
            ["IsEnabled"] = "BIT NOT NULL DEFAULT 1",
            ["IsDeleted"] = "BIT NOT NULL DEFAULT 0",
            ["FailedLoginAttempts"] = "INT NULL",
            ["LastFailedAttempt"] = "DATETIMEOFFSET NULL",
            ["IsLockedOut"] = "BIT NULL",
            ["LockoutStart"] = "DATETIMEOFFSET NULL",
        };

        // SaveUser relies on the unique login: a second user with the same login fails with a
        // unique-key violation.
        protected override string CreateTableQuery()
        {
            logger?.LogInformation("Creating table [{Schema}].[{Table}]", tableSchema, tableName);
            return TableCreationScript("CONSTRAINT [PK_ApplicationUsers] PRIMARY KEY ([UserId]), CONSTRAINT [UQ_ApplicationUsers_Login] UNIQUE ([Login])");
        }
    }
}
