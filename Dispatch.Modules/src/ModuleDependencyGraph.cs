/*
 * Orders modules so that each comes after every module it depends on, using Kahn's algorithm over
 * module names, and reports a cycle path when no full order exists. Sort resolves each dependency
 * type to a registered instance, then builds name-keyed in-degrees and dependent lists. FindCycle
 * and Dfs run only when sorting falls short, searching just the names whose in-degree stayed above
 * zero.
 */
using System.Collections.Concurrent;

namespace Dispatch.Modules;

/// <summary>
/// Topologically sorts modules by <see cref="IModule.DependsOn"/>.
/// Throws on missing dependencies or cycles, naming the offending path.
/// </summary>
internal static class ModuleDependencyGraph
{
    internal static IReadOnlyList<IModule> Sort(IReadOnlyList<IModule> modules)
    {
        var byType = new Dictionary<Type, IModule>();
        foreach (var m in modules)
        {
            // If two modules share a runtime type, the later one overwrites the earlier, so
            // dependencies on that type resolve to the last registered instance.
            byType[m.GetType()] = m;
        }

        var inDegree = new Dictionary<string, int>(StringComparer.Ordinal);
        var adjacency = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var nameToModule = new Dictionary<string, IModule>(StringComparer.Ordinal);

        foreach (var m in modules)
        {
            nameToModule[m.Name] = m;
            inDegree.TryAdd(m.Name, 0);
            adjacency.TryAdd(m.Name, []);
        }

        foreach (var m in modules)
        {
            foreach (var depType in m.DependsOn)
            {
                if (!byType.TryGetValue(depType, out var dep))
                {
                    throw new InvalidOperationException(
                        $"Module '{m.Name}' declares a dependency on type '{depType.Name}' but no module of that type is registered.");
                }

                // Edges point from dependency to dependent, so dequeuing a dependency releases
                // what waits on it; if A depends on B, adjacency[B] gains A and inDegree[A]
                // becomes 1.
                adjacency[dep.Name].Add(m.Name);
                inDegree[m.Name]++;
            }
        }

        var queue = new Queue<string>();
        foreach (var m in modules)
        {
            if (inDegree[m.Name] == 0)
            {
                queue.Enqueue(m.Name);
            }
        }

        var sorted = new List<IModule>();
        while (queue.Count > 0)
        {
            var n = queue.Dequeue();
            sorted.Add(nameToModule[n]);
            foreach (var dependent in adjacency[n])
            {
                inDegree[dependent]--;
                if (inDegree[dependent] == 0)
                {
                    queue.Enqueue(dependent);
                }
            }
        }

        // Any module left out still has a positive in-degree, so it is either on a cycle or
        // downstream of one.
        if (sorted.Count != modules.Count)
        {
            throw new ModuleDependencyCycleException(
                FindCycle(
                    new HashSet<string>(
                        inDegree.Where(kv => kv.Value > 0).Select(kv => kv.Key),
                        StringComparer.Ordinal),
                    adjacency));
        }

        return sorted;
    }

    private static string FindCycle(
        HashSet<string> nodes,
        Dictionary<string, List<string>> dependents)
    {
        var stack = new Stack<string>();
        var onStack = new HashSet<string>(StringComparer.Ordinal);
        var visited = new HashSet<string>(StringComparer.Ordinal);

        foreach (var node in nodes)
        {
            if (visited.Contains(node))
            {
                continue;
            }

            var cycle = Dfs(node, nodes, dependents, stack, onStack, visited);
            if (cycle is not null)
            {
                return cycle;
            }
        }

        // Fallback when the search finds no closed path: lists all remaining names instead.
        return string.Join(" → ", nodes);
    }

    private static string? Dfs(
        string node,
        HashSet<string> nodes,
        Dictionary<string, List<string>> dependents,
        Stack<string> stack,
        HashSet<string> onStack,
        HashSet<string> visited)
    {
        stack.Push(node);
        onStack.Add(node);
        visited.Add(node);

        // Already sorted names are skipped because they cannot lie on a cycle.
        foreach (var dependent in dependents[node])
        {
            if (!nodes.Contains(dependent))
            {
                continue;
            }

            if (onStack.Contains(dependent))
            {
                // Stack enumerates top-first, so this walks back from the current node to the
                // repeated one; with stack C, B, A and dependent A, reversing and closing gives "A
                // → B → C → A".
                var cycle = new List<string>();
                foreach (var inStack in stack)
                {
                    cycle.Add(inStack);
                    if (string.Equals(inStack, dependent, StringComparison.Ordinal))
                    {
                        break;
                    }
                }

                cycle.Reverse();
                cycle.Add(dependent);
                return string.Join(" → ", cycle);
            }

            if (!visited.Contains(dependent))
            {
                var result = Dfs(dependent, nodes, dependents, stack, onStack, visited);
                if (result is not null)
                {
                    return result;
                }
            }
        }

        // Popping on return keeps onStack equal to the current path, while visited persists so
        // nodes are not explored again.
        _ = stack.Pop();
        _ = onStack.Remove(node);
        return null;
    }
}
