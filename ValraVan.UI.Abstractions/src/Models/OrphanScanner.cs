namespace ValraVan.UI.Abstractions.Models
{
    /// <summary>
    /// Identifies action invocations whose bound action id is absent from the set of present ids.
    /// Pure and platform-independent.
    /// </summary>
    public static class OrphanScanner
    {
        public static IReadOnlyList<ActionInvocation> Orphans(
            IEnumerable<ActionInvocation> invocations,
            ISet<string> presentIds)
            => invocations.Where(i => !presentIds.Contains(i.ActionId)).ToList();
    }
}
