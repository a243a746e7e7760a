/*
 * Builds the small Revit models the tests export. Tower is a host with two levels, three red
 * boxes, a loaded Site link raised 0.5 on z, an unloaded link and an active 3D view. Box adds one
 * generic element with a single box solid, and TempDir makes a unique scratch folder.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitLiteShare.Tests
{
    /// <summary>Small models built in the Revit stand-in, as a host would fill them.</summary>
    public static class Models
    {
        /// <summary>
        /// Every box shares this one category object.
        /// </summary>
        public static readonly Category Generic = new Category(BuiltInCategory.OST_GenericModel, "常规模型");

        /// <summary>Two levels, three boxes of a red material, a loaded link, an unloaded link and an active 3D view.</summary>
        public static Document Tower()
        {
            var doc = new Document("Tower.rvt");
            var l1 = doc.Add(new Level { Name = "1F", Elevation = 0 });
            var l2 = doc.Add(new Level { Name = "2F", Elevation = 12 });
            var red = doc.Add(new Material { Name = "Red", Color = new Color(200, 40, 30) });
            Box(doc, "Wall A", l1, new XYZ(0, 0, 0), new XYZ(30, 1, 12), red);
            Box(doc, "Wall B", l1, new XYZ(0, 0, 0), new XYZ(1, 20, 12), red);
            Box(doc, "Slab", l2, new XYZ(0, 0, 12), new XYZ(30, 20, 13), red);

            var site = new Document("Site.rvt");
            var ground = site.Add(new Level { Name = "Site", Elevation = -1 });
            Box(site, "Ground", ground, new XYZ(-10, -10, -2), new XYZ(40, 30, -1),
                site.Add(new Material { Name = "Grass", Color = new Color(70, 140, 60) }));
            var siteType = doc.Add(new RevitLinkType { Name = "Site.rvt" });
            // The link's translation of (0, 0, 0.5) lifts the ground to z −1.5..−0.5 in host
            // coordinates.
            doc.Add(new RevitLinkInstance(site, Transform.CreateTranslation(new XYZ(0, 0, 0.5))) { TypeId = siteType.Id });
            var goneType = doc.Add(new RevitLinkType { Name = "Gone.rvt" });
            // A link instance with a null document acts as the unloaded link, which export is
            // expected to skip.
            doc.Add(new RevitLinkInstance(null, Transform.Identity) { TypeId = goneType.Id });

            // Export and capture both read ActiveView and cast it to View3D, so this view must be
            // set.
            doc.ActiveView = doc.Add(new View3D { Name = "{3D}" });
            return doc;
        }

        public static Element Box(Document doc, string name, Level level, XYZ min, XYZ max, Material material) =>
            doc.Add(new Element
            {
                Name = name,
                Category = Generic,
                LevelId = level.Id,
                Geometry = new GeometryElement(Solid.Box(min, max, material?.Id ?? ElementId.InvalidElementId))
            });

        public static string TempDir()
        {
            // The GUID in "N" format makes the folder name unique for each call.
            string dir = Path.Combine(Path.GetTempPath(), "rls-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
