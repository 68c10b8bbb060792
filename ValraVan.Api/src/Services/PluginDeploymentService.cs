using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;
using ValraVan.Application.Abstractions.Plugins;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Host;

namespace ValraVan.Api.Services;

/// <summary>
/// Apply path — compiles an AI-authored plugin draft and (re)loads
/// the resulting DLL into the in-process <see cref="IPluginLoader"/>.
///
/// Flow (<see cref="DeployAsync"/>):
///
///   1. Read the draft from <see cref="IPluginDraftStore"/>.
///   2. Reject if the draft key collides with a curated system plugin.
///   3. Verify a hash-pinned plugin.json and reject csproj files that contain
///      disallowed MSBuild constructs.
///   4. If a plugin with the same key is already loaded, unload it first so
///      the previous assembly no longer pins the publish output.
///   5. Run `dotnet publish` against the draft's .csproj with the publish
///      output written to `{DropDirectory}/{draftKey}/`.
///   6. Locate the produced DLL, rewrite the manifest hash to the DLL bytes,
///      call <see cref="IPluginLoader.LoadNativePluginAsync"/> and surface the
///      returned <see cref="IPlugin.Name"/> in the result.
/// </summary>
public sealed class PluginDeploymentService : IPluginDeploymentService
{
    /// <summary>Wall-clock cap on a single `dotnet publish`.
    /// Keeps a runaway compile from blocking the request indefinitely.</summary>
    private static readonly TimeSpan PublishTimeout = TimeSpan.FromMinutes(5);

    private readonly IPluginDraftStore _drafts;
    private readonly IPluginLoader _loader;
    private readonly PluginDeploymentOptions _options;
    private readonly Microsoft.Extensions.Logging.ILogger<PluginDeploymentService> _logger;

    public PluginDeploymentService(
        IPluginDraftStore drafts,
        IPluginLoader loader,
        IOptions<PluginDeploymentOptions> options,
        Microsoft.Extensions.Logging.ILogger<PluginDeploymentService> logger)
    {
        _drafts = drafts;
        _loader = loader;
        _options = options.Value;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<PluginDeploymentResult> DeployAsync(string draftId, CancellationToken ct = default)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var draft = await _drafts.GetAsync(draftId, ct);
        if (draft is null)
        {
            return new PluginDeploymentResult(false, null, null, $"Draft '{draftId}' not found", sw.ElapsedMilliseconds);
        }

        // Reserved names are enforced at deploy time too — defence in depth,
        // so another caller of this service does not need to re-implement
        // the safety check.
        if (Plugins.ScaffoldKeyValidator.IsReserved(draft.Key))
        {
            _logger.LogWarning(
                "deploy draftId={DraftId} key={Key} REJECTED — reserved system plugin key",
                draftId, draft.Key);
            return new PluginDeploymentResult(false, null, null,
                $"Plugin key '{draft.Key}' is reserved for system plugins.", sw.ElapsedMilliseconds);
        }

        // Source-edit-detection: if the draft pinned plugin.json with a
        // SHA256 of its bytes, compare it now. An operator who edited
        // plugin.json in the workspace cannot smuggle a different plugin
        // through draft→deploy. Drafts without a pinned hash
        // (ManifestHash = null) skip the comparison.
        if (!string.IsNullOrEmpty(draft.ManifestHash))
        {
            var manifestPath = System.IO.Path.Combine(draft.OutDir, "plugin.json");
            if (!System.IO.File.Exists(manifestPath))
            {
                return new PluginDeploymentResult(false, null, null,
                    "plugin.json missing — refusing to deploy a draft whose manifest was hash-pinned but is no longer present.",
                    sw.ElapsedMilliseconds);
            }
            try
            {
                var bytes = await System.IO.File.ReadAllBytesAsync(manifestPath, ct);
                var actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
                if (!string.Equals(actual, draft.ManifestHash, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning(
                        "deploy draftId={DraftId} key={Key} REJECTED — manifest hash mismatch (expected={Expected} actual={Actual})",
                        draftId, draft.Key, draft.ManifestHash, actual);
                    return new PluginDeploymentResult(false, null, null,
                        "plugin.json has been modified since scaffold — re-scaffold and re-review.",
                        sw.ElapsedMilliseconds);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "deploy draftId={DraftId} key={Key} — manifest hash read failed", draftId, draft.Key);
                return new PluginDeploymentResult(false, null, null,
                    "Could not read plugin.json to verify integrity.", sw.ElapsedMilliseconds);
            }
        }

        // Source-of-truth is the draft's OutDir, which holds the
        // {dirName}.csproj. `dotnet publish` runs WITH this as cwd; the csproj
        // sanity check below runs BEFORE we invoke dotnet.
        var sourceDir = draft.OutDir;
        if (!System.IO.Directory.Exists(sourceDir))
        {
            return new PluginDeploymentResult(false, null, null,
                $"Source directory '{sourceDir}' is missing — was the workspace cleaned up?",
                sw.ElapsedMilliseconds);
        }
        var dirName = new System.IO.DirectoryInfo(sourceDir).Name;
        var csproj = System.IO.Path.Combine(sourceDir, $"{dirName}.csproj");
        if (!System.IO.File.Exists(csproj))
        {
            return new PluginDeploymentResult(false, null, null,
                $"csproj not found at '{csproj}' (source dir naming convention violated?)",
                sw.ElapsedMilliseconds);
        }

        // Csproj safety: refuse if the plugin's csproj contains MSBuild
        // constructs that can run arbitrary commands or pull in foreign
        // targets at build time: <Exec>, <UsingTask>, <Target>, <Import>,
        // <CallTarget>, pre/post build events and GeneratePathProperty.
        try
        {
            var csprojContent = await System.IO.File.ReadAllTextAsync(csproj, ct);
            var forbidden = new[]
            {
                "<Exec ", "<Exec\n", "<Exec\t", "<Exec\r", "<UsingTask", "<PreBuildEvent", "<PostBuildEvent",
                "<Target ", "<Target\n", "<Target\t", "<Target\r",
                "<Import ", "<Import\n", "<Import\t", "<Import\r", "<CallTarget", "GeneratePathProperty"
            };
            // MSBuild also picks up these files from the project directory
            // without any reference in the csproj.
            var autoImported = new[]
            {
                "Directory.Build.props", "Directory.Build.targets", "Directory.Build.rsp",
                "Directory.Packages.props", $"{dirName}.csproj.user"
            };
            foreach (var name in autoImported)
            {
                if (System.IO.File.Exists(System.IO.Path.Combine(sourceDir, name)))
                {
                    _logger.LogWarning(
                        "deploy draftId={DraftId} key={Key} REJECTED — auto-imported build file '{File}' present",
                        draftId, draft.Key, name);
                    return new PluginDeploymentResult(false, null, null,
                        $"plugin source contains auto-imported build file '{name}' — not permitted in plugin projects.",
                        sw.ElapsedMilliseconds);
                }
            }
            foreach (var marker in forbidden)
            {
                if (csprojContent.Contains(marker, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning(
                        "deploy draftId={DraftId} key={Key} REJECTED — csproj contains disallowed MSBuild construct '{Marker}'",
                        draftId, draft.Key, marker.Trim());
                    return new PluginDeploymentResult(false, null, null,
                        $"plugin .csproj contains disallowed construct '{marker.Trim()}' — only PackageReference / ProjectReference are permitted in plugin projects.",
                        sw.ElapsedMilliseconds);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "deploy draftId={DraftId} key={Key} — csproj inspection failed", draftId, draft.Key);
            return new PluginDeploymentResult(false, null, null,
                "Could not read plugin .csproj for safety inspection.", sw.ElapsedMilliseconds);
        }

        var publishDir = System.IO.Path.Combine(_options.DropDirectory, draft.Key);

        // If a plugin with this key is already loaded (re-approving an
        // existing draft, OR a different draft being deployed to the same
        // key) we MUST unload first: the previously-loaded DLL may still be
        // pinned, and `dotnet publish -o` into the same directory could fail.
        if (_loader.HasPlugin(draft.Key))
        {
            _logger.LogInformation(
                "deploy draftId={DraftId} key={Key} stage=unload — re-approval; freeing previous assembly",
                draftId, draft.Key);
            try
            {
                await _loader.UnloadPluginAsync(draft.Key, ct);
                // Unloading completes only once the GC has collected the old
                // assembly's references. Force-collect +
                // wait-for-pending-finalizers a few times to release the
                // file lock before launching `dotnet publish -o`.
                for (int i = 0; i < 3; i++)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    await Task.Delay(50, ct);
                }
                // Also pro-actively clear any leftover files in the publish
                // dir that might still be open.
                TryCleanDirectory(publishDir);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "deploy draftId={DraftId} key={Key} stage=unload — continuing despite unload failure",
                    draftId, draft.Key);
            }
        }

        try
        {
            System.IO.Directory.CreateDirectory(publishDir);
        }
        catch (Exception ex)
        {
            return new PluginDeploymentResult(false, null, null,
                $"Cannot create drop directory '{publishDir}': {ex.Message}",
                sw.ElapsedMilliseconds);
        }

        var publish = await RunDotnetPublishAsync(csproj, publishDir, ct);
        if (!publish.Ok)
        {
            _logger.LogWarning(
                "deploy draftId={DraftId} key={Key} stage=publish exitCode={Code} error={Error}",
                draftId, draft.Key, publish.ExitCode, publish.Tail);
            return new PluginDeploymentResult(false, null, publishDir,
                $"dotnet publish failed (exit {publish.ExitCode}): {publish.Tail}",
                sw.ElapsedMilliseconds);
        }

        var dllPath = System.IO.Path.Combine(publishDir, $"{dirName}.dll");
        if (!System.IO.File.Exists(dllPath))
        {
            return new PluginDeploymentResult(false, null, publishDir,
                $"Published DLL not found at '{dllPath}' — publish output unexpected",
                sw.ElapsedMilliseconds);
        }

        // AFTER publish succeeds + DLL is on disk, rewrite the
        // manifest's hash.value field to hash the ACTUAL compiled DLL bytes,
        // then write the rewritten plugin.json to the publish dir alongside
        // the DLL. If the rewrite fails, fall back to a verbatim copy.
        var srcManifest = System.IO.Path.Combine(sourceDir, "plugin.json");
        var dstManifest = System.IO.Path.Combine(publishDir, "plugin.json");
        if (System.IO.File.Exists(srcManifest))
        {
            try
            {
                var rewritten = RewriteManifestHashFromDll(srcManifest, dllPath);
                await System.IO.File.WriteAllTextAsync(dstManifest, rewritten, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Failed to rewrite plugin.json hash at {Path} — falling back to verbatim copy",
                    dstManifest);
                try
                {
                    System.IO.File.Copy(srcManifest, dstManifest, overwrite: true);
                }
                catch (Exception copyEx)
                {
                    _logger.LogWarning(copyEx, "Failed to copy plugin.json to {Path}", dstManifest);
                }
            }
        }

        try
        {
            var loaded = await _loader.LoadNativePluginAsync(dllPath, ct);
            sw.Stop();
            _logger.LogInformation(
                "deploy draftId={DraftId} key={Key} pluginName={PluginName} durationMs={DurationMs} outcome=ok",
                draftId, draft.Key, loaded.Name, sw.ElapsedMilliseconds);
            return new PluginDeploymentResult(true, loaded.Name, publishDir, null, sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            sw.Stop();
            _logger.LogError(ex,
                "deploy draftId={DraftId} key={Key} stage=load durationMs={DurationMs} outcome=fail",
                draftId, draft.Key, sw.ElapsedMilliseconds);
            return new PluginDeploymentResult(false, null, publishDir,
                $"LoadNativePluginAsync failed: {ex.Message}",
                sw.ElapsedMilliseconds);
        }
    }

    /// <summary>Run <c>dotnet publish -o &lt;dir&gt;</c> inside a bounded
    /// timeout, capturing both stdout and stderr so the caller can show a
    /// useful error tail back to the user.
    ///
    /// Sandbox hardening: when <see cref="PluginDeploymentOptions.SandboxUid"/>
    /// is non-zero on Linux, a per-build scratch dir under
    /// <see cref="PluginDeploymentOptions.BuildScratchDirectory"/> and the
    /// publish dir are chown'd to the sandbox uid. Unless
    /// <see cref="PluginDeploymentOptions.SandboxMode"/> is <c>None</c>, dotnet
    /// runs under setpriv as that uid. When the mode is <c>Bwrap</c> AND the
    /// bwrap binary exists at <see cref="PluginDeploymentOptions.BwrapPath"/>,
    /// the build additionally runs inside fresh PID/IPC/UTS namespaces with the
    /// host FS exposed read-only. If bwrap is requested but absent, the build
    /// falls back to setpriv-only with a warning log.
    ///
    /// Defence-in-depth note: the csproj safety check in DeployAsync runs
    /// first; the namespace isolation + privilege-drop layers cover gaps in
    /// that check.</summary>
    private async Task<DotnetResult> RunDotnetPublishAsync(string csproj, string outDir, CancellationToken ct)
    {
        // Per-build scratch holds the intermediate and bin output (the
        // BaseIntermediateOutputPath and BaseOutputPath properties point
        // here) and, under setpriv, HOME + the NuGet cache. A fresh GUID per
        // build means no pre-staged obj/ files can be picked up.
        var scratch = System.IO.Path.Combine(_options.BuildScratchDirectory, Guid.NewGuid().ToString("N"));
        try { System.IO.Directory.CreateDirectory(scratch); }
        catch (Exception ex) { return new DotnetResult(false, -1, $"Failed to create build scratch dir: {ex.Message}"); }

        if (_options.SandboxUid > 0 && OperatingSystem.IsLinux())
        {
            if (!TryChown(scratch, _options.SandboxUid, out var chownScratchErr))
            {
                return new DotnetResult(false, -1, $"chown scratch {_options.SandboxUid}: {chownScratchErr}");
            }
            // outDir must be owned by the sandbox uid so the privilege-dropped
            // dotnet can write the published DLL.
            if (!TryChown(outDir, _options.SandboxUid, out var chownOutErr))
            {
                return new DotnetResult(false, -1, $"chown outDir {_options.SandboxUid}: {chownOutErr}");
            }
        }

        // Pre-compute the effective activation gates ONCE — both
        // BuildProcessStartInfo and the warning below need them, and
        // re-evaluating could drift (a file may appear/disappear between
        // calls).
        var linuxAndUidConfigured = _options.SandboxUid > 0 && OperatingSystem.IsLinux()
                                    && _options.SandboxMode != SandboxMode.None;
        var bwrapCanBeActive = linuxAndUidConfigured
                               && _options.SandboxMode == SandboxMode.Bwrap
                               && File.Exists(_options.BwrapPath);
        if (_options.SandboxMode == SandboxMode.Bwrap && linuxAndUidConfigured && !bwrapCanBeActive)
        {
            // operator misconfigured: Bwrap requested but binary not at expected path.
            _logger.LogWarning(
                "Sandbox: configured for Bwrap but {BwrapPath} not found; falling back to setpriv-only. FS + PID + IPC namespaces are NOT applied to this build.",
                _options.BwrapPath);
        }
        var cwd = System.IO.Path.GetDirectoryName(csproj)!;
        var psi = BuildProcessStartInfo(cwd, csproj, outDir, scratch,
                                        bwrapActive: bwrapCanBeActive,
                                        setprivActive: linuxAndUidConfigured);

        using var proc = new Process { StartInfo = psi };
        var tail = new StringBuilder();
        proc.OutputDataReceived += (_, e) => { if (e.Data is not null) AppendBounded(tail, e.Data); };
        proc.ErrorDataReceived += (_, e) => { if (e.Data is not null) AppendBounded(tail, e.Data); };

        if (!proc.Start())
        {
            return new DotnetResult(false, -1, "Failed to start dotnet process");
        }
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();

        using var timeoutCts = new CancellationTokenSource(PublishTimeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        try
        {
            await proc.WaitForExitAsync(linked.Token);
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
        {
            try { proc.Kill(entireProcessTree: true); } catch { /* already gone */ }
            return new DotnetResult(false, -1, "dotnet publish timed out");
        }
        finally
        {
            // Best-effort scratch cleanup. Failure is never fatal here, only
            // worth logging at debug.
            try { System.IO.Directory.Delete(scratch, recursive: true); }
            catch (Exception ex) { _logger.LogDebug(ex, "Scratch cleanup failed for {Path}", scratch); }
        }

        return new DotnetResult(
            Ok: proc.ExitCode == 0,
            ExitCode: proc.ExitCode,
            Tail: TailLines(tail.ToString(), 60));
    }

    /// <summary>Construct the publish ProcessStartInfo, optionally wrapped in bwrap
    /// (for PID + IPC + UTS namespace isolation) and/or setpriv (for DAC uid drop).
    /// Kept separate so the argument construction can be checked without invoking
    /// dotnet.</summary>
    internal System.Diagnostics.ProcessStartInfo BuildProcessStartInfo(
        string workspace, string csproj, string outDir, string scratch,
        bool bwrapActive, bool setprivActive)
    {
        var psi = new ProcessStartInfo
        {
            // Outermost wrapper: bwrap when active.
            // Innermost: `dotnet publish` directly, OR `setpriv --reuid --regid - dotnet publish ...`
            FileName = bwrapActive ? _options.BwrapPath
                                  : (setprivActive ? "setpriv" : "dotnet"),
            WorkingDirectory = workspace,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        if (bwrapActive)
        {
            AppendBwrapArgs(psi, workspace, outDir, scratch);
            // setpriv goes INSIDE bwrap so the dotnet writes to outDir run as
            // the sandbox uid.
            psi.ArgumentList.Add("setpriv");
        }
        if (setprivActive)
        {
            psi.ArgumentList.Add($"--reuid={_options.SandboxUid}");
            psi.ArgumentList.Add($"--regid={_options.SandboxUid}");
            psi.ArgumentList.Add("--clear-groups");
            psi.ArgumentList.Add("--reset-env");
            psi.ArgumentList.Add("dotnet");
        }
        psi.ArgumentList.Add("publish");
        psi.ArgumentList.Add(csproj);
        psi.ArgumentList.Add("-c"); psi.ArgumentList.Add("Release");
        psi.ArgumentList.Add("-o"); psi.ArgumentList.Add(outDir);
        psi.ArgumentList.Add("/p:UseAppHost=false");
        psi.ArgumentList.Add("/p:BaseIntermediateOutputPath=" + scratch + "/obj/");
        psi.ArgumentList.Add("/p:BaseOutputPath=" + scratch + "/bin/");
        // Defence-in-depth: disable analyzers, which would run
        // project-supplied code during the build. The csproj token check in
        // DeployAsync catches the obvious constructs; these flags cover
        // property tricks that wouldn't show in the literal token-match.
        psi.ArgumentList.Add("/p:RunAnalyzers=false");
        psi.ArgumentList.Add("/p:EnableNETAnalyzers=false");
        psi.ArgumentList.Add("/p:RunCodeAnalysis=false");
        psi.ArgumentList.Add("/p:DisableImplicitFrameworkReferences=false");

        // No MSBuild node may outlive the publish.
        psi.Environment["MSBUILDDISABLENODEREUSE"] = "1";
        // When setpriv path is active, also pin HOME to the scratch dir we
        // chown'd to the sandbox uid, AND tell the dotnet CLI / NuGet where
        // its cache directories live, so the first-time-use sentinel and the
        // package cache land in writable scratch.
        if (setprivActive)
        {
            psi.Environment["HOME"] = scratch;
            psi.Environment["DOTNET_CLI_HOME"] = scratch;
            psi.Environment["NUGET_PACKAGES"] = scratch + "/.nuget/packages";
            psi.Environment["DOTNET_CLI_TELEMETRY_OPTOUT"] = "1";
            psi.Environment["DOTNET_NOLOGO"] = "1";
            psi.Environment["DOTNET_SKIP_FIRST_TIME_EXPERIENCE"] = "1";
        }
        return psi;
    }

    /// <summary>Build the bwrap sandbox argument list: PID + IPC + UTS (and,
    /// where possible, cgroup) namespace isolation, --die-with-parent, fresh
    /// /proc, /dev and a tmpfs /tmp, read-only binds of the OS toolchain and
    /// the build-context directory, a read-only workspace, and read-write
    /// scratch + output dirs. Network is isolated when
    /// <see cref="PluginDeploymentOptions.UnshareNetwork"/> is true.</summary>
    private void AppendBwrapArgs(ProcessStartInfo psi, string workspace, string outDir, string scratch)
    {
        // bwrap shares the PID and IPC namespaces unless explicitly
        // unshared; --unshare-uts adds hostname isolation.
        psi.ArgumentList.Add("--unshare-pid");
        psi.ArgumentList.Add("--unshare-ipc");
        psi.ArgumentList.Add("--unshare-uts");
        // CI/Docker userns sometimes block cgroup namespace creation even
        // when PID+IPC+UTS go through; --unshare-cgroup-try preserves the
        // intent on hosts where it works, doesn't crash bwrap where
        // it doesn't.
        psi.ArgumentList.Add("--unshare-cgroup-try");
        if (_options.UnshareNetwork)
        {
            psi.ArgumentList.Add("--unshare-net");
        }
        // --die-with-parent kills the sandbox if the API dies.
        psi.ArgumentList.Add("--die-with-parent");
        psi.ArgumentList.Add("--proc"); psi.ArgumentList.Add("/proc");
        psi.ArgumentList.Add("--dev");  psi.ArgumentList.Add("/dev");
        psi.ArgumentList.Add("--tmpfs");
        psi.ArgumentList.Add("/tmp");
        // Read-only OS toolchain — build tools need /etc/passwd to resolve
        // their user and /etc/ssl for HTTPS NuGet restores. None of this is
        // writable inside the sandbox.
        psi.ArgumentList.Add("--ro-bind");
        psi.ArgumentList.Add("/usr"); psi.ArgumentList.Add("/usr");
        psi.ArgumentList.Add("--ro-bind");
        psi.ArgumentList.Add("/lib"); psi.ArgumentList.Add("/lib");
        psi.ArgumentList.Add("--ro-bind");
        psi.ArgumentList.Add("/lib64"); psi.ArgumentList.Add("/lib64");
        psi.ArgumentList.Add("--ro-bind");
        psi.ArgumentList.Add("/etc/passwd"); psi.ArgumentList.Add("/etc/passwd");
        psi.ArgumentList.Add("--ro-bind");
        psi.ArgumentList.Add("/etc/group"); psi.ArgumentList.Add("/etc/group");
        psi.ArgumentList.Add("--ro-bind-try");
        psi.ArgumentList.Add("/etc/resolv.conf"); psi.ArgumentList.Add("/etc/resolv.conf");
        psi.ArgumentList.Add("--ro-bind-try");
        psi.ArgumentList.Add("/etc/ssl"); psi.ArgumentList.Add("/etc/ssl");
        psi.ArgumentList.Add("--ro-bind-try");
        psi.ArgumentList.Add("/etc/ca-certificates"); psi.ArgumentList.Add("/etc/ca-certificates");
        psi.ArgumentList.Add("--ro-bind-try");
        psi.ArgumentList.Add("/nuget"); psi.ArgumentList.Add("/nuget");
        // Build-context payload, mounted read-only when present.
        psi.ArgumentList.Add("--ro-bind-try");
        psi.ArgumentList.Add("/var/lib/valravan/build-context");
        psi.ArgumentList.Add("/var/lib/valravan/build-context");
        // Bwrap builds also need the API's host-visible scratch paths. Read-only
        // source keeps the project checkout unwritable; `--bind` scratch holds
        // setpriv's HOME/NuGet cache and `--bind` output lets dotnet write the DLL.
        psi.ArgumentList.Add("--ro-bind");
        psi.ArgumentList.Add(workspace); psi.ArgumentList.Add(workspace);
        psi.ArgumentList.Add("--bind");
        psi.ArgumentList.Add(scratch); psi.ArgumentList.Add(scratch);
        psi.ArgumentList.Add("--bind");
        psi.ArgumentList.Add(outDir); psi.ArgumentList.Add(outDir);
    }

    /// <summary>Read the source plugin.json and rewrite the top-level
    /// <c>hash.value</c> field to the SHA256 of the COMPILED DLL bytes at
    /// <paramref name="dllPath"/>. This anchors the manifest to the exact
    /// bytes the host loads; any hash.value shipped with the plugin is
    /// overwritten by the host.
    ///
    /// Only the value is edited, via typed JsonNode mutation; the rest of
    /// the manifest is kept. Throws when the manifest is not parseable JSON
    /// or lacks the <c>hash</c> object or its <c>value</c> field.</summary>
    internal static string RewriteManifestHashFromDll(string sourceManifestPath, string dllPath)
    {
        var manifestJson = System.IO.File.ReadAllText(sourceManifestPath);
        var actualDllHash = ComputeSha256Hex(dllPath);

        var doc = System.Text.Json.Nodes.JsonNode.Parse(manifestJson)
                  ?? throw new InvalidOperationException(
                      $"plugin.json at '{sourceManifestPath}' is not parseable JSON");
        var hash = doc["hash"] as System.Text.Json.Nodes.JsonObject
                   ?? throw new InvalidOperationException(
                       $"plugin.json at '{sourceManifestPath}' has no top-level `hash` object");

        // Typed JsonNode mutation replaces whatever value is present
        // without string-substitution ambiguity.
        if (!hash.ContainsKey("value"))
        {
            throw new InvalidOperationException(
                $"plugin.json at '{sourceManifestPath}' `hash` object has no `value` field");
        }
        hash["value"] = actualDllHash;  // typed write, no string substitution

        // JsonObject preserves insertion order, so the output is
        // deterministic and re-publishing the same source produces
        // stable bytes.
        return doc.ToJsonString(new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true,
        });
    }

    /// <summary>SHA256 of a file, returned as lowercase hex. Used for the
    /// post-publish DLL hash rewrite. Reads the file as a stream rather than
    /// loading it whole.</summary>
    internal static string ComputeSha256Hex(string filePath)
    {
        using var fs = System.IO.File.OpenRead(filePath);
        using var sha = System.Security.Cryptography.SHA256.Create();
        var hashBytes = sha.ComputeHash(fs);
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    /// <summary>Recursively chown a directory + all contents to the sandbox
    /// uid:gid via <c>chown -R</c>, so the setpriv-dropped dotnet can write
    /// into the scratch and publish dirs. When the API process lacks the
    /// rights to chown (e.g. no CAP_CHOWN), the failure is returned in
    /// <paramref name="error"/>.</summary>
    private static bool TryChown(string path, int uid, out string? error)
    {
        error = null;
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "chown",
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            psi.ArgumentList.Add("-R");
            psi.ArgumentList.Add($"{uid}:{uid}");
            psi.ArgumentList.Add(path);
            using var proc = Process.Start(psi);
            if (proc is null) { error = "Process.Start returned null"; return false; }
            // 5 s is generous — chown of 10K files is sub-second on a
            // local filesystem, so the timeout primarily catches hung
            // NFS / FUSE mounts.
            proc.WaitForExit(milliseconds: 5_000);
            if (proc.ExitCode != 0)
            {
                error = $"chown exited {proc.ExitCode}: {proc.StandardError.ReadToEnd().Trim()}";
                return false;
            }
            return true;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    private static void AppendBounded(StringBuilder sb, string line)
    {
        const int MaxChars = 256 * 1024;
        if (sb.Length >= MaxChars) return;
        sb.AppendLine(line);
    }

    private static string TailLines(string s, int n)
    {
        var lines = s.Split('\n');
        if (lines.Length <= n) return s;
        return string.Join('\n', lines[^n..]);
    }

    /// <summary>Best-effort clean of a directory's top-level files. Files that
    /// are still busy or cannot be deleted for lack of permission are
    /// skipped. We log + carry on rather than fail the publish — the
    /// publish itself overwrites the specific .dll file we need.</summary>
    private void TryCleanDirectory(string dir)
    {
        if (!System.IO.Directory.Exists(dir)) return;
        try
        {
            foreach (var path in System.IO.Directory.EnumerateFiles(dir, "*", System.IO.SearchOption.TopDirectoryOnly))
            {
                try
                {
                    System.IO.File.Delete(path);
                }
                catch (System.IO.IOException) { /* still busy; tolerated */ }
                catch (UnauthorizedAccessException) { /* read-only; tolerated */ }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Cleaning {Dir} hit a non-fatal error; continuing", dir);
        }
    }

    private sealed record DotnetResult(bool Ok, int ExitCode, string Tail);
}

/// <summary>Configuration knobs for the plugin deployment service.
///
/// Sandbox knobs (defence-in-depth alongside the csproj safety check
/// in PluginDeploymentService.DeployAsync):
///   SandboxUid       — uid dotnet publish runs as (default 0 = unsandboxed
///                      dev mode). On Linux a non-zero value triggers chown
///                      of scratch + publish dirs.
///   SandboxMode      — Bwrap (namespace isolation + setpriv) | SetprivOnly
///                      (DAC privilege drop only) | None (no isolation).
///                      Default SetprivOnly.
///   BwrapPath        — path to bwrap binary (default /usr/bin/bwrap).
///                      The service falls back to setpriv-only with a
///                      warning when bwrap is absent.
///   UnshareNetwork   — if true, bwrap --unshare-net isolates the build
///                      sandbox's network.</summary>
public sealed class PluginDeploymentOptions
{
    /// <summary>Root of the publish output; each plugin is published into a
    /// subdirectory named after its key.</summary>
    public string DropDirectory { get; set; } = "/var/lib/valravan/plugins-drop";

    /// <summary>Root for per-build scratch dirs holding the build intermediate
    /// output and, under setpriv, HOME + the NuGet cache. Chown'd to the
    /// sandbox uid before dotnet publish runs. NOTE: under bwrap mode the
    /// per-build dir is --bind'd read-write into the sandbox.</summary>
    public string BuildScratchDirectory { get; set; } = "/var/lib/valravan/build-scratch";

    /// <summary>Unix uid to drop dotnet publish + chown scratch + drop dir to.
    /// Zero = unsandboxed dev mode. To enable, set
    /// <c>PluginDeployment:SandboxUid</c> in appsettings.json to a dedicated
    /// build user's uid.</summary>
    public int SandboxUid { get; set; } = 0;

    /// <summary>SandboxMode for the publish step.
    /// Values:
    /// <list type="bullet">
    /// <item><description><c>None</c>: no isolation beyond csproj whitelist +
    ///   chown. Dev/CI mode.</description></item>
    /// <item><description><c>SetprivOnly</c>: chown + setpriv DAC privilege
    ///   drop, but no namespace isolation. Acceptable for
    ///   non-attacker-controlled plugin sources only.</description></item>
    /// <item><description><c>Bwrap</c>: PID + IPC + UTS namespace isolation +
    ///   setpriv DAC drop + read-only FS mounts. Requires unprivileged user
    ///   namespaces on the host.</description></item>
    /// </list>
    /// Default is <c>SetprivOnly</c>.</summary>
    public SandboxMode SandboxMode { get; set; } = SandboxMode.SetprivOnly;

    /// <summary>Path to the bwrap binary. Defaults to <c>/usr/bin/bwrap</c>.
    /// Service falls back to setpriv-only with a warning log when bwrap is
    /// absent.</summary>
    public string BwrapPath { get; set; } = "/usr/bin/bwrap";

    /// <summary>If true, bwrap --unshare-net isolates the build sandbox's
    /// network. Defaults to false.</summary>
    public bool UnshareNetwork { get; set; }
}
