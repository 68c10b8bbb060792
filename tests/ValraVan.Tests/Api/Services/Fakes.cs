/*
 * Provides test doubles. Fake<T> is a runtime proxy for an interface: it records each call and
 * answers through an optional callback. TestIdentity is a signed-in identity whose user, tenant
 * and roles are fixed by its constructor.
 */
using System.Reflection;
using ValraVan.UI.Abstractions;

namespace ValraVan.Tests.Api.Services;

/// <summary>
/// A stand-in for any interface: each call is recorded and answered by <c>On</c> (by method name),
/// else with an empty value; a Task result is wrapped around the answer.
/// </summary>
public class Fake<T> : DispatchProxy where T : class
{
    public Func<string, object?[], object?>? On { get; set; }
    public List<(string Name, object?[] Args)> Calls { get; } = [];

    /// <summary>
    /// DispatchProxy.Create returns the proxy typed as T. That same object is also a Fake&lt;T&gt;,
    /// so the cast exposes its Calls and On.
    /// </summary>
    public static (T Object, Fake<T> Fake) Create(Func<string, object?[], object?>? on = null)
    {
        var obj = DispatchProxy.Create<T, Fake<T>>();
        var fake = (Fake<T>)(object)obj;
        fake.On = on;
        return (obj, fake);
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        // A call with no arguments may arrive with null args. An empty array keeps both Calls and
        // On from seeing null.
        args ??= [];
        Calls.Add((method!.Name, args));
        var answer = On?.Invoke(method.Name, args);
        var type = method.ReturnType;
        if (type == typeof(void)) return null;
        // For a bare Task result, the answer is used if it is a Task; otherwise a completed task
        // is returned.
        if (type == typeof(Task)) return answer as Task ?? Task.CompletedTask;
        // An answer that already fits the return type, such as a ready Task<int>, is passed
        // through unchanged.
        if (type.IsInstanceOfType(answer)) return answer;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var inner = type.GetGenericArguments()[0];
            // A missing answer becomes the default of the task's result type, so Task<int> yields
            // a task of 0 and Task<string> yields a task of null.
            var value = answer ?? (inner.IsValueType ? Activator.CreateInstance(inner) : null);
            // Task.FromResult is invoked by reflection because the result type is only known at
            // run time.
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(inner).Invoke(null, [value]);
        }
        return answer ?? (type.IsValueType ? Activator.CreateInstance(type) : null);
    }
}

/// <summary>A signed-in viewer.</summary>
public sealed record TestIdentity(string UserId, string? TenantId, params string[] RoleList) : IIdentityContext
{
    public string DisplayName => UserId;
    public string? Email => UserId + "@example.test";
    public string? PreferredAddress => null;
    public bool IsAuthenticated => true;
    /// <summary>
    /// Role checks compare exactly against the roles given to the constructor.
    /// </summary>
    public bool IsInRole(string role) => RoleList.Contains(role);
    public IReadOnlyList<string> Roles => RoleList;
    public IReadOnlyList<string> Groups => [];
    public bool IsInGroup(string group) => false;
}
