// Part of the NReco.LambdaParser stand-in (see LambdaParser.cs).
namespace NReco.Linq;

/// <summary>
/// A late-bound value in a parsed expression. Operators apply C# runtime binding to the wrapped
/// values, as DynamicExpresso does when it evaluates.
/// </summary>
public sealed class LambdaParameterWrapper(object? value)
{
    public object? Value { get; } = value is LambdaParameterWrapper w ? w.Value : value;

    /// <summary>The value as a condition: only a boolean true is true.</summary>
    public bool IsTrue => Value is true;

    public static LambdaParameterWrapper InvokePropertyOrField(LambdaParameterWrapper target, string name)
    {
        var value = target.Value ?? throw new NullReferenceException($"Cannot read '{name}' of null.");
        var type = value.GetType();
        return new((type.GetProperty(name)?.GetValue(value)) ?? type.GetField(name)?.GetValue(value));
    }

    public static LambdaParameterWrapper InvokeMethod(LambdaParameterWrapper target, string name, LambdaParameterWrapper[] args)
    {
        var value = target.Value ?? throw new NullReferenceException($"Cannot call '{name}' on null.");
        var values = args.Select(a => a.Value).ToArray();
        var method = value.GetType().GetMethods()
            .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == values.Length
                && m.GetParameters().Zip(values).All(p => p.Second is null || p.First.ParameterType.IsInstanceOfType(p.Second)))
            ?? throw new MissingMethodException(value.GetType().Name, name);
        return new(method.Invoke(value, values));
    }

    private static dynamic? D(LambdaParameterWrapper w) => w.Value;

    public static LambdaParameterWrapper operator ==(LambdaParameterWrapper a, LambdaParameterWrapper b) => new(D(a) == D(b));
    public static LambdaParameterWrapper operator !=(LambdaParameterWrapper a, LambdaParameterWrapper b) => new(D(a) != D(b));
    public static LambdaParameterWrapper operator <(LambdaParameterWrapper a, LambdaParameterWrapper b) => new(D(a) < D(b));
    public static LambdaParameterWrapper operator >(LambdaParameterWrapper a, LambdaParameterWrapper b) => new(D(a) > D(b));
    public static LambdaParameterWrapper operator <=(LambdaParameterWrapper a, LambdaParameterWrapper b) => new(D(a) <= D(b));
    public static LambdaParameterWrapper operator >=(LambdaParameterWrapper a, LambdaParameterWrapper b) => new(D(a) >= D(b));
    public static LambdaParameterWrapper operator +(LambdaParameterWrapper a, LambdaParameterWrapper b) => new(D(a) + D(b));
    public static LambdaParameterWrapper operator -(LambdaParameterWrapper a, LambdaParameterWrapper b) => new(D(a) - D(b));
    public static LambdaParameterWrapper operator *(LambdaParameterWrapper a, LambdaParameterWrapper b) => new(D(a) * D(b));
    public static LambdaParameterWrapper operator /(LambdaParameterWrapper a, LambdaParameterWrapper b) => new(D(a) / D(b));
    public static LambdaParameterWrapper operator %(LambdaParameterWrapper a, LambdaParameterWrapper b) => new(D(a) % D(b));
    public static LambdaParameterWrapper operator -(LambdaParameterWrapper a) => new(-D(a));

    public override bool Equals(object? obj) => obj is LambdaParameterWrapper w && Equals(Value, w.Value);
    public override int GetHashCode() => Value?.GetHashCode() ?? 0;
    public override string ToString() => Value?.ToString() ?? string.Empty;
}
