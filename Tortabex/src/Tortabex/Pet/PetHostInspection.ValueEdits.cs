/*
 * Plans bulk parameter edits on a set of target Revit elements: setting a fixed value, writing a
 * formula result, copying one parameter into another, and changing the letter case of text. Each
 * planner reads its arguments from a JSON request, checks every target for a usable writable
 * parameter, throws CapabilityBlockedException when none qualifies, and returns a preview string
 * with an EditPlan. The plan's Apply delegate runs later against a document and log. It finds the
 * elements again by the UniqueIds captured during planning and wraps each write in
 * TrackBefore/TrackAfter, then returns a summary message.
 */
using System.Globalization;
using System.Text.Json.Nodes;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using PetCompanion.Core.Chat;

using Image = System.Drawing.Image;

using Style = System.Windows.Documents.TextElement;

using Visibility = System.Windows.Visibility;
using Window = System.Windows.Window;

namespace Tortabex.Pet;

internal sealed partial class PetHostInspection
{
    /// <summary>
    /// Missing and read-only parameters are counted separately so the refusal can name the right
    /// cause. For example, with 5 targets where 2 lack the parameter and 1 is read-only, 2 pairs
    /// remain and the preview reports 3 skipped.
    /// </summary>
    static (string Preview, EditPlan Plan) PlanSet(Document doc, Targets t, JsonObject r)
    {
        var name = Str(r[P.N]);
        var value = Str(r[P.V]);
        if (name.Length == 0) throw new CapabilityBlockedException(R.U);
        var pairs = new List<(Element E, Parameter P)>();
        int missing = 0, readOnly = 0;
        foreach (var e in t.Elements)
        {
            var p = Writable(e, doc, name, out bool isReadOnly);
            if (p == null) { missing++; continue; }
            if (isReadOnly) { readOnly++; continue; }
            pairs.Add((e, p));
        }
        if (pairs.Count == 0)
        {
            // Any read-only hit picks the read-only message; otherwise the message reports how
            // many targets were checked without finding the parameter.
            var why = readOnly > 0 ? R.V + name + R.W : R.t + t.Elements.Count + R.c + t.Describe() + R.T + name + R.v;
            throw new CapabilityBlockedException(why);
        }
        // The preview shows the definition name of the first matched parameter, not the requested
        // text.
        var preview = R.Y + pairs[0].P.Definition.Name + R.Z + value + R.a + pairs.Count + R.b + t.Elements.Count + R.c + t.Describe() + R.d + Sample(pairs.Select(q => q.E.Name), pairs.Count);
        var skipped = missing + readOnly;
        preview += skipped > 0 ? R.ab + skipped + R.ai : R.g;
        // UniqueIds are kept instead of parameters so that Apply can look elements up in the
        // document it is given.
        var uids = pairs.Select(q => q.E.UniqueId).ToList();
        var plan = new EditPlan
        {
            Title = R.h + name + R.i + pairs.Count + R.j,
            Size = pairs.Count,
            Apply = (doc, log) =>
            {
                var ok = true;
                var rejection = "";
                var now = Restore(doc, uids, name);
                foreach (var x in now)
                {
                    var p = x.p;
                    // The before value prefers the formatted value string, then the raw string; a
                    // parameter with no value is logged as R.k.
                    var old = p.HasValue ? p.AsValueString() ?? p.AsString() ?? "" : R.k;
                    log.TrackBefore(x.e, name, old);
                    if (!TrySetStored(p, value, out var refusal))
                    {
                        ok = false;             // keep applying the remainder — one refusal must not void the rest
                        rejection = refusal;
                    }
                    // If the parameter still has no value after the write, the before value is
                    // logged again as the after value.
                    log.TrackAfter(x.e, name, p.HasValue ? p.AsValueString() ?? p.AsString() ?? "" : old);
                }
                // Names come from the planning-time pairs, at most six distinct ones, whether or
                // not each write succeeded.
                return ok
                    ? R.l + name + R.m + string.Join(R.n, pairs.Select(q => q.E.Name).Distinct().Take(6))
                    : ("" + name + " × " + string.Join(R.n, pairs.Select(q => q.E.Name).Distinct().Take(6)) +
                       ". Revit refused to store it" + (string.IsNullOrWhiteSpace(rejection) ? "" : ": " + rejection));
            }
        };
        return (preview, plan);
    }


    /// <summary>
    /// The expression is parsed once, and a FormatException becomes a blocked capability carrying
    /// the parser message. The formula is then evaluated per element with FormulaValue supplying
    /// its variables. Only elements whose result text differs from the value currently shown are
    /// kept.
    /// </summary>
    static (string Preview, EditPlan Plan) PlanFormula(Document doc, Targets t, JsonObject r)
    {
        var name = Str(r[P.N]);
        var expr = Str(r[P.F]);
        if (name.Length == 0) throw new CapabilityBlockedException(R.o);
        if (expr.Length == 0) throw new CapabilityBlockedException(R.p);
        PetFormula f;
        try { f = new PetFormula(expr); }
        catch (FormatException ex) { throw new CapabilityBlockedException(R.q + ex.Message); }
        var pairs = new List<(Element E, Parameter P, string Shown, object Result)>();
        var errors = new List<string>();
        // Evaluation failures are tracked apart from skipped: a failing element is neither added
        // to pairs nor counted here.
        int skipped = 0;
        foreach (var e in t.Elements)
        {
            var p = Writable(e, doc, name, out bool ro);
            if (p == null || ro) { skipped++; continue; }
            // The current value is rendered in the parameter's own unit — the same label the reply names.
            try { pairs.Add((e, p, Shown(p, doc), f.EvaluateOrTemplate(pn => FormulaValue(e, doc, pn)))); }
            catch (Exception ex) when (ex is FormatException or KeyNotFoundException)
            {
                // Only the first three failures are kept, which keeps the blocked message short.
                if (errors.Count < 3) errors.Add(e.Name + " (" + Id(e) + "): " + ex.Message);
            }
        }
        // When nothing evaluated, the evaluation errors take precedence over the plain not-found
        // message.
        if (pairs.Count == 0) throw new CapabilityBlockedException(errors.Count > 0 ? R.r + string.Join(R.s, errors) : R.t + t.Describe() + R.u + name + R.v);
        // The comparison is textual, between PetFormula.Text of the result and the shown value, so
        // a result that renders identically counts as no change.
        var changed = pairs.Where(x => PetFormula.Text(x.Result) != x.Shown).ToList();
        if (changed.Count == 0) throw new CapabilityBlockedException(R.w + t.Describe() + R.x);
        string preview = R.Y + pairs[0].P.Definition.Name + R.y + expr + R.z + changed.Count + R.b + t.Elements.Count + R.c + t.Describe() + R.d
                       + Sample(changed.Select(x => x.E.Name + R.e + Id(x.E) + R.f + x.Shown + R.aa + PetFormula.Text(x.Result)), changed.Count)
                       + (skipped > 0 ? R.ab + skipped + R.ai : R.g)
                       + (errors.Count > 0 ? R.aj + errors[0] : R.g);
        // Results are fixed at planning time; Apply writes these stored values and does not
        // evaluate the formula again.
        var values = changed.Select(x => (x.E.UniqueId, x.Result)).ToList();
        var plan = new EditPlan
        {
            Title = R.ac + name + R.i + changed.Count + R.j,
            Size = changed.Count,
            Apply = (doc, log) =>
            {
                bool ok = true;                                 // false once any write is refused
                string rejected = "";
                foreach (var (e, v) in values)
                {
                    var el = doc.GetElement(e);
                    var p = el?.LookupParameter(name);
                    // Deleted elements, and elements that have lost the parameter, are skipped
                    // without clearing ok.
                    if (p == null) continue;
                    log.TrackBefore(el!, name, p.HasValue ? p.AsValueString() ?? p.AsString() ?? "" : "");
                    if (!TrySetStored(p, PetFormula.Text(v), out var rejection))
                    {
                        ok = false;
                        rejected = rejection;         // keep the LAST refusal
                    }
                    log.TrackAfter(el!, name, p.HasValue ? p.AsValueString() ?? p.AsString() ?? "" : PetFormula.Text(v));
                }
                // The success count is the planned count, which includes any elements skipped
                // above.
                return ok
                    ? R.ad + name + R.ae + values.Count + R.af
                    : ("" + values.Count + " element(s) rewritten, " + name + " on some others unchanged" + (string.IsNullOrWhiteSpace(rejected) ? "" : " (" + rejected + ")") + ".");
            }
        };
        return (preview, plan);
    }


    /// <summary>
    /// Reserved names are matched through Norm before any parameter lookup, so a parameter whose
    /// name normalises to one of them is never read. "family" gives the type element's name, or the
    /// element's own name if there is no type. The element id is returned as a double so it can
    /// take part in arithmetic.
    /// </summary>
    static object FormulaValue(Element e, Document doc, string name)
    {
        switch (Norm(name))
        {
            case "level":
                return LevelName(e, doc);
            case "family":
                return doc.GetElement(e.GetTypeId())?.Name ?? e.Name;
            case "familyname":
                return (doc.GetElement(e.GetTypeId()) as ElementType)?.FamilyName ?? R.g;
            case "category":
                return e.Category?.Name ?? R.g;
            case "elementid":
                return (double)e.Id.Value;
        }
        var p = FindParameter(e, doc, name);
        // "name" resolves to the element name only when no parameter with that name exists.
        if (p == null)
            return Norm(name) switch { "name" => e.Name, _ => throw new KeyNotFoundException(R.ag + name + R.V) };
        if (!p.HasValue) return R.g;
        if (p.StorageType == StorageType.Double)
        {
            // An area, length, volume or angle in the parameter's own unit rather than Revit's internal feet.
            try { return UnitUtils.ConvertFromInternalUnits(p.AsDouble(), p.GetUnitTypeId()); }
            catch { return p.AsDouble(); }
        }
        // Integers become doubles except yes/no specs, which become booleans; element ids resolve
        // to the referenced element's name, or R.g when invalid or unresolved.
        return p.StorageType switch
        {
            StorageType.String => p.AsString() ?? R.g,
            // A yes/no value is reported as a flag.
            StorageType.Integer when p.Definition.GetDataType() == SpecTypeId.Boolean.YesNo => p.AsInteger() != 0,
            StorageType.Integer => (double)p.AsInteger(),
            StorageType.ElementId => p.AsElementId() is var id && id != ElementId.InvalidElementId ? doc.GetElement(id)?.Name ?? R.g : R.g,
            _ => R.g,
        };
    }


    /// <summary>
    /// The source parameter only needs to exist, but the target must be writable. Apply reads the
    /// source's display text and counts only the writes TrySetStored accepts, so refusal reasons
    /// are dropped.
    /// </summary>
    static (string Preview, EditPlan Plan) PlanCopy(Document doc, Targets t, JsonObject r)
    {
        var from = Str(r[P.S]);
        var to = Str(r[P.N]);
        if (from.Length == 0 || to.Length == 0) throw new CapabilityBlockedException(R.ak);
        var pairs = t.Elements
            .Select(e => (E: e, From: FindParameter(e, doc, from), To: Writable(e, doc, to, out bool ro) is { } w && !ro ? w : null))
            .Where(x => x.From != null && x.To != null)
            .ToList();
        if (pairs.Count == 0) throw new CapabilityBlockedException(R.t + t.Describe() + R.al + from + R.am + to + R.v);
        var preview = R.an + from + R.ao + to + R.a + pairs.Count + R.b + t.Elements.Count + R.c + t.Describe() + R.d
                    + Sample(pairs.Select(x => x.E.Name), pairs.Count);
        var uids = pairs.Select(x => x.E.UniqueId).ToList();
        var plan = new EditPlan
        {
            Title = R.ap + from + R.aq + to,
            Apply = (doc, log) =>
            {
                int copied = 0;
                foreach (var uid in uids)
                {
                    var el = doc.GetElement(uid);
                    if (el == null) continue;
                    var source = FindParameter(el, doc, from);
                    var target = Writable(el, doc, to, out bool ro);
                    if (source == null || target == null || ro) continue;
                    // The formatted value string is copied, so the target receives display text
                    // rather than the raw stored value.
                    var text = source.HasValue ? source.AsValueString() ?? source.AsString() ?? "" : "";
                    log.TrackBefore(el, to, target.HasValue ? target.AsValueString() ?? target.AsString() ?? "" : "");
                    if (TrySetStored(target, text, out _)) copied++;
                    log.TrackAfter(el, to, target.HasValue ? target.AsValueString() ?? target.AsString() ?? "" : "");
                }
                return "Copied " + from + " to " + to + " on " + copied + " element(s).";
            }
        };
        return (preview, plan);
    }


    /// <summary>
    /// Text is lowercased before ToTitleCase because .NET leaves all-uppercase words unchanged,
    /// e.g. "MAIN HALL" becomes "main hall" and then "Main Hall".
    /// </summary>
    static string Cased(string text, string mode)
    {
        if (mode == R.ar) return text.ToUpperInvariant();
        if (mode == R.at) return text.ToLowerInvariant();
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(text.ToLowerInvariant());
    }


    static (string Preview, EditPlan Plan) PlanCase(Document doc, Targets t, JsonObject r)
    {
        var name = Str(r[P.N]);
        var mode = Str(r[P.M]).ToLowerInvariant();
        // An unrecognised mode falls back to R.au, which takes the title-case branch in Cased.
        if (mode != R.ar && mode != R.at && mode != R.au) mode = R.au;
        var pairs = t.Elements
            .Select(e => (E: e, P: Writable(e, doc, name, out bool ro) is { } w && !ro && w.StorageType == StorageType.String ? w : null))
            .Where(x => x.P != null && x.P.AsString() is { Length: > 0 } s && Cased(s, mode) != s)
            .ToList();
        if (pairs.Count == 0) throw new CapabilityBlockedException(R.av + t.Describe() + R.aw + name + R.ax);
        var preview = R.ay + name + R.az + mode + R.ba + pairs.Count + R.c + t.Describe() + R.d
                    + Sample(pairs.Select(x => x.E.Name), pairs.Count);
        var uids = pairs.Select(x => x.E.UniqueId).ToList();
        var plan = new EditPlan
        {
            Title = mode + R.bb + name,
            Apply = (doc, log) =>
            {
                int changed = 0;
                foreach (var uid in uids)
                {
                    var el = doc.GetElement(uid);
                    if (el == null) continue;
                    var p = Writable(el, doc, name, out bool ro);
                    if (p == null || ro || p.StorageType != StorageType.String) continue;
                    var before = p.AsString() ?? "";
                    var after = Cased(before, mode);
                    // The value may have changed since planning, so the change is checked again;
                    // elements needing no change are not logged.
                    if (after == before) continue;
                    log.TrackBefore(el, name, before);
                    if (TrySetStored(p, after, out _)) changed++;
                    log.TrackAfter(el, name, p.AsString() ?? "");
                }
                return mode + " case applied to " + name + " on " + changed + " element(s).";
            }
        };
        return (preview, plan);
    }
}
