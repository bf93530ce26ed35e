// Stand-in for SQL Server: runs T-SQL, parsed by ScriptDom, over the in-memory tables. Only the
// statements and expressions the library sends are run; anything else fails with an error naming it.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

/// <summary>
/// Dispatches each parsed statement by its node type. A query becomes a list of Scopes, one bound
/// row each, which WHERE, aggregation, ORDER BY, OFFSET and TOP narrow before projection into a
/// ResultSet. Result sets and row counts are appended to the caller's outputs list in statement
/// order. Variables and SCOPE_IDENTITY live in the dictionary and Session passed in, so they
/// outlast a single Run.
/// </summary>
public sealed class SqlEngine(Database database, Session session, Dictionary<string, Variable> variables, List<object> outputs)
{
    private const int InsertCommand = 0xC3, UpdateCommand = 0xC5;

    public void Run(string sql)
    {
        var script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(sql), out var errors);
        if (errors.Count > 0)
        {
            throw new SqlError(102, $"Incorrect syntax on line {errors[0].Line}: {errors[0].Message}", 15);
        }
        foreach (var statement in script.Batches.SelectMany(batch => batch.Statements))
        {
            Execute(statement);
        }
    }

    private void Execute(TSqlStatement statement)
    {
        switch (statement)
        {
            case BeginEndBlockStatement block:
                foreach (var inner in block.StatementList.Statements) Execute(inner);
                break;
            case IfStatement branch:
                if (Test(branch.Predicate, Scope.Empty) == true) Execute(branch.ThenStatement);
                else if (branch.ElseStatement != null) Execute(branch.ElseStatement);
                break;
            case DeclareVariableStatement declare:
                foreach (var declaration in declare.Declarations)
                {
                    string type = TypeName(declaration.DataType);
                    object? value = declaration.Value == null ? null : Eval(declaration.Value, Scope.Empty);
                    // Redeclaring a name silently replaces the variable here, and variables
                    // survive GO and later Run calls. SQL Server, by contrast, raises error 134 on
                    // a repeated DECLARE and drops variables at the end of each batch.
                    variables[declaration.VariableName.Value] = new Variable(type, Values.ConvertTo(value, type));
                }
                break;
            case SetVariableStatement set when set.AssignmentKind == AssignmentKind.Equals && set.Expression != null:
                Assign(set.Variable.Name, Eval(set.Expression, Scope.Empty));
                break;
            case SelectStatement select when select.QueryExpression is QuerySpecification query && select.Into == null:
                Select(query);
                break;
            case InsertStatement insert:
                Insert(insert.InsertSpecification);
                break;
            case UpdateStatement update:
                Update(update.UpdateSpecification);
                break;
            case ThrowStatement error when error.ErrorNumber != null:
                throw new SqlError(Convert.ToInt32(Eval(error.ErrorNumber, Scope.Empty)), Convert.ToString(Eval(error.Message, Scope.Empty))!, 16,
                    Convert.ToByte(Eval(error.State, Scope.Empty)));
            case CreateSchemaStatement schema:
                if (!database.Schemas.Add(schema.Name.Value)) throw AlreadyExists(schema.Name.Value);
                break;
            case CreateTableStatement create:
                CreateTable(create);
                break;
            case AlterTableAddTableElementStatement alter when alter.Definition.TableConstraints.Count == 0:
                AddColumns(alter);
                break;
            case ExecuteStatement execute when execute.ExecuteSpecification.ExecutableEntity is ExecutableStringList text:
                // The dynamic SQL sees and changes the caller's variables here, unlike SQL
                // Server's EXEC, which runs it in a scope of its own.
                Run(string.Concat(text.Strings.Select(part => Eval(part, Scope.Empty))));
                break;
            default:
                throw Unsupported(statement);
        }
    }

    private Variable Var(string name) =>
        variables.TryGetValue(name, out var variable) ? variable : throw new SqlError(137, $"Must declare the scalar variable \"{name}\".", 15);

    private void Assign(string name, object? value)
    {
        var variable = Var(name);
        variable.Value = Values.ConvertTo(value, variable.Type);
    }

    private static SqlError Unsupported(TSqlFragment fragment)
    {
        string text = string.Concat(fragment.ScriptTokenStream.Skip(fragment.FirstTokenIndex)
            .Take(fragment.LastTokenIndex - fragment.FirstTokenIndex + 1).Select(token => token.Text));
        return new SqlError(40000, $"The SQL Server stand-in does not run {fragment.GetType().Name}: {text.Trim()}");
    }

    private static SqlError AlreadyExists(string name) => new(2714, $"There is already an object named '{name}' in the database.");

    private static string TypeName(DataTypeReference type) => type is SqlDataTypeReference sql
        ? sql.SqlDataTypeOption.ToString().ToLowerInvariant()
        : type.Name.BaseIdentifier.Value.ToLowerInvariant();

    // ---- tables -------------------------------------------------------------------------------

    private Table Lookup(SchemaObjectName name)
    {
        string schema = name.SchemaIdentifier?.Value ?? "dbo", table = name.BaseIdentifier.Value;
        if (schema.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase))
        {
            return InformationSchema(table) ?? throw InvalidObject(schema, table);
        }
        return database.Tables.TryGetValue(Database.Key(schema, table), out var found) ? found : throw InvalidObject(schema, table);
    }

    private static SqlError InvalidObject(string schema, string table) => new(208, $"Invalid object name '{schema}.{table}'.");

    /// <summary>The TABLES and COLUMNS views, computed from the stand-in's own tables.</summary>
    private Table? InformationSchema(string view)
    {
        var result = new Table("INFORMATION_SCHEMA", view);
        string[] names = view.ToUpperInvariant() switch
        {
            "TABLES" => ["TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "TABLE_TYPE"],
            "COLUMNS" => ["TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "COLUMN_NAME", "ORDINAL_POSITION", "IS_NULLABLE", "DATA_TYPE"],
            _ => [],
        };
        if (names.Length == 0) return null;
        result.Columns.AddRange(names.Select(name => new Column(name, name == "ORDINAL_POSITION" ? "int" : "nvarchar")));
        foreach (var table in database.Tables.Values)
        {
            if (names.Length == 4)
            {
                result.Rows.Add(["Portal", table.Schema, table.Name, "BASE TABLE"]);
                continue;
            }
            result.Rows.AddRange(table.Columns.Select((column, i) => new object?[]
                { "Portal", table.Schema, table.Name, column.Name, i + 1, column.Nullable ? "YES" : "NO", column.Type }));
        }
        return result;
    }

    private void CreateTable(CreateTableStatement create)
    {
        string schema = create.SchemaObjectName.SchemaIdentifier?.Value ?? "dbo", name = create.SchemaObjectName.BaseIdentifier.Value;
        if (!database.Schemas.Contains(schema))
        {
            throw new SqlError(2760, $"The specified schema name \"{schema}\" either does not exist or you do not have permission to use it.");
        }
        if (database.Tables.ContainsKey(Database.Key(schema, name))) throw AlreadyExists(name);
        var table = new Table(schema, name);
        foreach (var definition in create.Definition.ColumnDefinitions)
        {
            table.Columns.Add(NewColumn(definition, table));
        }
        foreach (var constraint in create.Definition.TableConstraints)
        {
            if (constraint is not UniqueConstraintDefinition unique) throw Unsupported(constraint);
            AddKey(table, unique, unique.Columns.Select(c => c.Column.MultiPartIdentifier.Identifiers[^1].Value).ToArray());
        }
        database.Tables[Database.Key(schema, name)] = table;
    }

    private Column NewColumn(ColumnDefinition definition, Table table)
    {
        var column = new Column(definition.ColumnIdentifier.Value, TypeName(definition.DataType));
        if (definition.IdentityOptions is { } identity)
        {
            column.IdentitySeed = identity.IdentitySeed == null ? 1 : Convert.ToInt64(Eval(identity.IdentitySeed, Scope.Empty));
            column.IdentityIncrement = identity.IdentityIncrement == null ? 1 : Convert.ToInt64(Eval(identity.IdentityIncrement, Scope.Empty));
            column.Nullable = false;
        }
        column.Default = definition.DefaultConstraint?.Expression;
        foreach (var constraint in definition.Constraints)
        {
            switch (constraint)
            {
                case NullableConstraintDefinition nullable: column.Nullable = nullable.Nullable; break;
                case UniqueConstraintDefinition unique:
                    AddKey(table, unique, [column.Name]);
                    if (unique.IsPrimaryKey) column.Nullable = false;
                    break;
                default: throw Unsupported(constraint);
            }
        }
        return column;
    }

    private static void AddKey(Table table, UniqueConstraintDefinition unique, string[] columns)
    {
        // Unnamed keys get a fixed name built from the table and column names here, unlike SQL
        // Server, which ends generated constraint names in a hexadecimal suffix.
        string name = unique.ConstraintIdentifier?.Value ?? $"{(unique.IsPrimaryKey ? "PK" : "UQ")}__{table.Name}__{string.Join("_", columns)}";
        table.Keys.Add(new UniqueKey(name, unique.IsPrimaryKey, columns));
        if (unique.IsPrimaryKey)
        {
            table.Columns.Where(c => columns.Contains(c.Name, StringComparer.OrdinalIgnoreCase)).ToList().ForEach(c => c.Nullable = false);
        }
    }

    /// <summary>
    /// Existing rows get the identity, or the default where the column is NOT NULL, as SQL Server
    /// fills them; a NOT NULL column with neither can join only an empty table.
    /// </summary>
    private void AddColumns(AlterTableAddTableElementStatement alter)
    {
        var table = Lookup(alter.SchemaObjectName);
        foreach (var definition in alter.Definition.ColumnDefinitions)
        {
            var column = NewColumn(definition, table);
            if (table.IndexOf(column.Name) >= 0)
            {
                throw new SqlError(2705, $"Column names in each table must be unique. Column name '{column.Name}' in table '{table.Name}' is specified more than once.");
            }
            if (!column.Nullable && column.Default == null && column.IdentitySeed == null && table.Rows.Count > 0)
            {
                throw new SqlError(4901, $"ALTER TABLE only allows columns to be added that can contain nulls, or have a DEFAULT definition specified. Column '{column.Name}' cannot be added to non-empty table '{table.Name}' because it does not satisfy these conditions.");
            }
            table.Columns.Add(column);
            for (int i = 0; i < table.Rows.Count; i++)
            {
                table.Rows[i] = [.. table.Rows[i], column.IdentitySeed != null ? NextIdentity(table, column) : !column.Nullable ? Default(column) : null];
            }
        }
    }

    private object? Default(Column column) => column.Default == null ? null : Values.ConvertTo(Eval(column.Default, Scope.Empty), column.Type);

    private static object NextIdentity(Table table, Column column)
    {
        table.LastIdentity = table.LastIdentity == null ? column.IdentitySeed : table.LastIdentity + column.IdentityIncrement;
        return Values.ConvertTo(table.LastIdentity, column.Type)!;
    }

    private Table Target(TableReference target) =>
        target is NamedTableReference named ? Lookup(named.SchemaObject) : throw Unsupported(target);

    private void Insert(InsertSpecification insert)
    {
        var table = Target(insert.Target);
        if (insert.InsertSource is not ValuesInsertSource source) throw Unsupported(insert.InsertSource);
        int[] columns = insert.Columns.Count > 0
            ? insert.Columns.Select(c => ColumnIndex(table, c.MultiPartIdentifier.Identifiers[^1].Value)).ToArray()
            : Enumerable.Range(0, table.Columns.Count).Where(i => table.Columns[i].IdentitySeed == null).ToArray();
        var inserted = new List<object?[]>();
        try
        {
            foreach (var values in source.RowValues)
            {
                if (values.ColumnValues.Count != columns.Length)
                {
                    // Any count mismatch raises 109 here, unlike SQL Server, which raises 110 when
                    // there are fewer columns than values.
                    throw new SqlError(109, "There are more columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.", 15);
                }
                var row = new object?[table.Columns.Count];
                var given = new bool[row.Length];
                for (int i = 0; i < columns.Length; i++)
                {
                    var column = table.Columns[columns[i]];
                    if (column.IdentitySeed != null)
                    {
                        throw new SqlError(544, $"Cannot insert explicit value for identity column in table '{table.Name}' when IDENTITY_INSERT is set to OFF.");
                    }
                    row[columns[i]] = Values.ConvertTo(Eval(values.ColumnValues[i], Scope.Empty), column.Type);
                    given[columns[i]] = true;
                }
                for (int i = 0; i < row.Length; i++)
                {
                    if (given[i]) continue;
                    if (table.Columns[i].IdentitySeed == null)
                    {
                        row[i] = Default(table.Columns[i]);
                        continue;
                    }
                    row[i] = NextIdentity(table, table.Columns[i]);
                    session.ScopeIdentity = table.LastIdentity;
                }
                table.Check(row, null, "INSERT");
                table.Rows.Add(row);
                inserted.Add(row);
            }
        }
        catch
        {
            inserted.ForEach(row => table.Rows.Remove(row));
            throw;
        }
        Output(insert.OutputClause, table, inserted, null);
        outputs.Add(new RowCount(InsertCommand, inserted.Count));
    }

    private static int ColumnIndex(Table table, string name)
    {
        int index = table.IndexOf(name);
        return index >= 0 ? index : throw new SqlError(207, $"Invalid column name '{name}'.");
    }

    /// <summary>Every SET expression reads the row as it was before the statement.</summary>
    private void Update(UpdateSpecification update)
    {
        if (update.FromClause != null || update.TopRowFilter != null) throw Unsupported(update);
        var table = Target(update.Target);
        string name = (update.Target as NamedTableReference)?.Alias?.Value ?? table.Name;
        var matches = table.Rows.Where(row => update.WhereClause == null || Test(update.WhereClause.SearchCondition, Scope.Of(name, table, row)) == true).ToList();
        var changed = new List<object?[]>();
        foreach (var row in matches)
        {
            var scope = Scope.Of(name, table, row);
            var copy = (object?[])row.Clone();
            foreach (var clause in update.SetClauses)
            {
                if (clause is not AssignmentSetClause { Column: not null, Variable: null, AssignmentKind: AssignmentKind.Equals } assignment)
                {
                    throw Unsupported(clause);
                }
                int index = ColumnIndex(table, assignment.Column.MultiPartIdentifier.Identifiers[^1].Value);
                if (table.Columns[index].IdentitySeed != null)
                {
                    throw new SqlError(8102, $"Cannot update identity column '{table.Columns[index].Name}'.");
                }
                copy[index] = Values.ConvertTo(Eval(assignment.NewValue, scope), table.Columns[index].Type);
            }
            // Uniqueness is checked only against the stored rows, which still hold their old
            // values. So two rows updated to the same key both pass, and a swap of keys between
            // rows fails; SQL Server checks the statement's final result instead.
            table.Check(copy, row, "UPDATE");
            changed.Add(copy);
        }
        var before = matches.Select(row => (object?[])row.Clone()).ToList();
        for (int i = 0; i < matches.Count; i++)
        {
            Array.Copy(changed[i], matches[i], changed[i].Length);
        }
        Output(update.OutputClause, table, matches, before);
        outputs.Add(new RowCount(UpdateCommand, matches.Count));
    }

    private void Output(OutputClause? clause, Table table, List<object?[]> inserted, List<object?[]>? deleted)
    {
        if (clause == null) return;
        var template = new Scope([new Binding("inserted", table, null), new Binding("deleted", table, null)]);
        var scopes = inserted.Select((row, i) => new Scope([new Binding("inserted", table, row), new Binding("deleted", table, deleted?[i])])).ToList();
        outputs.Add(Project(clause.SelectColumns, template, scopes));
    }

    // ---- queries ------------------------------------------------------------------------------

    private void Select(QuerySpecification query)
    {
        var (template, scopes) = Rows(query, Scope.Empty);
        if (query.SelectElements.All(element => element is SelectSetVariable))
        {
            foreach (var scope in scopes)
            {
                foreach (SelectSetVariable set in query.SelectElements)
                {
                    if (set.AssignmentKind != AssignmentKind.Equals) throw Unsupported(set);
                    Assign(set.Variable.Name, Eval(set.Expression, scope));
                }
            }
            return;
        }
        outputs.Add(Project(query.SelectElements, template, scopes));
    }

    /// <summary>
    /// The rows a query yields, filtered, ordered and cut to its TOP or OFFSET/FETCH, together with a
    /// template scope that names its sources without a row.
    /// </summary>
    private (Scope, List<Scope>) Rows(QuerySpecification query, Scope outer)
    {
        if (query.GroupByClause != null || query.HavingClause != null || query.UniqueRowFilter == UniqueRowFilter.Distinct) throw Unsupported(query);
        Scope template = outer;
        var scopes = new List<Scope> { new Scope(outer.Bindings) };
        if (query.FromClause != null)
        {
            if (query.FromClause.TableReferences is not [NamedTableReference named]) throw Unsupported(query.FromClause);
            var table = Lookup(named.SchemaObject);
            string name = named.Alias?.Value ?? table.Name;
            template = new Scope([new Binding(name, table, null)]);
            // Only the FROM table is bound, so a subquery under EXISTS cannot see the outer
            // query's columns and raises 207 here, unlike SQL Server, which resolves them as
            // correlated references.
            scopes = table.Rows.Select(row => Scope.Of(name, table, row)).ToList();
        }
        if (query.WhereClause != null)
        {
            scopes = scopes.Where(scope => Test(query.WhereClause.SearchCondition, scope) == true).ToList();
        }
        var frame = new Frame(scopes);
        scopes.ForEach(scope => scope.Frame = frame);
        if (query.SelectElements.Any(HasAggregate))
        {
            // The group scope binds no row, so a plain column beside COUNT reads as NULL here,
            // unlike SQL Server, which raises 8120 when there is no GROUP BY.
            scopes = [new Scope(template.Bindings) { Group = scopes }];
        }
        if (query.OrderByClause != null)
        {
            // ORDER BY is evaluated against the source rows, so a select-list alias that is not
            // also a column raises 207 here, though SQL Server accepts it.
            scopes = Sort(scopes, query.OrderByClause.OrderByElements);
        }
        if (query.OffsetClause != null)
        {
            int offset = Convert.ToInt32(Eval(query.OffsetClause.OffsetExpression, Scope.Empty));
            int fetch = Convert.ToInt32(Eval(query.OffsetClause.FetchExpression, Scope.Empty));
            if (offset < 0) throw new SqlError(10742, "The offset specified in a OFFSET clause may not be negative.");
            if (fetch <= 0) throw new SqlError(10744, "The number of rows provided for a FETCH clause must be greater then zero.");
            scopes = scopes.Skip(offset).Take(fetch).ToList();
        }
        if (query.TopRowFilter != null)
        {
            if (query.TopRowFilter.Percent || query.TopRowFilter.WithTies) throw Unsupported(query.TopRowFilter);
            scopes = scopes.Take(Convert.ToInt32(Eval(query.TopRowFilter.Expression, Scope.Empty))).ToList();
        }
        return (template, scopes);
    }

    private static bool HasAggregate(TSqlFragment fragment)
    {
        var finder = new AggregateFinder();
        fragment.Accept(finder);
        return finder.Found;
    }

    private sealed class AggregateFinder : TSqlFragmentVisitor
    {
        public bool Found { get; private set; }

        public override void Visit(FunctionCall node) =>
            Found |= node.OverClause == null && node.FunctionName.Value.Equals("COUNT", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A stable sort: rows whose keys tie keep the order they were stored in.</summary>
    private List<Scope> Sort(List<Scope> scopes, IList<ExpressionWithSortOrder> order)
    {
        var keys = scopes.Select(scope => order.Select(element => Eval(element.Expression, scope)).ToArray()).ToList();
        var indexes = Enumerable.Range(0, scopes.Count).ToList();
        indexes.Sort((a, b) =>
        {
            for (int k = 0; k < order.Count; k++)
            {
                int compared = Values.Compare(keys[a][k], keys[b][k]);
                if (compared != 0) return order[k].SortOrder == SortOrder.Descending ? -compared : compared;
            }
            // SQL Server promises no order among ties.
            return a.CompareTo(b);
        });
        return indexes.Select(i => scopes[i]).ToList();
    }

    private ResultSet Project(IList<SelectElement> elements, Scope template, List<Scope> scopes)
    {
        var columns = new List<(string Name, string Type)>();
        var getters = new List<Func<Scope, object?>>();
        foreach (var element in elements)
        {
            switch (element)
            {
                case SelectStarExpression star:
                    foreach (var binding in template.Bindings.Where(b => star.Qualifier == null || b.Matches(star.Qualifier.Identifiers[^1].Value)))
                    {
                        string name = binding.Name;
                        for (int i = 0; i < binding.Table.Columns.Count; i++)
                        {
                            int index = i;
                            columns.Add((binding.Table.Columns[i].Name, binding.Table.Columns[i].Type));
                            getters.Add(scope => scope.Bindings.First(b => b.Name == name).Row![index]);
                        }
                    }
                    break;
                case SelectScalarExpression scalar:
                    string label = scalar.ColumnName?.Value
                        ?? (scalar.Expression as ColumnReferenceExpression)?.MultiPartIdentifier.Identifiers[^1].Value ?? "";
                    getters.Add(scope => Eval(scalar.Expression, scope));
                    columns.Add((label, StaticType(scalar.Expression, template) ?? ""));
                    break;
                default:
                    throw Unsupported(element);
            }
        }
        var rows = scopes.Select(scope => getters.Select(get => get(scope)).ToArray()).ToList();
        for (int i = 0; i < columns.Count; i++)
        {
            if (columns[i].Type == "") columns[i] = (columns[i].Name, Values.TypeOf(rows.Select(row => row[i]).FirstOrDefault(v => v != null)));
        }
        return new ResultSet(columns, rows);
    }

    /// <summary>The declared type of an expression where a column, variable or conversion fixes it.</summary>
    private string? StaticType(ScalarExpression expression, Scope scope) => expression switch
    {
        ColumnReferenceExpression column => Resolve(column, scope).Column.Type,
        VariableReference variable => Var(variable.Name).Type,
        ConvertCall convert => TypeName(convert.DataType),
        ParenthesisExpression inner => StaticType(inner.Expression, scope),
        StringLiteral literal => literal.IsNational ? "nvarchar" : "varchar",
        FunctionCall call when call.FunctionName.Value.Equals("ISNULL", StringComparison.OrdinalIgnoreCase) => StaticType(call.Parameters[0], scope),
        _ => null,
    };

    // ---- expressions --------------------------------------------------------------------------

    private (object? Value, Column Column) Resolve(ColumnReferenceExpression reference, Scope scope)
    {
        if (reference.ColumnType != ColumnType.Regular) throw Unsupported(reference);
        var identifiers = reference.MultiPartIdentifier.Identifiers;
        string name = identifiers[^1].Value;
        foreach (var binding in scope.Bindings)
        {
            if (identifiers.Count > 1 && !binding.Matches(identifiers[^2].Value)) continue;
            int index = binding.Table.IndexOf(name);
            if (index >= 0) return (binding.Row?[index], binding.Table.Columns[index]);
        }
        throw new SqlError(207, $"Invalid column name '{name}'.");
    }

    private object? Eval(ScalarExpression expression, Scope scope) => expression switch
    {
        NullLiteral => null,
        IntegerLiteral integer => int.TryParse(integer.Value, out int small) ? (object)small : long.Parse(integer.Value, CultureInfo.InvariantCulture),
        StringLiteral text => text.Value,
        VariableReference variable => Var(variable.Name).Value,
        ColumnReferenceExpression column => Resolve(column, scope).Value,
        ParenthesisExpression inner => Eval(inner.Expression, scope),
        UnaryExpression { UnaryExpressionType: UnaryExpressionType.Negative } negative => Arithmetic(BinaryExpressionType.Subtract, 0, Eval(negative.Expression, scope)),
        BinaryExpression binary => Arithmetic(binary.BinaryExpressionType, Eval(binary.FirstExpression, scope), Eval(binary.SecondExpression, scope)),
        FunctionCall call => Call(call, scope),
        ConvertCall convert when convert.Style == null => Values.ConvertTo(Eval(convert.Parameter, scope), TypeName(convert.DataType)),
        SimpleCaseExpression simple => Case(simple, scope),
        _ => throw Unsupported(expression),
    };

    private object? Case(SimpleCaseExpression simple, Scope scope)
    {
        object? input = Eval(simple.InputExpression, scope);
        foreach (var when in simple.WhenClauses)
        {
            object? candidate = Eval(when.WhenExpression, scope);
            if (input != null && candidate != null && Values.Compare(input, candidate) == 0) return Eval(when.ThenExpression, scope);
        }
        return simple.ElseExpression == null ? null : Eval(simple.ElseExpression, scope);
    }

    /// <summary>
    /// Integer arithmetic stays integral (division truncates) and overflows as SQL Server's int and
    /// bigint do; text is joined with +.
    /// </summary>
    private static object? Arithmetic(BinaryExpressionType operation, object? left, object? right)
    {
        if (left == null || right == null) return null;
        if (operation == BinaryExpressionType.Add && left is string first && right is string second) return first + second;
        if (operation is not (BinaryExpressionType.Add or BinaryExpressionType.Subtract or BinaryExpressionType.Multiply
            or BinaryExpressionType.Divide or BinaryExpressionType.Modulo) || left is byte[] or Guid or DateTime or DateTimeOffset
            || right is byte[] or Guid or DateTime or DateTimeOffset)
        {
            throw new SqlError(402, $"The data types {Values.TypeOf(left)} and {Values.TypeOf(right)} are incompatible in the {operation} operator.");
        }
        decimal a = (decimal)Values.ConvertTo(left, "decimal")!, b = (decimal)Values.ConvertTo(right, "decimal")!;
        bool integral = left is int or long or bool or string && right is int or long or bool or string;
        if (b == 0 && operation is BinaryExpressionType.Divide or BinaryExpressionType.Modulo)
        {
            throw new SqlError(8134, "Divide by zero error encountered.");
        }
        decimal result = operation switch
        {
            BinaryExpressionType.Add => a + b,
            BinaryExpressionType.Subtract => a - b,
            BinaryExpressionType.Multiply => a * b,
            BinaryExpressionType.Divide => integral ? decimal.Truncate(a / b) : a / b,
            _ => a % b,
        };
        if (!integral) return result;
        string type = left is long || right is long ? "bigint" : "int";
        if (result < (type == "int" ? int.MinValue : long.MinValue) || result > (type == "int" ? int.MaxValue : long.MaxValue))
        {
            throw new SqlError(8115, $"Arithmetic overflow error converting expression to data type {type}.");
        }
        return Values.ConvertTo(result, type);
    }

    private object? Call(FunctionCall call, Scope scope)
    {
        var arguments = call.Parameters;
        object? Argument(int i) => Eval(arguments[i], scope);
        switch (call.FunctionName.Value.ToUpperInvariant())
        {
            case "ISNULL": return Argument(0) ?? Argument(1);
            case "GETUTCDATE": return DateTime.UtcNow;
            case "SYSDATETIMEOFFSET": return DateTimeOffset.Now;
            case "NEWID": return Guid.NewGuid();
            case "SCOPE_IDENTITY": return session.ScopeIdentity;
            case "SCHEMA_ID":
                string? schema = Argument(0)?.ToString();
                int position = database.Schemas.ToList().FindIndex(s => s.Equals(schema, StringComparison.OrdinalIgnoreCase));
                // Ids are 1-based positions in the schema set, so dbo is 1 as in SQL Server. A
                // created schema, however, gets a low id such as 2, unlike SQL Server, where user
                // schemas come after its built-in ones.
                return position < 0 ? null : position + 1;
            case "HASHBYTES": return HashBytes(Argument(0)?.ToString(), Argument(1), StaticType(arguments[1], scope));
            case "DATEADD": return DateAdd(arguments[0].ScriptTokenStream[arguments[0].FirstTokenIndex].Text, Argument(1), Argument(2));
            case "COUNT" when scope.Group != null:
                bool star = arguments[0] is ColumnReferenceExpression { ColumnType: ColumnType.Wildcard };
                return scope.Group.Count(row => star || Eval(arguments[0], row) != null);
            case "ROW_NUMBER" when call.OverClause?.OrderByClause != null && scope.Frame != null:
                if (!scope.Frame.Numbers.TryGetValue(call, out var numbers))
                {
                    var ordered = Sort(scope.Frame.Scopes, call.OverClause.OrderByClause.OrderByElements);
                    // PARTITION BY is ignored here: rows are numbered across the whole frame,
                    // unlike SQL Server, which restarts at 1 in each partition.
                    numbers = ordered.Select((row, i) => (row, i)).ToDictionary(pair => pair.row, pair => (long)pair.i + 1);
                    scope.Frame.Numbers[call] = numbers;
                }
                return numbers[scope];
            default:
                throw Unsupported(call);
        }
    }

    /// <summary>Hashes varchar text as single bytes and nvarchar text as UTF-16, as SQL Server does.</summary>
    private static byte[]? HashBytes(string? algorithm, object? value, string? type)
    {
        if (value == null) return null;
        // An argument with no static type, such as a concatenation, is hashed as UTF-16 even where
        // SQL Server would hash varchar bytes. Varchar text is encoded as Latin-1 rather than the
        // collation's code page, so characters such as the euro sign hash differently.
        byte[] bytes = value is string text
            ? (type == "varchar" ? Encoding.Latin1 : Encoding.Unicode).GetBytes(text)
            : (byte[])Values.ConvertTo(value, "varbinary")!;
        // Only SHA2_512 is computed; other algorithms SQL Server supports, such as SHA2_256 or
        // MD5, give null here.
        return algorithm?.ToUpperInvariant() switch
        {
            "SHA2_512" => SHA512.HashData(bytes),
            _ => null,
        };
    }

    private static object? DateAdd(string part, object? amount, object? date)
    {
        if (amount == null || date == null) return null;
        int n = (int)Values.ConvertTo(amount, "int")!;
        var offset = date is DateTimeOffset given ? given : new DateTimeOffset((DateTime)Values.ConvertTo(date, "datetime2")!, TimeSpan.Zero);
        // Only minute parts are added; others such as hour or day raise 155 here, unlike SQL
        // Server, which accepts them.
        offset = part.ToLowerInvariant() switch
        {
            "minute" or "mi" or "n" => offset.AddMinutes(n),
            _ => throw new SqlError(155, $"'{part}' is not a recognized dateadd option."),
        };
        return date is DateTimeOffset ? offset : DateTime.SpecifyKind(offset.DateTime, ((DateTime)Values.ConvertTo(date, "datetime2")!).Kind);
    }

    /// <summary>SQL's three-valued logic: null stands for unknown.</summary>
    private bool? Test(BooleanExpression expression, Scope scope)
    {
        switch (expression)
        {
            case BooleanComparisonExpression comparison:
                object? left = Eval(comparison.FirstExpression, scope), right = Eval(comparison.SecondExpression, scope);
                if (left == null || right == null) return null;
                int compared = Values.Compare(left, right);
                return comparison.ComparisonType switch
                {
                    BooleanComparisonType.Equals => compared == 0,
                    BooleanComparisonType.NotEqualToBrackets or BooleanComparisonType.NotEqualToExclamation => compared != 0,
                    BooleanComparisonType.GreaterThan => compared > 0,
                    BooleanComparisonType.LessThan => compared < 0,
                    BooleanComparisonType.GreaterThanOrEqualTo or BooleanComparisonType.NotLessThan => compared >= 0,
                    BooleanComparisonType.LessThanOrEqualTo or BooleanComparisonType.NotGreaterThan => compared <= 0,
                    _ => throw Unsupported(comparison),
                };
            case BooleanBinaryExpression binary:
                bool? a = Test(binary.FirstExpression, scope);
                bool and = binary.BinaryExpressionType == BooleanBinaryExpressionType.And;
                if (a == !and) return a;
                bool? b = Test(binary.SecondExpression, scope);
                if (b == !and) return b;
                return a == null || b == null ? null : and;
            case BooleanNotExpression not:
                return !Test(not.Expression, scope);
            case BooleanParenthesisExpression inner:
                return Test(inner.Expression, scope);
            case BooleanIsNullExpression isNull:
                return (Eval(isNull.Expression, scope) == null) != isNull.IsNot;
            case ExistsPredicate exists when exists.Subquery.QueryExpression is QuerySpecification query:
                return Rows(query, scope).Item2.Count > 0;
            default:
                throw Unsupported(expression);
        }
    }
}

/// <summary>A table bound in a query under a name, with the row being looked at (none in a template).</summary>
public sealed record Binding(string Name, Table Table, object?[]? Row)
{
    public bool Matches(string qualifier) =>
        Name.Equals(qualifier, StringComparison.OrdinalIgnoreCase) || Table.Name.Equals(qualifier, StringComparison.OrdinalIgnoreCase);
}

/// <summary>The rows a query's window functions number, with the numbers worked out so far.</summary>
public sealed class Frame(List<Scope> scopes)
{
    public List<Scope> Scopes { get; } = scopes;
    public Dictionary<FunctionCall, Dictionary<Scope, long>> Numbers { get; } = new();
}

/// <summary>What an expression can see: the bound rows, and for an aggregate the rows it sums up.</summary>
public sealed class Scope(List<Binding> bindings)
{
    public static readonly Scope Empty = new([]);
    public List<Binding> Bindings { get; } = bindings;
    public Frame? Frame { get; set; }
    public List<Scope>? Group { get; init; }

    public static Scope Of(string name, Table table, object?[] row) => new([new Binding(name, table, row)]);
}
