using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace ValraVan.UI.Abstractions.Models
{
    /// <summary>
    /// Builds a portal-facing JSON <c>steps</c> array from saga builder input.
    /// </summary>
    public static class SagaStepJsonBuilder
    {
        public sealed class StepInput
        {
            public string Plugin { get; set; } = "";
            public string Operation { get; set; } = "";
            /// <summary>
            /// The default uses ordinal key comparison. A caller may assign a dictionary with a
            /// different comparer, and keys are copied out as they are.
            /// </summary>
            public IReadOnlyDictionary<string, string> Params { get; set; } =
                new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// Only one level is emitted. A compensation's own Compensation is never read.
            /// </summary>
            public StepInput? Compensation { get; set; }
        }

        /// <summary>
        /// Builds the wire-format JSON array. All steps whose plugin or
        /// operation is empty/null are skipped, along with their
        /// Compensation (if any).
        /// </summary>
        public static string BuildStepsArrayJson(
            IEnumerable<StepInput> steps)
        {
            // No serializer options are passed, so the output is compact JSON with no indentation.
            return BuildStepsArray(steps).ToJsonString();
        }

        /// <summary>
        /// Builds the wire-format step array as a <see cref="JsonArray"/> tree.
        /// Use this when you want to embed the array directly into a larger
        /// <see cref="JsonObject"/> via <c>.ToJsonString()</c> — avoids the
        /// double-encoding you'd get from embedding the JSON as a string.
        /// </summary>
        public static JsonArray BuildStepsArray(
            IEnumerable<StepInput> steps)
        {
            // A null sequence throws here. A null element throws later, inside StepNode.
            ArgumentNullException.ThrowIfNull(steps);

            var array = new JsonArray();

            foreach (var step in steps)
            {
                var stepNode = StepNode(step);
                // A step without a plugin or operation is dropped entirely, along with its
                // compensation.
                if (stepNode is null) continue;

                // A compensation with an empty plugin or operation is ignored. The step is still
                // emitted, just without a compensationStep key.
                if (step.Compensation is not null && IsSet(step.Compensation))
                {
                    var compNode = StepNode(step.Compensation, includeSagaFields: false);
                    if (compNode is not null)
                        stepNode["compensationStep"] = compNode;
                }

                array.Add(stepNode);
            }

            return array;
        }

        /// <summary>
        /// Builds one step as a JSON object with UI-friendly fields:
        /// <c>{ plugin, operation, parameters }</c>.
        /// Returns null if the step has no plugin/operation set.
        /// </summary>
        public static JsonObject? StepNode(StepInput step, bool includeSagaFields = true)
        {
            ArgumentNullException.ThrowIfNull(step);

            if (!IsSet(step))
                return null;

            JsonObject stepNode;

            if (includeSagaFields)
            {
                stepNode = new JsonObject
                {
                    ["plugin"]    = step.Plugin,
                    ["operation"] = step.Operation,
                };
            }
            else
            {
                stepNode = new JsonObject
                {
                    ["plugin"]    = step.Plugin,
                    ["operation"] = step.Operation,
                };
            }

            var paramsObj = new JsonObject();
            // Entries with null values are dropped, but empty strings are kept. For example,
            // {a:"1", b:null, c:""} gives {a:"1", c:""}.
            foreach (var (k, v) in step.Params)
                if (v is not null) paramsObj[k] = v;
            // The parameters key appears only when at least one value survives.
            if (paramsObj.Count > 0)
                stepNode["parameters"] = paramsObj;

            return stepNode;
        }

        private static bool IsSet(StepInput step)
            => !string.IsNullOrEmpty(step.Plugin) &&
               !string.IsNullOrEmpty(step.Operation);
    }
}
