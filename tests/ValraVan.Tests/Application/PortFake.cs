using System.Reflection;
using System.Runtime.ExceptionServices;

namespace ValraVan.Tests.Application;

/// <summary>
/// Stands a small object in for a wide outside port: each interface call goes to the target's
/// public method of the same name and parameter count; any other call throws.
/// </summary>
public class PortFake : DispatchProxy
{
    private object _target = null!;

    public static T Of<T>(object target) where T : class
    {
        var proxy = Create<T, PortFake>();
        ((PortFake)(object)proxy)._target = target;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        var m = _target.GetType().GetMethods()
            .FirstOrDefault(x => x.Name == method!.Name && x.GetParameters().Length == method.GetParameters().Length)
            ?? throw new NotSupportedException($"{method!.DeclaringType?.Name}.{method.Name} is not faked");
        if (m.IsGenericMethodDefinition) m = m.MakeGenericMethod(method!.GetGenericArguments());
        try
        {
            return m.Invoke(_target, args);
        }
        catch (TargetInvocationException e) when (e.InnerException is not null)
        {
            ExceptionDispatchInfo.Throw(e.InnerException);
            throw;
        }
    }
}
