/*
 * Exception type for publishing failures, which can wrap a cause, plus a settable result holding a
 * model's short and viewer URLs, id and uploaded size.
 */
using System;

namespace DalvaLia.Publishing;

public class PublishException : Exception
{
    public PublishException(string message, Exception inner = null) : base(message, inner)
    {
    }
}

public sealed class PublishedModel
{
    public string ShortUrl { get; set; }
    public string ViewerUrl { get; set; }
    public string ModelId { get; set; }
    public long UploadedBytes { get; set; }
}
