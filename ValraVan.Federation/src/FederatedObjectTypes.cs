using System.Globalization;

namespace ValraVan.Federation
{
    /// <summary>
    /// The object types a federation message may carry, as named values so the table
    /// a person reads is the code and not a copy of it.
    /// </summary>
    public static class FederatedObjectTypes
    {
        /// <summary>
        /// Writes into this host's durable memory.
        /// </summary>
        public static readonly FederatedObjectType Memory = new(
            Name: "memory",
            Version: 1,
            Risk:
                "Written into the agent's recall surface. A peer can aim a note at a query "
                + "the local agent will plausibly run, and days later the agent recalls it "
                + "as its own knowledge and acts on it. Durable, delayed and semantically "
                + "targeted; the operator sees a plausible idea, not a message from anybody.",
            RequiresPermit: true);

        /// <summary>
        /// Puts a request on this host's Approvals page, and changes nothing else.
        /// </summary>
        public static readonly FederatedObjectType ApprovalRequest = new(
            Name: "approval-request",
            Version: 1,
            Risk:
                "Puts a request on the operator's Approvals page. Nothing runs on arrival and "
                + "nothing is authorised: the operator decides, locally, and the grant is "
                + "spendable only by the peer that raised it. The risk is the operator -- a "
                + "peer choosing the sentence shown at the moment of decision, and a peer able "
                + "to ask often enough that the page stops being read.",
            RequiresPermit: true);

        /// <summary>
        /// Asks this host to act under its own rules. Nothing runs on arrival.
        /// </summary>
        public static readonly FederatedObjectType ActionRequest = new(
            Name: "action-request",
            Version: 1,
            Risk:
                "Runs an action on this host. Nothing runs on arrival: the first message "
                + "raises an approval and a person answers it; a second message presenting "
                + "that approval invokes, as the peer, through every gate the local agent "
                + "passes. The risk is that a granted approval is a standing permission until "
                + "it is spent or expires -- and that consent, unlike the approval, is a "
                + "grant the operator must make to that peer by name.",
            RequiresPermit: true);

        /// <summary>
        /// Reports what a person decided about something this peer asked.
        /// </summary>
        public static readonly FederatedObjectType ApprovalAnswer = new(
            Name: "approval-answer",
            Version: 1,
            Risk:
                "Reports what a person decided about something this peer asked. It authorises "
                + "nothing: an action request is authorised by the approval row on the host "
                + "that runs it, and this is only a report of one. The risk is a peer "
                + "learning that a decision was made and when.",
            RequiresPermit: false);

        /// <summary>
        /// Reports whether an action this peer asked for ran on this host.
        /// </summary>
        public static readonly FederatedObjectType ActionResult = new(
            Name: "action-result",
            Version: 1,
            Risk:
                "Reports whether a peer's action request ran. It carries whether and never "
                + "why: which rule refused, whether an action exists and whether a plugin is "
                + "installed all stay in this host's own log. The risk is a peer learning "
                + "that something of theirs ran, and when.",
            RequiresPermit: false);

        /// <summary>
        /// Offers terms between two hosts. It can permit nothing on its own.
        /// </summary>
        public static readonly FederatedObjectType ContractProposal = new(
            Name: "contract-proposal",
            Version: 1,
            Risk:
                "An offer to agree terms with this host, signed by the peer alone. It permits "
                + "nothing on arrival: it becomes an offer a person decides on, and only a "
                + "countersignature sent back makes it an agreement. The risk is a peer "
                + "proposing repeatedly to make a person choose.",
            RequiresPermit: false);

        /// <summary>
        /// Answers a proposal with a second signature. It confers no new authority.
        /// </summary>
        public static readonly FederatedObjectType ContractAcceptance = new(
            Name: "contract-acceptance",
            Version: 1,
            Risk:
                "A peer countersigning terms this host proposed, which is what makes them an "
                + "agreement. It carries no new terms — only the same document with a second "
                + "signature — so it grants exactly what was already offered and nothing else.",
            RequiresPermit: false);

        /// <summary>
        /// Proposes moving an existing relationship onto a key this host has never seen.
        /// </summary>
        public static readonly FederatedObjectType IdentityRotation = new(
            Name: "identity-rotation",
            Version: 1,
            Risk:
                "Moves an existing relationship onto a new key. It is refused unless it is "
                + "signed by the generation before it, in a chain rooted at the key this host "
                + "verified out of band, so it cannot introduce a key nobody authorised. The "
                + "risk is that a peer whose CURRENT key is compromised can rotate to another "
                + "one the attacker holds -- which is true of any chain, and is why a "
                + "compromise is answered by withdrawing rather than by waiting.",
            RequiresPermit: false);

        /// <summary>
        /// Withdraws a key, so that nothing accepts it any more.
        /// </summary>
        public static readonly FederatedObjectType KeyRevocation = new(
            Name: "key-revocation",
            Version: 1,
            Risk:
                "Marks one of a peer's keys as never to be used again. It is refused unless "
                + "it is signed by a key entitled to say it -- the key itself, or a LATER "
                + "generation of the same chain, never an earlier one. The risk is denial: "
                + "somebody holding a stolen key can revoke it, which stops the theft and "
                + "also stops the owner until they rotate.",
            RequiresPermit: false);

        /// <summary>
        /// Every type this host knows.
        /// </summary>
        public static IReadOnlyList<FederatedObjectType> All { get; } =
        [
            Memory, ApprovalRequest, ActionRequest, ApprovalAnswer, ActionResult,
            ContractProposal, ContractAcceptance, IdentityRotation, KeyRevocation
        ];

        /// <summary>
        /// Resolves a kind to its type, refusing with a reason a person can act on.
        /// </summary>
        public static string? Resolve(string kind, out FederatedObjectType? type)
        {
            // type is null on every refusal and is set only on success.
            type = null;

            // Null, empty and whitespace-only kinds all give this one reason.
            if (string.IsNullOrWhiteSpace(kind))
            {
                return "The message states no object type.";
            }

            // A kind is name + "/" + version, and everything before the last "/" is the
            // name. A name may contain a slash and a version may not, so the split is the
            // LAST one: splitting on the first would let the name run across the version
            // it ended with.
            var slash = kind.LastIndexOf('/');
            // A slash at index 0 would leave an empty name, and a trailing slash an empty version;
            // both are refused. For "a/b/2", the name is "a/b" and the version is 2.
            if (slash <= 0 || slash == kind.Length - 1)
            {
                return "'" + kind + "' is not a versioned object type. Expected a name and "
                    + "a version, such as '" + Memory.Kind + "'.";
            }

            var name = kind[..slash];
            // A negative version is refused even when it parses, so "memory/-1" fails here and not
            // at the lookup.
            if (!int.TryParse(kind[(slash + 1)..], CultureInfo.InvariantCulture, out var version) || version < 0)
            {
                return "'" + kind + "' does not carry a version this build can read.";
            }

            // The versions of one name, because the refusal below names every version the
            // name has rather than only the ones near this one.
            var versions = All.Where(x => string.Equals(x.Name, name, StringComparison.Ordinal)).ToList();
            // Names are compared ordinally, so case matters: "Memory/1" does not match "memory".
            if (versions.Count == 0)
            {
                return "This build does not know the object type '" + name + "'.";
            }

            // A message names one exact representation and nothing less.
            type = versions.Find(x => x.Version == version);
            // A null return means success. When the name is known but the version is not, the
            // reason lists every version the name has, in the order they appear in All.
            return type is null
                ? "This build implements '" + name + "' at "
                    + string.Join(", ", versions.Select(x => x.Version.ToString(CultureInfo.InvariantCulture)))
                    + ", not " + version.ToString(CultureInfo.InvariantCulture) + "."
                : null;
        }
    }
}
