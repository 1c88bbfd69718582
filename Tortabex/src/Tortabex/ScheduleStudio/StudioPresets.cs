/*
 * Builds column layouts for a schedule view from a preset identifier and an optional tool
 * identifier, and stores user presets as JSON under the local application data folder. Create
 * picks a key list from the preset, and from the tool when the preset is the first built-in. It
 * keeps only keys that exist in the supplied fields. Default builds on Create to merge a tool-less
 * layout with one tool's columns. Load and Save round-trip the preset list, and Save strips
 * per-session state before writing.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using bva;

namespace Tortabex.ScheduleStudio
{
    internal static class StudioPresets
    {
        /// <summary>
        /// Create has its own key list for the first five entries; any other identifier, the last
        /// entry here included, gets the generic seven-key list.
        /// </summary>
        public static readonly string[] BuiltIns = { epy.Bdw(), epy.BEb(), epy.BEC(), epy.Bak(), epy.BED(), epy.Bv() };

        private static string StorePath
        {
            // Recomputed on each access from the local application data folder plus three fixed
            // segments.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), epy.HR(), epy.BdN(), epy.BdW()); }
        }

        /// <summary>
        /// With no tool but a single tool, the generic columns come first, then that tool's visible
        /// columns not already present, in order: generic A,B plus tool A,C gives A,B,C.
        /// </summary>
        public static StudioLayout Default(string tool, string singleTool, IReadOnlyList<StudioField> fields)
        {
            var preset = Create(epy.Bdw(), tool, fields);
            if (tool == null && singleTool != null)
            {
                var instance = Create(epy.Bdw(), singleTool, fields);
                var selected = preset.Columns.Where(c => c.Visible).ToList();
                selected.AddRange(instance.Columns.Where(c => c.Visible && selected.All(s => s.Key != c.Key)));
                preset.Columns = selected;
                // Columns were replaced after Create's own Normalize call, so it is run again.
                preset.Normalize(fields);
            }
            return preset;
        }

        public static StudioLayout Create(string preset, string tool, IReadOnlyList<StudioField> fields)
        {
            string[] keys = new[]
            {
                epy.BcT(),
                epy.BbH(),
                epy.BDb(),
                epy.anz(),
                epy.BdO(),
                epy.Bcz(),
                epy.BDC()
            };
            // Tool-specific lists apply only to the first built-in preset; an unrecognised tool
            // keeps the generic list.
            if (preset == epy.Bdw() && tool != null)
            {
                if (tool == epy.BdX())
                {
                    keys = new[] { epy.BcT(), epy.aDM(), epy.BDb(), epy.BcY(), epy.adx(), epy.pu(), epy.ady(), epy.Ot(), epy.Bdx(), epy.BdY(), epy.BdO(), epy.BDC() };
                }
                else if (tool == epy.Tx())
                {
                    keys = new[] { epy.BcT(), epy.ady(), epy.adx(), epy.pu(), epy.BdO(), epy.BDC() };
                }
                else if (tool == epy.nC())
                {
                    keys = new[] { epy.BcT(), epy.Bdy(), epy.BdZ(), epy.Bdz(), epy.Ot(), epy.pu(), epy.NP(), epy.Bcy(), epy.BDq(), epy.BDr(), epy.BDC() };
                }
                else if (tool == epy.JY() || tool == epy.hx())
                {
                    keys = new[] { epy.BcT(), epy.anz(), epy.BDb(), epy.BdO(), epy.BEA(), epy.BEa(), epy.BEB(), epy.Bcy(), epy.BcZ(), epy.BDq(), epy.BDr(), epy.BDC() };
                }
            }
            if (preset == epy.BEb())
                keys = new[] { epy.BcT(), epy.BbH(), epy.BDb(), epy.BdO(), epy.Bcz(), epy.BcY(), epy.Bcy(), epy.BcZ(), epy.BDq(), epy.BDr(), epy.BDC() };
            if (preset == epy.BEC())
                keys = new[] { epy.BcT(), epy.HT(), epy.BdO(), epy.BEc(), epy.BbH(), epy.anz(), epy.Bcy(), epy.BcZ(), epy.BDq(), epy.BDr(), epy.BDC() };
            if (preset == epy.Bak())
                keys = new[] { epy.BcT(), epy.BbH(), epy.BDb(), epy.aDM(), epy.adx(), epy.ady(), epy.pu(), epy.Ot(), epy.Bdx(), epy.BdY(), epy.BcY(), epy.NP(), epy.aiw(), epy.BdO(), epy.BDC() };
            if (preset == epy.BED())
                keys = new[] { epy.BcT(), epy.Bcs(), epy.BbH(), epy.anz(), epy.BDb(), epy.BEd(), epy.BEE(), epy.BDC() };

            // Only the third built-in preset gets a group key.
            var layout = new StudioLayout { GroupKey = preset == epy.BEC() ? epy.BdO() : null };
            // Keys missing from fields are skipped, the header comes from the first field with
            // that key, and every column starts visible.
            foreach (var key in keys.Where(k => fields.Any(f => f.Key == k)))
                layout.Columns.Add(new StudioColumn
                {
                    Key = key,
                    Header = fields.First(f => f.Key == key).Header,
                    Visible = true
                });

            layout.Normalize(fields);
            return layout;
        }

        public static List<StudioPreset> Load()
        {
            // A missing store gives an empty list, and a file holding JSON null does too;
            // malformed JSON throws from the deserializer.
            if (!File.Exists(StorePath)) return new List<StudioPreset>();
            var presets = JsonSerializer.Deserialize<List<StudioPreset>>(File.ReadAllText(StorePath));
            return presets?.Where(p => p != null && p.Layout != null).ToList() ?? new List<StudioPreset>();
        }

        public static void Save(IEnumerable<StudioPreset> presets)
        {
            // Scrubbing below is applied to new preset objects holding Layout.Clone() results
            // rather than to the caller's presets.
            var clean = presets.Select(p => new StudioPreset { Id = p.Id, Name = p.Name, Tool = p.Tool, Layout = p.Layout.Clone() }).ToList();
            foreach (var p in clean)
            {
                p.Layout.Search = epy.cD();
                p.Layout.Filters = p.Layout.Filters ?? new List<StudioFilter>();
                // Null filters and filters with the listed keys or the prefix are dropped; a null
                // key is tested as an empty string.
                p.Layout.Filters.RemoveAll(f => f == null || f.Key == epy.bNL() || f.Key == epy.BcT() || f.Key == epy.bNM() || f.Key == epy.Bcs() || f.Key == epy.Bcu() || f.Key == epy.BDC() || f.Key == epy.bNl() || f.Key == epy.bNm() || f.Key == epy.BHg() || (f.Key ?? "").StartsWith(epy.BDc(), StringComparison.Ordinal));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
            // A unique temp name beside the store lets concurrent saves write without colliding.
            string tmp = StorePath + epy.aD() + Guid.NewGuid().ToString(epy.aa()) + epy.mS();
            try
            {
                File.WriteAllText(tmp, JsonSerializer.Serialize(clean, new JsonSerializerOptions { WriteIndented = true }));
                // Replacing in one move means a failed write leaves the previous store file as it
                // was.
                File.Move(tmp, StorePath, true);
            }
            finally
            {
                // Removes the temp file only when writing or moving failed, since a successful
                // move has consumed it.
                if (File.Exists(tmp)) File.Delete(tmp);
            }
        }
    }
}
