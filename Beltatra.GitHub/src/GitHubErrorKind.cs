namespace Beltatra.GitHub;

/// <summary>The kinds of failure a GitHub request can end in.</summary>
public enum GitHubErrorKind
{
    /// <summary>
    /// Values are explicit so that stored or serialized numbers keep their meaning.
    /// </summary>
    TokenRefused = 0,
    Forbidden = 1,
    NotFound = 2,
    Gone = 3,
    Conflict = 4,
    BadRequest = 5,
    RateLimited = 6,
    LimitSpent = 7,
    Timeout = 8,
    Unreachable = 9,
    InvalidResponse = 10,
    ServerError = 11
}
