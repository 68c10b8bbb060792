/*
 * Tests the canonical byte forms of federation envelopes and contracts. An envelope must
 * round-trip through SignedBytes, Frame, TrySplit and TryParse, and any extra, missing or changed
 * byte must stop it from parsing. Contracts sort their parties and permits, so the order of the
 * terms does not change the id. PermitsSending decides which party may send which object kind, and
 * until when.
 */
using ValraVan.Federation;

namespace ValraVan.Tests.Federation;

public class FederationCanonicalFormTests
{
    private static readonly DateTimeOffset From = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Every field is fixed except the thread id, so a parsed envelope can be compared with a fresh
    /// one by value.
    /// </summary>
    private static FederationEnvelope Envelope(string? thread = "t-1") => new(
        FederationEnvelope.CurrentVersion, FederationAlgorithms.Signature, "gfk1:alice", "gfk1:bob",
        FederatedObjectTypes.Memory.Kind, "gfc1:contract", From, From.AddHours(1),
        new byte[FederationEnvelope.NonceLength], false, FederationAlgorithms.Kem, null, null,
        [1, 2, 3], thread);

    [Fact]
    public void An_envelope_parses_back_from_its_signed_bytes_and_frame()
    {
        var envelope = Envelope();
        // Frame joins the signed bytes and a signature, and TrySplit separates them again.
        var framed = envelope.Frame([7, 7]);

        Assert.True(FederationEnvelope.TrySplit(framed, out var signed, out var signature));
        Assert.Equal(new byte[] { 7, 7 }, signature.ToArray());
        Assert.True(FederationEnvelope.TryParse(signed, out var parsed));
        Assert.Equal(envelope, parsed);
        Assert.Equal("t-1", parsed!.ThreadId);
        Assert.Equal(envelope.SignedBytes(), parsed.SignedBytes());
    }

    [Fact]
    public void Trailing_bytes_a_cut_frame_or_a_changed_field_do_not_parse_as_the_envelope()
    {
        var signed = Envelope().SignedBytes();

        // One trailing zero byte, or a frame cut by its last byte, fails to parse. A null thread
        // id differs from "t-1", and an empty thread id produces bytes that TryParse rejects.
        Assert.False(FederationEnvelope.TryParse([.. signed, 0], out _));
        Assert.False(FederationEnvelope.TrySplit(Envelope().Frame([1])[..^1], out _, out _));
        Assert.NotEqual(Envelope(), Envelope(thread: null));
        Assert.False(FederationEnvelope.TryParse(Envelope(thread: "").SignedBytes(), out _));
    }

    [Fact]
    public void A_contract_has_one_canonical_form_whatever_order_its_terms_are_given_in()
    {
        ContractPermit memory = new(FederatedObjectTypes.Memory.Kind, ContractDirection.AToB, 10);
        ContractPermit request = new(FederatedObjectTypes.ApprovalRequest.Kind, ContractDirection.BToA, null);

        var one = FederationContract.Create(1, "gfk1:bob", "gfk1:alice", [memory, request], From, From.AddDays(30));
        var two = FederationContract.Create(1, "gfk1:alice", "gfk1:bob", [request, memory], From, From.AddDays(30));

        // The ids match although the parties and permits were given in opposite orders. Create
        // puts "gfk1:alice" first as PartyA.
        Assert.Equal(one.Id, two.Id);
        Assert.Equal("gfk1:alice", one.PartyA);
        Assert.True(FederationContract.TryParse(one.SignedBytes(), null, null, out var parsed));
        Assert.Equal(one.Id, parsed!.Id);
        // Swapping the parties after creation breaks canonical order, which Verify reports as a
        // message. With canonical order and the signature arguments [1] and [1], the contract is
        // still reported as a one-party proposal.
        Assert.Equal("The contract's parties or permits are not in canonical order.",
            (one with { PartyA = "gfk1:bob", PartyB = "gfk1:alice" }).Verify([1], [1]));
        Assert.Equal("A contract signed by one party is a proposal, not an agreement.", one.Verify([1], [1]));
    }

    [Fact]
    public void A_reply_is_permitted_only_by_the_request_permit_in_the_other_direction()
    {
        var contract = FederationContract.Create(1, "gfk1:alice", "gfk1:bob",
            [new ContractPermit(FederatedObjectTypes.ApprovalRequest.Kind, ContractDirection.AToB, null)],
            From, From.AddDays(1));

        // PermitsSending returns null when sending is allowed. Trace with a request permit from A
        // to B: alice may send requests, and bob may answer, because answers travel the other way.
        // alice may not answer, and at From plus one day, the end of the contract, her request is
        // refused.
        Assert.Null(contract.PermitsSending("gfk1:alice", FederatedObjectTypes.ApprovalRequest.Kind, From));
        Assert.Null(contract.PermitsSending("gfk1:bob", FederatedObjectTypes.ApprovalAnswer.Kind, From));
        Assert.NotNull(contract.PermitsSending("gfk1:alice", FederatedObjectTypes.ApprovalAnswer.Kind, From));
        Assert.NotNull(contract.PermitsSending("gfk1:alice", FederatedObjectTypes.ApprovalRequest.Kind, From.AddDays(1)));
    }

    [Theory]
    [InlineData("memory/1", true)]
    [InlineData("approval-answer/1", false)]
    [InlineData("key-revocation/1", false)]
    public void Object_kinds_resolve_with_whether_they_need_a_permit(string kind, bool requiresPermit)
    {
        // Resolve returns null on success and outputs the type. Memory needs a permit, while
        // answers and revocations do not. The unknown version "memory/2" returns a non-null
        // result.
        Assert.Null(FederatedObjectTypes.Resolve(kind, out var type));
        Assert.Equal(requiresPermit, type!.RequiresPermit);
        Assert.NotNull(FederatedObjectTypes.Resolve("memory/2", out _));
    }
}
