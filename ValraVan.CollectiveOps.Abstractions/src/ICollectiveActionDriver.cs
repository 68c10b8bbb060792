using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.CollectiveOps.Abstractions
{
    /// <summary>
    /// Plug-in point that carries out one kind of action on individual members.
    /// </summary>
    public interface ICollectiveActionDriver
    {
        /// <summary>
        /// Devuelve true si este driver puede ejecutar la acción dada.
        /// </summary>
        bool CanDrive(ActionRef action);

        /// <summary>
        /// Indica si la acción está resuelta en runtime.
        /// </summary>
        Task<bool> IsResolvableAsync(ActionRef action, CancellationToken ct = default);

        /// <summary>
        /// Evalúa el consentimiento para el alcance de ejecución.
        /// </summary>
        Task<OtpDisposition> EvaluateConsentAsync(ActionRef action, OperationScope scope, CancellationToken ct = default);

        /// <summary>
        /// Aplica la acción sobre el miembro y devuelve el resultado.
        /// </summary>
        Task<MemberActionResult> ApplyAsync(MemberRef member, ActionRef action, IReadOnlyDictionary<string, object?> formInput, CancellationToken ct = default);

        /// <summary>
        /// True si el miembro ya está dentro del objetivo de la acción.
        /// </summary>
        Task<bool> IsAtTargetAsync(MemberRef member, ActionRef action, CancellationToken ct = default);

        /// <summary>
        /// True si el miembro reúne los requisitos necesarios para recibir esta acción.
        /// </summary>
        Task<bool> IsEligibleAsync(MemberRef member, ActionRef action, CancellationToken ct = default);
    }

    /// <summary>
    /// Picks the driver whose CanDrive accepts the action.
    /// </summary>
    public interface ICollectiveActionDriverRegistry
    {
        ICollectiveActionDriver Resolve(ActionRef action);
    }
}
