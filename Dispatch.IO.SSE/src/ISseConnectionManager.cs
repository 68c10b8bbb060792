/*
 * Contract for tracking connections by id with their writers and their group memberships, and for
 * getting send proxies that address every connection, one group or one user.
 */
using System.Collections.Generic;

namespace Dispatch.IO.SSE;

public interface ISseConnectionManager
{
    void AddConnection(string connectionId, SseClientWriter writer);
    void RemoveConnection(string connectionId);
    void JoinGroup(string connectionId, string group);
    void LeaveGroup(string connectionId, string group);
    ISseClientProxy All { get; }
    ISseClientProxy Group(string group);
    ISseClientProxy User(string userId);
    /// <summary>
    /// Lets callers check whether a group has connections before doing any work for it.
    /// </summary>
    bool HasGroupConnections(string group);
    IReadOnlyCollection<string> GetActiveGroups();
}
