namespace RevitLiteShare.Util
{
    public static class Strings
    {
        public const string ProductName = "dallanor-轻量化";
    }
}
