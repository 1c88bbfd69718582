using System.Collections.Generic;
using DalvaLia.Meshing;

namespace DalvaLia.Services
{
    /// <summary>One generation job: the served assets that feed a model, the
    /// element the result is stored under, and the outcome once built.</summary>
    public sealed class GenerationJob
    {
        public string Label { get; set; }
        public List<string> Sources { get; } = new List<string>();
        /// <summary>Served path of a GLB/GLTF that fills this element instead of
        /// a mesh built from the sources.</summary>
        public string GlbPath { get; set; }
        public PreparedModel Prepared { get; set; }
        /// <summary>Meshes that make up the result when it is built in several parts.</summary>
        public List<PreparedModel> PreparedParts { get; } = new List<PreparedModel>();
        /// <summary>
        /// Null means no failure was recorded.
        /// </summary>
        public string Failure { get; set; }
        /// <summary>
        /// Success needs no failure message and at least one built mesh, whole or in parts; a job
        /// with neither is not a success even when Failure stays null, and any Failure text
        /// overrides built meshes.
        /// </summary>
        public bool Succeeded => Failure == null && (Prepared != null || PreparedParts.Count > 0);
        public string ElementName { get; set; }
    }

    /// <summary>Live progress report.</summary>
    public sealed class ProgressReport
    {
        public string Message { get; set; }
        public int Current { get; set; }
        public int Total { get; set; }
    }
}
