/*
 * Gives the base table builder the schema, table name, column definitions and primary key of the
 * reset-token table, and logs each time the create script is built.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace CysaRio.Helpers.PortalLogic.Builders
{
    /// <summary>
    /// Keeps [Portal].[PasswordResetTokens] in the layout the reset-token queries read and write.
    /// </summary>
    public class BuildPasswordResetTokenProcessor : AbstractTablerBuilderProcessor
    {
        /// <summary>
        /// Optional; when it is null, the ?. call skips logging.
        /// </summary>
        private readonly ILogger? logger;

        public BuildPasswordResetTokenProcessor(string connectionString, ILogger? logger = null) : base(connectionString)
        {
            this.logger = logger;
        }

        protected override string tableName => "PasswordResetTokens";
        protected override string tableSchema => "Portal";

        /// <summary>
        /// Maps each column to its SQL type, nullability and default, building a new dictionary on
        /// every call. Token defaults to NEWID(), so an insert that omits it still gets a key
        /// value.
        /// </summary>
        protected override Dictionary<string, string> GetRequiredColumns() => new Dictionary<string, string>
        {
            ["Token"] = "UNIQUEIDENTIFIER NOT NULL DEFAULT NEWID()",
            ["Username"] = "VARCHAR(256) NULL",
            ["DateAdded"] = "DATETIMEOFFSET NOT NULL DEFAULT SYSDATETIMEOFFSET()",
            ["Processed"] = "BIT NOT NULL DEFAULT 0",
            ["DateProcessed"] = "DATETIMEOFFSET NULL",
            ["RequestingAddress"] = "VARCHAR(64) NULL",
            ["ProcessingAddress"] = "VARCHAR(64) NULL",
        };

        protected override string CreateTableQuery()
        {
            logger?.LogInformation("Creating table [{Schema}].[{Table}]", tableSchema, tableName);
            return TableCreationScript("CONSTRAINT [PK_PasswordResetTokens] PRIMARY KEY ([Token])");
        }
    }
}
