/*
 * Three-level logging contract for diagnostics.
 */
using System;

namespace PetCompanion.Core.Diagnostics
{
    /// <summary>Minimal log.</summary>
    public interface IPetLog
    {
        void Info(string message);
        void Warn(string message);
        /// <summary>
        /// The exception is optional and defaults to null.
        /// </summary>
        void Error(string message, Exception ex = null);
    }
}
