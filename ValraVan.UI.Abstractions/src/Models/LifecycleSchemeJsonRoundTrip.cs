/*
 * Parses a lifecycle scheme JSON text once into a mutable JsonObject and performs every later read
 * and edit on that tree, so keys the typed models do not know about are kept when Serialize writes
 * it back. Typed values such as effects, states and transitions go through the serializer into
 * nodes, which are then spliced into the "states" and "transitions" arrays. Read methods build
 * light views straight from the raw nodes instead. Lookups match the string "id" property
 * ordinally, and entries whose id is missing or not a string are skipped. A transition can only be
 * added between existing states, and a state can only be removed once no transition refers to it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ValraVan.Lifecycle.Abstractions;
using ValraVan.SharedKernel;

namespace ValraVan.UI.Abstractions.Models
{
    /// <summary>
    /// Pure, platform-independent round-trip over an arbitrary lifecycle scheme JSON document
    /// preserving all keys/structure (e.g. effect <c>form</c>) while granting access to
    /// transitions, states and effects.
    /// </summary>
    public sealed class LifecycleSchemeJsonRoundTrip
    {
        private readonly JsonObject _root;
        private static readonly JsonSerializerOptions Options = SafeJson.CamelCase;
        /// <summary>
        /// Case-insensitive property names let indexer lookups such as o["id"] on parsed nodes also
        /// match keys like "Id".
        /// </summary>
        private static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = true };

        /// <summary>Wraps an existing scheme JSON document; subsequent mutations are in-place on the parsed root.</summary>
        public LifecycleSchemeJsonRoundTrip(string schemeJson)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(schemeJson);
            // Valid JSON whose root is an array or a scalar fails the as-cast and is rejected, so
            // _root is always an object.
            _root = JsonNode.Parse(schemeJson, NodeOptions, SafeJson.SafeDocumentOptions) as JsonObject
                    ?? throw new ArgumentException("Scheme JSON root is not an object.", nameof(schemeJson));
        }

        public IReadOnlyList<string> TransitionIds()
        {
            var ids = new List<string>();
            // A missing or non-array "transitions" gives an empty list instead of an error, and a
            // duplicated id is returned once per occurrence.
            if (_root["transitions"] is JsonArray arr)
                foreach (var n in arr)
                    if (n is JsonObject o && o["id"] is { } idNode && idNode.GetValueKind() == JsonValueKind.String)
                        ids.Add(o["id"]!.GetValue<string>());
            return ids;
        }

        public IReadOnlyList<EffectStep> GetTransitionEffects(string transitionId)
        {
            // An unknown transition id and a transition without an effects array both give an
            // empty result.
            if (FindTransition(transitionId) is not { } t || t["effects"] is not JsonArray arr) return System.Array.Empty<EffectStep>();
            // The effects are read back from serialized text, so the returned list is separate
            // from the tree, and changing it has no effect until SetTransitionEffects is called.
            return JsonSerializer.Deserialize<List<EffectStep>>(arr.ToJsonString(Options), Options) ?? new List<EffectStep>();
        }

        public void SetTransitionEffects(string transitionId, IReadOnlyList<EffectStep> effects)
        {
            ArgumentNullException.ThrowIfNull(effects);
            var t = FindTransition(transitionId) ?? throw new ArgumentException($"Transition '{transitionId}' not found.", nameof(transitionId));
            // Replaces the whole effects array, while other keys on the same transition object,
            // such as form, stay untouched.
            t["effects"] = JsonNode.Parse(JsonSerializer.Serialize(effects, Options), NodeOptions, SafeJson.SafeDocumentOptions)!.AsArray();
        }

        public IReadOnlyList<SchemeStateView> States()
        {
            var result = new List<SchemeStateView>();
            if (_root["states"] is JsonArray arr)
                foreach (var n in arr)
                    if (n is JsonObject o && Str(o["id"]) is { } id)
                        result.Add(new SchemeStateView(id, Str(o["name"]) ?? "",
                            o["isInitial"] is { } i && i.GetValueKind() == JsonValueKind.True,
                            o["isTerminal"] is { } ter && ter.GetValueKind() == JsonValueKind.True));
            return result;
        }

        public IReadOnlyList<SchemeTransitionView> Transitions()
        {
            var result = new List<SchemeTransitionView>();
            if (_root["transitions"] is JsonArray arr)
                foreach (var n in arr)
                    if (n is JsonObject o && Str(o["id"]) is { } id)
                        result.Add(new SchemeTransitionView(id, Str(o["name"]) ?? "",
                            Str(o["fromStateId"]) ?? "", Str(o["toStateId"]) ?? "",
                            o["effects"] is JsonArray fx ? fx.Count : 0, o["form"] is JsonObject));
            return result;
        }

        public void AddState(string id, string name, bool isInitial, bool isTerminal)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(id);
            if (StateExists(id)) throw new ArgumentException($"State '{id}' already exists.", nameof(id));
            // New states start with no field grants, and a null name is stored as an empty string.
            var s = new LifecycleState(id, name ?? "", isInitial, isTerminal, System.Array.Empty<FieldGrant>());
            Array("states").Add(ToNode(s));
        }

        public void AddTransition(string id, string name, string fromStateId, string toStateId, string condition)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(id);
            ArgumentException.ThrowIfNullOrWhiteSpace(fromStateId);
            ArgumentException.ThrowIfNullOrWhiteSpace(toStateId);
            if (FindTransition(id) is not null) throw new ArgumentException($"Transition '{id}' already exists.", nameof(id));
            if (!StateExists(fromStateId)) throw new ArgumentException($"Unknown from-state '{fromStateId}'.", nameof(fromStateId));
            if (!StateExists(toStateId)) throw new ArgumentException($"Unknown to-state '{toStateId}'.", nameof(toStateId));
            // A blank or whitespace condition is stored as null, not as text.
            var t = new LifecycleTransition(id, name ?? "", fromStateId, toStateId, string.IsNullOrWhiteSpace(condition) ? null : condition, System.Array.Empty<EffectStep>());
            Array("transitions").Add(ToNode(t));
        }

        public void RemoveTransition(string id)
        {
            var arr = _root["transitions"] as JsonArray;
            // With no transitions array, IndexOfById returns -1 and the method throws before the
            // null-forgiving RemoveAt is reached.
            int i = IndexOfById(arr, id);
            if (i < 0) throw new ArgumentException($"Transition '{id}' not found.", nameof(id));
            arr!.RemoveAt(i);
        }

        public void RemoveState(string id)
        {
            var arr = _root["states"] as JsonArray;
            int i = IndexOfById(arr, id);
            if (i < 0) throw new ArgumentException($"State '{id}' not found.", nameof(id));
            // Removal is refused while any transition uses the state as its source or target, and
            // the message names the first such transition.
            if (_root["transitions"] is JsonArray trs)
                foreach (var n in trs)
                    if (n is JsonObject o && (Str(o["fromStateId"]) == id || Str(o["toStateId"]) == id))
                        throw new InvalidOperationException($"State '{id}' is referenced by transition '{Str(o["id"])}'. Remove the transition first.");
            arr!.RemoveAt(i);
        }

        public string Serialize() => _root.ToJsonString(Options);

        private static JsonObject ToNode<T>(T value) =>
            JsonNode.Parse(JsonSerializer.Serialize(value, Options), NodeOptions, SafeJson.SafeDocumentOptions)!.AsObject();

        private JsonArray Array(string key)
        {
            // A missing key, or one holding a non-array value, is replaced by a new empty array
            // attached to the root.
            if (_root[key] is not JsonArray arr) { arr = new JsonArray(); _root[key] = arr; }
            return arr;
        }

        private bool StateExists(string id) => IndexOfById(_root["states"] as JsonArray, id) >= 0;

        private static int IndexOfById(JsonArray? arr, string id)
        {
            if (arr is null) return -1;
            for (int i = 0; i < arr.Count; i++)
                if (arr[i] is JsonObject o && Str(o["id"]) == id) return i;
            return -1;
        }
        /// <summary>
        /// Numbers, booleans, objects and null map to null here, so an id written as 5 is treated
        /// as having no id.
        /// </summary>
        private static string? Str(JsonNode? n) => n is not null && n.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : null;

        private JsonObject? FindTransition(string transitionId)
        {
            // Returns the first transition whose id matches, or null when none matches or the
            // array is absent.
            if (_root["transitions"] is not JsonArray arr) return null;
            foreach (var node in arr)
                if (node is JsonObject obj && obj["id"] is { } idNode && idNode.GetValueKind() == JsonValueKind.String
                    && string.Equals(obj["id"]!.GetValue<string>(), transitionId, StringComparison.Ordinal))
                    return obj;
            return null;
        }
    }
}
