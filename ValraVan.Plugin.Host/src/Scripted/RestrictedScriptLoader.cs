using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Loaders;
using System.IO;

namespace ValraVan.Plugin.Host.Scripted;

/// <summary>
/// A custom <see cref="ScriptLoaderBase"/> that restricts script file loading to a single
/// allowed directory. All resolved paths are validated to remain within the allowed directory
/// after full resolution, preventing path traversal attacks.
/// </summary>
internal class RestrictedScriptLoader : ScriptLoaderBase
{
    private readonly string? _allowedDirectory;

    public RestrictedScriptLoader(string? allowedDirectory)
    {
        // The directory is normalised once here so the containment check in GetFullPath compares
        // two fully resolved paths; a null directory disables all file loading.
        _allowedDirectory = allowedDirectory != null ? Path.GetFullPath(allowedDirectory) : null;
    }

    public override bool ScriptFileExists(string name)
    {
        if (_allowedDirectory == null)
        {
            return false;
        }

        var fullPath = GetFullPath(name);
        return fullPath != null && File.Exists(fullPath);
    }

    public override string ResolveModuleName(string modname, Table globalContext)
    {
        // Only appends the extension; whether the resulting name stays inside the allowed
        // directory is decided later by GetFullPath.
        return modname + ".lua";
    }

    public override object LoadFile(string file, Table globalContext)
    {
        // A path outside the allowed directory is reported as "not found" rather than as a
        // separate error, so a script cannot tell the two cases apart.
        var fullPath = GetFullPath(file);
        if (fullPath == null)
        {
            throw new ScriptRuntimeException($"Module not found: {file}");
        }

        return File.ReadAllText(fullPath);
    }

    private string? GetFullPath(string file)
    {
        if (_allowedDirectory == null)
        {
            return null;
        }

        // Path.Combine returns the second argument unchanged when it is rooted, so an absolute
        // name is resolved as given and then rejected by the relative-path check below.
        var fullPath = Path.GetFullPath(Path.Combine(_allowedDirectory, file));
        var relative = Path.GetRelativePath(_allowedDirectory, fullPath);

        // Reject paths that escape the allowed directory (e.g. "../../../etc/passwd")
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
        {
            return null;
        }

        return fullPath;
    }
}
