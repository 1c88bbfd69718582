using System;
using System.Net;

namespace DalvaLia.Fal;

/// <summary>
/// Surfaces a fal.ai API failure with a readable message and the HTTP status, when known.
/// </summary>
public class FalException : Exception
{
    /// <summary>
    /// This is null when no HTTP status code was available for the failure.
    /// </summary>
    public HttpStatusCode? Status { get; }

    public FalException(string message, HttpStatusCode? status = null, Exception inner = null)
        : base(message, inner)
    {
        Status = status;
    }
}
