/*
 * Holds the settings for one export run, from the detail level to the scope box and origin offset.
 * It also derives the tessellation and curved-solid quality factors from the chosen
 * LightweightLevel. OriginOffset is not taken from the user: ExportService.ComputeFraming
 * overwrites it before extraction.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitLiteShare.Export
{
    /// <summary>
    /// 一个要导出的楼层选择。
    /// </summary>
    public sealed class ExportLevelSelection
    {
        public string Name { get; set; }

        /// <summary>主体层标高（英尺，Revit 内部单位）。</summary>
        public double HostElevationFeet { get; set; }
    }

    public sealed class ExportOptions
    {
        /// <summary>
        /// Exact feet-to-meters factor, used to convert OriginOffset before it is written into each
        /// file.
        /// </summary>
        public const double FeetToMeters = 0.3048;

        public LightweightLevel Level { get; set; } = LightweightLevel.Medium;

        /// <summary>
        /// 选中要包含的楼层。
        /// </summary>
        public List<ExportLevelSelection> SelectedLevels { get; set; } = new List<ExportLevelSelection>();

        /// <summary>
        /// 活动视图 ID；仅传给主体模型的几何提取。
        /// </summary>
        public ElementId ActiveViewId { get; set; } = ElementId.InvalidElementId;

        public bool IncludeProperties { get; set; } = true;

        public bool SkipImportedCad { get; set; } = true;

        public bool RenderByDefault { get; set; }

        /// <summary>导出细节级别，固定为精细。</summary>
        public ViewDetailLevel DetailLevel => ViewDetailLevel.Fine;

        /// <summary>
        /// RenderByDefault or Fine gives 1.0. Otherwise Coarse gives 0.8, and every other level
        /// gives 0.95.
        /// </summary>
        internal double CurvedSolidLod => RenderByDefault || Level == LightweightLevel.Fine ? 1.0
            : Level != LightweightLevel.Coarse ? 0.95 : 0.8;

        /// <summary>
        /// Coarse gives 0.15, Fine 0.7 and anything else 0.35. Unlike CurvedSolidLod,
        /// RenderByDefault has no effect here.
        /// </summary>
        public double TessellationLod => Level == LightweightLevel.Coarse ? 0.15 :
            Level == LightweightLevel.Fine ? 0.7 : 0.35;

        /// <summary>导出范围</summary>
        public ModelExportScope Scope { get; set; }

        /// <summary>范围框的变换。</summary>
        public Transform ScopeBoxTransform { get; set; }

        /// <summary>范围框局部坐标（英尺）。</summary>
        public XYZ ScopeBoxMin { get; set; }
        public XYZ ScopeBoxMax { get; set; }

        /// <summary>
        /// 平移到原点的偏移（英尺）。
        /// </summary>
        public XYZ OriginOffset { get; set; } = XYZ.Zero;
    }
}
