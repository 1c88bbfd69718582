using System;

namespace DalvaLia.Hi3D
{
    /// <summary>Error raised for Hi3D requests, with an optional error code.</summary>
    public class Hi3DException : Exception
    {
        private readonly int? errorCode;

        public int? ErrorCode
        {
            get
            {
                return errorCode;
            }
        }

        /// <summary>
        /// The code is optional; null means the request failed without one.
        /// </summary>
        public Hi3DException(string message, int? errorCode = null, Exception inner = null)
            : base(message, inner)
        {
            this.errorCode = errorCode;
        }
    }
}
