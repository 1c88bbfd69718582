/*
 * Exception that carries an optional HTTP status code alongside its message and any inner
 * exception.
 */
using System;
using System.Net;

namespace DalvaLia.Tripo;

public class TripoException : Exception
{
    public HttpStatusCode? Status { get; }

    public TripoException(string message, HttpStatusCode? status = null, Exception inner = null)
        : base(message, inner)
    {
        Status = status;
    }
}
