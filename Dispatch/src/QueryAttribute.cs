namespace Dispatch;

/// <summary>
/// Query category attribute — marks a request/response message as a query.
/// <para/>
/// Inherits all properties from <see cref="MessageCategoryAttribute" />.
/// </summary>
[AttributeUsage(
    AttributeTargets.Class | AttributeTargets.Struct,
    Inherited = true,
    AllowMultiple = false)]
public sealed class QueryAttribute : MessageCategoryAttribute
{
}
