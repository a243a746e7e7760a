using System.Windows.Media;

namespace RevitLiteShare.UI
{
    /// <summary>A plan on sale in the account window.</summary>
    public sealed class PlanRow
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string PriceText { get; set; }
        public string Desc { get; set; }
    }

    /// <summary>An order in the account window; the whole row is the delete button's Tag.</summary>
    public sealed class OrderRow
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Meta { get; set; }
        public string Status { get; set; }
        public string StatusText { get; set; }
        public Brush StatusBrush { get; set; }
    }
}
