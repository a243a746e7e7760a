// Does Revit's part, and no more: builds a small model in the Revit API stand-in, loads the add-in
// named by RevitLiteShare.addin, calls OnStartup, prints the ribbon, then runs one button's command
// the way Revit does. Usage: RevitHost [button text or name]  (default: the first button)
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            var uiApp = new UIApplication(new Autodesk.Revit.ApplicationServices.Application("2025"))
            {
                ActiveUIDocument = new UIDocument(BuildModel())
            };
            var doc = uiApp.ActiveUIDocument.Document;
            Console.WriteLine($"模型「{doc.Title}」：{new FilteredElementCollector(doc).WhereElementIsNotElementType().Count()} 个元素，活动视图「{doc.ActiveView.Name}」");

            try { return Run(uiApp, args); }
            catch (Exception ex) when (NeedsWindows(ex))
            {
                Console.Error.WriteLine("此加载项的 WPF 窗口只能在 Windows 上运行（本机无法加载 WPF）：" + ex.GetBaseException().Message);
                return 2;
            }
        }

        private static int Run(UIApplication uiApp, string[] args)
        {
            // Revit reads the manifest, loads the assembly it names and creates the application class.
            string dir = AppContext.BaseDirectory;
            XElement addIn = XDocument.Load(Path.Combine(dir, "RevitLiteShare.addin")).Root!.Elements("AddIn")
                .First(a => (string)a.Attribute("Type") == "Application");
            Assembly assembly = Assembly.LoadFrom(Path.Combine(dir, (string)addIn.Element("Assembly")!));
            var app = (IExternalApplication)Activator.CreateInstance(assembly.GetType((string)addIn.Element("FullClassName")!, true)!)!;
            var controlled = new UIControlledApplication(uiApp.Application);
            Console.WriteLine("OnStartup: " + app.OnStartup(controlled));

            PushButton chosen = null;
            foreach (RibbonPanel panel in controlled.GetRibbonPanels())
            {
                Console.WriteLine("面板「" + panel.Name + "」");
                foreach (PushButton button in panel.GetItems().OfType<PushButton>())
                {
                    Console.WriteLine($"  [{button.ItemText}] {button.Name} → {button.ClassName}");
                    if (chosen == null && (args.Length == 0 || args[0] == button.ItemText || args[0] == button.Name)) chosen = button;
                }
            }
            if (chosen == null) { Console.Error.WriteLine("没有这个按钮：" + args[0]); return 1; }

            // A click: Revit creates the command class named by the button and calls Execute.
            Console.WriteLine("运行「" + chosen.ItemText + "」");
            string path = Path.IsPathRooted(chosen.AssemblyName) ? chosen.AssemblyName : Path.Combine(dir, chosen.AssemblyName);
            var command = (IExternalCommand)Activator.CreateInstance(Assembly.LoadFrom(path).GetType(chosen.ClassName, true)!)!;
            string message = "";
            Result result = command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
            Console.WriteLine("结果：" + result + (string.IsNullOrEmpty(message) ? "" : "（" + message + "）"));
            app.OnShutdown(controlled);
            return result == Result.Succeeded ? 0 : 1;
        }

        private static bool NeedsWindows(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
                if (e is DllNotFoundException || e is PlatformNotSupportedException ||
                    new[] { "PresentationFramework", "PresentationCore", "WindowsBase", "WindowsDesktop", "System.Xaml" }
                        .Any(n => (e.Message + (e as FileNotFoundException)?.FileName).Contains(n)))
                    return true;
            return false;
        }

        /// <summary>Two levels, three boxes with a coloured material, one loaded link, a 3D view as the active view.</summary>
        private static Document BuildModel()
        {
            var doc = new Document("示例项目.rvt") { PathName = Path.Combine(Path.GetTempPath(), "示例项目.rvt") };
            var l1 = doc.Add(new Level { Name = "1F", Elevation = 0 });
            var l2 = doc.Add(new Level { Name = "2F", Elevation = 12 });
            var brick = doc.Add(new Material { Name = "红砖", Color = new Color(178, 58, 42) });
            AddBox(doc, "墙体 A", l1, new XYZ(0, 0, 0), new XYZ(30, 1, 12), brick);
            AddBox(doc, "墙体 B", l1, new XYZ(0, 0, 0), new XYZ(1, 20, 12), brick);
            AddBox(doc, "楼板", l2, new XYZ(0, 0, 12), new XYZ(30, 20, 13), brick);

            var site = new Document("场地.rvt");
            var ground = site.Add(new Level { Name = "场地", Elevation = -1 });
            AddBox(site, "场地块", ground, new XYZ(-10, -10, -2), new XYZ(40, 30, -1), site.Add(new Material { Name = "草地", Color = new Color(70, 140, 60) }));
            var linkType = doc.Add(new RevitLinkType { Name = "场地.rvt" });
            doc.Add(new RevitLinkInstance(site, Transform.CreateTranslation(new XYZ(0, 0, 0.5))) { Name = "场地.rvt", TypeId = linkType.Id });

            doc.ActiveView = doc.Add(new View3D { Name = "{三维}" });
            return doc;
        }

        private static void AddBox(Document doc, string name, Level level, XYZ min, XYZ max, Material material) =>
            doc.Add(new Element
            {
                Name = name,
                Category = new Category(BuiltInCategory.OST_GenericModel, "常规模型"),
                LevelId = level.Id,
                Geometry = new GeometryElement(Solid.Box(min, max, material.Id))
            });
    }
}
