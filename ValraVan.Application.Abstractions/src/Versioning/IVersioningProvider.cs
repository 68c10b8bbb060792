/*
 * A per-language provider claims entries in a repo tree, reads a SemVer from manifest text,
 * returns manifest text rewritten with a new SemVer, and maps a manifest path to its root.
 */
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Versioning;

public interface IVersioningProvider
{
    string Language { get; }

    IReadOnlyList<string> Claim(RepoTree tree);
    SemVer ReadVersion(string manifestPath, string manifestContent);
    string WriteVersion(string manifestPath, string manifestContent, SemVer newVersion);
    string RootFor(string manifestPath);
}
