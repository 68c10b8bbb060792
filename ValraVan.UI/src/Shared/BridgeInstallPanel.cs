/*
 * Renders a collapsible card that shows copyable commands for installing a bridge on Linux, macOS
 * or Windows, plus manual install steps and per-OS download links. OnInitializedAsync fetches
 * tenant info and a release manifest. The results go into _publicBase, _websocketUrl,
 * _releaseVersion and _releaseAssets, which the computed command properties and BuildRenderTree
 * read. The selected OS in _os picks every command, hint and download through switch expressions
 * whose default arm is Linux. If either fetch fails, the panel still renders with fallbacks, and
 * each Copy button writes its text to the browser clipboard through JS interop and reports the
 * outcome as a toast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ValraVan.UI.Kit;
using ValraVan.UI.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace ValraVan.UI.Components.Shared;

[Authorize]
public class BridgeInstallPanel : ComponentBase
{
    /// <summary>
    /// The framework assigns injected properties before OnInitializedAsync runs, so default! only
    /// silences nullable warnings.
    /// </summary>
    [Inject] private IHttpClientFactory HttpFactory { get; set; } = default!;
    [Inject] private ILogger<BridgeInstallPanel> Logger { get; set; } = default!;
    [Inject] private GfToastService Toasts { get; set; } = default!;
    [Inject] private IJSRuntime Js { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    /// <summary>
    /// Copied into _open once, in OnInitializedAsync, so a later change to this parameter does not
    /// open or close the card.
    /// </summary>
    [Parameter] public bool DefaultOpen { get; set; }

    /// <summary>
    /// Holds "linux", "macos" or "windows"; any other value would fall to the Linux arm of every
    /// switch below.
    /// </summary>
    string _os = DetectInitialOs();
    bool _open;
    /// <summary>
    /// Null until tenant info supplies a non-empty value; Server and the endpoint block show
    /// placeholder text while it is null.
    /// </summary>
    string? _websocketUrl;
    string? _publicBase; // tenant's canonical base URL with no trailing slash
    string? _releaseVersion;
    /// <summary>
    /// Starts empty and is replaced only by a successful manifest fetch, so AssetForOs returns null
    /// and no download buttons render until then.
    /// </summary>
    List<BridgeAssetDto> _releaseAssets = new();

    // Agent presets surface in the "Manual / advanced" disclosure only. The hero
    // one-liner doesn't pass --agent.
    private static readonly IReadOnlyList<AgentPresetMeta> s_presets =
    [
        new("claude-acp",        "Claude Code via ACP shim — bootstrap installs claude and spawns it as a child."),
        new("copilot-cli",       "GitHub Copilot CLI native ACP — bridge dials copilot --acp on a local port."),
        new("claude-code",       "Claude Code as MCP server — embeds bridge as a child of claude (legacy)."),
        new("claude-code-author", "claude-code plus a CLAUDE.md template for plugin-author worktrees."),
        new("cursor",            "Cursor MCP — init writes a Cursor MCP config entry."),
        new("codex",             "Generic raw-MCP shape — no client config auto-merged."),
    ];

    private sealed record AgentPresetMeta(string Key, string Description);

    // /api/tenant/info response projection.
    private sealed class TenantInfoDto
    {
        [JsonPropertyName("hostname")] public string? PrimaryHostname { get; set; }
        [JsonPropertyName("publicUrl")] public string? PublicBaseUrl { get; set; }
        [JsonPropertyName("wsUrl")] public string? WebsocketUrl { get; set; }
    }

    // /api/bridge/releases response projection.
    private sealed class BridgeReleasesDto
    {
        [JsonPropertyName("available")] public bool Available { get; set; }
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("assets")] public BridgeAssetDto[]? Assets { get; set; }
    }
    private sealed class BridgeAssetDto
    {
        /// <summary>
        /// Defaults to an empty string, so an asset with no rid never matches the lookup in
        /// AssetForOs.
        /// </summary>
        [JsonPropertyName("rid")] public string Rid { get; set; } = "";
        [JsonPropertyName("file")] public string File { get; set; } = "";
        [JsonPropertyName("downloadUrl")] public string DownloadUrl { get; set; } = "";
        /// <summary>
        /// Stays 0 when the manifest omits the size, and FormatBytes then shows "?".
        /// </summary>
        [JsonPropertyName("sizeBytes")] public long SizeBytes { get; set; }
        [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    }

    /// Public bootstrap base URL — tenant's canonical public base URL from /api/tenant/info
    /// when available, falling back to the browser's current origin.
    string BootstrapBase => _publicBase ?? Nav.BaseUri.TrimEnd('/');

    /// <summary>
    /// BaseUri ends in a slash, which BootstrapBase trims, so a base of "&lt;origin&gt;/" yields
    /// "&lt;origin&gt;/api/bridge/bootstrap.sh" with no doubled slash.
    /// </summary>
    string ShUrl => BootstrapBase + "/api/bridge/bootstrap.sh";
    string Ps1Url => BootstrapBase + "/api/bridge/bootstrap.ps1";

    /// <summary>
    /// On Linux, `sudo -E` keeps the caller's environment for bash running as root. The
    /// non-interactive variants set AGENT and SYSTEMD on the bash side of the pipe, because
    /// variables set in front of curl reach only curl. macOS runs bash as the current user.
    /// </summary>
    string BootstrapCommand => _os switch
    {
        "windows" => $"iwr {Ps1Url} -UseBasicParsing | iex",
        "macos"   => $"curl -sSL {ShUrl} | bash",
        _         => $"curl -sSL {ShUrl} | sudo -E bash",
    };

    /// <summary>
    /// On Linux and macOS the &amp;&amp; chain runs each step only if the previous one succeeded;
    /// the Windows form separates steps with ';', so each one runs in turn regardless.
    /// </summary>
    string InspectCommand => _os switch
    {
        "windows" => $"iwr {Ps1Url} -UseBasicParsing -OutFile bridge-bootstrap.ps1; notepad bridge-bootstrap.ps1; pwsh -ExecutionPolicy Bypass -File .\\bridge-bootstrap.ps1",
        "macos"   => $"curl -sSL {ShUrl} -o bridge-bootstrap.sh && less bridge-bootstrap.sh && bash bridge-bootstrap.sh",
        _         => $"curl -sSL {ShUrl} -o bridge-bootstrap.sh && less bridge-bootstrap.sh && sudo bash bridge-bootstrap.sh",
    };

    /// <summary>
    /// Plain text shown under the hero command; the default arm covers Linux.
    /// </summary>
    string HeroHint => _os switch
    {
        "windows" => "Runs in your current PowerShell session. Installs Node.js (via winget), then npm-installs the agent CLI, downloads the bridge zip + ACP shim, and prompts for OAuth.",
        "macos"   => "Runs as your current user — no sudo. Requires Homebrew (https://brew.sh). Installs Node + the agent CLI via brew/npm, downloads the bridge into ~/valravan-bridge, and prompts for OAuth.",
        _         => "Runs as root via sudo for system installs (Node.js, @anthropic-ai/claude-code or @github/copilot), then drops to a dedicated gfbridge user. Optional systemd unit for auto-start.",
    };

    /// <summary>
    /// Yields two commands per OS, one per agent value. On Windows the variable is set in the
    /// current session before iex runs the script in that same session.
    /// </summary>
    IEnumerable<string> NonInteractiveCommands => _os switch
    {
        "windows" => new[]
        {
            $"$env:AGENT='claude-code'; iwr {Ps1Url} -UseBasicParsing | iex",
            $"$env:AGENT='copilot-cli'; iwr {Ps1Url} -UseBasicParsing | iex",
        },
        "macos" => new[]
        {
            $"curl -sSL {ShUrl} | AGENT=claude-code bash",
            $"curl -sSL {ShUrl} | AGENT=copilot-cli bash",
        },
        _ => new[]
        {
            $"curl -sSL {ShUrl} | sudo -E env AGENT=claude-code SYSTEMD=yes bash",
            $"curl -sSL {ShUrl} | sudo -E env AGENT=copilot-cli SYSTEMD=yes bash",
        },
    };

    /// <summary>
    /// Used by the dotnet tool init command, which shows this placeholder endpoint until tenant
    /// info supplies a real one.
    /// </summary>
    string Server => _websocketUrl ?? "wss://<your-tenant>.app.bridgehost.example/ws/bridge";

    /// <summary>
    /// Returns a fixed value and does no browser detection, so the user starts on Linux and must
    /// pick another OS by hand.
    /// </summary>
    static string DetectInitialOs() => "linux";

    /// <summary>
    /// Resetting _os re-evaluates every OS-dependent property on the next render.
    /// </summary>
    void OnOsChanged(string v) { _os = v; StateHasChanged(); }

    /// <summary>
    /// Concatenates text straight into raw markup, so it is called here only with fixed literal
    /// strings.
    /// </summary>
    static string SummaryMarkup(string text) =>
        "<summary style=\"cursor:pointer;font-size:12px;font-weight:500;padding:4px 0\">" + text + "</summary>\n";

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match frames across renders. A
    /// number repeats inside loops, once per iteration. The header row is always drawn, and the
    /// body only while _open is true.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");
        builder.AddAttribute(2, "style", "padding:12px 14px;margin-bottom:12px");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "row");
        builder.AddAttribute(5, "style", "gap:10px");
        builder.OpenComponent<GfIcon>(6);
        builder.AddComponentParameter(7, "Name", "link");
        builder.AddComponentParameter(8, "Size", 14);
        builder.CloseComponent();
        builder.AddMarkupContent(9, "\n<span style=\"font-size:13px;font-weight:600\">Add a bridge</span>\n<div class=\"spacer\"></div>\n");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "btn btn-sm btn-icon ghost");
        // The EventCallback re-renders after the lambda runs, so toggling _open alone flips the
        // chevron and shows or hides the body.
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = !_open));
        builder.OpenComponent<GfIcon>(13);
        builder.AddComponentParameter(14, "Name", _open ? "chevD" : "chevR");
        builder.AddComponentParameter(15, "Size", 13);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // Everything from here to the matching close exists only while the card is expanded.
        if (_open)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "style", "margin-top:10px");
            builder.AddMarkupContent(18,
                "<div class=\"muted\" style=\"font-size:11.5px;margin-bottom:12px;line-height:1.5\">\n" +
                "A bridge is a small program that runs on a workstation, hosts an AI agent\n" +
                "(Claude Code or GitHub Copilot CLI), and registers it with this tenant.\n" +
                "Pick your OS, then copy the one-liner.\n" +
                "</div>\n");

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "btn-group mb-12");
            // Each tuple pairs the stored OS value with its button label; the button matching _os
            // gets the "on" class.
            foreach (var (os, label) in new[] { ("linux", "Linux"), ("macos", "macOS"), ("windows", "Windows") })
            {
                builder.OpenElement(21, "button");
                builder.AddAttribute(22, "class", "btn " + (_os == os ? "on" : ""));
                // foreach gives each iteration its own os variable, so each button's closure sets
                // its own OS rather than the last one.
                builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOsChanged(os)));
                builder.AddContent(24, label);
                builder.CloseElement();
                builder.AddMarkupContent(25, "\n");
            }
            builder.CloseElement();

            builder.AddMarkupContent(26, "\n<div style=\"font-size:12px;font-weight:600;margin-bottom:4px\">1. Install on your workstation</div>\n");
            // RenderCopyBlock returns a fragment that renders at this position in its own
            // sequence-number scope.
            builder.AddContent(27, RenderCopyBlock(BootstrapCommand));
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "muted");
            builder.AddAttribute(30, "style", "font-size:11px;margin-bottom:12px;line-height:1.5");
            builder.AddContent(31, HeroHint);
            builder.CloseElement();

            builder.OpenElement(32, "details");
            builder.AddAttribute(33, "class", "mb-6");
            builder.AddMarkupContent(34, SummaryMarkup("Inspect the script before running it"));
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "style", "padding:6px 0 4px");
            builder.AddMarkupContent(37, "<div class=\"muted\" style=\"font-size:11px;margin-bottom:6px\">Recommended for production. Fetch, read, then run.</div>\n");
            builder.AddContent(38, RenderCopyBlock(InspectCommand));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(39, "details");
            builder.AddAttribute(40, "class", "mb-6");
            builder.AddMarkupContent(41, SummaryMarkup("Non-interactive (CI / pre-baked image)"));
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "style", "padding:6px 0 4px");
            builder.AddMarkupContent(44, "<div class=\"muted\" style=\"font-size:11px;margin-bottom:6px\">Pre-set the agent and skip prompts.</div>");
            // The same sequence number is used for every command; the renderer diffs them by
            // position within the loop.
            foreach (var cmd in NonInteractiveCommands)
            {
                builder.AddContent(45, RenderCopyBlock(cmd));
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(46, "details");
            builder.AddAttribute(47, "class", "mb-6");
            builder.AddMarkupContent(48, SummaryMarkup("Manual / advanced (no remote script)"));
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "style", "padding:6px 0 4px");

            builder.AddMarkupContent(51, "<div style=\"font-size:12px;margin-bottom:4px\">a. Bridge endpoint for this tenant:</div>\n");
            // Stays "(loading…)" for good if the tenant-info fetch failed or returned no wsUrl.
            builder.AddContent(52, RenderCopyBlock(_websocketUrl ?? "(loading…)"));

            builder.AddMarkupContent(53, "\n<div style=\"font-size:12px;margin:12px 0 4px\">b. Install via dotnet tool (any OS, requires .NET 10 SDK):</div>\n");
            builder.AddContent(54, RenderCopyBlock("dotnet tool install --global ValraVan.Bridge"));
            // Built from Server, so it contains the placeholder endpoint when the tenant did not
            // supply one.
            builder.AddContent(55, RenderCopyBlock("valravan-bridge init --server " + Server + " --agent claude-acp"));
            builder.AddContent(56, RenderCopyBlock("valravan-bridge --setup && valravan-bridge"));

            builder.AddMarkupContent(57, "\n<div style=\"font-size:12px;margin:12px 0 6px\">c. Or download a self-contained zip:</div>\n");
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "row");
            builder.AddAttribute(60, "style", "gap:8px;flex-wrap:wrap");
            // OSes whose asset is missing from the manifest are skipped, so an empty or failed
            // manifest leaves this row empty.
            foreach (var os in new[] { "linux", "macos", "windows" })
            {
                var asset = AssetForOs(os);
                if (asset is null) continue;
                builder.OpenElement(61, "a");
                builder.AddAttribute(62, "class", "btn btn-sm");
                builder.AddAttribute(63, "href", asset.DownloadUrl);
                builder.OpenComponent<GfIcon>(64);
                builder.AddComponentParameter(65, "Name", "external");
                builder.AddComponentParameter(66, "Size", 12);
                builder.CloseComponent();
                builder.AddContent(67, " ");
                builder.AddContent(68, os);
                builder.AddContent(69, " (");
                builder.AddContent(70, asset.Rid);
                builder.AddMarkupContent(71, " · ");
                builder.AddContent(72, FormatBytes(asset.SizeBytes));
                builder.AddMarkupContent(73, ")\n");
                builder.CloseElement();
            }
            builder.CloseElement();
            // The version line appears only when the manifest gave a non-empty version.
            if (!string.IsNullOrEmpty(_releaseVersion))
            {
                builder.OpenElement(74, "div");
                builder.AddAttribute(75, "class", "muted");
                builder.AddAttribute(76, "style", "font-size:11px;margin-top:4px");
                builder.AddContent(77, "v");
                builder.AddContent(78, _releaseVersion);
                builder.CloseElement();
            }

            builder.AddMarkupContent(79, "<div style=\"font-size:12px;margin:12px 0 4px\">d. All <code>--agent</code> presets:</div>\n");
            builder.OpenElement(80, "ul");
            builder.AddAttribute(81, "class", "muted");
            builder.AddAttribute(82, "style", "font-size:12px;line-height:1.6;margin:0;padding-left:18px");
            foreach (var p in s_presets)
            {
                builder.OpenElement(83, "li");
                builder.OpenElement(84, "code");
                builder.AddContent(85, p.Key);
                builder.CloseElement();
                builder.AddMarkupContent(86, " — ");
                builder.AddContent(87, p.Description);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(88,
                "\n<div class=\"muted\" style=\"font-size:11px;margin-top:10px;line-height:1.5\">\n" +
                "After init, run <code>valravan-bridge --setup</code> for the OAuth dance.\n" +
                "Credentials persist at <code>~/.valravan/credentials.json</code>.\n" +
                "</div>");

            // Closes, in order, the advanced-section div, its details element, and the
            // expanded-body div opened at the top of the if block.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Closes the outer card div, which is drawn whether or not the body is open.
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Set before the first await, because the component renders at that point and that first
        // render should already reflect DefaultOpen.
        _open = DefaultOpen;

        // Tenant info fetch — drives PublicBaseUrl + WebsocketUrl.
        try
        {
            // A named client from the factory, disposed at the end of this try block; the releases
            // fetch below creates its own.
            using var http = HttpFactory.CreateClient("ui");
            // A relative path resolved against BaseUri, which ends in a slash, so the request goes
            // under the app's base path rather than the host root.
            var infoUri = new Uri(new Uri(Nav.BaseUri), "api/tenant/info");
            var info = await http.GetFromJsonAsync<TenantInfoDto>(infoUri);
            if (info is not null)
            {
                // Empty strings are turned into null so the ?? fallbacks in Server, BootstrapBase
                // and the endpoint block take effect.
                _websocketUrl = string.IsNullOrEmpty(info.WebsocketUrl) ? null : info.WebsocketUrl;
                // The trailing slash is trimmed because BootstrapBase appends paths that start
                // with "/".
                _publicBase = string.IsNullOrEmpty(info.PublicBaseUrl)
                    ? null
                    : info.PublicBaseUrl.TrimEnd('/');
            }
        }
        catch (Exception ex)
        {
            // Non-fatal; the panel still renders and falls back to `Nav.BaseUri`
            // for URL building.
            Logger.LogDebug(ex, "Tenant-info fetch failed; rendering install panel with placeholders");
        }

        // Bridge releases manifest — drives the per-OS download buttons. Failures
        // are non-fatal because the bootstrap-script path doesn't need the manifest.
        try
        {
            using var http = HttpFactory.CreateClient("ui");
            var relUri = new Uri(new Uri(Nav.BaseUri), "api/bridge/releases");
            // GetFromJsonAsync throws on a non-success status or malformed JSON; the catch below
            // logs it at Debug level and keeps the empty asset list.
            var rel = await http.GetFromJsonAsync<BridgeReleasesDto>(relUri);
            if (rel is not null)
            {
                _releaseVersion = rel.Version;
                // A manifest without assets becomes an empty list, so AssetForOs never sees null.
                // Blazor re-renders once OnInitializedAsync completes, which shows the new
                // buttons.
                _releaseAssets = rel.Assets?.ToList() ?? new List<BridgeAssetDto>();
            }
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Bridge releases fetch failed");
        }
    }

    BridgeAssetDto? AssetForOs(string os)
    {
        // One fixed runtime identifier per OS, so only these three architectures are ever offered
        // as downloads.
        var rid = os switch
        {
            "windows" => "win-x64",
            "macos"   => "osx-arm64",
            _         => "linux-x64",
        };
        // Compares case-insensitively and takes the first match when the manifest lists duplicates
        // for a runtime identifier.
        return _releaseAssets.FirstOrDefault(a => string.Equals(a.Rid, rid, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the units run out. For example, 1536
    /// gives "1.5 KB", 2048 gives "2 KB" because "0.#" drops a zero decimal, and 5,000,000 gives
    /// about 4.77 and prints "4.8 MB".
    /// </summary>
    static string FormatBytes(long n)
    {
        // Zero or negative sizes, including a size missing from the manifest, print as "?" instead
        // of "0 B".
        if (n <= 0) return "?";
        string[] units = ["B", "KB", "MB", "GB"];
        double v = n;
        int i = 0;
        // The index stops at the last unit, so sizes of a terabyte or more are shown as a large GB
        // figure.
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return $"{v:0.#} {units[i]}";
    }

    /// <summary>
    /// Each block is a separate fragment with its own sequence-number scope, which is why its
    /// numbers restart at 0. The lambda captures command so the Copy button copies exactly the text
    /// shown.
    /// </summary>
    RenderFragment RenderCopyBlock(string command) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row");
        builder.AddAttribute(2, "style", "background:#0f1115;border:1px solid #20242c;border-radius:6px;padding:8px 10px;gap:8px;margin-bottom:8px");
        builder.OpenElement(3, "code");
        builder.AddAttribute(4, "style", "color:#e6e9ef;font-size:12px;flex:1;white-space:pre-wrap;word-break:break-all");
        builder.AddContent(5, command);
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "btn btn-sm");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyAsync(command)));
        builder.AddContent(10, "Copy");
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Clipboard writes can be refused by the browser, for example without permission, and then the
    /// interop call throws. Either way a toast shows for 4.5 seconds, success or a warning asking
    /// the user to copy by hand.
    /// </summary>
    async Task CopyAsync(string text)
    {
        try
        {
            await Js.InvokeVoidAsync("navigator.clipboard.writeText", text);
            Toasts.Add("Copied to clipboard", "success", autoDismissMs: 4500);
        }
        catch
        {
            Toasts.Add("Couldn't copy — select and copy manually.", "warn", autoDismissMs: 4500);
        }
    }
}
