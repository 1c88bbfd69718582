/*
 * Turns the image blocks that Prepare produces into Revit elements, all inside one transaction.
 * RunGeneration first derives keys for the host face and the source image, then collects earlier
 * outputs owned under those keys. Each block is created in its own subtransaction, either as a
 * generic-model DirectShape or through Place with a family type, and is then tracked for later
 * replacement and BIM data. After the loop, clipped DirectShapes are repainted, the BIM records or
 * the unscheduled cleanup are finished, and the transaction is committed. RunReport collects
 * counts and the first problem, and its summary is shown whatever the outcome.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Tortabex.Bim;
namespace Tortabex;

public partial class ImageToBlocksWindow : Window
{
   /// <summary>
   /// Holds one SessionId per Document through a weak table, so an entry never keeps its Document
   /// alive.
   /// </summary>
   private static readonly ConditionalWeakTable<Document,SessionId> DocumentSessions=new();
   private bool HasSelectedFace()
   {
      return _selectedFaceReference!=null;
   }
   private bool IsDirectShape()
   {
      return _modeComboBox?.SelectedIndex==2;
   }
   private bool HasUsableWallFamily()
   {
      // The placement item must carry a valid ElementId in its Tag, and a face must be selected;
      // any other Tag counts as unusable.
      return HasSelectedFace()&&_placementMethodCombo?.SelectedItem is ComboBoxItem item&&item.Tag is ElementId id&&id!=ElementId.InvalidElementId;
   }
   private bool DepthFromImageEnabled()
   {
      return _depthFromImageToggle?.IsChecked==true;
   }
   private bool ColorEnabled()
   {
      return _colorToggle?.IsChecked==true;
   }
   private void OnColorToggle()
   {
      // Visibility changes first, so the palette preview and the refreshed preview follow the new
      // toggle state.
      _colorBody.Visibility=_colorToggle.IsChecked==true ?System.Windows.Visibility.Visible:System.Windows.Visibility.Collapsed;
      ShowPalettePreview();
      RequestPreviewRefresh();
   }
   private sealed class SessionId
   {
      /// <summary>
      /// A new random Guid is created for each instance.
      /// </summary>
      internal readonly Guid Id=Guid.NewGuid();
   }
   /// <summary>
   /// One block to create: Color is a palette index, or negative for none, and Material is
   /// InvalidElementId when no paint is planned.
   /// </summary>
   internal sealed record BlockItem(string Slot,List<GeometryObject> Geometry,XYZ Anchor,XYZ Normal,XYZ Tangent,double Depth,int Color,ElementId Material,bool Clipped);
   private sealed class RunReport
   {
      internal readonly Stopwatch Clock=Stopwatch.StartNew();
      /// <summary>
      /// Created stays zero until the outer transaction commits, because RunGeneration only assigns
      /// it after Commit.
      /// </summary>
      internal int Planned,Created,Skipped,Failed,Clipped,Regions,Holes,InvalidContours;
      internal long AnalysisMs;
      internal string Source,FirstProblem,OutcomeDetail;
      internal void Problem(string slot,string reason)
      {
         // Only the first problem is kept for the summary; every problem is still written to the
         // trace.
         if(FirstProblem==null)FirstProblem=slot+": "+reason;
         Trace.TraceWarning(Language.Word("Warning attr1540")+slot+Language.Word("Output attr2310")+reason);
      }
      internal string Summary(string status)
      {
         // Build time is the total elapsed time minus AnalysisMs.
         Trace.TraceInformation(status+": created="+Created+" skipped="+Skipped+" failed="+Failed+" clipped="+Clipped+" source="+Source+" planned="+Planned+" regions="+Regions+" holes="+Holes+" invalidContours="+InvalidContours+" analysisMs="+AnalysisMs+" buildMs="+(Clock.ElapsedMilliseconds-AnalysisMs)+" first="+FirstProblem+" same="+OutcomeDetail);
         // The noun form depends on whether exactly one element was created.
         List<string> notes=new() {Created+Language.Word("Placement attr1542")+(Created==1 ?Language.Word("BBB attr1543"):Language.Word("Place attr1543"))+Language.Word("Place attr1545")};
         if(Clipped>0)notes.Add(Clipped+Language.Word("Place attr1546"));
         if(Skipped>0)notes.Add(Skipped+Language.Word("Manual attr1547"));if(Failed>0)notes.Add(Failed+Language.Word("Place attr1548"));
         string text=status+Language.Word("Element attr1542")+string.Join(Language.Word("Geometry attr1550"),notes)+Language.Word("Manual attr1551");
         // The first problem is appended only when at least one block failed.
         if(Failed>0&&FirstProblem!=null)text+=Language.Word("Geometry attr1552")+FirstProblem;
         return text;
      }
   }
   public void RunGeneration()
   {
      // Returns without any message when a run is already busy or cannot start.
      if(UiReentrance.IsBusy(Language.Word("Output attr1557"))||!UiReentrance.CanStart(Language.Word("Output attr1557")))return;
      using var reentrance=UiReentrance.Begin(Language.Word("Output attr1557"));
      var report=new RunReport();
      string status=Language.Word("Output attr1554");
      try{
         var face=ResolveFace();
         // With no face, the host id is empty.
         string hostUniqueId=face==null?string.Empty:_doc.GetElement(GenFaceRef.ElementId).UniqueId;
         // Without a loaded path, the key is the hex SHA-256 of the original pixels. With a path,
         // it is a digest of the upper-cased path, so paths that differ only in case give the same
         // key.
         string sourceDigest=string.IsNullOrWhiteSpace(_loadedImagePath)?Convert.ToHexString(SHA256.HashData(ImageToBlocksVision.Pixels(_originalImage))):PixyIdentity.SettingsDigest(_loadedImagePath.ToUpperInvariant());
         // With no face, the key is a fixed prefix plus the source digest, so outputs are matched
         // by image instead of by face.
         string faceKey=face==null?Language.Word("Page attr1156")+sourceDigest:BimFaceKey();
         if(string.IsNullOrEmpty(faceKey))throw new InvalidOperationException(Language.Word("Face attr1555"));
         string layoutDigest=BimLayoutDigest(GenThreshold);
         // Earlier outputs are collected into a list before anything new is created, so the new
         // elements cannot appear among them.
         var previousOutputs=PatternOutput.Owned(_doc,hostUniqueId,faceKey,BimTool.ImageToBlocks).ToList();
         var patternOutput=new PatternOutput(_doc,hostUniqueId,faceKey,layoutDigest,null,BimTool.ImageToBlocks);
         using var transaction=new Transaction(_doc,Language.Word("Output attr1557"));
         if(transaction.Start()!=TransactionStatus.Started)throw new InvalidOperationException(Language.Word("Output attr1558"));
         // Failures are cleared after a rollback, and failure handling is forced to be modal.
         transaction.SetFailureHandlingOptions(transaction.GetFailureHandlingOptions().SetClearAfterRollback(true).SetForcedModalHandling(true));
         BeginColorRun();
         using var progress=new ImageBlockProgress(new WindowInteropHelper(this).Handle);
         // No blocks aborts the run, using the first planning problem as the message when there is
         // one.
         var blocks=Prepare(report,face,true,progress);if(blocks.Count==0)throw new InvalidOperationException(report.FirstProblem??Language.Word("Page attr1559"));
         // When earlier outputs exist, any planning failure aborts before they are replaced, so a
         // partial set never replaces them.
         if(previousOutputs.Count>0&&report.Failed>0)throw new InvalidOperationException(Language.Word("Manual attr1560"));
         BeginBim();_bim?.ReplacePrevious(previousOutputs,null);
         var type=FamilyType(face);
         // A footprint is built only for family placement; DirectShapes do not use one.
         var footprint=type==null?null:new FinFaceFootprint(face,0);
         var plannedCutters=new List<(ElementId Created,ElementId Material)>();
         int done=0;
         foreach(var block in blocks)
         {
            progress.Update(Language.Word("Output attr1562"),done++,blocks.Count);
            CheckCancel();
            var candidate=new PatternPiece(block.Geometry,TortabexPart.ImageToBlocks,block.Slot,block.Material,block.Depth,null);
            Element placed;
            // Each block gets its own subtransaction, so a geometry error undoes just that block
            // and leaves the rest of the run intact.
            using(var session=new SubTransaction(_doc))
            {
               if(session.Start()!=TransactionStatus.Started)throw new InvalidOperationException(Language.Word("Generation attr1563"));
               try
               {
                  if(type==null)
                  {
                     var shape=DirectShape.CreateElement(_doc,new ElementId(BuiltInCategory.OST_GenericModel));
                     shape.SetShape(block.Geometry);shape.Name=Language.Word("Send attr1564")+block.Slot;placed=shape;
                  }
                  else placed=Place(block,type,footprint).Item1;
                  if(session.Commit()!=TransactionStatus.Committed)throw new InvalidOperationException(Language.Word("Write attr1565"));
               }
               catch(Exception ex) when(GeometryError(ex))
               {
                  // Rolls back only while the subtransaction is still started; if that rollback
                  // fails, the original exception is rethrown.
                  if(session.GetStatus()==TransactionStatus.Started&&session.RollBack()!=TransactionStatus.RolledBack)throw;
                  report.Failed++;report.Problem(block.Slot,ex.Message);
                  // When replacing earlier outputs, a single failed block aborts the whole run
                  // instead of skipping it.
                  if(previousOutputs.Count>0)throw new InvalidOperationException(Language.Word("Manual attr1560"),ex);
                  continue;
               }
            }
            patternOutput.Track(placed,candidate);
            // Only clipped DirectShapes with a real material are queued for face painting after
            // the loop.
            if(type==null&&block.Material!=ElementId.InvalidElementId&&block.Clipped)plannedCutters.Add((placed.Id,block.Material));
            if(block.Color>=0)
            {
               // Counts are indexed by palette entry; blocks with a negative Color are left out of
               // both the counts and the quantity rows.
               _colorCounts[block.Color]++;
               _quantityRows.Add((block.Slot,placed.UniqueId,block.Color,type==null?null:type.FamilyName+Language.Word("Write attr1569")+type.Name,type==null?block.Depth:null));
            }
            if(_bim!=null)
            {
               var spec=_bim.Add(placed.Id,TortabexPart.ImageToBlocks);
               spec.HostUniqueId=hostUniqueId;
               // The key joins tool, host, face key, part, layout digest and slot, so the same
               // slot in the same layout gives the same key on the next run.
               spec.LogicalKey=PixyIdentity.LogicalKey(BimTool.ImageToBlocks.ToString(),hostUniqueId,faceKey,TortabexPart.ImageToBlocks.ToString(),layoutDigest,block.Slot);
               spec.Variant=type==null?GenMode.ToString():Language.Word("Image attr1570");
               spec.MaterialId=block.Material;
               if(type==null)
               {
                  spec.Depth=block.Depth;
                  spec.TypeName=GenMode==BlockMode.Exact?Language.Word("NewStyle attr1571"):Language.Word("NewStyle attr1572");
                  // Fixed width and height are recorded only when there is no face; with a face,
                  // these dimensions are not written here.
                  if(face==null&&GenMode==BlockMode.Squares){spec.Width=GenBlockSize;spec.Height=GenBlockSize;}
                  if(face==null&&GenMode==BlockMode.Circles){spec.Diameter=GenBlockSize;spec.Radius=GenBlockSize/2;}
               }
               else spec.Ifc=new BimIfcClass(null,null);
               spec.Quantities=type==null?BimQuantityMode.DirectShape:BimQuantityMode.Instance;
               spec.With(Language.Word("Bitmap attr958"),Path.GetFileName(_loadedImagePath)).With(Language.Word("Clip attr1040"),faceKey).With(Language.Word("Image attr957"),sourceDigest)
                  .With(Language.Word("Tile attr1574"),block.Slot).With(Language.Word("Mode attr418"),GenMode).With(Language.Word("Threshold attr1533"),GenThreshold)
                  .With(Language.Word("Color attr1525"),GenMappingMode).With(Language.Word("Cut attr1576"),block.Clipped).With(Language.Word("BBB attr1543"),type?.Name)
                  .With(Language.Word("Color attr508"),block.Color<0?null:ImageColorMap.Hex(GenColorMap.Palette[block.Color]));
            }
         }
         // The created count comes from PatternOutput's tracking, not from the loop counter; zero
         // aborts the run.
         int created=patternOutput.Report.Created;if(created==0)throw new InvalidOperationException(Language.Word("Output attr1577"));
         if(plannedCutters.Count>0)
         {
            // Regenerates so the new shapes have geometry before their faces are read.
            _doc.Regenerate();
            foreach(var plan in plannedCutters)
            {
               CheckCancel();
               var host=_doc.GetElement(plan.Created);
               var geometryOptions=new Options{ComputeReferences=true};
               // Paints each face whose material differs from the planned one; faces that already
               // match are left alone.
               foreach(var solid in host.get_Geometry(geometryOptions).OfType<Solid>())
                  foreach(Face solidFace in solid.Faces)
                     if(!solidFace.MaterialElementId.Equals(plan.Material))_doc.Paint(plan.Created,solidFace,plan.Material);
            }
         }
         if(_bim==null)
         {
            // Without a BIM writer, earlier outputs go through FinishUnscheduled; any it retains
            // are reported as a problem, not as a failure.
            patternOutput.FinishUnscheduled(previousOutputs);
            if(patternOutput.Report.RetainedOutputs>0)report.Problem(Language.Word("Output attr1578"),patternOutput.Report.RetainedOutputs+Language.Word("Retry attr1579"));
         }
         else
         {
            var written=_bim.Commit();
            // Any BIM write failure, or a written count different from the created count, throws
            // before Commit, so nothing is kept.
            if(written.Failed>0||written.Written!=created)throw new InvalidOperationException(Language.Word("Write attr1580"));
         }
         progress.Update(Language.Word("Write attr1581"),blocks.Count,blocks.Count);CheckCancel();
         if(transaction.Commit()!=TransactionStatus.Committed)throw new InvalidOperationException(Language.Word("Write attr1582"));
         // The status becomes partial when any block failed or was skipped.
         report.Created=created;status=report.Failed+report.Skipped>0?Language.Word("Use attr1583"):Language.Word("Complete attr1190");
         UiReentrance.End(Language.Word("Output attr1557"));EndColorRun();
         _bim?.NotifyIfNeeded();
      }
      catch(Exception ex) when(ex is OperationCanceledException or Autodesk.Revit.Exceptions.OperationCanceledException)
      {
         // Both .NET and Revit cancellations end here; since Commit was not reached, the
         // transaction is not committed.
         status=Language.Word("Message attr1584");
      }
      catch(Exception ex)
      {
         // Created is set only after a successful commit, so the state reflects whether that
         // commit had already happened.
         string state=report.Created>0?Language.Word("Tiles attr1585"):Language.Word("Output attr465");
         // OutcomeDetail is filled only when an earlier problem exists, so the summary keeps both
         // that problem and this exception.
         if(report.FirstProblem!=null)report.OutcomeDetail=state+Language.Word("Split attr1591")+ex.Message;
         report.Problem(state,ex.Message);
      }
      finally
      {
         // The BIM writer is cleared on every exit path.
         _bim=null;
         string summary=report.Summary(status);
         SetPreviewStatus(summary);
         if(_statsText!=null)_statsText.Text=summary;
         Trace.TraceInformation(summary);
      }
   }
}
