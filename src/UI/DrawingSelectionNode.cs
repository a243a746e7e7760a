/*
 * Builds a checkable tree of the document's supported views and sheets, grouped by Revit's current
 * project browser organization, and tracks tri-state selection through it. Build collects the
 * supported views once. It then fills one root for plain views and one for sheets, creating folder
 * nodes along each view's browser path as needed and hanging a leaf carrying the view's id at the
 * end. When the organization or a view's folders can't be read, views go into fallback groups and
 * the notice text reports it. Selection changes flow down to every descendant, then back up
 * through each ancestor.
 */
using Autodesk.Revit.DB;
using RevitLiteShare.Export;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace RevitLiteShare.UI
{
    public sealed class DrawingSelectionNode : INotifyPropertyChanged
    {
        public static System.Collections.Generic.List<DrawingSelectionNode> Build(Document doc, out string notice)
        {
            System.Collections.Generic.List<DrawingSelectionNode> result = [];
            bool partial = false;
            System.Collections.Generic.List<View> views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(DrawingExporter.Supported).ToList();
            // Runs twice: false builds the views root and true the sheets root; a root left empty
            // is not returned, so the result holds zero to two roots.
            foreach (bool sheets in new[] { false, true })
            {
                DrawingSelectionNode root = new(sheets ? "图纸" : "视图");
                BrowserOrganization org = null;
                try { org = sheets ? BrowserOrganization.GetCurrentBrowserOrganizationForSheets(doc) : BrowserOrganization.GetCurrentBrowserOrganizationForViews(doc); }
                catch (System.Exception ex) { partial = true; Util.Diag.Log(ex, "读取项目浏览器组织"); }
                foreach (View view in views.Where(v => v is ViewSheet == sheets).OrderBy(v => v.Name, System.StringComparer.CurrentCultureIgnoreCase))
                {
                    System.Collections.Generic.List<string> path = [];
                    try
                    {
                        if (org != null)
                        {
                            // Views hidden by the browser's filters are skipped, but only when the
                            // organization could be read.
                            if (!org.AreFiltersSatisfied(view.Id))
                                continue;
                            foreach (FolderItemInfo item in org.GetFolderItems(view.Id))
                                using (item)
                                    path.Add(string.IsNullOrWhiteSpace(item.Name) ? "未分类" : item.Name);
                        }
                        else { partial = true; path.Add(sheets ? "全部图纸" : view.ViewType.ToString()); }
                    }
                    catch (System.Exception ex) { partial = true; path.Clear(); path.Add("未读取到浏览器分类"); Util.Diag.Log(ex, "读取视图分类 / " + view.Name); }
                    DrawingSelectionNode cursor = root;
                    foreach (string part in path)
                    {
                        // Only folder nodes (no id) match, by exact name, so a view leaf never
                        // becomes a folder; equal folder names under one parent share one node.
                        DrawingSelectionNode child = cursor.Children.FirstOrDefault(n => !n.IsLeaf && n.Name == part);
                        if (child == null) cursor.Add(child = new DrawingSelectionNode(part));
                        cursor = child;
                    }
                    cursor.Add(new DrawingSelectionNode(view is ViewSheet s ? s.SheetNumber + " · " + s.Name : view.Name, view.Id));
                }
                // Disposed only after the loop because every view of this pass queries the same
                // organization.
                org?.Dispose();
                if (root.Children.Count > 0) result.Add(root);
            }
            notice = partial ? "部分浏览器分类未能读取，已列在备用分类中。" : "按 Revit 当前项目浏览器的分组和筛选显示。";
            return result;
        }

        public DrawingSelectionNode(string name, ElementId id = null) { Name = name; Id = id; }
        public string Name { get; }
        public ElementId Id { get; }
        public DrawingSelectionNode Parent { get; private set; }
        public ObservableCollection<DrawingSelectionNode> Children { get; } = new();
        public bool IsLeaf => Id != null;
        private bool? _selected = false;
        public bool? Selected
        {
            get => _selected;
            // A null value is treated as true: the node and its whole subtree take the value, then
            // ancestors recompute.
            set { SetChildren(value ?? true); Parent?.Refresh(); }
        }
        public void Add(DrawingSelectionNode node) { node.Parent = this; Children.Add(node); }
        private void SetChildren(bool value) { _selected = value; foreach (DrawingSelectionNode c in Children) c.SetChildren(value); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected))); }
        /// <summary>
        /// Derives the state from the children: all true gives true, all false gives false,
        /// anything else null; for example, two of three checked children gives null. It then
        /// repeats upward to the root.
        /// </summary>
        private void Refresh() { _selected = Children.All(c => c.Selected == true) ? true : Children.All(c => c.Selected == false) ? false : null; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected))); Parent?.Refresh(); }
        /// <summary>
        /// Returns every leaf under this node regardless of its Selected state.
        /// </summary>
        public System.Collections.Generic.IEnumerable<DrawingSelectionNode> Leaves() => IsLeaf ? [this] : Children.SelectMany(c => c.Leaves());
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
