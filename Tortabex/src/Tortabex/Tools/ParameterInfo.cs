using System;

namespace Tortabex.Tools
{
    /// <summary>
    /// Class representing information about a parameter, including its type, category, and count.
    /// </summary>
    public class ParameterInfo
    {
        /// <summary>
        /// Type and Category are plain strings, so grouping by them is case- and
        /// spelling-sensitive; Count holds how often that pairing occurs.
        /// </summary>
        public string Type { get; set; }
        public string Category { get; set; }
        public int Count { get; set; }
    }
}
