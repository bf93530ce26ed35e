/*
 * Keeps a SQL Server table in line with a column list supplied by a subclass. ConfirmTable is the
 * entry point: it asks INFORMATION_SCHEMA whether the table exists and runs the subclass's
 * creation query if not. Otherwise it compares existing column names with GetRequiredColumns and
 * issues one ALTER TABLE ADD for each missing column. Subclasses supply the table name, the
 * schema, the column map and the creation SQL, which they can build with TableCreationScript. Each
 * database call opens and disposes its own connection.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;

namespace CysaRio.Helpers.PortalLogic.Builders
{
    public abstract class AbstractTablerBuilderProcessor
    {
        protected string ConnectionString { get; set; }



        public AbstractTablerBuilderProcessor(string connectionString)
        {
            this.ConnectionString = connectionString;
        }


        /// <summary>
        /// Returns right after creation because the new table already holds every required column,
        /// so the column comparison only runs against a table that already existed. Only additions
        /// are made: columns whose type differs, or that are no longer required, are left as they
        /// are.
        /// </summary>
        public virtual void ConfirmTable()
        {
            if (!TableExists())
            {
                CreateTable();

                return;
            }

            CompareAndAddMissingColumns();
        }

        /// <summary>
        /// Used both as query parameters and, after bracket escaping, inside generated DDL text.
        /// </summary>
        protected abstract string tableName { get; }
        protected abstract string tableSchema { get; }

        protected virtual bool TableExists()
        {
            string query = @"IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @TableName AND TABLE_SCHEMA = @TableSchema)
                SELECT 1
            ELSE
                SELECT 0";

            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                SqlCommand command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@TableName", tableName);
                command.Parameters.AddWithValue("@TableSchema", tableSchema);

                connection.Open();
                // The IF EXISTS query always yields a single int row, 1 or 0, so the cast and
                // comparison give the existence flag.
                return (int)command.ExecuteScalar() == 1;
            }
        }


        protected virtual void CreateTable()
        {
            string query = CreateTableQuery();

            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                SqlCommand command = new SqlCommand(query, connection);
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        protected abstract string CreateTableQuery();

        /// <summary>
        /// Creates the schema when it is missing, then the table with every required column and the
        /// given table constraints.
        /// </summary>
        protected string TableCreationScript(string constraints)
        {
            string schema = EscapeIdentifier(tableSchema);
            // Each entry becomes "[name] definition". The value is inserted unescaped, so it
            // carries the full type and options, such as "nvarchar(50) NOT NULL".
            string columns = string.Join(",\n    ", GetRequiredColumns().Select(column => $"[{EscapeIdentifier(column.Key)}] {column.Value}"));

            // CREATE SCHEMA must be alone in its batch, which is why it goes through EXEC. Inside
            // EXEC the name sits in a quoted string, so single quotes are doubled on top of the
            // bracket escaping. The constraints follow a comma after the last column.
            return @$"
            IF SCHEMA_ID('{schema.Replace("'", "''")}') IS NULL
                EXEC('CREATE SCHEMA [{schema.Replace("'", "''")}]');
            CREATE TABLE [{schema}].[{EscapeIdentifier(tableName)}] (
    {columns},
    {constraints})";
        }

        protected virtual void CompareAndAddMissingColumns()
        {
            Dictionary<string, string> existingColumns = GetExistingColumns();
            Dictionary<string, string> requiredColumns = GetRequiredColumns();

            foreach (KeyValuePair<string, string> column in requiredColumns)
            {
                // Keys are matched with the dictionary's default case-sensitive comparer, and data
                // types are read but never compared.
                if (!existingColumns.ContainsKey(column.Key))
                {
                    AddColumn(column.Key, column.Value);
                }
            }
        }


        protected abstract Dictionary<string, string> GetRequiredColumns();

        protected virtual void AddColumn(string columnName, string columnType)
        {
            // columnType is appended as raw SQL, the same way as the column definitions in
            // TableCreationScript.
            string query = @$"
            ALTER TABLE [{EscapeIdentifier(tableSchema)}].[{EscapeIdentifier(tableName)}]
            ADD [{EscapeIdentifier(columnName)}] {columnType}";

            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                SqlCommand command = new SqlCommand(query, connection);
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        private static string EscapeIdentifier(string identifier)
        {
            // Doubling the closing bracket keeps a name inside [...] as one identifier, so "a]b"
            // becomes "a]]b". A null name stays null.
            return identifier?.Replace("]", "]]");
        }

        protected virtual Dictionary<string, string> GetExistingColumns()
        {
            Dictionary<string, string> columns = new Dictionary<string, string>();
            string query = @"
            SELECT COLUMN_NAME, DATA_TYPE
            FROM INFORMATION_SCHEMA.COLUMNS
            WHERE TABLE_NAME = @TableName AND TABLE_SCHEMA = @TableSchema";

            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                SqlCommand command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@TableName", tableName);
                command.Parameters.AddWithValue("@TableSchema", tableSchema);

                connection.Open();
                SqlDataReader reader = command.ExecuteReader();

                while (reader.Read())
                {
                    // DATA_TYPE holds only the base type name, such as nvarchar, without length or
                    // nullability.
                    columns.Add(reader["COLUMN_NAME"].ToString(), reader["DATA_TYPE"].ToString());
                }
            }

            return columns;
        }


    }
}
