// Stand-in for the NReco.LambdaParser package (not served here): only the members this
// repository calls, with parsing and evaluation handed to DynamicExpresso.Core.
using System.Collections.Concurrent;
using System.Dynamic;
using System.Globalization;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using DynamicExpresso;

namespace NReco.Linq;

/// <summary>
/// Parses and evaluates lambda-style expressions over loosely typed variables. Every identifier
/// is a late-bound value; <see cref="Parse"/> returns the tree in the NReco shape (variables are
/// <see cref="LambdaParameterWrapper"/> parameters, literals wrapped constants, member access
/// <c>InvokePropertyOrField</c>, method calls <c>InvokeMethod</c>, truth tests <c>IsTrue</c>).
/// </summary>
public class LambdaParser
{
    private static readonly Interpreter Interpreter =
        new Interpreter(InterpreterOptions.Default | InterpreterOptions.LateBindObject)
            .SetDefaultNumberType(DefaultNumberType.Decimal);

    private readonly ConcurrentDictionary<string, Lambda> _compiled = new(StringComparer.Ordinal);

    /// <summary>Parses <paramref name="expr"/>; throws when it is not a valid expression.</summary>
    public Expression Parse(string expr)
    {
        var lambda = ParseLambda(expr);
        return new NRecoShape().Visit(lambda.Expression);
    }

    /// <summary>Evaluates <paramref name="expr"/>; a variable missing from <paramref name="vars"/> is null.</summary>
    public object? Eval(string expr, IDictionary<string, object> vars)
    {
        var lambda = _compiled.GetOrAdd(expr, ParseLambda);
        var args = lambda.DeclaredParameters
            .Select(p => vars.TryGetValue(p.Name, out var value) ? Number(value) : null)
            .ToArray();
        return lambda.Invoke(args);
    }

    /// <summary>Numbers meet as decimals (literals parse as decimals too), so a long or double
    /// value compares with a literal such as <c>1.5</c>.</summary>
    private static object? Number(object? value) =>
        value is sbyte or byte or short or ushort or int or uint or long or ulong or float or double
        && decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? d
            : value;

    private static Lambda ParseLambda(string expr)
    {
        var names = Interpreter.DetectIdentifiers(expr).UnknownIdentifiers;
        return Interpreter.Parse(expr, names.Select(n => new Parameter(n, typeof(object))).ToArray());
    }

    /// <summary>Rewrites DynamicExpresso's late-bound call sites into the NReco expression shape.</summary>
    private sealed class NRecoShape : ExpressionVisitor
    {
        private static readonly Type W = typeof(LambdaParameterWrapper);
        private readonly Dictionary<string, ParameterExpression> _parameters = new(StringComparer.Ordinal);

        protected override Expression VisitParameter(ParameterExpression node)
        {
            var name = node.Name!;
            if (!_parameters.TryGetValue(name, out var parameter))
                _parameters[name] = parameter = Expression.Parameter(W, name);
            return parameter;
        }

        protected override Expression VisitConstant(ConstantExpression node) => Wrap(node);

        protected override Expression VisitUnary(UnaryExpression node) => node.NodeType switch
        {
            ExpressionType.Convert when node.Type == typeof(bool) => Bool(Visit(node.Operand)),
            ExpressionType.Convert when node.Type == typeof(object) => Visit(node.Operand),
            _ => base.VisitUnary(node),
        };

        protected override Expression VisitBinary(BinaryExpression node) => node.NodeType is ExpressionType.AndAlso or ExpressionType.OrElse
            ? Expression.MakeBinary(node.NodeType, Bool(Visit(node.Left)), Bool(Visit(node.Right)))
            : base.VisitBinary(node);

        protected override Expression VisitConditional(ConditionalExpression node) =>
            Expression.Condition(Bool(Visit(node.Test)), Wrap(Visit(node.IfTrue)), Wrap(Visit(node.IfFalse)));

        protected override Expression VisitInvocation(InvocationExpression node)
        {
            if (node.Expression is not MemberExpression { Expression: ConstantExpression { Value: CallSite site } })
                return base.VisitInvocation(node);

            var args = node.Arguments.Skip(1).Select(a => Wrap(Visit(a))).ToList();
            return site.Binder switch
            {
                BinaryOperationBinder b => Expression.MakeBinary(b.Operation, args[0], args[1]),
                UnaryOperationBinder { Operation: ExpressionType.Not } => Expression.Not(Bool(args[0])),
                UnaryOperationBinder { Operation: ExpressionType.UnaryPlus } => args[0],
                UnaryOperationBinder u => Expression.MakeUnary(u.Operation, args[0], W),
                _ => LateBound(site, node, args),
            };
        }

        /// <summary>Member access and method calls are DynamicExpresso's own call sites: running one
        /// against a <see cref="NameProbe"/> tells which member it names.</summary>
        private static Expression LateBound(CallSite site, InvocationExpression node, List<Expression> args)
        {
            var probe = new NameProbe();
            var callArgs = new object?[node.Arguments.Count];
            (callArgs[0], callArgs[1]) = (site, probe);
            try { ((Delegate)site.GetType().GetField("Target")!.GetValue(site)!).DynamicInvoke(callArgs); }
            catch (System.Reflection.TargetInvocationException) { }

            return probe switch
            {
                { Member: { } name } => Expression.Call(W.GetMethod(nameof(LambdaParameterWrapper.InvokePropertyOrField))!,
                    args[0], Expression.Constant(name)),
                { Method: { } name } => Expression.Call(W.GetMethod(nameof(LambdaParameterWrapper.InvokeMethod))!,
                    args[0], Expression.Constant(name), Expression.NewArrayInit(W, args.Skip(1))),
                _ => throw new NotSupportedException($"'{node}' is not supported by the expression parser."),
            };
        }

        private static Expression Bool(Expression e) =>
            e.Type == typeof(bool) ? e : Expression.Property(Wrap(e), nameof(LambdaParameterWrapper.IsTrue));

        private static Expression Wrap(Expression e) => e switch
        {
            _ when e.Type == W => e,
            ConstantExpression c => Expression.Constant(new LambdaParameterWrapper(c.Value)),
            _ => Expression.New(W.GetConstructor([typeof(object)])!, Expression.Convert(e, typeof(object))),
        };
    }

    private sealed class NameProbe : DynamicObject
    {
        public string? Member { get; private set; }
        public string? Method { get; private set; }

        public override bool TryGetMember(GetMemberBinder binder, out object? result)
        {
            (Member, result) = (binder.Name, null);
            return true;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object?[]? args, out object? result)
        {
            (Method, result) = (binder.Name, null);
            return true;
        }
    }
}
