namespace RevitLiteShare.UI
{
    /// <summary>
    /// 玻璃效果检测结果。
    /// Blurred = 背景已被成功模糊；Rounded = 圆角已生效。
    /// </summary>
    public struct GlassResult
    {
        /// <summary>
        /// The two flags are set independently. Either can be true while the other is false.
        /// </summary>
        public bool Blurred;
        public bool Rounded;
    }

}
