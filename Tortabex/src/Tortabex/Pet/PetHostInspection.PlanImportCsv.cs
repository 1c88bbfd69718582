// "把 C:/x.csv 导入模型":读 CSV,把每一行按它的名称列对上一个图元,把其它列按同名参数写进去。
// 这里只做计划和回话;真正写入在 EditPlan.Apply 里,走 UndoLog 以便回退。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using PetCompanion.Core.Chat;

namespace Tortabex.Pet;

internal sealed partial class PetHostInspection
{
  /// <summary>
  /// 「把 CSV 导入模型」:按 CSV 的名称列对上模型里的图元,把它们的其它列按 CSV 写进去。
  /// 对不上的行、对不上任何参数的列都在回话里说出来,别静悄悄地漏写。
  /// </summary>
  private static (string Reply, EditPlan Plan) PlanImportCsv(Document doc, JsonObject r)
  {
    // The path comes from the request's csvPath and goes through FindCsv. ReadCsv returns rows as
    // lists of cells, and rows may have different lengths, which is why CellAt and the bounds
    // checks below exist.
    var path = FindCsv(doc, Str(r["csvPath"]));
    var rows = ReadCsv(path);
    // At least two rows are needed: one header row plus one data row. A header-only or empty file
    // is refused here, before any model query runs.
    if (rows.Count < 2) throw new CapabilityBlockedException(Path.GetFileName(path) + " 只有表头、没有内容 —— 手册页二说这种本就不用导。");

    // Returns "" for any cell past the end of a short row, or past the last row. Ragged rows
    // therefore read as blank instead of throwing.
    string CellAt(int row, int col) => row < rows.Count && col < rows[row].Count ? rows[row][col] : "";

    // 先定目标类别:请求里指明的;否则找名字跟文件名一样的明细表;再否则看表头里有没有图纸目录的标记。
    var want = Str(r["category"]);
    var cat = want is { Length: > 0 } ? FindCategory(doc, want) : null;
    var stem = Path.GetFileNameWithoutExtension(path);
    if (cat is null)
    {
      // If several schedules have a name that matches the file name without its extension (after
      // Norm, ignoring case), the first one the collector returns wins.
      var byStem = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().FirstOrDefault(v => string.Equals(Norm(v.Name), Norm(stem), StringComparison.OrdinalIgnoreCase));
      if (byStem is not null) cat = Category.GetCategory(doc, byStem.Definition.CategoryId);
    }
    // Checks every cell in the first six rows against one fixed marker string after Norm. If it
    // appears, the file is treated as a sheet list.
    if (cat is null && rows.Take(6).SelectMany(x => x).Any(h => Norm(h) == "高dm据表数正式参主"))
      cat = Category.GetCategory(doc, BuiltInCategory.OST_Sheets);
    if (cat is null)
      throw new CapabilityBlockedException("这个 CSV(" + Path.GetFileName(path) + ") 既没指明要导进哪一类图元,模型里也找不到一张名称/表头对得上它的明细表 —— 手册页二是这么说的:「告诉我要把这些导进哪一类图元,或在『编辑明细表』里打开要填的那张表」。");

    var targets = new FilteredElementCollector(doc).OfCategoryId(cat.Id).WhereElementIsNotElementType().ToElements()
      .Where(e => !(e is Room rr) || rr.Location is not null).ToList();
    if (targets.Count == 0) throw new CapabilityBlockedException("模型里「" + cat.Name + "」这一类一个图元都没有 —— 没东西可对号。");

    // 表头可能有好几行:逐个试前 1…6 行作表头,挑能一对一对上图元最多的那一种。
    var candidates = string.IsNullOrEmpty(Str(r["nameColumn"])) ? new[] { "正式参主名称", "正式参数名称", "族图参数名称", "参数名称", "名称", "名字", "Name" } : new[] { Str(r["nameColumn"])! };
    // The widest row sets the column count, so header layouts also cover columns that only some
    // rows have.
    var maxCols = rows.Max(x => x.Count);
    var header = (List<string>?)null; List<string>? leafParentOf = null; var body = (List<List<string>>?)null; var keyColumn = -1;
    var hits = -1; Dictionary<string, Element>? byKey = null;
    // headerRow is the number of rows taken as header. The upper bound keeps at least one body
    // row.
    for (var headerRow = 1; headerRow <= Math.Min(6, rows.Count - 1); headerRow++)
    {
      // 多层表头:每列取表头里最靠下的非空格作列名(leaf);它上一行从这一列往左找到的第一个非空格是它的分类(leafParent)。
      var leaf = new List<string>();
      var leafParent = new List<string>();
      for (var c = 0; c < maxCols; c++)
      {
        var own = -1;
        // Walks up from the last header row and keeps the lowest row with a non-empty cell in this
        // column. If the whole column is blank, the leaf is "".
        for (var rr = headerRow - 1; rr >= 0 && own < 0; rr--) if (CellAt(rr, c).Length > 0) own = rr;
        leaf.Add(own >= 0 ? CellAt(own, c) : "");

        var parent = "";
        // rr is a column index here: it scans leftward along the row above the leaf. For example,
        // with row0 "Size","" and row1 "Width","Height", column 1 gets leaf "Height" and parent
        // "Size".
        if (own > 0) for (var rr = c; rr >= 0 && parent.Length == 0; rr--) parent = CellAt(own - 1, rr);
        leafParent.Add(parent);
      }
      foreach (var candidate in candidates)
      {
        var col = leaf.FindIndex(h => string.Equals(Norm(h), Norm(candidate), StringComparison.OrdinalIgnoreCase));
        if (col < 0) continue;
        // Each element's key is the value of its parameter named like the key header, if it has
        // one, otherwise BestName. Elements with an empty key are dropped.
        var groups = targets.GroupBy(e => e.LookupParameter(leaf[col]) is { } kp ? Display(kp, doc) ?? "" : BestName(e), StringComparer.OrdinalIgnoreCase).Where(g => g.Key.Length > 0).ToList();
        if (groups.Count == 0) continue;
        // 每个名只在图元里出现 1 个才是「认得的那一行」——两个同名的图元对不上行。
        var unique = groups.Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Counts body rows whose key cell names exactly one element.
        var hit = rows.Skip(headerRow).Count(x => unique.ContainsKey(col < x.Count ? x[col] : ""));
        // The first candidate that produces groups decides this layout. A layout replaces the best
        // one only when it matches strictly more rows, so a tie keeps the layout with fewer header
        // rows.
        if (hit <= hits) break;
        hits = hit;
        keyColumn = col; byKey = unique; body = rows.Skip(headerRow).ToList(); header = leaf;
        leafParentOf = leafParent;
        break;
      }
    }
    if (keyColumn < 0 || hits <= 0)
      throw new CapabilityBlockedException("这张 CSV 的表头里没有一列的内容能对上模型里的图元 —— 别硬猜用哪一列对号。表头是:「" + string.Join("」「", rows.Take(3).SelectMany(x => x).Where(h => h.Length > 0).Distinct().Take(20)) + "」。");
    var leaf1 = (List<string>)header!;
    var parents = leafParentOf!;

    // 对应上行、又有可写的同名参数、值又不同的,才是「要写进去的一格」。
    var plans = new List<(Element E, string Param, string Was, string Value, string Lookup)>();
    int missing = 0, gone = 0;                                // 对不上 / 名字在模型里不止一个
    var bad = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // CSV 表头里对不上任何参数的列
    var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // 真要写的参数名
    foreach (var rowv in body!)
    {
      var key = keyColumn < rowv.Count ? rowv[keyColumn] : "";
      if (key.Length == 0) continue;                          // 这一行没有名字,不往下硬写
      // A row with no unique match counts as gone if some element's BestName equals the key, and
      // as missing otherwise.
      if (!byKey!.TryGetValue(key, out var el)) { if (targets.Any(x => Norm(BestName(x)) == Norm(key))) gone++; else missing++; continue; }
      for (var c = 0; c < leaf1.Count && c < rowv.Count; c++)
      {
        if (c == keyColumn || leaf1[c].Length == 0 || rowv[c].Length == 0) continue;
        Parameter? prm = null; var ambiguous = false; var lookup = leaf1[c];
        // 优先按「分类.参数」配对,退回单名。
        foreach (var candidateName in parents[c].Length > 0 ? new[] { parents[c] + "." + leaf1[c], leaf1[c] } : new[] { leaf1[c] })
          if ((prm = Writable(el, doc, lookup = candidateName, out ambiguous)) is not null && !ambiguous) break;
        if (prm is null || ambiguous) { bad.Add(leaf1[c]); continue; }
        var now = Display(prm, doc) ?? "";
        // Cells that already hold the CSV value are skipped. Importing the same file twice
        // therefore ends at the no-change error below.
        if (SameValue(now, rowv[c])) continue;
        plans.Add((el, prm.Definition.Name, now.Length > 0 ? now : "(没有)", rowv[c], lookup));
        tried.Add(prm.Definition.Name);
      }
      // The limit is checked after each row, so a plan can pass 5000 by one row's cells before it
      // stops.
      if (plans.Count > 5000) throw new CapabilityBlockedException("一次要动的格子超过 5000 格 —— 这张 CSV 跟模型对得离谱,先停下来说一声(手册页二:「做完之后读检查表:内容给得太少 / 太多 → 说一声」)。");
    }
    // A header that failed on some elements but was written on others is not reported as
    // unmatched.
    bad.ExceptWith(tried);
    if (plans.Count == 0)
      throw new CapabilityBlockedException("「" + Path.GetFileName(path) + "」里没有一格是要改的" + (missing <= 0 ? "" : "(" + missing + " 行在「" + cat.Name + "」里按「" + leaf1[keyColumn] + "」没对上任何图元)") + " —— 要么这张 CSV 是旧的,该重新下载;要么这些值跟模型里已经是同一份了。");
    var reply =
      "我查了「" + Path.GetFileName(path) + "」跟「" + cat.Name + "」的图元,按「" + leaf1[keyColumn] + "」那一列对号,这张 CSV 要动 " + plans.Count + " 格,涉及 " + plans.Select(x => x.E.Id).Distinct().Count() + " 个图元,要写的参数:「" + string.Join("」「", tried) + "」。"
      + Sample(plans.Select(x => BestName(x.E) + "「" + x.Param + "」:" + x.Was + " → " + x.Value), plans.Count)
      + (missing <= 0 ? "" : " " + missing + " 行没对上任何一个图元 —— 没写。")
      + (gone <= 0 ? "" : " " + gone + " 行对应的名字在模型里不止一个图元,也没写。")
      + (bad.Count > 0 ? " CSV 表头里「" + string.Join("」「", bad.Take(8)) + "」跟模型里任何一个可写的参数都对不上,我跳过了这几列。" : "")
      + "我还是没碰任何参数,手册页说「动不了的参数要说不改」。";
    // Only UniqueId, the name the parameter was found by and value are captured, so Apply looks
    // elements up again in whatever document it gets, and finds the parameter the same way the
    // plan did. Elements deleted since planning, and parameters found on the type, are skipped.
    var values = plans.Select(x => (x.E.UniqueId, x.Lookup, x.Value)).ToList();
    return (reply, new EditPlan
    {
      Title = "导入 " + Path.GetFileName(path) + "(" + plans.Count + " 格)",
      Size = plans.Count,
      Apply = (d, tx) =>
      {
        var done = 0;
        foreach (var (id, param, value) in values)
        {
          // The element is looked up by UniqueId in the document passed to Apply.
          var target = d.GetElement(id); if (target is null) continue;
          var prm = Writable(target, d, param, out var onType); if (prm is null || onType) continue;
          // The parameter goes to tx before WriteValue changes it. Only a null result from
          // WriteValue counts as a written cell.
          tx.Parameter(target, prm); if (WriteValue(prm, d, value) is null) done++;
        }
        // The missing count comes from planning, not from this run.
        return "已按 " + Path.GetFileName(path) + " 里「" + leaf1[keyColumn] + "」那一列把 " + done + " 格写进「" + cat.Name + "」;这张 CSV 里没在模型里对上的 " + missing + " 行没动、没建一个新的。";
      },
    });
  }

  // The name a row is matched by: a room's number and name, else the element's own name (its Mark when it has none).
  private static string BestName(Element e)
    => e is Autodesk.Revit.DB.Architecture.Room room ? (room.Number + " " + room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString()).Trim()
      : !string.IsNullOrWhiteSpace(e.Name) ? e.Name : e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "";

  // 0 起的列号转成表格列字母:0 → A、25 → Z、26 → AA。
  private static string Letters(int n)
  {
    // n++ makes the number 1-based so the loop works as bijective base 26. For example, 27 becomes
    // 28: the first step gives 'B' and leaves 1, the next gives 'A', so the result is "AB".
    var s = ""; n++;
    for (; n > 0; n = (n - 1) / 26) s = (char)(65 + (n - 1) % 26) + s;
    return s;
  }
}
