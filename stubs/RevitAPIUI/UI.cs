// Stand-in for Revit's API (RevitAPIUI.dll): the UI application and document, open view windows,
// selection, external commands and applications, the ribbon and the theme. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { Application = application; }
        /// <summary>
        /// ActiveUIDocument below has a setter here. In Revit it is read-only and follows the
        /// document the user activates.
        /// </summary>
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        /// <summary>Host setter: the document open in the UI.</summary>
        public UIDocument ActiveUIDocument { get; set; }
    }

    public class UIDocument
    {
        private readonly List<UIView> _open = new List<UIView>();
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();
        public int RefreshCount { get; private set; }

        /// <summary>Setting it makes the view the document's active view and opens a window for it, as Revit does.</summary>
        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentException("A view is required.");
                Document.ActiveView = value;
                Open(value);
            }
        }

        /// <summary>The open windows; the active view always has one.</summary>
        public IList<UIView> GetOpenUIViews()
        {
            if (Document.ActiveView != null) Open(Document.ActiveView);
            return _open.ToList();
        }

        /// <summary>
        /// Revit redraws the active view here, but this stub only counts the calls in RefreshCount.
        /// </summary>
        public void RefreshActiveView() => RefreshCount++;

        private void Open(View view)
        {
            if (!_open.Any(v => v.ViewId == view.Id)) _open.Add(new UIView(this, view));
        }

        internal void Closed(UIView view) => _open.Remove(view);
    }

    public class UIView
    {
        private readonly UIDocument _owner;
        private readonly View _view;
        internal UIView(UIDocument owner, View view) { _owner = owner; _view = view; }
        public ElementId ViewId => _view.Id;
        /// <summary>Two opposite corners of the visible rectangle in model coordinates.</summary>
        public IList<XYZ> GetZoomCorners() => _view.ZoomCorners;
        public void ZoomToFit() => _view.ZoomToFit();
        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) => _view.SetZoom(viewCorner1, viewCorner2);
        public void Close()
        {
            if (_owner.Document.ActiveView == _view && _owner.GetOpenUIViews().Count == 1)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The last open view cannot be closed.");
            _owner.Closed(this);
        }
    }

    public enum UITheme { Light, Dark }

    public static class UIThemeManager
    {
        public static UITheme CurrentTheme { get; set; } = UITheme.Light;
    }

    public class UIControlledApplication
    {
        private readonly List<RibbonPanel> _panels = new List<RibbonPanel>();
        public UIControlledApplication(Autodesk.Revit.ApplicationServices.Application application) { ControlledApplication = application; }
        public Autodesk.Revit.ApplicationServices.Application ControlledApplication { get; }
        /// <summary>
        /// Revit's CreateRibbonPanel throws when a panel of that name already exists. This stub
        /// adds the duplicate.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            var panel = new RibbonPanel(panelName);
            _panels.Add(panel);
            return panel;
        }
        public List<RibbonPanel> GetRibbonPanels() => _panels.ToList();
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            var item = itemData.CreateItem();
            _items.Add(item);
            return item;
        }
        public IList<RibbonItem> GetItems() => _items.ToList();
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
        internal abstract RibbonItem CreateItem();
    }

    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { Text = text; }
        public string Text { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName; ClassName = className;
        }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        internal override RibbonItem CreateItem() =>
            new PushButton { Name = Name, ItemText = Text, ToolTip = ToolTip, AssemblyName = AssemblyName, ClassName = ClassName };
    }

    public abstract class RibbonItem
    {
        public string Name { get; internal set; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton() { }
        public string AssemblyName { get; internal set; }
        public string ClassName { get; internal set; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private List<ElementId> _ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => _ids = elementIds.ToList();
    }
}
