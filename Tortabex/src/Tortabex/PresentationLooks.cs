/*
 * Defines named presentation looks for Revit views and applies one to a view, setting by setting,
 * recording each change so it can be reverted and checked. Register builds each look's ViewLook
 * and a category-to-name rule, stores the look in All and passes both to the caller's add
 * callback. For and Naturals read the looks back by name. Write checks the view type, then sends
 * each display-model, sketchy-line, lighting, depth-cueing and cut-line setting through Setting.
 * Setting resolves the owning view or template, skips pairs already in the shared done set,
 * captures the old value, applies the new one and registers revert and verification steps on the
 * receipt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Tortabex
{
    internal static class PresentationLooks
    {
        /// <summary>
        /// Keyed by look name and filled only by Register, so For and Naturals find nothing until
        /// Register has run. A repeated name replaces the earlier entry.
        /// </summary>
        internal static readonly Dictionary<string, ViewLook> All = new Dictionary<string, ViewLook>();
        /// <summary>
        /// Fallback of twelve hex digits, used by Naturals when the style has no look or its
        /// Natural value is null. Together with SkyGlass it yields four three-byte colors.
        /// </summary>
        private const string NaturalPlanting = "5C7A45C9D6B8";
        private const string SkyGlass = "6A9BB8CFE3EE";
        /// <summary>
        /// Parses hex digits into bytes and builds the color from the first three only.
        /// Convert.FromHexString throws on an odd length or on non-hex characters.
        /// </summary>
        private static Color Hex(string hex)
        {
            var value = Convert.FromHexString(hex);
            return new Color(value[0], value[1], value[2]);
        }

        private static readonly Color White = new Color(255, 255, 255);

        /// <summary>
        /// Each look is stored in All before add is called, so the callback can already find it
        /// through For.
        /// </summary>
        internal static void Register(Action<string, string, string, string, string, string, ViewLook, Func<string, string>> add)
        {
            // Builds a rule that maps a category through CategoryKey to one of six names chosen
            // per look. A category whose key matches none of the six presentation categories maps
            // to null.
            Func<string, string> Rules(string mass, string objects, string structure, string glass, string plant, string ground)
                => category =>
                {
                    string key = CategoryKey(category);
                    if (key == PresentationCategory.Mass) return mass;
                    if (key == PresentationCategory.Objects) return objects;
                    if (key == PresentationCategory.Structure) return structure;
                    if (key == PresentationCategory.Glazing) return glass;
                    if (key == PresentationCategory.Plants) return plant;
                    return key == PresentationCategory.Site ? ground : null;
                };
            void Look(string name, string description, string ink, string surface, string accent, string highlight, ViewLook look, Func<string, string> rule)
            {
                All[name] = look;
                add(name, description, ink, surface, accent, highlight, look, rule);
            }
            // Shared by every look except FormalTechnical and FormalTeam, which pass their own
            // rules.
            var revitRules = Rules("Massing", "Default", "Structure", "Glass", "Planting", "Default");
            Look("Formal", "Hidden Line + Colored shading, OpenDesign monochrome no-fill palette, orthographic-style, flat interior illumination, no atmosphere - always modern",
                "000000", "FFFFFF", "5C7A45", "90B8D9", new ViewLook(
                    DisplayStyle.HLR, NaturalPlanting, SkyGlass, 55,
                    _ => (Hex("35422F"), Hex("55240F"), White), true, null,
                    null, null, 28, 60, 45, true, null, null, false, null), revitRules);
            Look("Presentation", "Red and black graphite drawing - Hidden Line edges with Colored shading forced by a red special discipline filter around RGB 225,48,48, flat no-shade interior, no atmosphene, no paper paint",
                "111111", "F6F2EA", "E23B31", "9AA6B2", new ViewLook(
                    DisplayStyle.HLR, "E23B31F6F2EA", "9AA6B2F6F2EA", 60,
                    _ => SingleColor(White), true, null,
                    6, 5, 22, 80, 55, true, null, null, false, null), revitRules);
            Look("Technical", "Architectural Blueprint - Coordination Hidden Line and Colored shading, authored grey/mint line and fill dictionary, indigo-lilac generic context rooms, SmoothWireframe native shadow edges, orthographic-style calm lighting, blue-grey atmosphere",
                "253041", "F7F1DF", "F1E6C9", "DBE7E2", new ViewLook(
                    DisplayStyle.HLR, "F1E6C9F7F1DF", "DBE7E2F7F1DF", 45,
                    _ => SingleColor(White), true, null,
                    null, null, 32, 70, 40, true, null, null, false, null), revitRules);
            Look("RedLine", "Red graphite energy-check view, Hidden Line edges at authored readable weights, cool neutral Revit fill with no extra environment art, academic timber drawing cue, flat shade",
                "17202F", "FFFFFF", "D92618", "DCE8E0", new ViewLook(
                    DisplayStyle.HLR, "D92618FFFFFF", "DCE8E0FFFFFF", 55,
                    _ => SingleColor(White), true, null,
                    null, null, 0, null, null, false, null, null, false, null), revitRules);
            Look("ColdRoom", "Modern Architecture under the Revit display model - Hidden Line and Colored shading, black architectural ink, mint plants, cold concrete, red circulation, hard-edge light, denser cast shadow, title-block-constrained weight, clean white minimalism",
                "000000", "F4FAF7", "20232C", "C8102E", new ViewLook(
                    DisplayStyle.HLR, "20232CF4FAF7", "C8102EF4FAF7", 55,
                    _ => SingleColor(White), true, null,
                    null, null, 0, null, null, false, 3, null, false, null), revitRules);
            Look("DayInTheLife", "Revit Stylized Architecture and Plants - Hidden Line and Colored shading, SmoothWireframe shadow edges, Blue 50 authored white and sky glazing, Lime 10 foliage, Orange 20 logic colours, orthographic-style, 16 would-be-texture fill volumes",
                "172635", "F7F1DF", "17202F", "FE7B32", new ViewLook(
                    DisplayStyle.HLR, "17202FF7F1DF", "FE7B32F7F1DF", 45,
                    _ => (Hex("20415C"), Hex("21415C"), Hex("1F7AB8")), true, null,
                    null, null, 45, 30, 35, true, null, null, false, null), revitRules);
            Look("FormalTechnical", "brand-adjacent office palette under Revit: Modern Architecture ink, Natural plants and Graphite-coded logic, Plus-typeface/title-cut discipline, SmoothWireframe shadows and vivid Orange 20 drama, canonical, orthographic-style, 1-1 Hidden Line, native 45-vertex shadow caster",
                "424953", "F5F5F5", "20232C", "20232C", new ViewLook(
                    DisplayStyle.HLR, "20232CF5F5F5", "CFE9E2F5F5F5", 0,
                    _ => SingleColor(White), true, null,
                    null, null, 0, null, null, false, 1, null, false, 3), category =>
                {
                    // Exact category names are checked before CategoryKey, so walls, columns and
                    // framing get Monolith and planting and entourage get Planting whatever their
                    // key would give. Other categories with one of the five listed keys get
                    // Default, and the rest get null.
                    if (category == "Walls" || category == "Columns"
                        || category == "Structural Columns" || category == "Structural Framing")
                        return "Monolith";
                    if (category == "Planting" || category == "Entourage")
                        return "Planting";
                    string key = CategoryKey(category);
                    return key == PresentationCategory.Mass || key == PresentationCategory.Objects
                        || key == PresentationCategory.Glazing || key == PresentationCategory.Structure
                        || key == PresentationCategory.Site
                        ? "Default" : null;
                });
            // Mass, objects and site all map to Paper in this look, instead of Massing and
            // Default.
            Look("FormalTeam", "brand-adjacent office palette overriding canonical Modern Architecture concrete/glass, Natural plants and Graphite-coded categories under Revit, Orange 20 accents, Plus/tabular intent, denser cast shadow, member-blue structural read, vivid colorful model colours",
                "151515", "FFFFFF", "2E3442", "3A70BD", new ViewLook(
                    DisplayStyle.HLR, "2E3442FFFFFF", "3A70BDFFFFFF", 70,
                    _ => SingleColor(White), true, null,
                    null, null, 0, null, null, false, 1, null, true, null), Rules(
                "Paper", "Paper", "Structure", "Glass", "Planting", "Paper"));
        }

        /// <summary>
        /// Guards null because Dictionary.TryGetValue throws on a null key; a null or unknown name
        /// gives null.
        /// </summary>
        internal static ViewLook For(string style)
            => style != null && All.TryGetValue(style, out var look) ? look : null;

        /// <summary>
        /// Concatenates the look's Natural and Glass strings, each falling back to its constant,
        /// and cuts the result into four six-digit chunks, yielding four three-byte arrays. With
        /// both fallbacks the string has 24 digits, so the chunks start at 0, 6, 12 and 18. A
        /// combined string shorter than 24 digits makes Substring throw.
        /// </summary>
        internal static IEnumerable<byte[]> Naturals(string style)
        {
            var hex = (PresentationLooks.For(style)?.Natural ?? NaturalPlanting)
                + (PresentationLooks.For(style)?.Glass ?? SkyGlass);
            for (int i = 0; i < 4; i++)
                yield return Convert.FromHexString(hex.Substring(i * 6, 6));
        }

        /// <summary>
        /// Only plan, section and 3D views receive a look; Write notes and skips any other view.
        /// </summary>
        private static bool Displays(View view) =>
            view is ViewPlan || view is ViewSection || view is View3D;

        internal static string CategoryKey(string category) =>
            PresentationCategory.Key(category);

        /// <summary>
        /// Finds a subcategory of Lines whose name equals the given name, with or without
        /// surrounding angle brackets and ignoring case, and returns its projection graphics style
        /// id. Returns null if the Lines category or the subcategory is missing.
        /// </summary>
        private static ElementId LineStyle(Document doc, string name)
        {
            var lineCategory = Category.GetCategory(doc, BuiltInCategory.OST_Lines);
            if (lineCategory == null) return null;
            return lineCategory.SubCategories.Cast<Category>()
                .FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(c.Name, "<" + name + ">", StringComparison.OrdinalIgnoreCase))
                ?.GetGraphicsStyle(GraphicsStyleType.Projection)?.Id;
        }

        /// <summary>
        /// Parameter groups passed as owners to PresentationSession.Owner; the element it returns
        /// is the one read and written for the settings in that group.
        /// </summary>
        internal static readonly BuiltInParameter[] ModelDisplay =
            { BuiltInParameter.GRAPHIC_DISPLAY_OPTIONS_MODEL, BuiltInParameter.MODEL_GRAPHICS_STYLE };
        internal static readonly BuiltInParameter[] Sketchy =
            { BuiltInParameter.GRAPHIC_DISPLAY_OPTIONS_SKETCHY_LINES };
        internal static readonly BuiltInParameter[] Lighting =
            { BuiltInParameter.GRAPHIC_DISPLAY_OPTIONS_LIGHTING };
        internal static readonly BuiltInParameter[] Depth =
            { BuiltInParameter.GRAPHIC_DISPLAY_OPTIONS_FOG };
        internal static readonly BuiltInParameter[][] AllGroups =
            { ModelDisplay, Sketchy, Lighting, Depth };

        /// <summary>
        /// Used by looks whose color function gives the same color for all three slots.
        /// </summary>
        internal static (Color, Color, Color) SingleColor(Color c) => (c, c, c);

        /// <summary>
        /// Text form of a color, so cut-line colors compare by string equality. A null or invalid
        /// color gives none; otherwise it gives #RRGGBB in uppercase hex, e.g. (255, 0, 16) becomes
        /// #FF0010.
        /// </summary>
        internal static string Hue(Color c) => c == null || !c.IsValid
            ? "none"
            : $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}";

        internal static string Shown<T>(T value) => value?.ToString();

        /// <summary>
        /// Every captured value belongs to the actual OWNED view and is replayed
        /// exactly. Capture/equality failures refuse only that setting.
        /// </summary>
        internal static void Write(View view, ViewLook look, Color[] colors, PresentationRevert receipt, PresentationTrace trace,
            HashSet<(ElementId, string)> done)
        {
            if (!Displays(view))
            { trace.Note(view.Name + ": not displayed (" + view.ViewType + ")"); return; }
            // Display style and smooth edges are written for every displayed view; the later steps
            // depend on optional look values.
            Setting(view, "Display style", ModelDisplay, v => v.DisplayStyle,
                (v, x) => v.DisplayStyle = x, look.Display, receipt, trace, done);
            // Each display-model setter reads the model, changes one property and writes it back,
            // so it works on a fresh copy each time.
            Setting(view, "Smooth edges", ModelDisplay, v => v.GetViewDisplayModel().SmoothEdges,
                (v, x) => { var m = v.GetViewDisplayModel(); m.SmoothEdges = x; v.SetViewDisplayModel(m); },
                look.SmoothEdges, receipt, trace, done);
            // Stays null when no silhouette is requested or when the named line style is missing.
            ElementId silhouette = null;
            if (look.Silhouette != null)
            {
                silhouette = LineStyle(view.Document, look.Silhouette);
                // A missing line style is recorded as kept, and the rest of the look is still
                // written.
                if (silhouette == null)
                {
                    receipt.Kept.Add(view.Name + ": Silhouette Line Style " + look.Silhouette + " absent");
                }
                else Setting(view, "Silhouette Line Style", ModelDisplay,
                    v => v.GetViewDisplayModel().SilhouetteEdgesGStyleId,
                    (v, x) => { var m = v.GetViewDisplayModel(); m.SilhouetteEdgesGStyleId = x; v.SetViewDisplayModel(m); },
                    silhouette, receipt, trace, done);
            }
            if (look.ModelTransparency is int modelTransparency)
                Setting(view, "Transparency low-LOD capacity", ModelDisplay,
                    v => v.GetViewDisplayModel().Transparency,
                    (v, x) => { var m = v.GetViewDisplayModel(); m.Transparency = x; v.SetViewDisplayModel(m); },
                    modelTransparency, receipt, trace, done);
            if (look.HiddenLines) Setting(view, "Hidden line visibility: Visible", ModelDisplay,
                v => v.GetViewDisplayModel().ShowHiddenLines,
                (v, x) => { var m = v.GetViewDisplayModel(); m.ShowHiddenLines = x; v.SetViewDisplayModel(m); },
                ShowHiddenLinesValues.All, receipt, trace, done);
            // The flag is set to false when the look names no silhouette and to true when the
            // named style was found. When a named style is missing, neither the style nor the flag
            // is touched.
            if (look.Silhouette == null || silhouette != null)
                Setting(view, "Silhouette Edges flag", ModelDisplay,
                    v => v.GetViewDisplayModel().EnableSilhouettes,
                    (v, x) => { var m = v.GetViewDisplayModel(); m.EnableSilhouettes = x; v.SetViewDisplayModel(m); },
                    silhouette != null, receipt, trace, done);
            // Sketchy lines are switched on only when the look has a Sketchy value. Jitter and
            // extension are written only then, with extension defaulting to 0.
            Setting(view, "Sketchy lines enabled", Sketchy,
                v => v.GetSketchyLines().EnableSketchyLines,
                (v, x) => { var s = v.GetSketchyLines(); s.EnableSketchyLines = x; v.SetSketchyLines(s); }, look.Sketchy != null, receipt, trace, done);
            if (look.Sketchy is int sketchy) Setting(view, "Sketchy lines jitter", Sketchy,
                v => v.GetSketchyLines().Jitter, (v, x) => { var s = v.GetSketchyLines(); s.Jitter = x; v.SetSketchyLines(s); }, sketchy, receipt, trace, done);
            if (look.Sketchy is int _) Setting(view, "Sketchy lines extension", Sketchy,
                v => v.GetSketchyLines().Extension, (v, x) => { var s = v.GetSketchyLines(); s.Extension = x; v.SetSketchyLines(s); }, look.SketchyExtension ?? 0, receipt, trace, done);
            if (look.Shadow is int shadow) Setting(view, "Cast shadows", Lighting,
                v => v.ShadowIntensity, (v, x) => v.ShadowIntensity = x, shadow, receipt, trace, done);
            if (look.Sunlight is int sunlight) Setting(view, "Sunlight", Lighting,
                v => v.SunlightIntensity, (v, x) => v.SunlightIntensity = x, sunlight, receipt, trace, done);
            // Depth cueing is attempted only when the view supports it, and it is enabled exactly
            // when DepthFade has a value.
            if (view.CanUseDepthCueing())
            {
                Setting(view, "Depth Cueing enabled", Depth,
                    v => v.GetDepthCueing().EnableDepthCueing,
                    (v, x) => { var d = v.GetDepthCueing(); d.EnableDepthCueing = x; v.SetDepthCueing(d); },
                    look.DepthFade != null, receipt, trace, done);
                if (look.DepthFade is int fadeTo) Setting(view, "Depth fade-to percentage", Depth,
                    v => v.GetDepthCueing().FadeTo,
                    (v, x) => { var d = v.GetDepthCueing(); d.FadeTo = x; v.SetDepthCueing(d); }, fadeTo, receipt, trace, done);
            }
            else trace.Note(view.Name + ": depth cueing unavailable");
            // Batting is used as an index into colors, so it must lie within that array's bounds.
            if (look.Batting is int bat)
            {
                var lineCat = view.Document.Settings.Categories[BuiltInCategory.OST_Lines];
                if (lineCat != null)
                {
                    // Trimming angle brackets lets both Cut Lines and <Cut Lines> match.
                    var cut = lineCat.SubCategories.Cast<Category>().FirstOrDefault(c =>
                        c.Name.Trim('<', '>').Equals("Cut Lines", StringComparison.OrdinalIgnoreCase));
                    // This is the last step of Write, so returning here skips no other setting.
                    if (cut == null || !view.IsCategoryOverridable(cut.Id))
                    { trace.Note(view.Name + ": no overridable cut subcategory"); return; }
                    var cutId = cut.Id;
                    // The color is carried as Hue text, so equality and the trace work on strings.
                    // The setter turns none back into the invalid color and otherwise parses the
                    // two-digit pairs after the #, e.g. #FF0010 gives 255, 0, 16.
                    Setting(view, "Cut Lines color (TONE 15)",
                        new[] { BuiltInParameter.LINE_COLOR },
                        v => { using (var o = v.GetCategoryOverrides(cutId)) return Hue(o.ProjectionLineColor); },
                        (v, x) => { using (var o = v.GetCategoryOverrides(cutId)) { o.SetProjectionLineColor(x == "none" ? Color.InvalidColorValue : new Color(Convert.ToByte(x.Substring(1,2),16), Convert.ToByte(x.Substring(3,2),16), Convert.ToByte(x.Substring(5,2),16))); v.SetCategoryOverrides(cutId, o); } },
                        Hue(colors[bat]), receipt, trace, done);
                }
            }
        }

        /// <summary>
        /// The uniform capture/apply/equal/replay helper, shared by every setting.
        /// </summary>
        private static void Setting<T>(Autodesk.Revit.DB.View view, string label,
            Autodesk.Revit.DB.BuiltInParameter[] owners,
            Func<Autodesk.Revit.DB.View, T> get, Action<Autodesk.Revit.DB.View, T> set,
            T next, PresentationRevert receipt, PresentationTrace trace,
            HashSet<(ElementId, string)> done)
        {
            // The owner may be the view itself or a template, as IsTemplate shows. Reads, writes
            // and the receipt all use the owner, so a template edit is captured once for every
            // view that shares it.
            var owner = PresentationSession.Owner(view, owners);
            // One control per owner setting: its state is captured exactly once.
            if (!done.Add((owner.Id, label))) return;
            string name = owner.Name + (owner.IsTemplate ? " (template)" : "") + " - " + label;
            var equal = EqualityComparer<T>.Default;
            T before;
            // A recoverable read failure leaves the setting alone and records it as kept; other
            // exceptions propagate to the caller.
            try { before = get(owner); }
            catch (Exception e) when (PresentationSession.Recoverable(e))
            { receipt.Kept.Add(name + ": not capturable (" + e.Message + ")");
              trace.Note(name + ": " + Shown(next) + " not attempted - " + e.Message); return; }
            // No set and no revert step when the value already matches, so an unchanged setting is
            // never reverted.
            if (equal.Equals(before, next))
            { trace.Note(name + ": " + Shown(next) + " unchanged"); return; }
            try { set(owner, next); }
            catch (Exception e) when (PresentationSession.Recoverable(e))
            { receipt.Kept.Add(name + ": " + Shown(before) + " kept - set failed (" + e.Message + ")");
              trace.Note(name + ": " + Shown(next) + " failed - " + e.Message); return; }
            // Recorded only after a successful set. The delegates look the view up again by
            // UniqueId in the document d they are given later.
            string uid = owner.UniqueId;
            if (owner.IsTemplate) receipt.Templates.Add(owner.Name);
            receipt.ChangedViews.Add(uid);
            receipt.ViewSettings++;
            trace.Note(name + ": " + Shown(before) + " -> " + Shown(next));
            // A captured value is restored exactly; a value edited since is preserved.
            receipt.Add(d => { var v = d.GetElement(uid) as View
                    ?? throw new PresentationRevert.PreserveEdit(name + ": view gone");
                var cur = get(v);
                if (!equal.Equals(cur, next))
                    throw new PresentationRevert.PreserveEdit(name + ": moved (now "
                        + Shown(cur) + ")");
                set(v, before);
            }, d =>
            {
                // Apply check: throws unless the setting still holds the applied value.
                var cur = get(d.GetElement(uid) as View ?? throw new InvalidOperationException(name + ": view gone"));
                if (!equal.Equals(cur, next))
                    throw new InvalidOperationException("Apply check " + name + ": expected fresh application "
                        + Shown(next) + " (found " + Shown(cur) + ")");
            }, d =>
            {
                // Revert check: throws unless the setting is back to the captured value.
                var cur = get(d.GetElement(uid) as View ?? throw new InvalidOperationException(name + ": view gone"));
                if (!equal.Equals(cur, before))
                    throw new InvalidOperationException("Revert check " + name + ": expected identical undo "
                        + Shown(before) + " (found " + Shown(cur) + ")");
            }, name);
        }
    }
}
