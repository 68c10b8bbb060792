using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Dispatch.Generated;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Dispatch.Generators", "1.0.0")]
internal sealed class FireDispatcher : global::Dispatch.IFireDispatcher
{
    public global::System.Threading.Tasks.Task DispatchAsync(object message, global::System.IServiceProvider sp, global::System.Threading.CancellationToken ct)
    {
        var t = message.GetType();
        if (t == typeof(global::ValraVan.Application.Heartbeat.Models.SystemEvent)) return Fire_ValraVan_Application_Heartbeat_Models_SystemEvent_Async((global::ValraVan.Application.Heartbeat.Models.SystemEvent)message, sp, ct);
        return global::System.Threading.Tasks.Task.CompletedTask;
    }
    private static async global::System.Threading.Tasks.Task Fire_ValraVan_Application_Heartbeat_Models_SystemEvent_Async(global::ValraVan.Application.Heartbeat.Models.SystemEvent msg, global::System.IServiceProvider sp, global::System.Threading.CancellationToken ct)
    {
        var h = sp.GetRequiredService<global::ValraVan.Application.Heartbeat.SystemEventTriageHandler>();
        await h.HandleAsync(msg, ct).ConfigureAwait(false);
    }
}
