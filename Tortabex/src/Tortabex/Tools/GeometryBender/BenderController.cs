/*
 * Runs a geometry bend tool against one Revit document. It turns window requests and parameter
 * changes into picks, previews and model writes. Every Revit API call goes through Api, which
 * queues it onto Revit's context with ToolManager.RunInRevitContext and returns the result as a
 * task. A shared revision counter and one CancellationTokenSource let each Cancel invalidate older
 * work, and async steps compare their captured revision before touching the window or the model.
 * Start copies the recipe, captures source geometry, resolves a path and basis, and runs the
 * solver on the thread pool. It then either shows a preview or writes the result in one
 * transaction, while document events and Dispose end or reset the session.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Tortabex.Animation;
using Tortabex.Bim;
using Tortabex.Preview;

namespace Tortabex.Tools.GeometryBender;

/// <summary>Keeps Revit mutation on the API thread and all solver work cancellable.</summary>
internal sealed class BenderController : IDisposable
{
    private readonly UIApplication _app;
    private readonly Document _doc;
    private readonly BenderWindow _ui;
    /// <summary>
    /// Captured source geometry keyed by element unique id. Only previews read from it, generate
    /// always refills it, and it is emptied whenever sources, basis mode or the model change.
    /// </summary>
    private readonly Dictionary<string,BendSource> _cache=[];
    private BendRecipe _recipe;
    /// <summary>
    /// Null means Start computes the basis automatically from source vertices. A non-null value
    /// comes from a point pick or a loaded recipe while _autoBasis is false.
    /// </summary>
    private BendBasis? _basis;
    /// <summary>
    /// Token source for the current Start run; Cancel cancels it and the next Start disposes and
    /// replaces it.
    /// </summary>
    private CancellationTokenSource? _work;
    /// <summary>
    /// Incremented by every Cancel. Work that captured an older value drops its result even if it
    /// already passed its token checks.
    /// </summary>
    private int _revision;
    /// <summary>
    /// _selecting blocks Start while a pick is open, _writing makes Changed ignore the controller's
    /// own transaction, _generating blocks new runs during a generate, and _overlayVisible lets
    /// ClearOverlay skip a Revit round trip.
    /// </summary>
    private bool _closed,_selecting,_writing,_generating,_overlayVisible;
    /// <summary>
    /// Name of the last step reached; diagnostics include it when a run is cancelled or fails.
    /// </summary>
    private string _stage="startup";
    private bool _autoBasis=true;

    /// <summary>
    /// Attaches to the window callbacks, the Revit application events and the window dispatcher;
    /// Dispose detaches each of them.
    /// </summary>
    internal BenderController(UIApplication app,Document doc,BenderWindow ui)
    {
        _app=app;_doc=doc;_ui=ui;
        _recipe=new BendRecipe{DocumentKey=BendRecipe.Key(doc)};
        _ui.Request=Action;
        _ui.ParametersChanged=()=>Start(generate:false);
        app.Application.DocumentChanged+=Changed;
        app.Application.DocumentClosing+=Closing;
        _ui.Dispatcher.UnhandledException+=DispatcherError;
    }

    /// <summary>
    /// Only writes diagnostics and leaves the exception unhandled. It logs while the controller is
    /// open and either the window is active or the exception text mentions ApplyFonts.
    /// </summary>
    private void DispatcherError(object sender,DispatcherUnhandledExceptionEventArgs e)
    {
        if(!_closed&&(_ui.IsActive||e.Exception.ToString().Contains(nameof(PixyStyles.ApplyFonts),StringComparison.Ordinal)))BendDiagnostics.Write("unhandled dispatcher/"+_stage,e.Exception);
    }
    private void Closing(object? sender,DocumentClosingEventArgs e)
    {if(!_closed&&e.Document.Equals(_doc)){Cancel();_ui.Close();}}
    private void Changed(object? sender,DocumentChangedEventArgs e)
    {
        // _writing filters out the change raised by the controller's own commit, which would
        // otherwise mark a fresh result stale and empty the cache.
        if(_closed||_writing||!e.GetDocument().Equals(_doc))return;
        // Changes that report no added, modified or deleted ids leave cached state alone.
        if(e.GetModifiedElementIds().Count+e.GetDeletedElementIds().Count+e.GetAddedElementIds().Count==0)return;
        Cancel();_cache.Clear();
        // A picked basis survives model edits; only an automatic one is dropped so Start
        // recomputes it.
        if(_autoBasis)_basis=null;
        _ui.Stale();ClearOverlay();_ui.Status("Model changed. Update sources before generating again.",false);
    }
    /// <summary>
    /// Cancelling the token stops cooperative work, and bumping the revision stops continuations
    /// already past their token checks. The new stamp goes to the window, and Busy(_generating)
    /// keeps the busy state on while a generate is still unwinding.
    /// </summary>
    private void Cancel()
    {
        _revision++;_work?.Cancel();
        if(!_closed){_ui.InputStamp=_revision.ToString(CultureInfo.InvariantCulture);_ui.Busy(_generating);}
    }
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting this task from running inline inside the
    /// Revit callback. If the request cannot be queued, the task faults instead of hanging.
    /// </summary>
    private Task<T> Api<T>(Func<UIApplication,T> action)
    {
        var completion=new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if(_closed){completion.TrySetCanceled();return completion.Task;}
        if(!ToolManager.RunInRevitContext(app=>
        {
            try
            {
                // An ExternalEvent from an old document may survive until Revit delivers it in another cache-cleared document. Reject it before touching the stale API object.
                if(_closed)throw new OperationCanceledException();
                // A callback can run after the user switched models, so it checks that the active
                // document is still this one before running the action.
                if(!_doc.IsValidObject||app.ActiveUIDocument?.Document==null||!app.ActiveUIDocument.Document.Equals(_doc))throw new InvalidOperationException("This Geometry Bender panel belongs to a closed Revit model. Close it and start again.");
                completion.TrySetResult(action(app));
            }
            catch(Exception ex){completion.TrySetException(ex);}
        }))completion.TrySetException(new InvalidOperationException("Revit is already running a Pixy action. Try again when it finishes."));
        return completion.Task;
    }

    /// <summary>
    /// async void entry point for window request strings, so every exception must be caught here.
    /// Cases that return skip the status refresh and the live restart, while cases that break, and
    /// unknown strings, reach both.
    /// </summary>
    internal async void Action(string action)
    {
        if(_closed)return;
        try
        {
            switch(action)
            {
                case "clear-path":
                    Cancel();_ui.Stale();ClearOverlay();
                    return;
                case "show-model":
                    Cancel();_ui.Status("Select the model you want to bend, then press Update.",false);
                    return;
                case "clear-scene":
                    Cancel();_ui.ClearScene();ClearOverlay();_ui.Status("Preview cleared.",false);
                    return;
                case "preview":
                    Start(generate:false);
                    return;
                case "generate":
                    Start(generate:true);
                    return;
                case "reset-settings":
                    // Restores default settings with native output preferred and the saved path
                    // off, then restarts a preview only in live mode.
                    Cancel();_ui.Apply(new BendSettings(),true,false);_ui.Stale();ClearOverlay();
                    if(_ui.Live)Start(generate:false);
                    return;
                case "new-run":
                    Cancel();
                    // A new run id and no outputs or storage id mean the next generate is not tied
                    // to the previous result's elements.
                    _recipe.RunId=Guid.NewGuid().ToString();
                    _recipe.Outputs.Clear();
                    _recipe.StorageUniqueId=null;
                    _ui.Status("Started a new run. The next result is written separately and the old one is left unchanged.",false);
                    return;
                case "pick-sources":
                {
                    await Pick(app=>
                    {
                        // PickObjects throws Revit's OperationCanceledException on Escape, which
                        // the Revit-specific catch below reports as a cancelled selection.
                        var refs=app.ActiveUIDocument.Selection.PickObjects(ObjectType.Element,"Select exact model elements/components to bend, then Finish.");
                        SetSources(BendRevitGeometry.Expand(_doc,refs.Select(r=>r.ElementId)));
                    });
                    break;
                }
                case "basis":
                    await Pick(app=>
                    {
                        var selection=app.ActiveUIDocument.Selection;
                        var start=selection.PickPoint("Pick the same first point used to define the model's front side.");
                        var end=selection.PickPoint("Pick the second front-side point. This point pair defines which side is front; it does not affect warping.");
                        // Two points closer than Revit's short curve tolerance would define no
                        // direction, so the pick is rejected before any state changes.
                        if(start.DistanceTo(end)<_app.Application.ShortCurveTolerance)throw new InvalidOperationException("Sides must be separated by more than Revit's short curve tolerance.");
                        _basis=new BendBasis{Start=BendRevitGeometry.V(start),End=BendRevitGeometry.V(end)};
                        // Turning automatic basis off makes Start use this pair directly and makes
                        // Changed keep it across model edits.
                        _autoBasis=false;
                    });
                    break;
                case "picked-auto-sides":
                    // Returns to automatic basis and empties the cache so the next run recaptures
                    // sources and recomputes the basis.
                    Cancel();_autoBasis=true;_basis=null;_cache.Clear();
                    break;
                case "pick-guide":
                    await Pick(app=>
                    {
                        var picks=app.ActiveUIDocument.Selection.PickObjects(ObjectType.Face,"Pick a path. Picking faces captures each exact surface; any other selection keeps the editable backbone.");
                        // Grouping by stable representation turns a face picked twice into one
                        // reference, and each reference keeps the unique id of its first pick's
                        // element.
                        var references=picks.GroupBy(r=>r.ConvertToStableRepresentation(_doc)).Select(g=>new BendPathReference{StableFace=g.Key,UniqueId=_doc.GetElement(g.First()).UniqueId}).ToList();
                        // An empty pick leaves the recipe untouched.
                        if(references.Count==0)return;
                        if(references.Count>200)throw new InvalidOperationException("Pick at most 200 surface references; choose one continuous wall or screen for an exact path.");
                        // Only the first reference is captured here, with the same 48 that Start
                        // passes for previews, to seed a path.
                        var surface=BendSurface.Capture(_doc,references[0],48);
                        _recipe.PathReferences=references;
                        // A compact starting polyline gives immediate, local feedback; settings define the run's segment count.
                        _recipe.Path=surface.Guide.Take(8192).Select(BendRecipe.Point).ToArray();
                    });
                    break;
                case "select-result":
                {
                    Cancel();
                    // Adopts a stored recipe only when every selected result carries the same run
                    // id and this document's key. For example, results from two runs give two
                    // distinct ids and fall through to expanding the selection into sources.
                    var written=await Api<(BendRecipe,List<string>)>(app=>
                    {
                        var ids=app.ActiveUIDocument.Selection.GetElementIds();
                        // Deleted or unresolved ids give null elements, which are skipped before
                        // reading storage.
                        var recipes=ids.Select(_doc.GetElement).Select(e=>e==null?null:BendStorage.Read(e)).Where(r=>r!=null).ToList();
                        string key=BendRecipe.Key(_doc);
                        if(recipes.Count>0&&recipes.Select(r=>r.RunId).Distinct().Count()==1&&recipes[0].DocumentKey==key)return(recipes[0],null);
                        // Mixed source sets and new run results are resolved to their component elements, not duplicated or bent again.
                        return(null,BendRevitGeometry.Expand(_doc,ids));
                    });
                    // Loading a recipe restores its basis mode, clears the cache and pushes its
                    // settings back into the window. Otherwise the expanded ids become a new
                    // source set through SetSources.
                    if(written.Item1!=null){_recipe=written.Item1!;_autoBasis=_recipe.AutoBaseline;_basis=_autoBasis?null:_recipe.Basis;_cache.Clear();_ui.Apply(_recipe.Settings,_recipe.PreferNative,_recipe.UseSavedPath);_ui.Status("Selected Geometry Bender result. Change a control to update it without losing its undo step.",false);}
                    else if(written.Item2.Count>0)SetSources(written.Item2);
                    break;
                }
                case "select-model":
                {
                    Cancel();
                    var recipe=await Api(app=>
                    {
                        // Unlike select-result, any mismatch here throws instead of falling back
                        // to the selected ids as sources.
                        var recipes=app.ActiveUIDocument.Selection.GetElementIds().Select(_doc.GetElement).Select(e=>BendStorage.Read(e)).Where(r=>r!=null).ToList();
                        if(recipes.Count==0)throw new InvalidOperationException("Select the Pixy Bender result first, then choose its source 3D model.");
                        if(recipes.Select(r=>r.RunId).Distinct().Count()!=1)throw new InvalidOperationException("The selected result contains more than one Pixy Bender run. Select one run, then try again.");
                        var found=recipes[0];
                        if(found.DocumentKey!=BendRecipe.Key(_doc))throw new InvalidOperationException("The selected result belongs to a different Revit model.");
                        return found;
                    });
                    // The second Cancel invalidates any run started while the selection callback
                    // was pending, before the loaded recipe replaces the current one.
                    Cancel();_recipe=recipe;_autoBasis=recipe.AutoBaseline;_basis=_autoBasis?null:recipe.Basis;_cache.Clear();_ui.Apply(recipe.Settings,recipe.PreferNative,recipe.UseSavedPath);
                    break;
                }
            }
            UpdateStatus();
            // A live preview restarts only when there is at least one source and a path of two or
            // more points.
            if(_ui.Live&&_recipe.Sources.Count>0&&_recipe.Path?.Length>1)Start(generate:false);
        }
        catch(OperationCanceledException){}
        catch(Autodesk.Revit.Exceptions.OperationCanceledException){if(!_closed)_ui.Status("Selection cancelled.",false);}
        catch(Exception ex){BendDiagnostics.Write("action/"+action,ex);if(!_closed)_ui.Status(ex.Message,true);}
    }
    /// <summary>
    /// Any new source set starts a fresh run: outputs, storage id, cache and picked basis are
    /// dropped. An empty list throws before any state changes.
    /// </summary>
    private void SetSources(List<string> ids)
    {
        if(ids.Count==0)throw new InvalidOperationException("No model geometry was selected.");
        Cancel();
        bool hadResult=_recipe.Outputs.Count>0;
        _recipe.Sources=ids;
        _recipe.Outputs.Clear();
        _recipe.RunId=Guid.NewGuid().ToString();
        _recipe.StorageUniqueId=null;
        _cache.Clear();_basis=null;_autoBasis=true;
        if(hadResult)_ui.Status("Expanded to individual components and started a new work run. The old result was left unchanged.",false);
    }
    /// <summary>
    /// _selecting stops Start and a second pick while Revit waits for input. The window hides so
    /// picks go to Revit, and finally brings it back after success, cancel or error unless the
    /// controller closed.
    /// </summary>
    private async Task Pick(Action<UIApplication> action)
    {
        if(_selecting)throw new InvalidOperationException("Revit is already selecting something. Press Escape first.");
        Cancel();_selecting=true;_ui.Hide();
        try{await Api(app=>{action(app);return true;});}
        finally{_selecting=false;if(!_closed){_ui.Show();_ui.Activate();}}
    }

    private void UpdateStatus()
    {
        // Input is ready with one or more sources and a path of at least two points, the same test
        // the live restart uses.
        _ui.InputReady=_recipe.Sources.Count>0&&_recipe.Path?.Length>1;
        int faces=_recipe.PathReferences.Count(r=>r.StableFace!=null);
        _ui.FaceMode(faces>0);
        int count=_recipe.Sources.Count;
        // For example, one source and three face references show "1 component selected" and "3
        // surface references selected". With no face references, the second text depends on
        // whether a path exists.
        _ui.SelectionStatus(count is 0?"No model selected":$"{count} component{(count==1?"":"s")} selected",faces>0?$"{faces} surface reference{(faces==1?"":"s")} selected":_recipe.Path==null?"Path not ready":"Editable backbone");
        // A changed selection makes any shown preview outdated, so it is marked stale and the
        // overlay is removed.
        _ui.Stale();ClearOverlay();
    }
    private async void Start(bool generate)
    {
        // Returns before cancelling when a generate is running, so parameter-driven previews
        // cannot interrupt a write.
        if(_closed||_selecting||_generating)return;
        Cancel();
        int revision=_revision;
        _generating=generate;
        _work?.Dispose();
        var source=_work=new CancellationTokenSource();var token=source.Token;
        bool reporting=true;
        var timer=Stopwatch.StartNew();
        string id=$"BEND-{revision}-{(generate?"generate":"preview")}";
        // The BIM flag is captured now and compared again just before writing, so a toggle mid-run
        // stops the write.
        bool requestedBim=ZalnoNiaState.Enabled;
        try
        {
            _stage="snapshot";
            _ui.Busy(true);
            _ui.Status(generate?"Computing geometry, then opening one undo step…":"Updating the in-memory preview scene…",false);
            BendDiagnostics.Write($"start {id}/sources={_recipe.Sources.Count}/references={_recipe.Path?.Length??0}");
            if(_recipe.Sources.Count==0||_recipe.Path==null)throw new InvalidOperationException("Pick model geometry, then pick a path with at least two points.");
            // An old worker can still be unwinding while cancellation rolls its transaction back. Never open the next writer beside it.
            if(generate&&!await TransactionGate.Idle("Geometry Bend",token).ConfigureAwait(true))throw new InvalidOperationException("A previous Geometry Bender write is still rolling back. Wait a moment, then generate again.");
            // The run works on a copy. Edits made in the window during the awaits do not affect
            // it, and _recipe is replaced only after a successful write.
            var snapshot=_recipe.Copy();snapshot.Settings=_ui.Settings();snapshot.PreferNative=_ui.PreferNative;
            BendDiagnostics.Write($"{id}/settings={JsonSerializer.Serialize(snapshot.Settings)}");
            snapshot.UseSavedPath=_ui.SavedPath;snapshot.AutoBaseline=_autoBasis;
            // An empty round trip through Revit fails early if another action is queued or the
            // document no longer matches, before any capture work.
            await Api(_=>true);
            var sources=new List<BendSource>();int triangles=0;
            foreach(string uid in snapshot.Sources)
            {
                token.ThrowIfCancellationRequested();
                // Previews reuse cached captures, but generate always captures again and refreshes
                // the cache with what it wrote from.
                if(!generate&&_cache.TryGetValue(uid,out var cached)){sources.Add(cached);}
                else
                {
                    var capture=await Api(app=>BendRevitGeometry.Capture(_doc,uid,150000)).ConfigureAwait(true);
                    token.ThrowIfCancellationRequested();
                    _cache[uid]=capture;sources.Add(capture);
                }
                triangles+=sources[^1].Triangles.Count;
                // The triangle total is cumulative. For example, three sources of 100,000
                // triangles each pass after two sources (200,000) and throw after the third
                // (300,000).
                if(triangles>250_000)throw new InvalidOperationException("Few enough component solids remain for interactive processing. Select one connected solid instead.");
            }

            List<BendSurface> surfaces=new();
            // Face references replace any saved path: each surface is captured and the path is
            // rebuilt from the first surface's guide.
            if(snapshot.PathReferences.Any(r=>r.StableFace!=null))
            {
                snapshot.UseSavedPath=false;
                foreach(var reference in snapshot.PathReferences)
                {
                    token.ThrowIfCancellationRequested();
                    // On generate the segment value is clamped to 48–160, so 200 becomes 160 and
                    // 20 becomes 48; previews always use 48.
                    var surface=await Api(app=>BendSurface.Capture(_doc,reference,generate?Math.Clamp(snapshot.Settings.Segments,48,160):48)).ConfigureAwait(true);
                    surfaces.Add(surface);
                }
                snapshot.Path=surfaces[0].Guide.Take(8192).Select(BendRecipe.Point).ToArray();
            }
            else if(snapshot.PathReferences.Count>0&&!snapshot.UseSavedPath)
            {
                var guide=await Api(app=>BendRevitGeometry.ReadPath(_doc,snapshot.PathReferences)).ConfigureAwait(true);
                snapshot.Path=guide.Select(BendRecipe.Point).ToArray();
            }

            // UpAxis 0 selects X and 1 selects Y; any other value selects Z.
            var up=snapshot.Settings.UpAxis==0?Vec3.UnitX:snapshot.Settings.UpAxis==1?Vec3.UnitY:Vec3.UnitZ;
            // True only when there is at least one reference and every one carries a stable edge.
            bool pickedEdges=snapshot.PathReferences.Count>0&&snapshot.PathReferences.All(reference=>reference.StableEdge!=null);
            string? boundary=snapshot.PathReferences.FirstOrDefault()?.WallBoundary;
            // Wall-base placement needs automatic baseline plus either a wall boundary on the
            // first reference or any reference flagged as an exterior wall base.
            bool wallBase=snapshot.AutoBaseline&&(boundary!=null||snapshot.PathReferences.Any(reference=>reference.ExteriorWallBase));
            BendDiagnostics.Write($"{id}/guide={(pickedEdges?"existing":"automatic")}/boundary={boundary??"none"}");
            // A picked basis is used as is; otherwise it is computed off the UI thread from all
            // source vertices. Either way it is rebuilt with the current up axis.
            var basis=_basis??await Task.Run(()=>BendBasis.Automatic(sources.SelectMany(BendEngine.Vertices),null,up,wallBase),token).ConfigureAwait(true);
            basis=new BendBasis{Start=basis.Start,End=basis.End,Up=up};
            if(wallBase&&!snapshot.Settings.Independent)
            {
                // The lambda captures this local, so the value it reads cannot change while the
                // task runs.
                var sourceBasis=basis;
                basis=await Task.Run(()=>sourceBasis.AtWallBase(sources.SelectMany(BendEngine.Vertices),snapshot.Settings.ReverseSource,snapshot.Settings.ReversePath,boundary==BendBoundaries.Center),token).ConfigureAwait(true);
            }
            snapshot.SetBasis(basis);

            token.ThrowIfCancellationRequested();
            _stage="solver";
            BendDiagnostics.Write($"{id}/solver/triangles={triangles}/span={basis.Length:F4}/elapsedMs={timer.ElapsedMilliseconds}");
            _ui.Status(generate?"Computing geometry, then opening one undo step…":"Updating the in-memory preview scene…",false);
            // Progress posts to the UI context captured here. Updates are dropped once solving
            // ends, the controller closes or a newer revision starts.
            var progress=new Progress<int>(p=>{if(reporting&&!_closed&&revision==_revision)_ui.Busy(true,p);});
            var result=await Task.Run(()=>surfaces.Count>0?BendSurface.Map(surfaces,sources,basis,snapshot.Settings,snapshot.AutoBaseline,generate,token):BendEngine.Compute(sources,basis,snapshot.Path!.Select(BendRecipe.Vector).ToArray(),
                snapshot.Settings,generate,token,progress,wallBase,pickedEdges,boundary==BendBoundaries.Center),token).ConfigureAwait(true);
            reporting=false;
            token.ThrowIfCancellationRequested();
            // A superseded run exits quietly; the finally block still ends the busy state for a
            // generate.
            if(revision!=_revision)return;
            if(generate)
            {
                _stage="model-write";_ui.Status("Opening one undo step…",false);
                var written=await Api(app=>
                {
                    // The queued callback may run after a later Cancel, so the token and revision
                    // are checked again inside Revit's context.
                    token.ThrowIfCancellationRequested();
                    if(revision!=_revision)throw new OperationCanceledException();
                    if(ZalnoNiaState.Enabled!=requestedBim)throw new InvalidOperationException("Turn the BIM parameters checkbox off and on again before writing this result.");
                    // Set before the transaction so the DocumentChanged raised by this commit does
                    // not reset the cache or mark the result stale.
                    _writing=true;
                    try
                    {
                        // The gate is held until the write finishes, so a later generate waits in
                        // TransactionGate.Idle instead of opening a second transaction.
                        using var gate=TransactionGate.Enter("Geometry Bend");
                        using var tx=new Transaction(_doc,"Geometry Bend");
                        if(tx.Start()!=TransactionStatus.Started)throw new InvalidOperationException("Revit would not open a modeling transaction.");
                        // Warnings are deleted and recorded, while any error rolls the whole
                        // transaction back, making Commit return something other than Committed.
                        var failures=new Failures();
                        var options=tx.GetFailureHandlingOptions();
                        options.SetFailuresPreprocessor(failures);
                        options.SetClearAfterRollback(true);
                        tx.SetFailureHandlingOptions(options);
                        // Write the new result, then commit once.
                        var written=BendOutput.Write(_doc,sources,result,snapshot,stage=>_stage=stage);
                        _stage="model-write-commit";
                        // The failure message carries up to three distinct Revit notes.
                        if(tx.Commit()!=TransactionStatus.Committed)throw new InvalidOperationException("Revit did not commit the bend. Other nearby Revit changes may need attention first."+string.Join("; ",failures.Notes.Distinct().Take(3)));
                        if(failures.Notes.Count>0)written.Message+=" Revit reported: "+string.Join("; ",failures.Notes.Distinct().Take(3));
                        // The commit already succeeded, so each follow-up step has its own catch
                        // and only appends its problem to the result message.
                        try{ModelPreview.Clear(app,_ui);_overlayVisible=false;}
                        catch(Exception ex){written.Message+=" Generated solid, but its preview could not be cleared: "+ex.Message;}
                        try{written.Bim?.NotifyIfNeeded();}
                        catch(Exception ex){written.Message+=" BIM metadata notification needs attention: "+ex.Message;}
                        // Keep the new result visible and immediately selectable for another rerun.
                        try{app.ActiveUIDocument.Selection.SetElementIds(written.Outputs.Select(uid=>_doc.GetElement(uid)?.Id).Where(id=>id!=null).ToList()!);}
                        catch(Exception ex){written.Message+=" Generated solid, but selection could not be refreshed: "+ex.Message;}
                        return written;
                    }
                    finally{_writing=false;}
                }).ConfigureAwait(true);
                // The copied recipe becomes current only after commit, and a picked basis is
                // updated to the one actually used.
                _recipe=snapshot;if(!_autoBasis)_basis=basis;
                if(!_closed)_ui.Status(written.Message+(written.Bim?.Report.NeedsAttention==true?" Review BIM metadata below.":""),false);
                if(!_closed)_ui.Succeeded();
            }
            else
            {
                _stage="preview-scene";
                var scene=await Task.Run(()=>BendPreviewScene.Build(result,sources,basis,snapshot.Path!.Select(BendRecipe.Vector).ToArray(),
                    PixyStyles.AccentColor,token,surfaces.Count>0?surfaces.Select(f=>f.Guide).ToArray():null),token).ConfigureAwait(true);
                token.ThrowIfCancellationRequested();
                // Building the scene can take a while, so the revision is checked again before the
                // window shows it.
                if(revision!=_revision)return;
                _ui.ShowScene(scene);
                _stage="revit-preview";
                string view=await Api(app=>
                {
                    if(revision!=_revision)return "";
                    // The overlay is drawn only when enabled and the active view is 3D; otherwise
                    // any old overlay is cleared and a hint is returned.
                    if(_ui.Overlay&&app.ActiveUIDocument.ActiveView is View3D)
                    {
                        ModelPreview.ShowPrepared(app,scene.Overlay,_ui);
                        _overlayVisible=true;
                        return "";
                    }
                    ModelPreview.Clear(app,_ui);
                    _overlayVisible=false;
                    return _ui.Overlay?"Open a 3D view to see the wireframe":"";
                }).ConfigureAwait(true);
                BendDiagnostics.Write($"{id}/previewScene/surfaces={surfaces.Count}/foldWarning={result.FoldWarning??"none"}");
                // A fold warning replaces the ready message.
                if(result.FoldWarning!=null)_ui.Status(result.FoldWarning,false);else _ui.Status("Generate when ready. "+view,false);
            }
            _stage=generate?"complete/generated":"complete/preview";
            BendDiagnostics.Write($"{id}/finished/triangles={result.TriangleCount}/elapsedMs={timer.ElapsedMilliseconds}");
        }
        catch(OperationCanceledException)
        {
            BendDiagnostics.Write($"{id}/cancelled/stage={_stage}/elapsedMs={timer.ElapsedMilliseconds}");
            // Only the current run may report, so a superseded run cannot overwrite a newer
            // status.
            if(!_closed&&revision==_revision)_ui.Status("Action stopped.",false);
        }
        catch(Exception ex)
        {
            BendDiagnostics.Write($"{id}/failed/stage={_stage}/elapsedMs={timer.ElapsedMilliseconds}",ex);
            if(!_closed&&revision==_revision){_ui.Status(ex.Message,true);ClearOverlay();}
        }
        finally
        {
            reporting=false;
            if(generate)_generating=false;
            // A generate always ends its busy state, but a preview does so only if it is still
            // current, so it does not clear a newer run's indicator.
            if(!_closed&&(generate||revision==_revision))_ui.Busy(false);
        }
    }
    private void ClearOverlay()
    {
        if(!_overlayVisible)return;
        // The flag clears only if the request was queued; otherwise it stays set so a later call
        // tries again.
        if(ToolManager.RunInRevitContext(app=>ModelPreview.Clear(app,_ui)))_overlayVisible=false;
    }
    public void Dispose()
    {
        if(_closed)return;
        // Setting _closed first makes queued Api callbacks, event handlers and the dispatcher hook
        // return early. Calling Dispose twice does nothing.
        _closed=true;Cancel();_work?.Dispose();_cache.Clear();
        // Event removal and overlay cleanup run in Revit's context. If that cannot be queued, the
        // handlers stay attached but return early because _closed is set.
        if(!ToolManager.RunInRevitContext(app=>{app.Application.DocumentChanged-=Changed;app.Application.DocumentClosing-=Closing;ModelPreview.Clear(app,_ui);}))
            BendDiagnostics.Write("shutdown/ui-preview-cleanup-unavailable");
        _ui.Dispatcher.UnhandledException-=DispatcherError;
        _ui.Request=null;_ui.ParametersChanged=null;
    }
    /// <summary>
    /// Records the text of every failure. Warnings are deleted so the commit can continue, and any
    /// other severity makes Revit roll back the transaction.
    /// </summary>
    private sealed class Failures:IFailuresPreprocessor
    {
        internal readonly List<string> Notes=[];
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            bool error=false;
            foreach(FailureMessageAccessor failure in accessor.GetFailureMessages())
            {
                Notes.Add(failure.GetDescriptionText());
                if(failure.GetSeverity()==FailureSeverity.Warning)accessor.DeleteWarning(failure);else error=true;
            }
            return error?FailureProcessingResult.ProceedWithRollBack:FailureProcessingResult.Continue;
        }
    }
}
