/*
 * Starts an ACP agent as a child process and hands back its stdout as the reader and its stdin as
 * the writer. On Windows the command is first resolved through PATH and PATHEXT, and .cmd or .bat
 * scripts are wrapped in cmd.exe /c. ConnectAsync starts a background task that forwards each
 * stderr line to the optional callback. The caller must call ConnectAsync before using the
 * streams, and flush the writer after each message. DisposeAsync kills the whole process tree and
 * clears the handle.
 */
namespace ValraVan.Acp;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Launches an ACP agent as a subprocess and speaks newline-delimited JSON-RPC over its stdin/stdout, as the ACP stdio transport specifies.
/// </summary>
public sealed class StdioAcpTransport : IAcpTransport
{
    private readonly string commandLine;
    private readonly IReadOnlyList<string> arguments;
    private readonly string? workingDirectory;
    private readonly IReadOnlyDictionary<string, string>? environment;
    private readonly Action<string>? onStandardError;
    /// <summary>
    /// Set by ConnectAsync and cleared by DisposeAsync; IsConnected is true only while this holds a
    /// process that has not exited.
    /// </summary>
    private Process?_process;

    public StdioAcpTransport(
      string command,
      IReadOnlyList<string>   arguments,
      string? workingDirectory = null,
      IReadOnlyDictionary<string, string>? environment = null,
      Action<string>? onStandardError = null)
    {
        this.commandLine = command;
        this.arguments = arguments;
        this.workingDirectory = workingDirectory;
        this.environment = environment;
        this.onStandardError = onStandardError;
    }

    public string Description => $"stdio {commandLine}";

    public bool IsConnected => _process is {HasExited: false};

    public Task<AcpStreams> ConnectAsync(CancellationToken cancellationToken = default)
    {
        var (fileName, prefixedArgs) = ResolveCommand(commandLine);

        var psi = new ProcessStartInfo
        {
            FileName               = fileName,
            RedirectStandardInput  = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            UseShellExecute        = false,
            CreateNoWindow         = true,
            WorkingDirectory       = this.workingDirectory ?? Environment.CurrentDirectory,
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding  = new UTF8Encoding(false)
        };
        // The resolver's prefix goes before the caller's arguments, so a script runs as "cmd.exe
        // /c agent.cmd arg1".
        foreach (var a in prefixedArgs)
            psi.ArgumentList.Add(a);
        foreach (var a in arguments)
            psi.ArgumentList.Add(a);
        if (environment is not null)
            foreach (var (k, v) in environment)
                psi.Environment[k] = v;

        _process = Process.Start(psi)
          ?? throw new InvalidOperationException($"ACP agent '{commandLine}' did not start.");

        // Reads stderr in the background so the redirected pipe keeps draining while the caller
        // works only with stdout. The loop ends at end of stream, on cancellation, or when the
        // read throws.
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var line = await _process.StandardError.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                    if (line is null)
                        break;
                    onStandardError?.Invoke(line);
                }
            }
            catch
            {
                // Process ended or was killed; stderr reading stops too.
            }
        },
                    cancellationToken);

        // Wraps the raw stdin stream in a UTF-8 writer with no byte-order mark. AutoFlush is off,
        // so nothing reaches the agent until the caller flushes.
        var writer = new StreamWriter(_process.StandardInput.BaseStream, new UTF8Encoding(false)) {AutoFlush=false};

        return Task.FromResult(new AcpStreams(_process.StandardOutput, writer));
    }

    private static (string FileName, IReadOnlyList<string> Prefix) ResolveCommand(string command)
    {
        // Off Windows, the command goes to Process.Start unchanged.
        if(!OperatingSystem.IsWindows())
            return (command, Array.Empty<string>());

        // A rooted path, or a name with an extension, skips the PATH search. For example,
        // "agent.cmd" becomes ("cmd.exe", ["/c", "agent.cmd"]), while "agent.exe" is used as
        // given.
        if (Path.IsPathRooted(command) || Path.HasExtension(command))
            return IsScript(command)
              ? ("cmd.exe", new[] {"/c", command})
              : (command, Array.Empty<string>());

        // A bare name is searched on PATH. If no match is found, the name is passed through as
        // given.
        var resolved = FindOnPath(command);
        if (resolved is null)
            return (command, Array.Empty<string>());
        return IsScript(resolved)
            ? ("cmd.exe", new[] {"/c", resolved})
            : (resolved, Array.Empty<string>());
    }

    private static bool IsScript(string path)
      =>  Path.GetExtension(path).Equals(".cmd", StringComparison.OrdinalIgnoreCase)
         || Path.GetExtension(path).Equals(".bat", StringComparison.OrdinalIgnoreCase);

    private static string? FindOnPath(string command)
    {
        // Directories form the outer loop, so the first matching directory wins. Within a
        // directory, extensions are tried in PATHEXT order. With ".EXE;.CMD", "claude" tries
        // dir1\claude.EXE, then dir1\claude.CMD, then dir2.
        var extensions = (Environment.GetEnvironmentVariable("PATHEXT") ?? ".COM;.EXE;.BAT;.CMD")
                            .Split(';', StringSplitOptions.RemoveEmptyEntries);
        var directories = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);

        foreach (var dir in directories)
            foreach (var ext in extensions)
            {
                string combined;
                try
                {
                    // Entries are trimmed, and an entry that Path.Combine rejects is skipped
                    // instead of ending the search.
                    combined = Path.Combine(dir.Trim(), command + ext);
                }
                catch (ArgumentException)
                {
                    continue;
                }

                if (File.Exists(combined))
                    return combined;
            }
        return null;
    }

    /// <summary>
    /// Killing the entire tree also stops the agent under a cmd.exe wrapper. A second call returns
    /// at once because _process is null.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (_process is null)
            return ValueTask.CompletedTask;
        try
        {
            if (!_process.HasExited)
                _process.Kill(entireProcessTree: true);
        }
        catch
        {
            // Process already gone.
        }
        _process.Dispose();
        _process = null;
        return ValueTask.CompletedTask;
    }
}
