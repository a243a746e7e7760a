/*
 * Builds the list of exportable units for a Revit document: one host entry followed by one entry
 * per link instance. Each entry carries the link's total transform and records whether it is
 * loaded and visible in the active view. Unloaded links stay in the list but are deselected and
 * given a reason, so the interface can show them while ExportService filters them out. Names and
 * element counts are filled here, and duplicate names get numeric suffixes at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitLiteShare.Export
{
    /// <summary>
    /// 一个可单独导出的模型单元：当前模型主体，或当前文档里的一个 Revit 链接。
    /// </summary>
    public sealed class ExportUnit
    {
        /// <summary>
        /// This is "host" for the host unit and the link instance UniqueId otherwise.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsHost { get; set; }
        public ElementId LinkInstanceId { get; set; }
        public Transform LinkTransform { get; set; }
        /// <summary>
        /// Counts non-type, view-independent elements whose category has material quantities. It is
        /// 0 if counting fails, and stays 0 for unloaded links.
        /// </summary>
        public int ElementCountHint { get; set; }

        /// <summary>链接是否已载入。</summary>
        public bool IsLoaded { get; set; } = true;

        /// <summary>
        /// Only links are checked against the active view; the host always keeps true.
        /// </summary>
        public bool VisibleInActiveView { get; set; } = true;

        /// <summary>
        /// 界面展示用的不可用原因（例如链接未载入）。为空表示可选择。
        /// </summary>
        public string UnavailableReason { get; set; }

        /// <summary>是否参与本次导出</summary>
        public bool Selected { get; set; } = true;

        /// <summary>
        /// Falls back to Id when Name is null, for example for a loaded link with a blank title.
        /// </summary>
        public override string ToString() => Name ?? Id;
    }

    public static class ExportUnitCollector
    {
        public const string HostUnitId = "host";

        /// <summary>
        /// 收集当前模型及所有链接实例。同一链接类型被放置多次时产出多个独立条目，
        /// 以链接实例为粒度而不是以链接类型为粒度，使每个实例的坐标变换各自完整。
        /// 名称重复时自动追加序号。
        /// </summary>
        public static List<ExportUnit> Collect(Document doc, View activeView = null)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));

            // 记录活动视图中可见的链接实例；查询失败时视为全部可见。
            HashSet<long> activeLinkIds = null;
            if (activeView != null)
            {
                try
                {
                    // A collector scoped to the view id returns only the link instances visible in
                    // that view; ids are stored as long values.
                    activeLinkIds = new HashSet<long>(
                        new FilteredElementCollector(doc, activeView.Id)
                            .OfClass(typeof(RevitLinkInstance))
                            .ToElementIds()
                            .Select(GeometryHarvester.GetElementIdValue));
                }
                catch { activeLinkIds = null; }
            }

            var units = new List<ExportUnit>
            {
                new ExportUnit
                {
                    Id = HostUnitId,
                    Name = CleanTitle(doc.Title),
                    IsHost = true,
                    LinkInstanceId = ElementId.InvalidElementId,
                    LinkTransform = Transform.Identity,
                    IsLoaded = true,
                    ElementCountHint = CountModelElements(doc)
                }
            };

            var links = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .ToList();

            foreach (var inst in links)
            {
                var linkDoc = inst.GetLinkDocument();
                var type = doc.GetElement(inst.GetTypeId()) as RevitLinkType;
                var unit = new ExportUnit
                {
                    Id = inst.UniqueId,
                    LinkInstanceId = inst.Id,
                    IsHost = false,
                    LinkTransform = inst.GetTotalTransform() ?? Transform.Identity,
                    VisibleInActiveView = activeLinkIds == null
                        || activeLinkIds.Contains(GeometryHarvester.GetElementIdValue(inst.Id))
                };

                if (linkDoc == null)
                {
                    unit.IsLoaded = false;
                    unit.Selected = false;
                    // CleanTitle returns null for a blank name, so the ?? supplies the fallback
                    // label.
                    unit.Name = CleanTitle(type?.Name) ?? "未载入的链接";
                    unit.UnavailableReason = "链接未载入，请先在「管理链接」中载入";
                }
                else
                {
                    unit.Name = CleanTitle(linkDoc.Title);
                    unit.ElementCountHint = CountModelElements(linkDoc);
                }
                units.Add(unit);
            }

            DisambiguateNames(units);
            return units;
        }

        /// <summary>
        /// Trims the title and strips a case-insensitive .rvt suffix, so " Site.RVT " becomes
        /// "Site"; a blank title gives null.
        /// </summary>
        private static string CleanTitle(string title)
        {
            if (string.IsNullOrWhiteSpace(title)) return null;
            string t = title.Trim();
            if (t.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
                t = t.Substring(0, t.Length - 4);
            return t;
        }

        private static int CountModelElements(Document doc)
        {
            try
            {
                return new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .WhereElementIsViewIndependent()
                    .Count(e => e.Category != null && e.Category.HasMaterialQuantities);
            }
            catch
            {
                return 0;
            }
        }

        private static void DisambiguateNames(List<ExportUnit> units)
        {
            // Groups by exact, case-sensitive name, with null treated as empty. Every member of a
            // duplicated group is renumbered, including the first: two "A" entries become "A (1)"
            // and "A (2)", and null names become " (1)".
            foreach (var grp in units.GroupBy(u => u.Name ?? string.Empty).Where(g => g.Count() > 1))
            {
                int n = 1;
                foreach (var u in grp)
                    u.Name = $"{u.Name} ({n++})";
            }
        }
    }
}
