/*
 * Collects the parameter fields that elements of one Revit document can be filtered on, reads each
 * element's value for a chosen field, and lists the units a numeric field can be entered in. The
 * constructor fixes a document key and the project-bound parameter ids, then Discover fills Fields
 * with one SelectionField per distinct key. Choices labels and orders those fields. Read
 * re-describes the parameter it finds and returns a value only when the key still matches. Family
 * and parameter identities are cached per id for the life of the instance.
 */
namespace Tortabex;

using Autodesk.Revit.DB;

internal sealed class SelectionFilterData
{
    private readonly Document doc;
    private readonly string docKey;
    /// <summary>
    /// Ids of internal definitions bound through ParameterBindings; filled only for project
    /// documents, so in a family document it stays empty.
    /// </summary>
    private readonly HashSet<long> project = [];
    /// <summary>
    /// Caches per parameter id the ParameterElement's UniqueId, or the id as invariant text when no
    /// ParameterElement is found.
    /// </summary>
    private readonly Dictionary<long, string> definitionKeys = [];
    /// <summary>
    /// Caches per type id the owning family's UniqueId, or an empty string when the type is not a
    /// FamilySymbol.
    /// </summary>
    private readonly Dictionary<long, string> families = [];

    /// <summary>
    /// Keyed by SelectionField.Key; the Name and Category fields are registered by the constructor
    /// before any discovery.
    /// </summary>
    internal readonly Dictionary<string, SelectionField> Fields = [];
    internal readonly HashSet<long> SeenTypes = [];

    internal SelectionFilterData( Document doc )
    {
        this.doc = doc;
        // Family documents use the owning family's UniqueId and projects the project information's
        // UniqueId; if either is null the creation GUID in "D" format is used, so the key is never
        // empty.
        docKey = ( doc.IsFamilyDocument ? doc.OwnerFamily?.UniqueId
            : doc.ProjectInformation?.UniqueId ) ?? doc.CreationGUID.ToString( @"D" );
        if( !doc.IsFamilyDocument )
        {
            using var iterator = doc.ParameterBindings.ForwardIterator();
            while( iterator.MoveNext() )
            {
                // Only InternalDefinition keys are kept; Describe matches their id values to
                // decide the Project scope.
                if( iterator.Key is InternalDefinition d ) project.Add( d.Id.Value );
            }
        }

        Fields.Add( SelectionField.NameField.Key, SelectionField.NameField );
        Fields.Add( SelectionField.CategoryField.Key, SelectionField.CategoryField );
    }

    private string Family( Element element )
    {
        // In a family document every element maps to the document key, so non-project parameters
        // there are always family-scoped.
        if( doc.IsFamilyDocument ) return docKey;
        // Types use their own id and instances their type id; lookups that find no FamilySymbol
        // are cached as an empty string.
        var typeId = element is ElementType ? element.Id : element.GetTypeId();
        if( !families.TryGetValue( typeId.Value, out var family ) )
            families[ typeId.Value ] = family =
                (element as FamilySymbol ?? doc.GetElement( typeId ) as FamilySymbol)?.Family.UniqueId
                ?? string.Empty;
        return family;
    }

    private SelectionField Describe( Element owner, Parameter p, bool onType )
    {
        var definition = p.Definition;
        // A missing definition or a None storage yields null, which Discover and Read treat as no
        // field.
        if( definition is null || p.StorageType == StorageType.None ) return null;
        var kind = p.StorageType switch
        {
            StorageType.Integer => FilterKind.Integer,
            StorageType.Double => FilterKind.Number,
            StorageType.ElementId => FilterKind.Reference,
            _ => FilterKind.Text,
        };
        var id = p.Id.Value;
        var guid = p.IsShared ? p.GUID : Guid.Empty;
        var owningFamily = string.Empty;

        string scope, stable;
        // Identity precedence is shared GUID, then a negative id as built-in, then a
        // document-local parameter qualified by the document key and owning family.
        if( guid != Guid.Empty )
        {
            scope = ParameterFilter.Shared;
            stable = guid.ToString( @"D" );
        }
        else if( id < 0 )
        {
            scope = ParameterFilter.BuiltIn;
            stable = id.ToString( System.Globalization.CultureInfo.InvariantCulture );
        }
        else
        {
            if( !definitionKeys.TryGetValue( id, out var identity ) )
                definitionKeys[ id ] = identity =
                    ( doc.GetElement( p.Id ) as ParameterElement )?.UniqueId ??
                    id.ToString( System.Globalization.CultureInfo.InvariantCulture );
            // For a non-shared id bound as a project parameter, scope is Project and no family is
            // recorded. Otherwise an owner whose type is a FamilySymbol gives FamilyScoped with
            // that family's UniqueId, and any other owner gives Global.
            owningFamily = project.Contains( id ) ? string.Empty : Family( owner );
            scope = project.Contains( id ) ? ParameterFilter.Project
                : owningFamily.Length == 0 ? ParameterFilter.Global : ParameterFilter.FamilyScoped;
            stable = docKey + "|" + owningFamily + "|" + identity;
        }

        var spec = definition.GetDataType()?.TypeId ?? string.Empty;
        // For example, a built-in parameter with id -5 read on an instance with double storage
        // gives the BuiltIn scope, "-5", "Instance", "Number" and the spec id, joined with "|".
        var key = scope + "|" + stable + "|" + ( onType ? nameof( BindingKind.Type ) : nameof( BindingKind.Instance ) )
            + "|" + kind + "|" + spec;
        // Returns the already registered instance for a known key, so describing the same
        // parameter again creates no duplicate.
        return Fields.TryGetValue( key, out var field ) ? field
            : new SelectionField( key, definition.Name, scope, onType, kind, id, guid, spec, owningFamily );
    }

    internal void Discover( Element element, bool onType, Action<string> skipped )
    {
        foreach( Parameter p in element.Parameters )
        {
            try
            {
                // Parameters reported by another element are skipped, so only the element's own
                // parameters become fields.
                if( p.Element?.Id != element.Id ) continue;
                var field = Describe( element, p, onType );
                // TryAdd keeps the first field seen for a key.
                if( field is not null ) Fields.TryAdd( field.Key, field );
            }
            catch( Exception ex ) when( ReadFailure( ex ) )
            {
                // Only the read failures matched by ReadFailure are reported and skipped; any
                // other exception propagates out of the loop.
                skipped( "Parameter could not be read: " + ex.Message );
            }
        }
    }

    /// <summary>
    /// Matches both the Revit and the .NET variants of the two exception types.
    /// </summary>
    internal static bool ReadFailure( Exception ex ) =>
        ex is Autodesk.Revit.Exceptions.InvalidOperationException or Autodesk.Revit.Exceptions.ArgumentException
            or InvalidOperationException or ArgumentException;

    internal IReadOnlyList<SelectionField> Choices()
    {
        // Fields with an empty Source keep their existing labels. Grouping by name, binding and
        // source finds fields that would otherwise show the same label.
        var seen = Fields.Values.Where( f => f.Source.Length != 0 ).GroupBy( f => ( f.Name, f.OnType, f.Source ) );
        foreach( var group in seen )
        {
            foreach( var f in group )
            {
                var instance = f.OnType ? "Type" : "Instance";
                // A suffix is added only when a group has two or more fields: the shared GUID, or
                // else the id followed by a "family" line when the field has an owner.
                var stable = group.Count() <= 1 ? string.Empty : " " + ( f.Shared != Guid.Empty
                    ? f.Shared.ToString()
                    : f.Id + ( f.Owner.Length == 0 ? "" : "\nfamily " + f.Owner ) );
                f.Label = f.Name + " " + instance + "  — " + f.Source + stable;
                // The Option text adds the field's Fingerprint on a second line under the label.
                f.Option = f.Label + "\n" + f.Fingerprint;
            }
        }

        SelectionField.NameField.Option = SelectionField.NameField.Name;
        SelectionField.CategoryField.Option = SelectionField.CategoryField.Name;
        // The Name field sorts first, other fields with an empty Source second, and all others
        // after them, each group ordered by label ignoring case in the current culture.
        return Fields.Values
            .OrderBy( f => f.Source.Length == 0 ? f == SelectionField.NameField ? 0 : 1 : 2 )
            .ThenBy( f => f.Label, StringComparer.CurrentCultureIgnoreCase )
            .ToList();
    }

    /// <summary>
    /// True for non-type elements that have a category other than Materials or Project Information.
    /// </summary>
    internal static bool InProjectScope( Element e ) =>
        !( e is ElementType ) && e.Category is not null
        && e.Category.Id.Value != (long)BuiltInCategory.OST_Materials
        && e.Category.Id.Value != (long)BuiltInCategory.OST_ProjectInformation;

    internal ( FilterValue, string )? Read( Element owner, SelectionField field )
    {
        if( field == SelectionField.NameField || field == SelectionField.CategoryField )
        {
            var text = field == SelectionField.NameField ? owner.Name : owner.Category?.Name;
            // Empty or null text becomes the Blank value shown as "(blank)".
            return string.IsNullOrEmpty( text ) ? (FilterValue.Blank, "(blank)" ) : (new FilterValue( text, false ), text );
        }

        // A family-scoped field applies only to elements whose type belongs to that same family;
        // any other element gets null.
        if( field.Owner.Length > 0 && Family( owner ) != field.Owner ) return null;
        var p = field.Shared != Guid.Empty ? owner.get_Parameter( field.Shared )
            : field.Id < 0 ? owner.get_Parameter( (BuiltInParameter) field.Id )
            : doc.GetElement( new ElementId( field.Id ) ) is ParameterElement e
                ? owner.get_Parameter( e.GetDefinition() )
                : null;
        // When the definition lookup finds nothing, a document-local field falls back to scanning
        // the element's parameters by id.
        if( p is null && field.Id >= 0 && field.Shared == Guid.Empty )
        {
            p = owner.Parameters.Cast<Parameter>().FirstOrDefault( candidate => candidate.Id.Value == field.Id );
        }

        // Re-describing the parameter must give the field's exact key, so a same-id parameter that
        // differs in scope, binding, storage or spec is rejected.
        if( p is null || p.Element?.Id != owner.Id || Describe( owner, p, field.OnType )?.Key != field.Key )
        {
            return null;
        }

        if( !p.HasValue )
        {
            // A valueless shared parameter that is absent from the element's own parameter set
            // returns null rather than Blank.
            return p.IsShared && !owner.Parameters.Cast<Parameter>().Any( actual => actual.Id == p.Id )
                ? null
                : (FilterValue.Blank, "(blank)" );
        }

        switch( field.Kind )
        {
        case FilterKind.Text:
        {
            var text = p.AsString();
            return string.IsNullOrEmpty( text ) ? (FilterValue.Blank, "(blank)" )
                : (new FilterValue( text, false ), text );
        }
        case FilterKind.Reference:
        {
            var id = p.AsElementId();
            if( id == ElementId.InvalidElementId ) return ( FilterValue.Blank, "(none)" );
            // Non-negative ids resolve to the target element's name, while negative ids use
            // Revit's formatted value. The display is "name (id)", or the bare id when no name is
            // found.
            var target = id.Value >= 0 ? doc.GetElement( id )?.Name : p.AsValueString();
            var display = !string.IsNullOrEmpty( target ) ? $"{target} ({id.Value})" : id.ToString();
            return ( FilterValue.Integer( id.Value ), display );
        }
        case FilterKind.Integer:
        {
            var value = p.AsInteger();
            // Revit's formatted string is preferred, and the raw integer is shown only when that
            // string is null.
            return ( FilterValue.Integer( value ),
                p.AsValueString() ?? value.ToString( System.Globalization.CultureInfo.CurrentCulture ) );
        }
        default:
        {
            var value = p.AsDouble();
            // The round-trip format keeps every digit when no formatted string is available.
            return ( FilterValue.Number( value ),
                p.AsValueString() ?? value.ToString( "R", System.Globalization.CultureInfo.CurrentCulture ) );
        }
        }
    }

    internal ( List<FilterUnit>, FilterUnit ) Units( SelectionField field, Action<string> skipped )
    {
        var result = new List<FilterUnit>();
        // Units apply only to Number fields with a recorded spec; in every other case the result
        // is an empty list and a null displayed unit.
        if( field.Kind != FilterKind.Number || field.Spec.Length == 0 )
            return ( result, null );
        var spec = new ForgeTypeId( field.Spec );
        if( spec == SpecTypeId.Number || !UnitUtils.IsMeasurableSpec( spec ) )
            return ( result, null );
        using var units = doc.GetUnits();
        using var format = units.GetFormatOptions( spec );
        // The document's display unit for this spec decides which accepted unit is returned as the
        // displayed one.
        var displayed = format.GetUnitTypeId();
        FilterUnit displayedUnit = null;
        foreach( var unitId in UnitUtils.GetValidUnits( spec ) )
        {
            try
            {
                var names = new List<string> { LabelUtils.GetLabelForUnit( unitId ) };
                // Takes the text after the last ':' and before the first '-', so
                // "autodesk.unit.unit:millimeters-1.0.1" gives "millimeters" and then
                // "LABEL_MILLIMETERS".
                var native = unitId.TypeId.Split( ':' )[ ^1 ].Split( '-' )[ 0 ] switch
                {
                    "autoCAMillimeters" => "LABEL_AUTO_CAM_MILLIMETERS",
                    "autoCMillimeters" => "LABEL_AUTO_CM_MILLIMETERS",
                    "autoFString" => "LABEL_AUTO_F_STRING",
                    "autoFractionalFoot" => "LABEL_AUTO_FRACT_FOOT",
                    "autoFractionalFootPlusMeters" => "LABEL_AUTO_FRACT_FOOT_PLUS_METERS",
                    "autoFractionalInch" => "LABEL_AUTO_FRACT_INCH",
                    "autoMeters" => "LABEL_AUTO_METERS",
                    "autoMillimeters" => "LABEL_AUTO_MILLIMETERS",
                    "autoPlusMeters" => "LABEL_AUTO_PLUS_METERS",
                    "cubicFoot" => "LABEL_CUBIC_FOOT",
                    "dB" => "LABEL_DB_A",
                    "decimalDegrees" => "LABEL_DECIMAL_DEGREES",
                    "decimalFoot" => "LABEL_DECIMAL_FOOT",
                    "fahrenheit" => "LABEL_FAHRENHEIT",
                    "feetFractionalInches" => "LABEL_FEET_FRACTIONAL_INCH",
                    "feetFractionalInchesMixed" => "LABEL_FEET_FRACTIONAL_INCH_MIXED",
                    "footToFractionalInch" => "LABEL_FOOT_TO_FRACT_INCH",
                    "footToFractionalInchPlusMeters" => "LABEL_FOOT_TO_FRACT_INCH_PLUS_METERS",
                    "metersToDecimetersPlusMeters" => "LABEL_METERS_TO_DECIMETERS_PLUS_METERS",
                    "metersToDecimetersPlusMillimeters" => "LABEL_METERS_TO_DECIMETERS_PLUS_MILLIMETERS",
                    "millimeters" => "LABEL_MILLIMETERS",
                    "radians" => "LABEL_RADIANS",
                    "squareFoot" => "LABEL_SQUARE_FOOT",
                    "STRING" => "STRING_OPTION",
                    "US_STATUTE_MILE" => "US_STATUTE_MILE",
                    _ => null
                };
                if( native is not null )
                {
                    names.Add( native );
                    // Adds alias spellings, so "LABEL_DECIMAL_FOOT" also yields "DECIMAL FOOT" and
                    // "DECIMALFOOT".
                    names.Add( native.Replace( "LABEL_", "" ).Replace( "_", " " ) );
                    names.Add( native.Replace( "LABEL_", "" ).Replace( "_", "" ) );
                }
                if( native == "LABEL_AUTO_METERS" ) names.Add( "ADSK_UNIT_AUTO_METER" );
                if( native == "LABEL_FAHRENHEIT" ) names.Add( "ADSK_UNIT_F" );
                if( native == "US_STATUTE_MILE" ) names.Add( "US_STATUTE_MILES" );
                foreach( var symbol in FormatOptions.GetValidSymbols( unitId ) )
                {
                    if( !string.IsNullOrEmpty( symbol.TypeId ) )
                        names.Add( LabelUtils.GetLabelForSymbol( symbol ) );
                }
                // Each unit is modelled as internal = zero + slope × value. An offset unit still
                // passes, because the value 2 must land at zero plus two slopes within a relative
                // 1e-9.
                var zero = UnitUtils.ConvertToInternalUnits( 0d, unitId );
                var slope = UnitUtils.ConvertToInternalUnits( 1d, unitId ) - zero;
                if( !double.IsFinite( slope ) || slope <= 0 ||
                    Math.Abs( UnitUtils.ConvertToInternalUnits( 2d, unitId ) - zero - 2 * slope ) >
                        Math.Abs( slope ) * 1e-9 )
                {
                    skipped( "Unit is not linear, so its exact value cannot be read: " + names[ 0 ] );
                    continue;
                }

                // The native label, when known, names the unit; otherwise the display label does.
                // Duplicate aliases are removed.
                var description = new FilterUnit( native ?? names[ 0 ], zero, slope, [ ..names.Distinct() ] );
                result.Add( description );
                if( unitId == displayed ) displayedUnit = description;
            }
            catch( Exception ex ) when( ReadFailure( ex ) )
            {
                skipped( "Unit could not be read: " + unitId.TypeId + ": " + ex.Message );
            }
        }

        // When the displayed unit was not accepted, a fallback named by ParameterFilter.Project is
        // returned with a NaN slope.
        return ( result, displayedUnit ?? new FilterUnit( ParameterFilter.Project, 0, double.NaN, [] ) );
    }
}
