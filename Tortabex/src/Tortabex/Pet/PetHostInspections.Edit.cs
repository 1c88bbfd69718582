/*
 * Turns a chat request in a JsonObject into one of three bulk edits on Revit elements: writing
 * sequential numbers or per-room letters into a parameter, switching elements to another type, or
 * colouring elements by type in the active view. Each Plan method checks the request and throws
 * CapabilityBlockedException when it cannot proceed. Otherwise it works out every new value at
 * once and returns a preview string with an EditPlan. The plan's Apply closure finds the elements
 * again by UniqueId in the document it is given, records each change with the undo object before
 * making it, and returns a short result. Elevation, Point and RoomOf supply the sort keys and the
 * room lookups.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Text.Json.Nodes;using Autodesk.Revit.DB;using Autodesk.Revit.DB.Architecture;using PetCompanion.Core.Chat;
namespace Tortabex.Pet;
internal sealed partial class PetHostInspection : ICompanionHostInspection
{
	/// <summary>Numbers the targets level by level in reading order, or letters them per room.</summary>
	private static (string Preview, EditPlan Plan) PlanNumbers (Document doc, Targets t, JsonObject r, bool onlyMissing)
	{
		String name=Str(r[bva.epy.BDs()]);if(name.Length==0)name=t.Category?.Id.Value==(long)BuiltInCategory.OST_Rooms?bva.epy.BSW():bva.epy.BSv();
		// A missing or non-positive step becomes 1. Digits is clamped to 1–6, so 9 gives 6, and
		// when it is absent it is 0, which means no padding.
		String prefix=Str(r[bva.epy.BSw()]);Int32 start=Int(r[bva.epy.BSX()])??1;Int32 step=Int(r[bva.epy.BSx()])is>0?Int(r[bva.epy.BSx()])!.Value:1;Int32 digits=Int(r[bva.epy.BSY()])is{}dg?Math.Clamp(dg,1,6):0;
		String order=Str(r[bva.epy.Bqm()]).ToLowerInvariant();
		// Elements that lack the named parameter are dropped without a message.
		var ordered=t.Elements.Select(x=>(e:x,p:x.LookupParameter(name))).Where(x=>x.p is not null).ToList();
		// A parameter that does not store a string counts as empty, so it is numbered too.
		if(onlyMissing)ordered=ordered.Where(x=>{String v=x.p!.StorageType!=StorageType.String?"":x.p.AsString()??"";return String.IsNullOrWhiteSpace(v);}).ToList();
		if(ordered.Count==0)throw new CapabilityBlockedException(onlyMissing?bva.epy.BSZ()+t.Describe()+bva.epy.BSz()+name+bva.epy.aD():bva.epy.Bpe()+t.Describe()+bva.epy.BSy()+name+bva.epy.BFe());
		var rows=new List<(Element Element,String Value)>();
		// Only when filling gaps are the non-blank values already on the targets reserved,
		// compared without regard to case, so new labels skip them. Otherwise nothing is reserved
		// and duplicates of existing values can be produced.
		HashSet<String> taken=onlyMissing?t.Elements.Select(e=>e.LookupParameter(name)?.AsString())
			.Where(v=>!String.IsNullOrWhiteSpace(v)).ToHashSet(StringComparer.OrdinalIgnoreCase)!:new();
		if(order==bva.epy.Bru()){
			var perRoom=new Dictionary<String,Int32>(StringComparer.OrdinalIgnoreCase);
			// Sorts by level elevation, then Y ascending, then X. Elements with no resolvable room
			// number are skipped.
			foreach(var x in ordered.OrderBy(x=>Elevation(doc,x.e)).ThenBy(x=>Point(x.e)?.Y??0).ThenBy(x=>Point(x.e)?.X??0)){var n=RoomOf(doc,x.e)?.Number;if(String.IsNullOrWhiteSpace(n))continue;
				// A room takes letters from A onward, passing over labels already taken, and once Z is
				// reached every further label ends in Z, so those labels repeat.
				var i=perRoom.TryGetValue(n,out var c)?c:0;String v;do{v=prefix+n+bva.epy.Bt()+(char)('A'+Math.Min(i,25));i++;}while(taken.Contains(v)&&i<26);perRoom[n]=i;taken.Add(v);rows.Add((x.e,v));}
			// Every element lacked a room, so nothing could be lettered.
			if(rows.Count==0)throw new CapabilityBlockedException(bva.epy.BsA()+t.Describe()+bva.epy.Bsa());
		}else{
			Int32 n=start;
			// Sorts by elevation, then Y descending, then X, so each level is read from top to
			// bottom and left to right. An element without a point sorts as 0.
			foreach(var x in ordered.OrderBy(x=>Elevation(doc,x.e)).ThenByDescending(x=>Point(x.e)?.Y??0).ThenBy(x=>Point(x.e)?.X??0)){String v;
				// Each attempt advances n by step, and taken values are skipped. For example, with
				// prefix L, start 1, step 2 and L3 taken, the first element gets L1 and the next
				// gets L5. When digits is above 0, it is appended to bva.epy.aDI() to form the
				// number format.
				do{v=prefix+(digits>0?n.ToString(bva.epy.aDI()+digits.ToString(),System.Globalization.CultureInfo.InvariantCulture):n.ToString(System.Globalization.CultureInfo.InvariantCulture));n+=step;}while(taken.Contains(v));taken.Add(v);rows.Add((x.e,v));}}
		// rows cannot be empty at this point: the numbering branch labels every element in
		// ordered, and the room branch threw if it labelled none.
		String preview=(onlyMissing?bva.epy.Bsb():bva.epy.BsB())+bva.epy.BsC()+name+bva.epy.BSG()+rows.Count+bva.epy.CY()+t.Describe()+(order!=bva.epy.Bru()?bva.epy.Gk()+rows[0].Value+bva.epy.Bsc()+step+bva.epy.BsD():bva.epy.Bsd())+bva.epy.lc()+Sample(rows.Select(x=>x.Value),rows.Count)+(!onlyMissing?bva.epy.BsE():bva.epy.cD());
		// Only UniqueIds and labels are captured, so Apply looks the elements up again in the
		// document it receives.
		var values=rows.Select(x=>(id:x.Element.UniqueId,label:x.Value)).ToList();
		return(preview,new EditPlan{Title=(onlyMissing?bva.epy.BsF():bva.epy.Bse())+name,Apply=(d,undo)=>{
			// Elements that are gone, lack the parameter or are read-only are skipped silently.
			foreach(var v in values){var e=d.GetElement(v.id);var p=e?.LookupParameter(name);if(p is not null&&!p.IsReadOnly){undo.Parameter(e!,p);p.Set(v.label);}}
			// Returns the first planned label even if that element was skipped.
			return values[0].label;}});}

	/// <summary>
	/// An element without a level sorts at elevation 0.
	/// </summary>
	private static Double Elevation (Document doc,Element e) =>doc.GetElement(LevelOf(e))is Level level?level.Elevation:0;
	/// <summary>
	/// Uses the location point, or the midpoint of a location curve at normalised parameter 0.5, or
	/// else the bounding-box centre. Returns null when none of these exist.
	/// </summary>
	private static XYZ? Point (Element e)=>e.Location switch{LocationPoint p=>p.Point,LocationCurve c=>c.Curve.Evaluate(.5,true),_=>e.get_BoundingBox(null) is {} b?(b.Min+b.Max)/2:null};

	private static Room? RoomOf (Document doc,Element e)
	{
		if(e is Room r)return r;
		// The created phase is used, or failing that the last phase. ToRoom is preferred over
		// FromRoom and then Room. Any exception falls through to the point lookup.
		if(e is FamilyInstance fi)try{var phase=doc.GetElement(fi.CreatedPhaseId)as Phase??doc.Phases.Cast<Phase>().LastOrDefault();
			return fi.get_ToRoom(phase)??fi.get_FromRoom(phase)??fi.get_Room(phase);}catch{}
		// The point is raised 0.5 on Z before the room lookup.
		var p=Point(e);return p is null?null:doc.GetRoomAtPoint(p+new XYZ(0,0,.5));
	}

	private static (String Preview,EditPlan Plan) PlanType (Document doc,Targets t,JsonObject r)
	{
		// The category is taken from the first target and is used for every type lookup.
		String wantText=Str(r[bva.epy.BRU()]);var category=t.Elements[0].Category;
		if(Norm(wantText).Length==0)throw new CapabilityBlockedException(bva.epy.Bsf()+category.Name+bva.epy.BsG()+String.Join(bva.epy.Gk(),new FilteredElementCollector(doc).WhereElementIsElementType().OfCategoryId(category.Id).Cast<ElementType>().Select(x=>x.Name).Take(25))+bva.epy.aD());
		var types=new FilteredElementCollector(doc).WhereElementIsElementType().OfCategoryId(category.Id).Cast<ElementType>().ToList();String want=Norm(wantText);
		// First match wins, in this order: an exact family-and-type string, then an exact type
		// name, then a type or family name that starts with the text.
		ElementType? type=types.FirstOrDefault(x=>Norm(x.FamilyName+bva.epy.Gn()+x.Name)==want)??types.FirstOrDefault(x=>Norm(x.Name)==want)??types.FirstOrDefault(x=>Norm(x.Name).StartsWith(want,StringComparison.Ordinal)||Norm(x.FamilyName).StartsWith(want,StringComparison.Ordinal));
		if(type is null)throw new CapabilityBlockedException(bva.epy.Bpe()+category.Name+bva.epy.Bsg()+wantText+bva.epy.BsH()+String.Join(bva.epy.Gk(),types.Take(25).Select(x=>x.Name))+bva.epy.aD());
		// Elements already on the chosen type are left out. If all of them are, the request is
		// blocked.
		var differ=t.Elements.Where(e=>e.GetTypeId()!=type.Id).ToList();
		if(differ.Count==0)throw new CapabilityBlockedException(bva.epy.Bsh()+type.Name+bva.epy.BsI());
		var preview=bva.epy.Bsi()+differ.Count+bva.epy.hZ()+t.Elements.Count+bva.epy.CY()+t.Describe()+bva.epy.BsJ()+type.FamilyName+bva.epy.di()+type.Name+bva.epy.Bsj()+Sample(differ.Select(e=>e.Name),differ.Count);
		var uids=differ.Select(e=>e.UniqueId).ToList();var typeId=type.Id;
		return(preview,new EditPlan{Title=bva.epy.BsK()+differ.Count+bva.epy.Bsk()+type.Name,Size=differ.Count,Apply=(d,u)=>{
			// If the type has been deleted before the plan is applied, nothing changes and the
			// result is null.
			if(d.GetElement(typeId)is not ElementType elementType)return null;
			foreach(var uid in uids){var e=d.GetElement(uid);if(e is null||e.GetTypeId()==typeId)continue;
				u.Type(e);e.ChangeTypeId(typeId);}
			return elementType.FamilyName+bva.epy.Gn()+elementType.Name;}});
	}

	private static (String Preview,EditPlan Plan) PlanColors (Document doc,Targets t,JsonObject r)
	{
		if(doc.ActiveView is not{IsTemplate:false}v||v is ViewSheet||v is ViewSchedule)throw new CapabilityBlockedException(bva.epy.BsL());
		// The name is required but is only used in the preview, the title and the result.
		String name=Str(r[bva.epy.BDs()]);if(name.Length==0)throw new CapabilityBlockedException(bva.epy.Bsl());
		// Targets that are not collected in the active view are dropped.
		var visible=new FilteredElementCollector(doc,v.Id).ToElementIds().ToHashSet();
		// by type, not family: two types of one family are two buckets
		var rows=t.Elements.Where(e=>visible.Contains(e.Id))
			.Select(e=>(element:e,key:e.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM)?.AsValueString()??(doc.GetElement(e.GetTypeId())as ElementType)?.Name??e.LookupParameter(bva.epy.BmK())?.AsString()??bva.epy.Bs1())).ToList();
		if(rows.Count==0)throw new CapabilityBlockedException(bva.epy.Bqc()+t.Describe()+bva.epy.BsM()+v.Name+bva.epy.BFe());
		// Keys are sorted, so colours follow that order and the Palette repeats: with three
		// colours, the fourth key gets the first colour again.
		var keys=rows.Select(x=>x.key).Distinct().OrderBy(k=>k).ToList();
		var colors=keys.Select((k,i)=>(k,Palette[i%Palette.Length])).ToDictionary(x=>x.k,x=>x.Item2);
		var preview=bva.epy.Bsm()+rows.Count+bva.epy.CY()+t.Describe()+bva.epy.BsN()+v.Name+bva.epy.Bsn()+name+bva.epy.BsO()+keys.Count+bva.epy.Bso()+Sample(keys,keys.Count);
		var uids=rows.Select(x=>(id:x.element.UniqueId,key:x.key)).ToList();String viewUid=v.UniqueId;
		return(preview,new EditPlan{Title=bva.epy.BsP()+name+bva.epy.Jl()+v.Name,Apply=(d,undo)=>{
			if(d.GetElement(viewUid)is not View view)return null;
			// If the document has no solid fill pattern, only the colour is set.
			var solid=new FilteredElementCollector(d).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().FirstOrDefault(x=>x.GetFillPattern().IsSolidFill);
			foreach(var u in uids)
			{
				var e=d.GetElement(u.id);if(e is null)continue;var color=colors[u.key];
				var ogs=new OverrideGraphicSettings().SetSurfaceForegroundPatternColor(color);
				if(solid is not null)ogs.SetSurfaceForegroundPatternId(solid.Id);
				// The element's existing override in this view is recorded for undo before it is
				// replaced by ogs.
				undo.Override(view,e);view.SetElementOverrides(e.Id,ogs);
			}
			return name;}});
	}
}
