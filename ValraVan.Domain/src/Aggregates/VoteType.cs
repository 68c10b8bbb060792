namespace ValraVan.Domain.Aggregates;

/// <summary>
/// Direction of a vote (-1 = downvote, +1 = upvote).
/// </summary>
public enum VoteType
{
    /// <summary>Negative vote (downvote).</summary>
    Downvote = -1,
    /// <summary>Affirmative vote (upvote).</summary>
    Upvote = 1
}
