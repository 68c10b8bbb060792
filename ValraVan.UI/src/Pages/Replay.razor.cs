/*
 * Blazor admin page that walks through a replay in three steps: pick a plugin, pick one of its
 * containers, then start replaying that container through the injected replay service. Each step's
 * handler clears the state that came from the earlier choice before it loads the next list. The
 * handlers share these fields, so the markup knows what to show. StartReplay reports progress into
 * _status and can be stopped by CancelReplay through the shared _cts.
 */
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.Net.Http.Json;

namespace ValraVan.UI.Components.Pages
{
    [Authorize]
    [Authorize(Roles = "admin,ValraVan-admin")]
    [Route("/admin/replay")]
    public partial class Replay
    {
        [Inject] private IUiReplayService ReplayService { get; set; } = null!;

        private bool _loadingPlugins = true;
        private bool _loadingContainers;
        private List<UiReplayPlugin> _plugins = new();
        private string? _selectedPluginKey;
        private UiReplayPlugin? _selectedPlugin;
        private List<UiReplayContainer> _containers = new();
        private string? _selectedContainerId;
        private List<UiReplayItem> _previewItems = new();
        private bool _replayRunning;
        private UiReplayStatus? _status;
        private UiReplayContainerResult? _result;
        private string? _error;
        /// <summary>
        /// Exists only while a replay is running, so it is null the rest of the time.
        /// </summary>
        private CancellationTokenSource? _cts;

        protected override async Task OnInitializedAsync()
        {
            try
            {
                var plugins = await ReplayService.ListPluginsAsync();
                _plugins = plugins.ToList();
            }
            catch (Exception ex)
            {
                _error = $"Failed to list replay plugins: {ex.Message}";
            }
            finally
            {
                // Cleared in finally, so a failed plugin load still ends the loading state and
                // shows _error.
                _loadingPlugins = false;
            }
        }

        private async Task OnPluginChanged(string? key)
        {
            _selectedPluginKey = key;
            _selectedPlugin = _plugins.FirstOrDefault(p => p.PluginKey == key);
            // A new plugin makes the old container, preview, result and status meaningless, so
            // they are reset before anything is fetched.
            _selectedContainerId = null;
            _containers.Clear();
            _previewItems.Clear();
            _result = null;
            _status = null;
            _error = null;

            // A key that matches no listed plugin stops here with everything cleared and no
            // container request.
            if (key is null || _selectedPlugin is null) return;

            _loadingContainers = true;
            try
            {
                var list = await ReplayService.ListContainersAsync(key);
                _containers = list.ToList();
            }
            catch (Exception ex)
            {
                _error = $"Failed to list {_selectedPlugin.ContainerLabel}s: {ex.Message}";
            }
            finally
            {
                _loadingContainers = false;
            }
        }

        private async Task OnContainerChanged(string? containerId)
        {
            // An empty string from the picker counts as no selection, so the guard below returns
            // early for both "" and null.
            _selectedContainerId = string.IsNullOrEmpty(containerId) ? null : containerId;
            _previewItems.Clear();
            _result = null;
            _error = null;

            if (_selectedPluginKey is null || _selectedContainerId is null) return;

            try
            {
                var page = await ReplayService.ListItemsAsync(_selectedPluginKey, _selectedContainerId);
                _previewItems = page.Items.ToList();
            }
            catch (Exception ex)
            {
                _error = $"Preview failed: {ex.Message}";
            }
        }

        private async Task StartReplay()
        {
            if (_selectedPluginKey is null || _selectedContainerId is null) return;

            _replayRunning = true;
            // Gives the page a status to show before the first progress report arrives.
            _status = new UiReplayStatus("starting", 0);
            _result = null;
            _error = null;
            _cts = new CancellationTokenSource();

            var progress = new Progress<UiReplayStatus>(s =>
            {
                _status = s;
                // Progress<T> posts this callback instead of running it inline, so the re-render
                // request goes through InvokeAsync.
                InvokeAsync(StateHasChanged);
            });

            try
            {
                _result = await ReplayService.ReplayContainerAsync(
                    _selectedPluginKey, _selectedContainerId, progress, _cts.Token);
            }
            catch (OperationCanceledException)
            {
                _error = "Replay cancelled.";
            }
            catch (Exception ex)
            {
                _error = $"Replay failed: {ex.Message}";
            }
            finally
            {
                // Runs on success, cancellation and failure, so the page always leaves the running
                // state.
                _replayRunning = false;
                _cts?.Dispose();
                // Clearing the field turns a later CancelReplay into a no-op rather than a call on
                // a disposed source.
                _cts = null;
            }
        }

        private void CancelReplay() => _cts?.Cancel();
    }
}
