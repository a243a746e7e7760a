/*
 * Runs each job end to end the way the add-in's windows chain the calls. It collects export units
 * from a model built by Models and wraps them in rows that a test may deselect. It extracts and
 * writes packages into a per-test temp folder, then reads them back or uploads them to the server
 * held by ServerFixture. The server tests log in inside each test and share the "server"
 * collection, so xUnit gives them one fixture and does not run them in parallel with other classes
 * in that collection. Dispose deletes the temp folder after every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitLiteShare.Api;
using RevitLiteShare.Export;
using RevitLiteShare.Format;
using RevitLiteShare.UI;
using RevitLiteShare.Util;
using Xunit;

namespace RevitLiteShare.Tests
{
    /// <summary>One test a job (PLAN.md J1–J5, J10–J12), through the add-in's code as the windows join it.</summary>
    [Collection("server")]
    public sealed class JobTests : IDisposable
    {
        private readonly ServerFixture _fx;
        /// <summary>
        /// xUnit creates a new instance for each test, so every test writes into its own fresh
        /// folder, and the package paths of different tests cannot collide.
        /// </summary>
        private readonly string _temp = Models.TempDir();
        public JobTests(ServerFixture fx) { _fx = fx; }

        /// <summary>As ExportWindow: collect the units, wrap them in rows, extract and write.</summary>
        private List<ExportedUnit> Export(Document doc, ExportOptions options, Action<List<UnitRow>> choose = null)
        {
            // When the active view is not a View3D, the cast yields null and the collector gets no
            // view. The collector returns one unit for the host and one for each loaded link.
            var rows = ExportUnitCollector.Collect(doc, doc.ActiveView as View3D).Select(u => new UnitRow(u)).ToList();
            // J3, J5 and J12 use choose to deselect rows[1], the Site link, and then expect only
            // the host unit's package back.
            choose?.Invoke(rows);
            return ExportService.ExtractAndWrite(doc, rows.Select(r => r.Unit).ToList(), options, _temp);
        }

        [Fact]
        public void J1_OnStartupAddsThreeButtonsThatNameManualCommands()
        {
            var ui = new UIControlledApplication(new Autodesk.Revit.ApplicationServices.Application("2025"));
            // OnStartup must fill the ribbon. The assertions below expect exactly one panel
            // holding the three push buttons, in that order.
            Assert.Equal(Result.Succeeded, new App().OnStartup(ui));
            var buttons = ui.GetRibbonPanels().Single().GetItems().OfType<PushButton>().ToList();
            Assert.Equal(new[] { "导出并分享", "渲染模型导出", "账户与订单" }, buttons.Select(b => b.ItemText));
            foreach (var b in buttons)
            {
                // Loading each button's assembly and class by name proves that the button points
                // at a real type, with the third argument making a bad name throw.
                var type = Assembly.LoadFrom(b.AssemblyName).GetType(b.ClassName, true);
                Assert.True(typeof(IExternalCommand).IsAssignableFrom(type));
                // Every command must declare TransactionMode.Manual. If the attribute is missing,
                // GetCustomAttribute returns null and the test fails on .Mode.
                Assert.Equal(TransactionMode.Manual, type.GetCustomAttribute<TransactionAttribute>().Mode);
            }
        }

        [Fact]
        public async Task J2_ExportTheModelAndItsLoadedLinkThenUploadAndShare()
        {
            var exported = Export(Models.Tower(), new ExportOptions());
            // Tower holds a loaded Site link and an unloaded Gone link. Only the host and the
            // loaded link become units, because the link whose document is null yields nothing.
            Assert.Equal(new[] { "Tower", "Site" }, exported.Select(e => e.Unit.Name));
            Assert.All(exported, e => Assert.Null(e.Error));
            var host = BimsFile.Read(exported[0].BimsPath);
            // Three boxes on the host give three elements, and the package's properties object
            // holds one entry per element.
            Assert.Equal(3, exported[0].Stats.ElementCount);
            Assert.Equal(3, host.Properties.EnumerateObject().Count());
            // The Red material is (200, 40, 30), so its red channel is 200/255 ≈ 0.78, above 0.5.
            // This shows the material colour reached the glTF material.
            Assert.Contains(host.Blocks.SelectMany(g => g.Glb.GetProperty("materials").EnumerateArray()),
                m => m.GetProperty("pbrMetallicRoughness").GetProperty("baseColorFactor")[0].GetDouble() > 0.5);

            using var api = await _fx.LoginAsync();
            // The share asks for 7 days, so ExpiresAt must land past now plus 6 days. Upload also
            // fills each exported unit's Uploaded record with the element count.
            var share = await ExportService.UploadAndShareAsync(api, exported, "Tower", 7, false, null, "2025");
            Assert.Equal(3, exported[0].Uploaded.NumElements);
            Assert.True(share.ExpiresAt > DateTime.UtcNow.AddDays(6));
            Assert.StartsWith(_fx.Server.Url, share.Url);
            using var http = new HttpClient();
            byte[] qr = await http.GetByteArrayAsync(_fx.Server.Url + share.QrPath);
            // The QR image is fetched from the server URL plus QrPath, and only the byte at index
            // 1 is checked.
            Assert.Equal((byte)'P', qr[1]);

            // Two instances of Site.rvt beside a link titled "Site (1).rvt": two units named "Site (1)", each with its own package.
            var twice = Models.Tower();
            var site = new FilteredElementCollector(twice).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().First().GetLinkDocument();
            var copy = new Document("Site (1).rvt");
            Models.Box(copy, "Shed", copy.Add(new Level { Name = "Site" }), XYZ.Zero, new XYZ(1, 1, 1), null);
            // This copy has no TypeId, unlike the links Tower adds.
            twice.Add(new RevitLinkInstance(copy, Transform.Identity));
            // A second instance of the same Site document now stands beside the original and
            // beside the link titled "Site (1)".
            twice.Add(new RevitLinkInstance(site, Transform.Identity));
            var packages = Export(twice, new ExportOptions());
            // The second Site instance is renamed to "Site (1)", which collides with the real
            // "Site (1)" link. The name may repeat, but each unit still gets its own file: Tower,
            // Site and two "Site (1)" units give 4 distinct paths.
            Assert.Equal(2, packages.Count(e => e.Unit.Name == "Site (1)"));
            Assert.Equal(4, packages.Select(e => e.BimsPath).Distinct().Count());
        }

        [Fact]
        public void J3_ScopeLevelsSectionBoxAndLinks()
        {
            var doc = Models.Tower();
            var levels = Export(doc, new ExportOptions
            {
                Scope = ModelExportScope.SelectedLevels,
                SelectedLevels = { new ExportLevelSelection { Name = "2F", HostElevationFeet = 12 } }
            }, rows => rows[1].Selected = false);
            // Deselecting rows[1] drops the Site link, so only the host is written.
            Assert.Equal("Tower", levels.Single().Unit.Name);
            // Only Slab sits on level 2F at elevation 12, so the selected-levels scope keeps one
            // element.
            Assert.Equal(1, levels[0].Stats.ElementCount);

            var view = (View3D)doc.ActiveView;
            // The box spans x −1..31, y −1..2, z −1..11. Wall A (z up to 12) and Wall B (y up to
            // 20) cross the box without fitting inside it. The Slab at z 12..13 lies wholly above
            // it.
            view.SetSectionBox(new BoundingBoxXYZ { Min = new XYZ(-1, -1, -1), Max = new XYZ(31, 2, 11) });
            var boxed = Export(doc, new ExportOptions
            {
                Level = LightweightLevel.Fine, Scope = ModelExportScope.Active3DView, ActiveViewId = view.Id,
                ScopeBoxTransform = view.GetSectionBox().Transform, ScopeBoxMin = view.GetSectionBox().Min, ScopeBoxMax = view.GetSectionBox().Max
            });
            // The count of 2 shows that crossing the section box is enough to keep an element. The
            // Slab, wholly outside, is dropped.
            Assert.Equal(2, boxed[0].Stats.ElementCount);
        }

        [Fact]
        public void J4_RenderModelExportNamesNodesByIfcGuidAndWritesRenderHints()
        {
            var doc = new Document("R.rvt");
            var level = doc.Add(new Level { Name = "1F" });
            var red = doc.Add(new Material { Name = "Red", Color = new Color(200, 0, 0) });
            var glass = doc.Add(new Material { Name = "Glass 玻璃", Color = new Color(180, 200, 220), Transparency = 60 });
            var lamp = Models.Box(doc, "灯", level, new XYZ(0, 0, 9), new XYZ(4, 1, 10), red);
            lamp.Category = new Category(BuiltInCategory.OST_LightingFixtures, "照明设备");
            lamp.TypeId = doc.Add(new FamilySymbol { FamilyName = "LED 灯带", Name = "4000K 型" }).Id;
            // The test expects this parameter's 1200.0 to come out as rlsLampLumens 1200.
            lamp.Parameters.Add(new Parameter((BuiltInParameter)(-1010503), "光通量", 1200.0));
            var pipe = Models.Box(doc, "管", level, new XYZ(0, 2, 0), new XYZ(10, 3, 1), red);
            pipe.Category = new Category(BuiltInCategory.OST_PipeCurves, "管道");
            var window = Models.Box(doc, "窗", level, new XYZ(0, 5, 0), new XYZ(3, 5.2, 2), glass);
            // The window's first face now uses Red while the rest stays Glass. The export splits
            // the window into two nodes, the second named with the suffix "@@1".
            window.Geometry.OfType<Solid>().First().Faces.Cast<Face>().First().MaterialElementId = red.Id;

            var result = Export(doc, new ExportOptions { RenderByDefault = true, Level = LightweightLevel.Fine }).Single();
            Assert.Null(result.Error);
            var bims = BimsFile.Read(result.BimsPath);
            var (index, blocks) = (bims.Index, bims.Blocks);

            Assert.True(index.GetProperty("renderByDefault").GetBoolean());
            Assert.Equal("Fine", index.GetProperty("exportLevel").GetString());
            var glb = blocks.Single().Glb;
            var nodes = glb.GetProperty("nodes").EnumerateArray().ToDictionary(n => n.GetProperty("name").GetString());
            string l = IfcGuid.FromElement(lamp), p = IfcGuid.FromElement(pipe), w = IfcGuid.FromElement(window);
            // Node names are IFC GUIDs, not element names. Four nodes are expected: lamp, pipe,
            // and the window's two material parts, compared after an ordinal sort so that order
            // does not matter.
            Assert.Equal(new[] { l, p, w, w + "@@1" }.OrderBy(s => s, StringComparer.Ordinal), nodes.Keys.OrderBy(s => s, StringComparer.Ordinal));

            var lampExtras = nodes[l].GetProperty("extras");
            // Lamp hints are expected to be fixture true, shape "linear", kelvin 4000 (the only
            // 4000 in the model is in the type name "4000K 型"), lumens 1200, and a material id of
            // "m:" plus the Red id.
            Assert.Equal((true, "linear", 4000, 1200, "m:" + red.Id.Value), (lampExtras.GetProperty("rlsFixture").GetBoolean(), lampExtras.GetProperty("rlsLampShape").GetString(),
                lampExtras.GetProperty("rlsLampKelvin").GetInt32(), lampExtras.GetProperty("rlsLampLumens").GetInt32(), lampExtras.GetProperty("rlsMaterialId").GetString()));
            Assert.Equal("metal", nodes[p].GetProperty("extras").GetProperty("rlsSurface").GetString());
            // The pipe is expected to get a metal surface hint but no fixture flag, which marks
            // fixture extras as belonging to lighting fixtures only.
            Assert.False(nodes[p].GetProperty("extras").TryGetProperty("rlsFixture", out _));
            var pane = nodes[w + "@@1"];
            Assert.Equal(("glass", "Glass 玻璃"), (pane.GetProperty("extras").GetProperty("rlsSurface").GetString(), pane.GetProperty("extras").GetProperty("rlsMaterialName").GetString()));
            // The test follows the pane node to its mesh, then the first primitive, then the
            // material index, to reach the glTF material actually drawn.
            var mat = glb.GetProperty("materials")[glb.GetProperty("meshes")[pane.GetProperty("mesh").GetInt32()].GetProperty("primitives")[0].GetProperty("material").GetInt32()];
            Assert.Equal("BLEND", mat.GetProperty("alphaMode").GetString());
            // Transparency 60 gives alpha 1 − 60/100 = 0.4, and the material is set to BLEND mode.
            Assert.Equal(0.4f, mat.GetProperty("pbrMetallicRoughness").GetProperty("baseColorFactor")[3].GetSingle(), 3);
        }

        [Fact]
        public void J5_DrawingTreeAndBundleAppendedToThePackage()
        {
            var doc = Models.Tower();
            var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().First();
            var plan = doc.Add(new ViewPlan { Name = "1F Plan", GenLevel = level, Outline = new BoundingBoxUV(0, 0, 2, 1) });
            var sheet = doc.Add(new ViewSheet { Name = "Plans", SheetNumber = "A101", Outline = new BoundingBoxUV(0, 0, 3, 2) });
            doc.Add(new ViewPlan { Name = "Template", IsTemplate = true });
            var org = doc.Add(new BrowserOrganization(false));
            org.Folders[plan.Id] = new[] { "Architecture", "Floor Plans" };

            // Build returns two roots, views first and then sheets. The view template is left out,
            // so the views root holds the single plan leaf.
            var roots = DrawingSelectionNode.Build(doc, out _);
            Assert.Equal(new[] { "视图", "图纸" }, roots.Select(r => r.Name));
            var leaf = roots[0].Leaves().Single();
            Assert.Equal("1F Plan", leaf.Name);
            // The plan's browser folders are "Architecture" and "Floor Plans". The leaf's direct
            // parent is expected to be the last folder.
            Assert.Equal("Floor Plans", leaf.Parent?.Name ?? "");
            // A sheet leaf is named from its number and name joined by " · ".
            Assert.Equal("A101 · Plans", roots[1].Leaves().Single().Name);
            roots[0].Selected = true;
            // Selecting a root cascades down to its leaves.
            Assert.True(leaf.Selected);

            string bimsPath = Export(doc, new ExportOptions(), rows => rows[1].Selected = false)[0].BimsPath;
            string image = Path.Combine(_temp, "plan.png");
            // This 7-byte file is the image payload, which the drawing index later reports with
            // size 7.
            File.WriteAllBytes(image, new byte[] { 137, 80, 78, 71, 1, 2, 3 });
            var drawing = new DrawingExporter.Drawing { Id = plan.Id.ToString(), Name = plan.Name, Kind = "plan", Path = image, Width = 200, Height = 100 };
            drawing.Regions.Add(new DrawingExporter.Region
            {
                Name = "1F", Origin = XYZ.Zero, Dx = XYZ.BasisX, Dy = XYZ.BasisY, Forward = new XYZ(0, 0, -1), Polygon = new[] { new[] { 0.0, 0.0 } }
            });
            // Append writes the drawing bundle onto the existing package and returns the new end
            // of file.
            long end = DrawingBundle.Append(bimsPath, new[] { drawing });

            var bims = BimsFile.Read(bimsPath);
            byte[] b = bims.Bytes;
            Assert.Equal(end, b.Length);
            // The byte layout is checked at fixed offsets: the UInt64 at offset 85 must equal the
            // new file length, "DRW1" must sit at 160, and the UInt64s at 164 and 172 give the
            // offset and length of the JSON index.
            Assert.Equal((ulong)end, BitConverter.ToUInt64(b, 85));
            Assert.Equal("DRW1", System.Text.Encoding.ASCII.GetString(b, 160, 4));
            var index = System.Text.Json.JsonDocument.Parse(b.AsMemory((int)BitConverter.ToUInt64(b, 164), (int)BitConverter.ToUInt64(b, 172))).RootElement;
            var d = index.GetProperty("drawings")[0];
            // A drawing's offset must point at the image's first byte inside the package.
            Assert.Equal(137, b[d.GetProperty("offset").GetInt32()]);
            Assert.Equal(7, d.GetProperty("size").GetInt32());
            Assert.Equal("1F", d.GetProperty("regions")[0].GetProperty("name").GetString());
        }

        /// <summary>Revit calls the handler with the active document; the capture reaches OnCaptured.</summary>
        private IssueCapture Capture(out Element selected)
        {
            var doc = Models.Tower();
            selected = new FilteredElementCollector(doc).WhereElementIsNotElementType().First(e => e.Name == "Slab");
            ((View3D)doc.ActiveView).SetSectionBox(new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(30, 20, 10) });
            var uiDoc = new UIDocument(doc);
            uiDoc.Selection.SetElementIds(new[] { selected.Id });
            IssueCapture cap = null;
            // The sentinel stays non-null unless OnCaptured runs, so Assert.Null(error) proves the
            // callback fired and reported no error.
            string error = "not called";
            var handler = new IssueCaptureHandler { OnCaptured = (c, e) => { cap = c; error = e; } };
            // Execute reaches the document only through UIApplication.ActiveUIDocument, the same
            // way Revit hands it over.
            handler.Execute(new UIApplication(new Autodesk.Revit.ApplicationServices.Application("2025")) { ActiveUIDocument = uiDoc });
            Assert.Null(error);
            return cap;
        }

        [Fact]
        public void J10_CaptureTheActive3DViewpoint()
        {
            var cap = Capture(out var selected);
            Assert.True(cap.HasViewpoint);
            Assert.Equal(new[] { 0.0, 0.0, 0.0 }, cap.BoxMin);
            Assert.Equal(new[] { 30.0, 20.0, 10.0 }, cap.BoxMax);
            Assert.Equal(new[] { IfcGuid.FromElement(selected) }, cap.ElementGuids);
            Assert.Equal(22, cap.ElementGuids[0].Length);
            Assert.False(string.IsNullOrEmpty(cap.Summary));
            Assert.False(string.IsNullOrEmpty(cap.ProjectKey));
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, cap.PreviewPng.Take(4));
        }

        [Fact]
        public async Task J11_IssuesWithViewpointAndImageListedByProjectAndDeleted()
        {
            var cap = Capture(out _);
            using var api = await _fx.LoginAsync();
            // The issue is created from every captured viewpoint field, and its image is uploaded
            // in a separate call with the returned id.
            string id = await api.CreateIssueAsync(cap.ProjectKey, cap.ProjectName, "clash", "Pipe hits slab", null,
                cap.Eye, cap.Target, cap.Forward, cap.Up, cap.ViewWidth, cap.ViewHeight, cap.IsPerspective,
                cap.BoxMin, cap.BoxMax, cap.ElementGuids);
            await api.UploadIssueImageAsync(id, cap.PreviewPng);
            var issue = System.Text.Json.JsonDocument.Parse(await api.ListIssuesRawAsync(cap.ProjectKey)).RootElement.GetProperty("issues").EnumerateArray().Single();
            Assert.Equal(id, issue.GetProperty("id").GetString());
            // The stored viewpoint must round-trip the eye height and the section box maximum of
            // 30 on x.
            Assert.Equal(cap.Eye[2], issue.GetProperty("viewpoint").GetProperty("eye")[2].GetDouble());
            Assert.Equal(30.0, issue.GetProperty("viewpoint").GetProperty("box").GetProperty("max")[0].GetDouble());
            Assert.Equal(cap.ElementGuids[0], issue.GetProperty("elementGuids")[0].GetString());
            Assert.Equal(1, issue.GetProperty("images").GetArrayLength());
            // Issues are listed per project key, so another key returns an empty list.
            Assert.Empty(MiniJson.GetArray(await api.ListIssuesRawAsync("other-project"), "issues"));
            await api.DeleteIssueAsync(id);
            Assert.Empty(MiniJson.GetArray(await api.ListIssuesRawAsync(cap.ProjectKey), "issues"));
        }

        [Fact]
        public async Task J12_SharesListedRevokedAndDeleted()
        {
            var exported = Export(Models.Tower(), new ExportOptions(), rows => rows[1].Selected = false);
            using var api = await _fx.LoginAsync();
            // An expiry of 0 days gives a share with no expiry date (ExpiresAt is null). The true
            // flag and "pw" are passed with it.
            var share = await ExportService.UploadAndShareAsync(api, exported, "Shares", 0, true, "pw", "2025");
            Assert.Null(share.ExpiresAt);
            Assert.Contains(share.Id, await api.ListSharesRawAsync());
            await api.RevokeShareAsync(share.Id);
            // Revoking keeps the share in the list, and the list text is expected to contain
            // "revoked". Only DeleteShareAsync removes it.
            Assert.Contains("revoked", await api.ListSharesRawAsync());
            await api.DeleteShareAsync(share.Id);
            Assert.DoesNotContain(share.Id, await api.ListSharesRawAsync());
            // The logged-in account is expected to be "demo".
            Assert.Equal("demo", MiniJson.GetString(await api.GetMeRawAsync(), "user", "username"));
        }

        /// <summary>
        /// Deleting the temp folder here also removes the package files that Export wrote.
        /// </summary>
        public void Dispose() => ExportService.CleanupTemp(_temp);
    }
}
