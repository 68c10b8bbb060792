namespace ValraVan.Acp;

using System;

/// <summary>HTTP 429 from the Remote API — the delegation loop backs off <see cref="RetryAfter"/> (or its own schedule) and retries.</summary>
public class AcpRateLimitException: AcpException {
    /// <summary>
    /// Null when the response gave no usable retry hint, in which case the caller falls back to its
    /// own backoff schedule.
    /// </summary>
    public TimeSpan? RetryAfter {get; init;}

    public AcpRateLimitException(string message, TimeSpan? retryAfter=null): base(message) {
        RetryAfter=retryAfter;
    }
}

/// <summary>HTTP 5xx / transport failure from the Remote API.</summary>
public class AcpServerException: AcpException {
    /// <summary>
    /// The HTTP status, or whatever code the thrower supplies for a transport failure that produced
    /// no response.
    /// </summary>
    public int StatusCode {get; init;}

    public AcpServerException(string message, int statusCode): base(message) {
        StatusCode=statusCode;
    }
}

/// <summary>HTTP 4xx other than 429 — a client problem; retrying won't help.</summary>
public class AcpClientException: AcpException  {
    /// <summary>
    /// Never 429 by convention, since rate limits are raised as AcpRateLimitException instead.
    /// </summary>
    public int StatusCode {get; init;}

    public AcpClientException(string message, int statusCode): base(message) {
        StatusCode=statusCode;
    }
}
