using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;

using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;

using NReco.Linq;

namespace ValraVan.Infrastructure.Inbox;

/// <summary>
/// Turns an admin-typed boolean expression — <c>status == "PENDING"</c>,
/// <c>source == "github" &amp;&amp; pull_request.state == "open"</c> — into a SQL predicate
/// over the inbox.
///
/// <para>
/// The point of compiling down to an <i>expression</i> is that the result
/// goes straight into an EF <c>Where</c>: named columns are compared directly
/// and the rest of the payload is read out of <c>content_json</c>, instead of
/// pulling rows into .NET to evaluate them.
/// </para>
/// </summary>
public static class InboxExpressionCompiler
{
    /// <summary>
    /// The fields an expression may name directly. Anything else is read out
    /// of <c>content_json</c> on the payload.
    /// </summary>
    public static IReadOnlyCollection<string> ColumnNames => Columns.Keys;

    /// <summary>
    /// Compiles an admin-typed expression over one inbox row (<c>e =&gt; …</c>).
    /// </summary>
    /// <exception cref="InboxExpressionException">
    /// The expression does not parse, or uses something this filter does not
    /// support.
    /// </exception>
    public static Expression<Func<InboxItemEntity, bool>> Compile(string expression)
    {
        // A null or blank expression throws ArgumentException, not InboxExpressionException.
        ArgumentException.ThrowIfNullOrWhiteSpace(expression);

        Expression parsed;

        try
        {
            // NReco knows the language and nothing of EF.
            parsed = new LambdaParser().Parse(expression);
        }
        catch (Exception ex)
        {
            // Every parser failure is rewrapped, so callers catch one exception type and still see
            // the parser's message.
            throw new InboxExpressionException("Could not parse the condition: " + ex.Message, ex);
        }

        // This is the single row parameter. Every column lambda and JSON read is rebound onto it,
        // so the result has exactly one parameter.
        var row = Expression.Parameter(typeof(InboxItemEntity), "e");

        // Bool rejects any top-level node that is not a condition, so a bare literal or arithmetic
        // never reaches SQL.
        return Expression.Lambda<Func<InboxItemEntity, bool>>(Bool(parsed, row), row);
    }

    private static Expression Bool(Expression node, ParameterExpression row)
    {
        switch (node)
        {
            // Both sides are rebuilt recursively, so each operand must itself be a supported
            // condition.
            case BinaryExpression { NodeType: ExpressionType.AndAlso } conjunction : return Expression.AndAlso(Bool(conjunction.Left, row), Bool(conjunction.Right, row));

            case BinaryExpression { NodeType: ExpressionType.OrElse } also:
                return Expression.OrElse(Bool(also.Left, row), Bool(also.Right, row));

            case UnaryExpression { NodeType: ExpressionType.Not } negation: return Expression.Not(Bool(negation.Operand, row));

            // A bare field in expression position arrives wrapped in an IsTrue
            // member; the wrapped expression is what is tested.
            case MemberExpression { Member.Name: "IsTrue" } istrue:
                return Bool(istrue.Expression!, row);

            case BinaryExpression { NodeType: ExpressionType.Equal or ExpressionType.NotEqual } comparison:
                return Comparison(comparison, row);

            // StartsWith / EndsWith / Contains on a field — again the NReco spelling.
            case MethodCallExpression call when call is not null:
                // Every method call is sent here. TextMethod then rejects anything other than the
                // parser's InvokeMethod form.
                return TextMethod(call, row);

            default:
                throw new InboxExpressionException(
                    $"'{node}' is not a condition this filter understands. Supported: == != && || !, and " +
                    "the text tests StartsWith, EndsWith and Contains.");
        }
    }

    private static Expression Comparison(BinaryExpression b, ParameterExpression row)
    {
        // The left side must be a field. `"open" == state` fails here with a field-name error.
        var path = Path(b.Left);
        var value = Value(b.Left, row);
        // The right side must be a literal, which rules out comparing two fields.
        var right = Literal(b.Right);

        Expression equal;

        // `assignee == null` compiles to an IS-NULL test, and `!= null` is its negation.
        if (right is null)
        {
            // A null on the right means "field has no value", so
            // `assignee == null` matches an unassigned row.
            equal = Expression.Equal(value, Expression.Constant(null, typeof(string)));
        }
        else if (CaseInsensitive.Contains(path))
        {
            // Both sides are lowercased: `priority == "High"` becomes lower(priority) == "high".
            // Only fields in CaseInsensitive get this.
            equal = Expression.Equal(
                Expression.Call(value, ToLower),
                Expression.Constant(right.ToLowerInvariant(), typeof(string)));
        }
        else
        {
            equal = Expression.Equal(value, Expression.Constant(right, typeof(string)));
        }

        // != is built as the negation of ==, so every equality rule above applies to it too.
        return b.NodeType == ExpressionType.NotEqual ? Expression.Not(equal) : equal;
    }

    private static BinaryExpression TextMethod(MethodCallExpression call, ParameterExpression row)
    {
        // The NReco grammar spells method calls as InvokeMethod(target, "Name", arg).
        // String methods are the only ones this filter exposes — anything else would
        // widen it from "describe an expression" to "run code".
        if (call.Method.Name != "InvokeMethod" || call.Arguments.Count < 2)
        {
            throw new InboxExpressionException($"'{call}' is not a text test this filter understands.");
        }

        // The method name arrives as the second argument. Only the three names below are accepted.
        var name = (string)((ConstantExpression)call.Arguments[1]).Value!;
        var method = name switch
        {
            "StartsWith" => StartsWith,
            "EndsWith" => EndsWith,
            "Contains" => Contains,
            _ => throw new InboxExpressionException($"'{name}' is not supported. Use StartsWith, EndsWith or Contains."),
        };

        // The target field is resolved before the argument check, so a bad field name is reported
        // before a missing value.
        var field = Value(call.Arguments[0], row);

        // The call's arguments arrive as an array in the third slot. A missing or empty array is
        // rejected.
        if (call.Arguments.Count <= 2 || call.Arguments[2] is not NewArrayExpression { Expressions.Count: > 0 } args)
        {
            throw new InboxExpressionException($"'{name}' needs a value to compare against.");
        }

        // Only the first argument is used. Any further ones are ignored.
        var needle = Literal(args.Expressions[0])!;

        // A field that has no value never passes a text test.
        return Expression.AndAlso(
            Expression.NotEqual(field, Expression.Constant(null, typeof(string))),
            Expression.Call(field, method, Expression.Constant(needle, typeof(string))));
    }

    /// <summary>
    /// The SQL-backed value a field means.
    ///
    /// <para>
    /// A named column maps to the property the entity already has — so
    /// <c>status == "PENDING"</c> is an ordinary column predicate. Every
    /// other name is a path into <c>content_json</c>.
    /// </para>
    /// </summary>
    private static Expression Value(Expression node, ParameterExpression row)
    {
        var name = Path(node);

        // The lookup ignores case, so `Status` and `status` both map to the column.
        if (Columns.TryGetValue(name, out var column))
        {
            // The column lambda's own parameter is swapped for the row parameter. Without this,
            // the tree would reference an unbound parameter.
            return new Rebind(column.Parameters[0], row).Visit(column.Body);
        }

        // The whole dotted path is passed as one string: `pull_request.state` becomes
        // Text(ContentJson, "pull_request.state").
        return Expression.Call(JsonText, Expression.Property(row, nameof(InboxItemEntity.ContentJson)), Expression.Constant(name));
    }

    /// <summary>
    /// A literal, unwrapped from the parser's own box where it arrives in one.
    /// </summary>
    private static string? Literal(Expression node)
    {
        if (node is not ConstantExpression constant)
        {
            throw new InboxExpressionException(
                $"'{node}' is not a value. Compare against a quoted string or null — two fields " +
                "cannot be compared to each other.");
        }

        // Non-string literals are compared as text: a literal 5 becomes "5".
        return Unwrap(constant.Value)?.ToString();
    }

    private static object? Unwrap(object? value)
    {
        // A null or a string needs no inspection.
        if (value is null or string)
        {
            return value;
        }

        // Cached per type, including null for types with no Value property, so reflection runs
        // once per literal type.
        var property = ValueProperty.GetOrAdd(
            value.GetType(),
            static t => t.GetProperty("Value", BindingFlags.Public | BindingFlags.Instance));

        if (property is not null)
        {
            return property.GetValue(value);
        }

        // No Value property: the value is used as it is.
        return value;
    }

    /// <summary>
    /// The name an expression refers to: a bare identifier (<c>status</c>) or
    /// its JSON-path form (<c>pull_request.state</c>, which the parser writes
    /// as <c>pull_request.InvokePropertyOrField("state")</c> because a dot
    /// after an identifier is path navigation in the grammar).
    /// </summary>
    private static string Path(Expression node)
    {
        switch (node)
        {
            case ParameterExpression p: return p.Name!;

            // Paths nest recursively, so `a.b.c` becomes "a.b.c".
            case MethodCallExpression { Method.Name: "InvokePropertyOrField", Arguments.Count: 2 } c: {
                if (c.Arguments[1] is ConstantExpression { Value: string member })
                {
                    return Path(c.Arguments[0]) + "." + member;
                }

                // A non-string member name falls through to the field-name error below.
                break;
            }
        }

        throw new InboxExpressionException(
            $"'{node}' is not a field name. Write a name like `status`, or a payload path like " +
            "`pull_request.state`.");
    }

    /// <summary>
    /// The inbox columns an expression may name directly. Anything not listed
    /// here is read out of <c>content_json</c>.
    /// </summary>
    private static readonly Dictionary<string, Expression<Func<InboxItemEntity, string?>>> Columns = new(StringComparer.OrdinalIgnoreCase)
    {
        ["source"] = e => e.Source,
        ["status"] = e => e.Status,
        ["priority"] = e => e.Priority,
        ["content_type"] = e => e.ContentType,
        ["category"] = e => e.Category,
        ["title"] = e => e.Title,
        ["summary"] = e => e.Summary,
        ["correlation_id"] = e => e.CorrelationId,
        ["aggregate_key"] = e => e.AggregateKey,
        ["source_url"] = e => e.SourceUrl,
    };

    private static readonly MethodInfo JsonText = typeof(InboxJson).GetMethod(nameof(InboxJson.Text))!;
    /// <summary>
    /// The single-string overloads are picked explicitly, not the char or StringComparison ones.
    /// </summary>
    private static readonly MethodInfo StartsWith = typeof(string).GetMethod(nameof(string.StartsWith), [typeof(string)])!;
    private static readonly MethodInfo Contains = typeof(string).GetMethod(nameof(string.Contains), [typeof(string)])!;
    private static readonly MethodInfo EndsWith = typeof(string).GetMethod(nameof(string.EndsWith), [typeof(string)])!;
    private static readonly MethodInfo ToLower = typeof(string).GetMethod(nameof(string.ToLower), Type.EmptyTypes)!;

    /// <summary>
    /// Fields matched without regard to case, where "High" and "high" mean
    /// the same thing.
    /// </summary>
    private static readonly HashSet<string> CaseInsensitive = new(StringComparer.OrdinalIgnoreCase) { "priority" };

    /// <summary>
    /// This is shared by every compilation, so it must be safe under concurrent use.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo?> ValueProperty = new();

    /// <summary>
    /// Points a column lambda's parameter at the expression being compiled.
    /// </summary>
    private sealed class Rebind(ParameterExpression from, ParameterExpression to) : ExpressionVisitor
    {
        /// <summary>
        /// Only the lambda's own parameter is replaced; the comparison is by reference.
        /// </summary>
        protected override Expression VisitParameter(ParameterExpression node)
            => node == from ? to : node;
    }
}
