/*
 * Enumerates three export detail levels and three export scopes: whole model, specified floors, or
 * the current 3D view.
 */
namespace RevitLiteShare.Export
{
    public enum LightweightLevel
    {
        Coarse = 0,
        Medium = 1,
        Fine = 2
    }

    public enum ModelExportScope
    {
        WholeModel = 0,    // 整个模型
        SelectedLevels = 1, // 指定楼层
        Active3DView = 2    // 当前视图
    }
}
