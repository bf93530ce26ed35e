// Stand-in for SQL Server: the in-memory tables, values and conversions the T-SQL runs on.
using System.Globalization;

namespace SqlServerStandIn;

/// <summary>Schemas and tables, named case-insensitively as SQL Server's default collation does.</summary>
public sealed class Database
{
    /// <summary>
    /// Holds the in-memory catalog: schemas, and tables keyed by "schema.name" through Key. Each
    /// table keeps its columns, its rows as object arrays in column order, its keys and its last
    /// identity value. Table.Check enforces NOT NULL and key uniqueness before a row is stored, and
    /// Values supplies the ordering and conversion the engine uses in every comparison and
    /// assignment.
    /// </summary>
    public HashSet<string> Schemas { get; } = new(StringComparer.OrdinalIgnoreCase) { "dbo" };
    public Dictionary<string, Table> Tables { get; } = new(StringComparer.OrdinalIgnoreCase);

    public static string Key(string schema, string name) => schema + "." + name;
}

public sealed class Column(string name, string type)
{
    public string Name { get; } = name;
    public string Type { get; } = type;
    public bool Nullable { get; set; } = true;
    public long? IdentitySeed { get; set; }
    public long IdentityIncrement { get; set; } = 1;
    public Microsoft.SqlServer.TransactSql.ScriptDom.ScalarExpression? Default { get; set; }
}

/// <summary>A PRIMARY KEY or UNIQUE constraint over some columns.</summary>
public sealed record UniqueKey(string Name, bool Primary, string[] Columns);

public sealed class Table(string schema, string name)
{
    public string Schema { get; } = schema;
    public string Name { get; } = name;
    public List<Column> Columns { get; } = new();
    public List<object?[]> Rows { get; } = new();
    public List<UniqueKey> Keys { get; } = new();
    public long? LastIdentity { get; set; }

    public int IndexOf(string column) => Columns.FindIndex(c => c.Name.Equals(column, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Fails as SQL Server does when a row leaves a NOT NULL column empty or repeats a key that
    /// another row (other than the one it replaces) holds.
    /// </summary>
    public void Check(object?[] row, object?[]? replaces, string statement)
    {
        for (int i = 0; i < Columns.Count; i++)
        {
            if (row[i] == null && !Columns[i].Nullable)
            {
                throw new SqlError(515, $"Cannot insert the value NULL into column '{Columns[i].Name}', table 'Portal.{Schema}.{Name}'; column does not allow nulls. {statement} fails.");
            }
        }
        foreach (var key in Keys)
        {
            int[] indexes = key.Columns.Select(IndexOf).ToArray();
            foreach (var other in Rows)
            {
                if (ReferenceEquals(other, replaces) || ReferenceEquals(other, row)) continue;
                if (indexes.All(i => Values.Compare(row[i], other[i]) == 0))
                {
                    string kind = key.Primary ? "PRIMARY KEY" : "UNIQUE KEY";
                    string value = string.Join(", ", indexes.Select(i => row[i]?.ToString() ?? "<NULL>"));
                    throw new SqlError(2627, $"Violation of {kind} constraint '{key.Name}'. Cannot insert duplicate key in object '{Schema}.{Name}'. The duplicate key value is ({value}).", 14);
                }
            }
        }
    }
}

/// <summary>What lasts for one connection across its batches.</summary>
public sealed class Session
{
    public long? ScopeIdentity { get; set; }
}

public sealed class Variable(string type, object? value)
{
    public string Type { get; } = type;
    public object? Value { get; set; } = value;
}

public sealed record ResultSet(List<(string Name, string Type)> Columns, List<object?[]> Rows);

/// <summary>The rows a data change touched, with its TDS command code.</summary>
public sealed record RowCount(int Command, int Rows);

public sealed class SqlError(int number, string message, byte severity = 16, byte state = 1) : Exception(message)
{
    public int Number { get; } = number;
    public byte Class { get; } = severity;
    public byte State { get; } = state;
}

/// <summary>Comparison, arithmetic and conversion of the values held in tables and variables.</summary>
public static class Values
{
    public static bool IsNumber(object? value) => value is int or long or decimal or bool;

    /// <summary>Orders two values; null sorts before everything, text compares case-insensitively.</summary>
    public static int Compare(object? left, object? right)
    {
        if (left == null || right == null) return (left == null ? 0 : 1) - (right == null ? 0 : 1);
        if (left is DateTimeOffset || right is DateTimeOffset || left is DateTime || right is DateTime)
        {
            return ((DateTimeOffset)ConvertTo(left, "datetimeoffset")!).CompareTo((DateTimeOffset)ConvertTo(right, "datetimeoffset")!);
        }
        // Guids order here by .NET's Guid.CompareTo, unlike SQL Server, whose uniqueidentifier
        // ordering weighs the last six bytes first.
        if (left is Guid || right is Guid) return ((Guid)ConvertTo(left, "uniqueidentifier")!).CompareTo((Guid)ConvertTo(right, "uniqueidentifier")!);
        if (left is byte[] a && right is byte[] b) return a.AsSpan().SequenceCompareTo(b);
        if (IsNumber(left) || IsNumber(right))
        {
            return ((decimal)ConvertTo(left, "decimal")!).CompareTo((decimal)ConvertTo(right, "decimal")!);
        }
        return string.Compare(left.ToString()!.TrimEnd(), right.ToString()!.TrimEnd(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Converts a value to a column or variable type, failing as SQL Server does when it cannot.</summary>
    public static object? ConvertTo(object? value, string type)
    {
        if (value == null) return null;
        try
        {
            switch (type)
            {
                case "int":
                    return value is string s ? int.Parse(s.Trim(), CultureInfo.InvariantCulture) : System.Convert.ToInt32(value is decimal d ? decimal.Truncate(d) : value, CultureInfo.InvariantCulture);
                case "bigint":
                    return value is string t ? long.Parse(t.Trim(), CultureInfo.InvariantCulture) : System.Convert.ToInt64(value is decimal e ? decimal.Truncate(e) : value, CultureInfo.InvariantCulture);
                case "decimal" or "numeric":
                    return value is string u ? decimal.Parse(u.Trim(), CultureInfo.InvariantCulture) : System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                case "bit":
                    return value is string v ? v.Trim() switch { "1" => true, "0" => false, _ => bool.Parse(v.Trim()) } : System.Convert.ToDecimal(value) != 0;
                // Text is never cut or rejected for length here, unlike SQL Server, which fails an
                // INSERT or UPDATE whose value is longer than the column's declared size.
                case "varchar" or "nvarchar":
                    return value switch
                    {
                        bool flag => flag ? "1" : "0",
                        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                        _ => value.ToString(),
                    };
                case "varbinary":
                    return value switch
                    {
                        byte[] bytes => bytes,
                        string text => System.Text.Encoding.Latin1.GetBytes(text),
                        _ => throw new FormatException(),
                    };
                case "uniqueidentifier":
                    return value is Guid ? value : Guid.Parse(value.ToString()!);
                case "datetimeoffset":
                    return value switch
                    {
                        DateTimeOffset => value,
                        DateTime dateTime => new DateTimeOffset(DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified), TimeSpan.Zero),
                        string text => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal),
                        _ => throw new FormatException(),
                    };
                case "datetime" or "datetime2":
                    return value switch
                    {
                        DateTime => value,
                        DateTimeOffset offset => offset.DateTime,
                        string text => DateTime.Parse(text, CultureInfo.InvariantCulture),
                        _ => throw new FormatException(),
                    };
                // SQL Server types missing from this switch, such as date, smallint or float, fail
                // here with 243, which SQL Server never raises for them.
                default:
                    throw new SqlError(243, $"Type {type} is not a defined system type.");
            }
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            throw new SqlError(245, $"Conversion failed when converting the value '{value}' to data type {type}.");
        }
    }

    /// <summary>The type a computed value is sent as, when no column or declaration gives one.</summary>
    public static string TypeOf(object? value) => value switch
    {
        long => "bigint",
        bool => "bit",
        string => "nvarchar",
        byte[] => "varbinary",
        Guid => "uniqueidentifier",
        DateTimeOffset => "datetimeoffset",
        DateTime => "datetime2",
        _ => "int",
    };
}
