/*
 * Renders a plugin-defined data grid and drives its data lifecycle. On initialization it
 * subscribes to the shared plugin data context, then fetches rows from the plugin data service.
 * The rows are published back into the context under the data source name. Clicking a row stores
 * it as "selected" in that context and reveals the model's child components, which receive the
 * same context as their parent. A refresh request from the context clears the selection and
 * refetches; any other context change only re-renders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Kit;
using ValraVan.UI.Services;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ValraVan.UI.Components.PluginPages.Renderers
{
    [Authorize]
    public class GridRenderer : ComponentBase, IDisposable
    {
        /// <summary>
        /// Supplies the columns, actions, data source name and child components. It is read on
        /// every render, so changes to it show on the next render.
        /// </summary>
        [Parameter][EditorRequired] public UiGridComponent Model{get;set;}=default!;
        [Parameter][EditorRequired] public UiScopeContext Scope{get;set;}=default!;
        /// <summary>
        /// Shared with sibling and child renderers: this grid writes "selected", "_openDialog" and
        /// its data source key into it, and listens to its change and refresh events.
        /// </summary>
        [Parameter][EditorRequired] public UiPluginDataContext Context{get;set;}=default!;
        [Inject] private IPluginPageDataService DataService{get;set;}=default!;
        [Parameter][EditorRequired] public string PluginName{get;set;}="";

        /// <summary>
        /// Stays null until a fetch returns a document, so null means "nothing to show yet" while
        /// an empty list means "fetched, no rows".
        /// </summary>
        private List<JsonElement>? _items;
        /// <summary>
        /// Set only by a row click and cleared by a refresh; while set and the model has children,
        /// the child components are rendered below the table.
        /// </summary>
        private JsonElement? _selected;
        private bool _loading;
        private string? _error;

        /// <summary>
        /// The checks below run in a fixed order. Loading shows only the skeleton bar and hides the
        /// action buttons too. An error shows the empty-state hint and returns before the table and
        /// children. Null items stop after the action buttons. An empty list shows a "No items."
        /// state and still falls through to the children check.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder){
            if(_loading){
                builder.AddMarkupContent(0,"<div class=\"loading-skeleton\" style=\"height:3px;margin-bottom:14px\"></div>");
                return;
            }
            if(Model.Actions is {Count:>0}){
                builder.OpenElement(1,"div");
                builder.AddAttribute(2,"class","row");
                builder.AddAttribute(3,"style","gap:8px;margin-bottom:12px;flex-wrap:wrap");
                foreach(var act in Model.Actions){
                    builder.OpenElement(4,"button");
                    builder.AddAttribute(5,"class","btn "+ParseChip(act.Color));
                    // Each lambda captures its own act from the foreach, so every button
                    // dispatches its own action.
                    builder.AddAttribute(6,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>HandleAction(act)));
                    // Unknown or missing icon names resolve to null, leaving a text-only button.
                    var icon=ResolveIconName(act.Icon);
                    if(icon!=null){
                        builder.OpenComponent<GfIcon>(7);
                        builder.AddComponentParameter(8,"Name",icon);
                        builder.AddComponentParameter(9,"Size",13);
                        builder.CloseComponent();
                    }
                    builder.AddContent(10,act.Label);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            if(_error!=null){
                builder.OpenComponent<GfEmptyState>(11);
                builder.AddComponentParameter(12,"Message","This data could not be loaded.");
                builder.AddComponentParameter(13,"Hint",_error);
                builder.CloseComponent();
                return;
            }
            if(_items is null)return;
            if(_items.Count==0){
                builder.OpenComponent<GfEmptyState>(14);
                builder.AddComponentParameter(15,"Message","No items.");
                builder.AddComponentParameter(16,"Hint","This grid is fed by the plugin's data source — it fills as the plugin records data.");
                builder.CloseComponent();
            }else{
                builder.OpenElement(17,"div");
                builder.AddAttribute(18,"class","card");
                builder.AddAttribute(19,"style","padding:0;margin-bottom:14px");
                builder.OpenElement(20,"table");
                builder.AddAttribute(21,"class","table");
                builder.OpenElement(22,"thead");
                builder.OpenElement(23,"tr");
                foreach(var col in Model.Columns){
                    builder.OpenElement(24,"th");
                    // A column without a title falls back to its field name as the header.
                    builder.AddContent(25,col.Title??col.Field);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(27,"tbody");
                foreach(var row in _items){
                    builder.OpenElement(28,"tr");
                    builder.AddAttribute(29,"style","cursor:pointer");
                    // Because the callback targets this component, Blazor re-renders the grid
                    // after SelectRow, which makes the child components appear.
                    builder.AddAttribute(30,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>SelectRow(row)));
                    foreach(var col in Model.Columns){
                        builder.OpenElement(31,"td");
                        // RenderCell returns a fragment, so the cell markup is built when the
                        // fragment is rendered, not when it is added here.
                        builder.AddContent(32,RenderCell(row,col));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            if(_selected.HasValue&&Model.Children.Count>0){
                builder.OpenComponent<PluginPageRenderer>(33);
                // Children get this grid's context as ParentContext, which is how they can read
                // the "selected" row written by SelectRow.
                builder.AddComponentParameter(34,"Components",Model.Children);
                builder.AddComponentParameter(35,"PluginName",PluginName);
                builder.AddComponentParameter(36,"Scope",Scope);
                builder.AddComponentParameter(37,"ParentContext",Context);
                builder.CloseComponent();
            }
        }

        protected override async Task OnInitializedAsync(){
            // Subscribing before the first fetch means change or refresh events raised while the
            // fetch is pending still reach this component. Dispose removes both handlers.
            Context.OnChanged+=HandleContextChanged;
            Context.OnRefreshRequested+=HandleRefreshRequested;
            // Blazor renders once when this await yields, showing the loading skeleton, and again
            // when the task completes.
            await FetchDataAsync();
        }

        private void SelectRow(JsonElement item){_selected=item;Context.Set("selected",item);}

        private void HandleAction(UiActionDefinition action)
        {
            // Only actions with a dialog do anything: the dialog name is placed in the context for
            // whatever watches "_openDialog"; other actions are no-ops here.
            if(!string.IsNullOrEmpty(action.Dialog))Context.Set("_openDialog",action.Dialog);
        }

        private async Task FetchDataAsync(){
            // A blank data source leaves _items null, so the grid shows at most its action
            // buttons.
            if(string.IsNullOrWhiteSpace(Model.DataSource))return;
            // Clearing _error here means a successful retry after a failure replaces the error
            // view with the rows.
            _loading=true;_error=null;
            try{
                var doc=await DataService.FetchAsync(PluginName,Model.DataSource,Scope);
                // A null document keeps the previously loaded rows and leaves the context
                // unchanged.
                if(doc is not null){
                    _items=ExtractItems(doc);
                    Context.Set(Model.DataSource,_items);
                }
            }catch(PluginOperationFailedException ex){_error=ex.Message;_items=null;}
            finally{_loading=false;}
        }

        /// <summary>
        /// Context events may be raised outside this component's renderer, so the re-render is
        /// marshalled through InvokeAsync.
        /// </summary>
        private void HandleContextChanged()=>InvokeAsync(StateHasChanged);
        /// <summary>
        /// Clearing the selection first hides the child components for the new data;
        /// StateHasChanged after the fetch shows the result.
        /// </summary>
        private void HandleRefreshRequested()=>InvokeAsync(async()=>{_selected=null;await FetchDataAsync();StateHasChanged();});
        public void Dispose(){Context.OnChanged-=HandleContextChanged;Context.OnRefreshRequested-=HandleRefreshRequested;}

        // ── render cell ──

        private RenderFragment RenderCell(JsonElement item,UiGridColumn col)
        {
            return b=>{
                var val=GetPropertyString(item,col.Field);
                // The display mode is matched case-insensitively; a null or unrecognised mode
                // falls through to a plain text span.
                var disp=col.Display?.ToLowerInvariant();
                if(disp=="status-dot"){
                    b.OpenElement(38,"span");
                    b.AddAttribute(39,"class","chip-dot");
                    // The colour comes from a CSS variable, e.g. "Healthy" maps to "success"
                    // giving background:var(--success), and an unknown value gives var(--text-3);
                    // the raw value stays available as the tooltip.
                    b.AddAttribute(40,"style","background:var(--"+MapStatusVar(val)+")");
                    b.AddAttribute(41,"title",val);
                    b.CloseElement();
                }
                else if(disp=="chip"){
                    b.OpenElement(42,"span");
                    b.AddAttribute(43,"class","chip "+MapStatusChip(val));
                    b.AddContent(44,val);
                    b.CloseElement();
                }
                else if(disp=="relative-time"){
                    b.OpenElement(45,"span");
                    b.AddAttribute(46,"class","fs-12");
                    b.AddContent(47,FormatRelativeTime(val));
                    b.CloseElement();
                }
                else{
                    b.OpenElement(48,"span");
                    b.AddContent(49,val);
                    b.CloseElement();
                }
            };
        }

        private static List<JsonElement> ExtractItems(JsonDocument doc)
        {
            var root=doc.RootElement;
            if(root.ValueKind==JsonValueKind.Array)return root.EnumerateArray().ToList();
            // A non-array root such as a single object becomes a one-row grid; Clone makes the
            // element independent of the JsonDocument it came from.
            return new List<JsonElement>([root.Clone()]);
        }

        private static string GetPropertyString(JsonElement element,string field)
        {
            // Non-object rows and missing fields render as empty cells. Property lookup is
            // case-sensitive, so the column field must match the JSON name exactly.
            if(element.ValueKind!=JsonValueKind.Object)return string.Empty;
            if(!element.TryGetProperty(field,out var prop))return string.Empty;
            // Non-string values render as their JSON text, e.g. the number 42 becomes "42".
            if(prop.ValueKind!=JsonValueKind.String)return prop.ToString();
            return prop.GetString()??string.Empty;
        }

        /// <summary>
        /// Maps a status value to a chip colour class; unrecognised or null values get no extra
        /// class, so the chip keeps its default look.
        /// </summary>
        private static string MapStatusChip(string value)=>value?.ToLowerInvariant() switch{
            "online"or"active"or"healthy"or"success"or"connected"=>"success",
            "warning"or"pending"or"degraded"=>"warn",
            "failed"or"offline"or"unhealthy"or"error"=>"danger",
            "syncing"or"info"or"edge"=>"info",
            _=>"",
        };

        /// <summary>
        /// Same mapping as MapStatusChip, but the fallback is the "text-3" variable so a status dot
        /// always has a colour.
        /// </summary>
        private static string MapStatusVar(string value)=>value?.ToLowerInvariant() switch{
            "online"or"active"or"healthy"or"success"or"connected"=>"success",
            "warning"or"pending"or"degraded"=>"warn",
            "failed"or"offline"or"unhealthy"or"error"=>"danger",
            "syncing"or"info"or"edge"=>"info",
            _=>"text-3",
        };

        private static string FormatRelativeTime(string raw){
            if(string.IsNullOrWhiteSpace(raw))return"-";
            // Unparseable text is shown unchanged. Parsing uses the current culture, and a value
            // without an offset is treated as local time by ToUniversalTime.
            if(!DateTime.TryParse(raw,out var dt))return raw;
            var diff=DateTime.UtcNow-dt.ToUniversalTime();
            // Future timestamps give a negative difference and also read "just now".
            if(diff.TotalSeconds<60)return"just now";
            if(diff.TotalMinutes<60)return $"{(int)diff.TotalMinutes}m ago";
            // The casts truncate: 90 minutes fails the minute check, TotalHours is 1.5, and the
            // text is "1h ago".
            if(diff.TotalHours<24)return $"{(int)diff.TotalHours}h ago";
            if(diff.TotalDays<30)return $"{(int)diff.TotalDays}d ago";
            // From 30 days on, the parsed date is shown as-is rather than as an age.
            return dt.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Maps an action colour to a button class: "error" becomes "danger", "primary" becomes
        /// "accent", and anything else adds no class.
        /// </summary>
        private static string ParseChip(string colorName)=>colorName?.ToLowerInvariant() switch{"success"=>"success","error"=>"danger","primary"=>"accent",_=>""};

        /// <summary>
        /// Maps action icon names to GfIcon names, with several names sharing one icon; null or
        /// unlisted names give null and no icon.
        /// </summary>
        private static string? ResolveIconName(string name)=>name?.ToLowerInvariant() switch{
            "add"=>"plus","edit"=>"settings","delete"=>"x","refresh"=>"refresh",
            "search"=>"search","download"=>"external","upload"=>"external",
            "settings"=>"settings","security"=>"shield","check"=>"check","close"=>"x",
            "info"=>"bolt","warning"=>"alert","error"=>"alert",
            "person"=>"user","group"=>"agent","lock"=>"shield",
            "dns"=>"link","cloud"=>"external","storage"=>"archive","link"=>"link",
            "send"=>"send","play"=>"play","stop"=>"x",_=>null,
        };
    }
}
