/*
 * Defines the schedule studio's columns and reads one row per owned element into them. Fields
 * builds the column list: four fixed Revit columns, then one per shared parameter definition,
 * keyed through Key. Read resolves an element by unique id and keeps it only when its ownership
 * record is attached and belongs to one of the requested runs. It then fills row values under
 * those same keys and adds warnings for mismatched, non-finite or negative values. Read also
 * appends a column to the passed fields list the first time it meets each new extra key, so one
 * list gathers extra columns across rows.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Tortabex.Bim;

namespace Tortabex.ScheduleStudio
{
    static class StudioData
    {
        /// <summary>
        /// The element-id parameter maps to the Pixy element id key; every other definition maps to
        /// its name with the shared prefix cut off, so Prefix followed by Area gives Area. A name
        /// shorter than the prefix makes Substring throw.
        /// </summary>
        public static string Key(BimParamDef p)
            => p == ZalnoNiaParameters.ElementIdParam
            ? ZalnoNiaParameters.PixyElementId
            : p.Name.Substring(ZalnoNiaParameters.Prefix.Length);

        public static List<StudioField> Fields()
        {
            // The fixed columns carry a BuiltInId; category and type use built-in parameter enum
            // names as their parameter name, while element id and unique id use the key itself.
            var fields = new List<StudioField>
            {
                new StudioField { Key = ZalnoNiaParameters.RevitElementId, Header =
                    ZalnoNiaParameters.RevitElementId, ParameterName =
                    ZalnoNiaParameters.RevitElementId,
                    BuiltInId = -1002100L,
                    Dimension = StudioDimension.Integer },
                new StudioField { Key = ZalnoNiaParameters.RevitUniqueId, Header =
                    ZalnoNiaParameters.RevitUniqueId, ParameterName =
                    ZalnoNiaParameters.RevitUniqueId },
                new StudioField { Key = ZalnoNiaParameters.RevitCategory, Header =
                    ZalnoNiaParameters.RevitCategory, ParameterName =
                    Autodesk.Revit.DB.BuiltInParameter.ELEM_CATEGORY_PARAM_MT.ToString(),
                    BuiltInId = -1140362L },
                new StudioField { Key = ZalnoNiaParameters.RevitType, Header =
                    ZalnoNiaParameters.RevitType, ParameterName =
                    Autodesk.Revit.DB.BuiltInParameter.SYMBOL_NAME_PARAM.ToString(),
                    BuiltInId = -1002052L }
            };
            foreach (BimParamDef p in ZalnoNiaParameters.All)
            {
                // Material values are read later as the material's name, so they become Text. Any
                // other kind must share its name with a StudioDimension member, or Enum.Parse
                // throws ArgumentException.
                StudioDimension d = p.Kind == BimParamKind.Material
                    ? StudioDimension.Text
                    : (StudioDimension)Enum.Parse(typeof(StudioDimension), p.Kind.ToString());
                string key = Key(p);
                // Headers split camel case at each lowercase-to-uppercase boundary, so NetArea
                // becomes Net Area. Only the area, length, volume and cost columns allow totals.
                fields.Add(new StudioField
                {
                    Key = key,
                    Header = key == ZalnoNiaParameters.PixyElementId ? "Pixy ID" :
                             Regex.Replace(key, "(?<=[a-z])(?=[A-Z])", " "),
                    ParameterName = p.Name,
                    ParameterGuid = p.Guid,
                    Dimension = d,
                    CanTotal = key == Key(ZalnoNiaParameters.Area)
                        || key == Key(ZalnoNiaParameters.Length)
                        || key == Key(ZalnoNiaParameters.Volume)
                        || key == ZalnoNiaParameters.Cost
                });
            }
            return fields;
        }

        /// <summary>
        /// Returns null when the unique id resolves to no valid element, or when the element has no
        /// ownership record, its record is detached, or its run id is not in runs.
        /// </summary>
        public static StudioRow Read(Autodesk.Revit.DB.Document doc, string uid,
            ISet<string> runs, List<StudioField> fields)
        {
            var e = doc.GetElement(uid);
            if (e == null || !e.IsValidObject) return null;
            PixyOwnershipRecord r = ZalnoNiaStorage.ReadOwn(e);
            if (r == null || r.Detached || !runs.Contains(r.RunId)) return null;
            var row = new StudioRow { ElementId = e.Id.Value, UniqueId = e.UniqueId,
                Tool = r.Tool, RunId = r.RunId };
            // The four fixed columns come from the element itself; the type name falls back to the
            // element's own name when the type id resolves to nothing.
            row.Values[ZalnoNiaParameters.RevitElementId] = row.ElementId;
            row.Values[ZalnoNiaParameters.RevitUniqueId] = row.UniqueId;
            row.Values[ZalnoNiaParameters.RevitCategory] = e.Category?.Name;
            row.Values[ZalnoNiaParameters.RevitType] = doc.GetElement(e.GetTypeId())?.Name ?? e.Name;
            foreach (BimParamDef pd in ZalnoNiaParameters.All)
            {
                Autodesk.Revit.DB.Parameter pm = ZalnoNiaParameters.Get(e, pd);
                object v = null;
                if (pm != null && pm.HasValue)
                {
                    // A value is read only when both its storage type and its data type match the
                    // definition.
                    if (pm.StorageType != pd.Storage
                        || pm.Definition.GetDataType() != pd.Spec)
                    {
                        // The parameter's storage or data type differs
                        // from the definition; its value is not read.
                        row.Warnings.Add(Key(pd) + PixyStudioStrings.TypedExtraInvalid);
                    }
                    else
                    {
                        // Each storage type picks its accessor. An ElementId yields the material's
                        // name, or null when it resolves to a non-material or to nothing, and any
                        // other storage type gives null.
                        v = pm.StorageType == Autodesk.Revit.DB.StorageType.String ? pm.AsString()
                            : pm.StorageType == Autodesk.Revit.DB.StorageType.Integer ? (object)pm.AsInteger()
                            : pm.StorageType == Autodesk.Revit.DB.StorageType.Double ? (object)(double.IsFinite(pm.AsDouble()) ? pm.AsDouble() : (object)null)
                            : pm.StorageType == Autodesk.Revit.DB.StorageType.ElementId ? (object)((Autodesk.Revit.DB.Element)doc.GetElement(pm.AsElementId()) as Autodesk.Revit.DB.Material)?.Name
                            : null;
                        // Only for Double storage does a null here mean a NaN or infinite value
                        // was dropped above.
                        if (pm.StorageType == Autodesk.Revit.DB.StorageType.Double && v == null)
                            row.Warnings.Add(Key(pd) + PixyStudioStrings.NonFiniteValue);
                        string dk = Key(pd);
                        // Negative values in the totalable columns are kept but flagged, so a
                        // Volume of -2.5 is stored and also warned about.
                        if ((dk == Key(ZalnoNiaParameters.Area) || dk == Key(ZalnoNiaParameters.Length)
                            || dk == Key(ZalnoNiaParameters.Volume) || dk == ZalnoNiaParameters.Cost)
                            && v != null && Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture) < 0)
                            row.Warnings.Add(Key(pd) + PixyStudioStrings.NegativeValue);
                    }
                }
                // Every definition gets an entry, which is null when the parameter is missing, has
                // no value, mismatches or was rejected.
                row.Values[Key(pd)] = v;
            }
            // Where the element's own parameter gave null, the tool, role, run and Pixy element id
            // columns fall back to the ownership record's values.
            if (row.Values[ZalnoNiaParameters.PixyTool] == null)
                row.Values[ZalnoNiaParameters.PixyTool] = r.Tool;
            if (row.Values[ZalnoNiaParameters.PixyRole] == null)
                row.Values[ZalnoNiaParameters.PixyRole] = r.Role;
            if (row.Values[ZalnoNiaParameters.PixyRun] == null)
                row.Values[ZalnoNiaParameters.PixyRun] = r.RunId;
            if (row.Values[ZalnoNiaParameters.PixyElementId] == null)
                row.Values[ZalnoNiaParameters.PixyElementId] = r.PixyElementId;
            // Each extra entry from the record becomes a column keyed by the extra key prefix plus
            // the entry's key. The three listed keys are integer columns and all others are text.
            foreach (var kv in ZalnoNiaStorage.DecodeExtra(r.Extra))
            {
                string key = ZalnoNiaParameters.ExtraKeyPrefix + kv.Key;
                bool typed = kv.Key == ZalnoNiaVocabulary.SheetNumber
                          || kv.Key == ZalnoNiaVocabulary.ColoredPinCount
                          || kv.Key == ZalnoNiaVocabulary.TemporalColorCount;
                // The caller's fields list is changed here, once per new key, so later rows and
                // the caller see the added column.
                if (!fields.Exists(f => f.Key == key))
                    fields.Add(new StudioField { Key = key,
                        Header = Regex.Replace(kv.Key, "(?<=[a-z])(?=[A-Z])", " "),
                        ParameterName = ZalnoNiaParameters.FallbackPrefix + kv.Key,
                        Dimension = typed ? StudioDimension.Integer
                            : StudioDimension.Text });
                // Text extras are stored exactly as given.
                if (!typed) { row.Values[key] = kv.Value; continue; }
                // Integer extras are parsed with the invariant culture. A value of 12 or -3 is
                // stored as an int, while 12a adds a damaged-window warning and stores no value
                // for this key.
                if (int.TryParse(kv.Value, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int n))
                    row.Values[key] = n;
                else
                    row.Warnings.Add(kv.Key + PixyStudioStrings.DamagedWindow);
            }
            return row;
        }
    }
}
