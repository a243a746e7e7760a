/*
 * Builds a flat name-to-text map of an element's properties for a side panel. Fixed entries come
 * first (name, category, type, family, UniqueId, IFC GUID), then instance parameters, then type
 * parameters. A name is kept the first time it appears, blank values and a fixed list of
 * housekeeping parameters are dropped, and the map stops growing at 40 entries. Values are
 * formatted by storage type so users see the same text Revit shows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;

namespace RevitLiteShare.Export
{
    /// <summary>
    /// 枚举元素属性 → [{ name, value, unit? }]。
    ///
    /// 做法不是逐个罗列（那样永远挑不全）：实例参数 + 类型参数 + 内置度量，
    /// 按“名称去重、先到先得”。实例属性优先——它才是这根梁自己的值。
    /// </summary>
    public static class PropertyExtractor
    {
        /// <summary>
        /// A null element gives an empty map; an exception stops further extraction but keeps
        /// everything collected so far.
        /// </summary>
        public static Dictionary<string, string> Extract(Element e, Document doc)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (e is null) return result;

            try
            {
                Put(result, "名称", SafeName(e));
                if (e.Category is not null) Put(result, "类别", e.Category.Name);

                // 类型名是 Revit 里筛构件时最常用的一栏，实例属性面板不显示它。
                var type = doc?.GetElement(e.GetTypeId());
                if (type is not null)
                {
                    Put(result, "类型", SafeName(type));
                    if (type is FamilySymbol fs && fs.Family is not null)
                        Put(result, "族", fs.Family.Name);
                }

                // Revit UniqueId 只在文档内稳定；另附 IfcGUID 供跨软件对照。
                Put(result, "RevitUniqueId", e.UniqueId);
                var ifcGuid = RevitLiteShare.Util.IfcGuid.ToIfcStyleGuid(e.UniqueId);
                if (!string.IsNullOrEmpty(ifcGuid)) Put(result, "IfcGUID", ifcGuid);

                AppendParameters(e, result, doc);
                // The fixed entries count toward the cap, and type parameters are read only while
                // room is left.
                if (type is not null && result.Count < MaxProperties) AppendParameters(type, result, doc);
            }
            catch { /* 属性提取尽力而为，不能因为一个参数读不出来就丢掉整个模型 */ }

            return result;
        }

        /// <summary>点选右栏要能一眼读完，不是做数据库转储。</summary>
        private const int MaxProperties = 40;

        private static void AppendParameters(Element source, Dictionary<string, string> result, Document doc)
        {
            foreach (Parameter p in source.Parameters)
            {
                // Checking before each parameter keeps the result at exactly 40 entries at most.
                if (result.Count >= MaxProperties) return;
                try
                {
                    if (p is null || !p.HasValue) continue;
                    var name = p.Definition?.Name;
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    if (Skip.Contains(name)) continue;
                    if (result.ContainsKey(name)) continue;  // 先到先得，实例优先

                    var text = FormatValue(p, doc);
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    result[name] = text;
                }
                catch { /* 单个参数异常跳过，继续其余 */ }
            }
        }

        private static string FormatValue(Parameter p, Document doc)
        {
            switch (p.StorageType)
            {
                case StorageType.String:
                    return p.AsString();

                case StorageType.Integer:
                    // 是/否参数必须写“是/否”，不能暴露成 0/1 让人误判成数量。
                    return IsYesNo(p) ? (p.AsInteger() == 0 ? "否" : "是") : p.AsInteger().ToString(CultureInfo.InvariantCulture);

                case StorageType.Double:
                    // AsValueString 给出的是带单位的展示文本（“45°”、“2.4 m”），
                    // 这正是用户在 Revit 里看到的样子。读不到再退回内部值。
                    var display = p.AsValueString();
                    // The fallback is the raw internal value with up to three decimals, e.g.
                    // 1.23456 becomes "1.235".
                    return string.IsNullOrEmpty(display)
                        ? p.AsDouble().ToString("0.###", CultureInfo.InvariantCulture)
                        : display;

                case StorageType.ElementId:
                    var id = p.AsElementId();
                    // An element reference shows the referenced element's name; invalid or
                    // unresolved ids give null, so the parameter is skipped.
                    if (id is null || id == ElementId.InvalidElementId) return null;
                    var referenced = doc?.GetElement(id);
                    return referenced is null ? null : SafeName(referenced);

                default:
                    return null;
            }
        }

        private static bool IsYesNo(Parameter p)
        {
            // Any failure reading the data type treats the parameter as a plain integer.
            try { return p.Definition?.GetDataType() == SpecTypeId.Boolean.YesNo; }
            catch { return false; }
        }

        private static void Put(Dictionary<string, string> d, string k, string v)
        {
            // Never overwrites an existing key and drops blank values, so the first non-blank
            // value for a name is kept.
            if (!string.IsNullOrWhiteSpace(v) && !d.ContainsKey(k)) d[k] = v;
        }

        private static string SafeName(Element e)
        {
            try { return e.Name; } catch { return null; }
        }

        /// <summary>这些参数不是构件属性，只是 Revit 日常操作里顺手填的。</summary>
        private static readonly HashSet<string> Skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "族与类型", "Family and Type", "图像", "Image", "注释记号", "Keynote",
            "编辑者", "Edited by", "工作集", "Workset", "设计选项", "Design Option",
            "阶段化", "Phase Created", "Phase Demolished", "创建的阶段", "拆除的阶段",
        };
    }
}
