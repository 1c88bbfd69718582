/*
 * Holds one link between a source element and the elements generated from it, kept as plain
 * strings with a storage element id. Settings is a newline-separated list of key=value lines,
 * which Decode turns into a dictionary so that the derived properties can read single entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;

namespace Tortabex.Relations
{
    /// <summary>
    /// Relation between generated elements and their source, with the tool and settings used.
    /// </summary>
    internal sealed class RelationRecord
    {
        public string RelationId;
        public string Tool;
        public string SourceUniqueId;
        public string FaceStable;
        public string FaceKey;
        public string Settings;                        // key=value lines, \n separated
        public string State;
        public string Rule;
        public string Updated;
        public string SourceFingerprint;
        public string Note;
        public ElementId StorageId;
        public List<string> Generated = new List<string>();

        /// <summary>
        /// Empty string when Settings has no "type" entry.
        /// </summary>
        public string PatternType { get { string v; return Decode(Settings).TryGetValue("type", out v) ? v : ""; } }
        public double AreaScale
        {
            get
            {
                string v; double d;
                // Defaults to 1.0 when the area-scale key is missing or not invariant-culture numeric.
                return Decode(Settings).TryGetValue(TortabexRelations.AreaScaleKey, out v)
                    && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 1.0;
            }
        }

        /// <summary>
        /// Null text gives an empty dictionary. Keys compare ordinally, so they are case-sensitive.
        /// </summary>
        internal static Dictionary<string, string> Decode(string text)
        {
            var dict = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string line in (text ?? "").Split('\n'))
            {
                // Only the first '=' splits a line, so values may contain '='. Lines with no '='
                // or an empty key are skipped, and a repeated key keeps its last value.
                int eq = line.IndexOf('=');
                // A literal backslash followed by "n" in a value is turned back into a real
                // newline, since a raw newline would be read as a line break.
                if (eq > 0) { dict[line.Substring(0, eq)] = line.Substring(eq + 1).Replace(@"\n", "\n"); }
            }
            return dict;
        }
    }
}
