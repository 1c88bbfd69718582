/*
 * Turns a list of host faces and pattern options into an editable animation capture, in two
 * stages. Snapshot does all model reads first: it resolves each face reference, clones the options
 * per face, queues one generator job per face, gathers the ids of elements the pattern already
 * owns, and reads the material color. It then returns a producer that runs the jobs, merges their
 * units, pieces and presets, adds fade and depth presets, and assembles the scene. Each job yields
 * a PatternFaceAnimation, and a bare built mesh converts into one with a single unit.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Tortabex.Animation;
using Tortabex.Bim;
using Tortabex.PatternLab;

namespace Tortabex;

/// <summary>One face's animation units and presets plus the built pieces.</summary>
internal sealed class PatternFaceAnimation
{
    public List<AnimationUnit> Units = [];
    public List<MotionPreset> Presets = [];
    /// <summary>
    /// When non-empty, the producer uses these arrays as fabrication pieces instead of the units'
    /// mesh positions.
    /// </summary>
    public List<float[]> Built = [];

    /// <summary>A built preview mesh as a still animation: the mesh is its one unit.</summary>
    public static implicit operator PatternFaceAnimation(float[] built)
    {
        var r = new PatternFaceAnimation();
        // Null or short input gives an animation with no units and no pieces, so that job adds
        // nothing to the capture.
        if (built == null || built.Length < 9) return r;
        r.Built.Add(built);
        // The whole mesh becomes one unit, so every motion applied to it moves the mesh as a
        // single piece.
        r.Units.Add(new AnimationUnit
        {
            Mesh = new TriangleMesh(built), OrderKey = 0,
            Supports = AnimationProperties.Translation | AnimationProperties.Rotation
                     | AnimationProperties.Scale | AnimationProperties.Visibility
        });
        return r;
    }
}

/// <summary>Generates an editable animation for the pattern generator.</summary>
internal sealed class PatternAnimation : IStagedAnimationSource, IAnimationSource
{
    /// <summary>
    /// The same id is used for registration, for the interface property and in the scene's source
    /// info, which ties the three together.
    /// </summary>
    public const string ToolId = "pattern-generator";

    private readonly PatternOptions _options;
    /// <summary>
    /// Source fills this with a new list from faces.ToList(), so later edits to the caller's list
    /// do not reach the capture.
    /// </summary>
    private readonly List<(Element host, Reference reference)> _faces;
    private readonly string _label;

    public static void Register() => AnimationRegistry.Register(new AnimationToolRegistration
    {
        ToolId = ToolId,
        DisplayName = Tortabex.WpfStrings.AnimationToolPattern,
        Properties = AnimationProperties.All,
    });

    string IAnimationSource.ToolId => ToolId;
    string IAnimationSource.DisplayName => Tortabex.WpfStrings.AnimationToolPattern;

    private PatternAnimation(PatternOptions options, List<(Element, Reference)> faces, string label)
    {
        _options = options; _faces = faces; _label = label;
    }

    /// <summary>The supported way to drive an editable animation for the pattern generator.</summary>
    public static IAnimationSource Source(PatternOptions baseOptions,
        IList<(Element host, Reference reference)> faces, string patternLabel) =>
        new PatternAnimation(baseOptions, faces.ToList(), patternLabel);

    /// <summary>
    /// Runs both stages back to back on the calling thread.
    /// </summary>
    public AnimationCaptureResult Capture(Document doc, AnimationCaptureLimits limits) =>
        Snapshot(doc, limits)();

    /// <summary>Reads the model in the caller's thread and returns a producer that
    /// builds the capture result from what was read.</summary>
    public Func<AnimationCaptureResult> Snapshot(Document doc, AnimationCaptureLimits limits)
    {
        var gen = new PatternGenerator(doc, new UIDocument(doc));
        var jobs = new List<Func<PatternFaceAnimation>>();
        var existing = new List<long>();   // every identity the capture actually depends on
        int failed = 0;
        double depth = 0.5;

        foreach (var face in _faces)
        {
            var host = face.host;
            Face geomFace;
            try
            {
                // A null host, a reference that does not resolve to a Face, and a lookup that
                // throws are all counted as failed faces.
                geomFace = host?.GetGeometryObjectFromReference(face.reference) as Face;
            }
            catch
            {
                geomFace = null;
            }
            if (geomFace == null) { failed++; continue; }

            // Each face gets its own settings copy; the depth comes straight from it.
            var o = _options.CloneForFace();
            o.Element = host;
            o.WallId = host.Id.ToString();
            // SnapshotAnimation runs now, but the function it returns runs later in the producer.
            // Depth only grows for faces whose job was queued. For example, thicknesses 0.2 and
            // 0.8 give a depth of 0.8, and the 0.5 start acts as a floor.
            try { jobs.Add(gen.SnapshotAnimation(geomFace, o)); depth = Math.Max(depth, o.WallThickness); }
            catch { failed++; continue; }
            // A failed lookup of the owned elements does not drop the face.
            try { existing.AddRange(PatternOutput.Owned(doc, host.UniqueId, PixyIdentity.FaceKey(doc, face.reference), BimTool.Pattern).Select(id => id.Value)); }
            catch { }
        }

        // A model attribute, read in the capture's own thread, so it travels in
        // the producer itself rather than beside it.
        var material = MaterialColor(doc, _options.MaterialId, Tortabex.WpfStrings.AnimationToolPattern);

        // The producer captures these locals rather than the instance.
        var snapshotOptions = _options;
        int faceCount = _faces.Count;
        string label = _label;
        return () =>
        {
            var r = new AnimationCaptureResult();
            // Only read-stage failures are counted here. Jobs that throw inside the producer are
            // skipped without adding to this count.
            if (failed > 0) r.Notes.Add(string.Format(Tortabex.WpfStrings.AnimationFacesSkipped, failed));

            var allUnits = new List<AnimationUnit>();
            var patternPresets = new List<MotionPreset>();

            var pieces = new List<float[]>();
            foreach (var job in jobs)
            {
                PatternFaceAnimation fa;
                try { fa = job(); }
                catch { continue; }
                allUnits.AddRange(fa.Units);
                // Each job contributes either its built meshes or, if it has none, the positions
                // of its units' meshes.
                if (fa.Built.Count > 0)
                    pieces.AddRange(fa.Built);
                else
                    pieces.AddRange(fa.Units.Select(u => u.Mesh.Positions));
                // Presets are de-duplicated by Id, and the first job to supply an Id wins.
                foreach (var p in fa.Presets)
                    if (!patternPresets.Any(x => x.Id == p.Id)) patternPresets.Add(p);
            }
            // The capture fails outright when no job produced any unit, even if some faces were
            // read successfully.
            if (allUnits.Count == 0) throw new InvalidOperationException(Tortabex.WpfStrings.AnimationFacesSkipped);

            var parts = AnimationPartFactory.Build(allUnits, limits, r, "pieces");
            var presets = new List<MotionPreset>(patternPresets);

            bool lab = PatternLabCatalog.IsLab(snapshotOptions.PatternType);
            bool softDepth = DepthStyles.IsSoft(snapshotOptions.DepthStyle);
            // The fade preset appears only for non-lab patterns with a non-soft depth style and
            // fade enabled at a positive intensity.
            if (!lab && !softDepth && snapshotOptions.FadeEnabled && snapshotOptions.FadeIntensity > 0)
                presets.Add(new MotionPreset
                {
                    Id = "state.fade",
                    Label = Tortabex.WpfStrings.AnimationFadeLabel,
                    Property = AnimationProperty.State,
                    Start = 0, End = 1, Min = 0, Max = 1,
                    Unit = Tortabex.WpfStrings.AnimationUnitPercent,
                    DisplayFactor = 100,
                    Easing = Easing.EaseInOut,
                    Stagger = 0.55,
                    ThereAndBack = true,
                    Description = snapshotOptions.CreateHoles ? Tortabex.WpfStrings.AnimationFadeHolesHint : Tortabex.WpfStrings.AnimationFadeHint,
                });

            // The depth preset always appears. With the default depth of 0.5 the shift is 0.75,
            // and with a depth of 0.8 it is 1.2. The preset animates from that negative offset to
            // zero.
            double shift = Math.Max(0.3, depth * 1.5);
            presets.Add(new MotionPreset
            {
                Id = "depth.shift",
                Label = Tortabex.WpfStrings.AnimationDepthLabel,
                Property = AnimationProperty.Translation,
                Start = -shift, End = 0,
                Min = -50, Max = 50,
                Unit = Tortabex.WpfStrings.AnimationUnitUnits,
                Easing = Easing.EaseOut,
                Stagger = 0.6,
                Description = Tortabex.WpfStrings.AnimationDepthHint,
            });

            r.Presets = presets;
            r.FabricationPieces = pieces;
            // The face count in the label is the full input count, including faces that failed.
            // The digest covers only these six settings, and existing carries the owned element
            // ids.
            var source = new AnimationSourceInfo(ToolId,
                $"{label}, {faceCount} faces",
                PixyIdentity.SettingsDigest(snapshotOptions.PatternType, snapshotOptions.Scale, snapshotOptions.Spacing,
                    snapshotOptions.FadeEnabled, snapshotOptions.FadeOrigin, snapshotOptions.FadeIntensity),
                existing);
            // Every part in the scene shares this single material.
            r.Scene = new AnimationScene(source, parts, new[] { material });
            return r;
        };
    }

    /// <summary>Material look for the capture: the material's color when it has a valid
    /// one, otherwise a neutral default.</summary>
    internal static SceneMaterial MaterialColor(Document doc, ElementId id, string name)
    {
        try
        {
            // A null or invalid id gives no color, and so does an element that is not a Material.
            var color = id != null && id != ElementId.InvalidElementId
                ? (doc.GetElement(id) as Material)?.Color
                : null;
            if (color != null && color.IsValid)
                return new SceneMaterial(name, color.Red, color.Green, color.Blue);
        }
        catch { }
        // Any exception, missing color or invalid color ends here, at the fixed default color.
        return new SceneMaterial(name, 196, 186, 168);
    }
}
