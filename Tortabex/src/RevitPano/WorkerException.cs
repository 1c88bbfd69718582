using System;

namespace RevitPano
{
    /// <summary>The render worker refused a request or is not set up.</summary>
    public sealed class WorkerException : Exception
    {
        public WorkerException(string message) : base(message) { }
    }
}
