/*
 * Turns the model elements of a Revit document into triangle meshes grouped by material, with
 * coordinates in the export frame. CollectCandidates picks elements from the whole document or
 * from the active view, adds hosted site sub-regions and toposolid subdivisions, then applies the
 * level or scope-box filter. Harvest passes each candidate to HarvestElement, which tessellates
 * solids and meshes into MeshParts through AppendSolid, AppendMesh and GetOrCreatePart. The
 * per-element fields are reset at the start of HarvestElement and read by those helpers during
 * that same call, so elements are processed strictly one at a time. Legacy site sub-regions
 * without usable geometry are rebuilt by clipping their host surface's triangles to the sub-region
 * boundary. Material colors and level lookups are cached for the life of the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitLiteShare.Util;

namespace RevitLiteShare.Export
{
	/// <summary>
	/// One instance holds per-element scratch state in mutable fields. Running Harvest or
	/// CollectCenters concurrently on the same instance would let those calls overwrite each
	/// other's state.
	/// </summary>
	public sealed class GeometryHarvester
	{
		private readonly Document _doc;

		private readonly ExportOptions _opts;

		/// <summary>
		/// Applied to every exported point before the origin offset is subtracted and the
		/// feet-to-meters scale is applied. A null argument becomes the identity.
		/// </summary>
		private readonly Transform _unitTransform;

		/// <summary>
		/// InvalidElementId means no usable view, so collection falls back to the whole document
		/// even when the scope is Active3DView.
		/// </summary>
		private readonly ElementId _activeViewId;

		/// <summary>
		/// Created on the first read of Colors. Elements that never reach override resolution never
		/// build a resolver.
		/// </summary>
		private ColorResolver _colorsLazy;

		/// <summary>
		/// Override color resolved for the element being harvested. GetOrCreatePart and
		/// CreateMaterialPart compare its Strength with the material's color to choose each part's
		/// RGB.
		/// </summary>
		private ResolvedColor _pendingOverride;

		/// <summary>
		/// Set as soon as any part of the current element takes the override color. HarvestElement
		/// reads it afterwards to bump ColoredByOverride or ColoredByFallback.
		/// </summary>
		private bool _overrideUsed;

		/// <summary>
		/// Element whose material is looked up when a face or mesh carries an invalid material id.
		/// </summary>
		private Element _pendingElement;

		/// <summary>
		/// Makes sure the element-level material fallback is resolved at most once per element,
		/// however many faces lack a material.
		/// </summary>
		private bool _fallbackMaterialResolved;

		private ElementId _fallbackMaterialId = ElementId.InvalidElementId;

		/// <summary>
		/// Vertical offset in feet added to vertices of legacy site sub-regions. It is zero for
		/// every other element.
		/// </summary>
		private double _surfaceLiftFt;

		/// <summary>
		/// Looked up by reflection once per process. If either this lookup or MeshGetNormals yields
		/// null, ReadNativeVertexNormals always returns null and vertex normals come only from face
		/// geometry.
		/// </summary>
		private static readonly PropertyInfo MeshNormalDistribution = typeof(Mesh).GetProperty("DistributionOfNormals");

		private static readonly MethodInfo MeshGetNormals = typeof(Mesh).GetMethod("GetNormals", Type.EmptyTypes);

		/// <summary>
		/// Cancellation callback stored for the duration of Harvest so deep loops in AppendSolid
		/// and AppendMesh can stop early. It is cleared once the element loop finishes.
		/// </summary>
		private Func<bool> _isCancelled;

		/// <summary>
		/// Entries are never evicted, so a material's color and texture are read once per harvester
		/// instance.
		/// </summary>
		private readonly Dictionary<ElementId, ColorInfo> _materialCache = new Dictionary<ElementId, ColorInfo>();

		/// <summary>
		/// Keyed by level id. Elements whose level element is not a Level still get an entry, with
		/// a null name.
		/// </summary>
		private readonly Dictionary<ElementId, LevelInfo> _levelCache = new Dictionary<ElementId, LevelInfo>();

		private ColorResolver Colors
		{
			get
			{
				return _colorsLazy ??= new ColorResolver(_doc);
			}
		}

		public int RecoveredSiteSubRegions { get; private set; }

		public int MissingSiteSubRegions { get; private set; }

		public int SkippedImportedCad { get; private set; }

		/// <summary>
		/// Counts, per category name, the elements that yielded no parts or whose extraction threw.
		/// Elements without a category share one fixed placeholder key.
		/// </summary>
		public Dictionary<string, int> NoGeometryByCategory { get; } = new Dictionary<string, int>();


		/// <summary>
		/// TryGetValue leaves value at 0 for a new key, so the first note for a category stores 1.
		/// </summary>
		private void NoteNoGeometry(Element e)
		{
			string key = e.Category?.Name ?? "(无类别)";
			NoGeometryByCategory.TryGetValue(key, out var value);
			NoGeometryByCategory[key] = value + 1;
		}

		/// <summary>
		/// Counts elements where a Strong override colored at least one part. ColoredByFallback
		/// counts elements where only a Weak override filled in missing material colors.
		/// </summary>
		public int ColoredByOverride { get; private set; }

		public int ColoredByFallback { get; private set; }

		/// <summary>
		/// A null document throws. Null options, transform or view id are replaced with defaults,
		/// so later code never null-checks these fields.
		/// </summary>
		public GeometryHarvester(Document doc, Transform unitTransform, ExportOptions opts, ElementId activeViewId = null)
		{
			_doc = doc ?? throw new ArgumentNullException("doc");
			_opts = opts ?? new ExportOptions();
			_unitTransform = unitTransform ?? Transform.Identity;
			_activeViewId = activeViewId ?? ElementId.InvalidElementId;
		}

		/// <summary>
		/// Candidates are re-collected on every call. Elements that come back null or with no parts
		/// are dropped, and cancellation before an element returns the partial list gathered so
		/// far. Any exception from a single element aborts the whole harvest: the element is first
		/// counted in NoGeometryByCategory, then the error is rethrown wrapped with the element id
		/// and name.
		/// </summary>
		public List<ElementGeometry> Harvest(Action<int, int> onProgress = null, Func<bool> isCancelled = null)
		{
			List<Element> candidates = CollectCandidates();
			List<ElementGeometry> result = new List<ElementGeometry>(candidates.Count);
			_isCancelled = isCancelled;
			// Base options shared by all elements. HarvestElement builds its own options only for
			// legacy site sub-regions, and GetGeometryWithMechanicalFallback only for its retries.
			Options options = new Options
			{
				ComputeReferences = false,
				IncludeNonVisibleObjects = false,
				DetailLevel = _opts.DetailLevel
			};
			for (int i = 0; i < candidates.Count; i++)
			{
				if (isCancelled != null && isCancelled())
				{
					break;
				}
				Element element = candidates[i];
				try
				{
					ElementGeometry elementGeometry = HarvestElement(element, options);
					if (elementGeometry != null && elementGeometry.Parts.Count > 0)
					{
						result.Add(elementGeometry);
					}
				}
				catch (Exception ex)
				{
					NoteNoGeometry(element);
					throw new InvalidOperationException($"构件 {element.Id}（{SafeName(element)}）几何提取失败，已停止本模型导出：{ex.Message}", ex);
				}
				// Progress fires every 16 elements and on the last one. With 40 candidates the
				// callback runs at i = 0, 16, 32 and 39, reporting 1, 17, 33 and 40 of 40.
				if (onProgress != null && (i % 16 == 0 || i == candidates.Count - 1))
				{
					onProgress(i + 1, candidates.Count);
				}
			}
			// Cleared so later CollectCenters calls and helper calls see no stale callback.
			_isCancelled = null;
			return result;
		}

		/// <summary>
		/// Uses the same candidate selection as Harvest but reads only bounding boxes, with no
		/// tessellation. Elements without a usable box are left out, so the list can be shorter
		/// than the candidate count.
		/// </summary>
		public List<XYZ> CollectCenters(Func<bool> isCancelled = null)
		{
			List<XYZ> centers = new List<XYZ>();
			foreach (Element candidate in CollectCandidates())
			{
				if (isCancelled != null && isCancelled())
				{
					break;
				}
				XYZ center = CenterOf(candidate);
				if (center != null)
				{
					centers.Add(center);
				}
			}
			return centers;
		}

		/// <summary>
		/// Takes the model bounding box, because the view argument is null. All eight corners go
		/// through the box transform and then the unit transform. Both transforms may rotate, so
		/// only the full set of corners bounds the box in export space. The result is the midpoint
		/// of the axis-aligned bounds in that space. Corners with NaN coordinates are ignored, and
		/// if every corner is NaN the method returns null.
		/// </summary>
		private XYZ CenterOf(Element e)
		{
			BoundingBoxXYZ boundingBoxXYZ;
			try
			{
				boundingBoxXYZ = e.get_BoundingBox(null);
			}
			catch
			{
				return null;
			}
			if (boundingBoxXYZ == null)
			{
				return null;
			}
			double minX = double.MaxValue;
			double minY = double.MaxValue;
			double minZ = double.MaxValue;
			double maxX = double.MinValue;
			double maxY = double.MinValue;
			double maxZ = double.MinValue;
			bool found = false;
			foreach (XYZ corner in Corners(boundingBoxXYZ))
			{
				XYZ point = _unitTransform.OfPoint((boundingBoxXYZ.Transform != null) ? boundingBoxXYZ.Transform.OfPoint(corner) : corner);
				if (!double.IsNaN(point.X) && !double.IsNaN(point.Y) && !double.IsNaN(point.Z))
				{
					if (point.X < minX)
					{
						minX = point.X;
					}
					if (point.Y < minY)
					{
						minY = point.Y;
					}
					if (point.Z < minZ)
					{
						minZ = point.Z;
					}
					if (point.X > maxX)
					{
						maxX = point.X;
					}
					if (point.Y > maxY)
					{
						maxY = point.Y;
					}
					if (point.Z > maxZ)
					{
						maxZ = point.Z;
					}
					found = true;
				}
			}
			if (!found)
			{
				return null;
			}
			return new XYZ((minX + maxX) / 2.0, (minY + maxY) / 2.0, (minZ + maxZ) / 2.0);
		}

		/// <summary>
		/// Yields the eight box corners in the box's own coordinates, the four low-Z corners first.
		/// </summary>
		private static IEnumerable<XYZ> Corners(BoundingBoxXYZ bb)
		{
			XYZ lo = bb.Min;
			XYZ hi = bb.Max;
			yield return new XYZ(lo.X, lo.Y, lo.Z);
			yield return new XYZ(hi.X, lo.Y, lo.Z);
			yield return new XYZ(lo.X, hi.Y, lo.Z);
			yield return new XYZ(hi.X, hi.Y, lo.Z);
			yield return new XYZ(lo.X, lo.Y, hi.Z);
			yield return new XYZ(hi.X, lo.Y, hi.Z);
			yield return new XYZ(lo.X, hi.Y, hi.Z);
			yield return new XYZ(hi.X, hi.Y, hi.Z);
		}

		/// <summary>
		/// The view-scoped collector is used only when the scope is Active3DView and the view id is
		/// valid. The scope filter runs after sub-regions and subdivisions are appended, so those
		/// additions are filtered as well.
		/// </summary>
		private List<Element> CollectCandidates()
		{
			List<Element> candidates = (from e in ((_opts.Scope == ModelExportScope.Active3DView && IsValidElementId(_activeViewId)) ? new FilteredElementCollector(_doc, _activeViewId) : new FilteredElementCollector(_doc)).WhereElementIsNotElementType().WhereElementIsViewIndependent()
				where KeepCandidate(e)
				select e).ToList();
			AddHostedSiteSubRegions(candidates);
			AddToposolidSubdivisions(candidates);
			return (from e in candidates
				where IsInsideExportScope(e)
				select e).ToList();
			// Keeps only elements whose category is a model category and whose category id is not
			// in a fixed exclusion list. Import instances are dropped when SkipImportedCad is set.
			// SkippedImportedCad grows on every collection pass, so it accumulates across Harvest
			// and CollectCenters calls.
			bool KeepCandidate(Element e)
			{
				if (_opts.SkipImportedCad && e is ImportInstance)
				{
					SkippedImportedCad++;
					return false;
				}
				Category category = e.Category;
				return category != null && category.CategoryType == CategoryType.Model && GetCategoryIdValue(category) is not (-2000160L or -2003200L or -2003600L or -2001352L or -2001271L or -2001272L);
			}
		}

		/// <summary>
		/// The Active3DView scope-box test applies even when the view id was invalid and the whole
		/// document was collected.
		/// </summary>
		private bool IsInsideExportScope(Element e)
		{
			if (_opts.Scope == ModelExportScope.SelectedLevels)
			{
				return IsOnSelectedLevel(e);
			}
			if (_opts.Scope == ModelExportScope.Active3DView)
			{
				return IntersectsScopeBox(e);
			}
			return true;
		}

		/// <summary>
		/// An empty or null selection excludes every element, as does an element whose level cannot
		/// be resolved to a named Level. A selection matches on the trimmed name, compared
		/// case-insensitively in the current culture, or on an elevation within 0.5. For example, a
		/// level at 10.2 after transformation matches a selection with HostElevationFeet 10.0,
		/// since the difference is 0.2.
		/// </summary>
		private bool IsOnSelectedLevel(Element e)
		{
			List<ExportLevelSelection> selectedLevels = _opts.SelectedLevels;
			if (selectedLevels == null || selectedLevels.Count == 0)
			{
				return false;
			}
			LevelInfo levelInfo = ResolveLevel(e);
			if (string.IsNullOrWhiteSpace(levelInfo.Name))
			{
				return false;
			}
			// Only Z of the transformed point is compared, so any translation or scaling in the
			// unit transform shifts the elevation that selections are matched against.
			double elevation = _unitTransform.OfPoint(new XYZ(0.0, 0.0, levelInfo.ElevationFt)).Z;
			foreach (ExportLevelSelection selection in selectedLevels)
			{
				if (selection == null)
				{
					continue;
				}
				if (!string.IsNullOrWhiteSpace(selection.Name) && string.Equals(selection.Name!.Trim(), levelInfo.Name.Trim(), StringComparison.CurrentCultureIgnoreCase))
				{
					return true;
				}
				if (Math.Abs(selection.HostElevationFeet - elevation) <= 0.5)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Deliberately permissive: missing scope data, a failed or absent bounding box, or a
		/// non-invertible transform all keep the element. Corners go model to export space, then
		/// into the scope box's local frame through the inverse transform. The element is kept when
		/// its local axis-aligned bounds overlap the box on all three axes, and touching faces
		/// count as overlap.
		/// </summary>
		private bool IntersectsScopeBox(Element e)
		{
			Transform scopeBoxTransform = _opts.ScopeBoxTransform;
			XYZ scopeBoxMin = _opts.ScopeBoxMin;
			XYZ scopeBoxMax = _opts.ScopeBoxMax;
			if (scopeBoxTransform == null || scopeBoxMin == null || scopeBoxMax == null)
			{
				return true;
			}
			BoundingBoxXYZ boundingBoxXYZ;
			try
			{
				boundingBoxXYZ = e.get_BoundingBox(null);
			}
			catch
			{
				return true;
			}
			if (boundingBoxXYZ == null)
			{
				return true;
			}
			try
			{
				Transform inverse = scopeBoxTransform.Inverse;
				double minX = double.MaxValue;
				double minY = double.MaxValue;
				double minZ = double.MaxValue;
				double maxX = double.MinValue;
				double maxY = double.MinValue;
				double maxZ = double.MinValue;
				foreach (XYZ corner in Corners(boundingBoxXYZ))
				{
					XYZ modelPoint = ((boundingBoxXYZ.Transform != null) ? boundingBoxXYZ.Transform.OfPoint(corner) : corner);
					XYZ exportPoint = _unitTransform.OfPoint(modelPoint);
					XYZ local = inverse.OfPoint(exportPoint);
					if (local.X < minX)
					{
						minX = local.X;
					}
					if (local.Y < minY)
					{
						minY = local.Y;
					}
					if (local.Z < minZ)
					{
						minZ = local.Z;
					}
					if (local.X > maxX)
					{
						maxX = local.X;
					}
					if (local.Y > maxY)
					{
						maxY = local.Y;
					}
					if (local.Z > maxZ)
					{
						maxZ = local.Z;
					}
				}
				return maxX >= scopeBoxMin.X && minX <= scopeBoxMax.X && maxY >= scopeBoxMin.Y && minY <= scopeBoxMax.Y && maxZ >= scopeBoxMin.Z && minZ <= scopeBoxMax.Z;
			}
			catch
			{
				return true;
			}
		}

		/// <summary>
		/// Adds nothing when the active-view collector was used, so a view-scoped export holds only
		/// what that collector returned. Hosts that are themselves sub-regions are skipped. The id
		/// set stops a sub-region from being added twice, whether it is already a candidate or is
		/// listed by more than one host. A failure in the outer query is swallowed and leaves
		/// whatever was added so far.
		/// </summary>
		private void AddHostedSiteSubRegions(List<Element> candidates)
		{
			if (_opts.Scope == ModelExportScope.Active3DView && IsValidElementId(_activeViewId))
			{
				return;
			}
			HashSet<long> added = new HashSet<long>(candidates.Select((Element e) => GetElementIdValue(e.Id)));
			try
			{
				List<TopographySurface> surfaces = new FilteredElementCollector(_doc).OfClass(typeof(TopographySurface)).Cast<TopographySurface>().ToList();
				foreach (TopographySurface surface in surfaces)
				{
					bool isSiteSubRegion;
					try
					{
						isSiteSubRegion = surface.IsSiteSubRegion;
					}
					catch
					{
						continue;
					}
					if (isSiteSubRegion)
					{
						continue;
					}
					ICollection<ElementId> subRegionIds;
					try
					{
						subRegionIds = surface.GetHostedSubRegionIds();
					}
					catch
					{
						continue;
					}
					if (subRegionIds == null)
					{
						continue;
					}
					foreach (ElementId subRegionId in subRegionIds)
					{
						if (IsValidElementId(subRegionId) && added.Add(GetElementIdValue(subRegionId)) && _doc.GetElement(subRegionId) is TopographySurface subRegion)
						{
							candidates.Add(subRegion);
						}
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Same pattern as AddHostedSiteSubRegions. Toposolids with a valid HostTopoId are
		/// subdivisions themselves, so only top-level toposolids contribute subdivision ids.
		/// </summary>
		private void AddToposolidSubdivisions(List<Element> candidates)
		{
			if (_opts.Scope == ModelExportScope.Active3DView && IsValidElementId(_activeViewId))
			{
				return;
			}
			HashSet<long> added = new HashSet<long>(candidates.Select((Element e) => GetElementIdValue(e.Id)));
			try
			{
				List<Toposolid> toposolids = new FilteredElementCollector(_doc).OfClass(typeof(Toposolid)).Cast<Toposolid>().ToList();
				foreach (Toposolid toposolid in toposolids)
				{
					if (IsValidElementId(toposolid.HostTopoId))
					{
						continue;
					}
					ICollection<ElementId> subdivisionIds;
					try
					{
						subdivisionIds = toposolid.GetSubDivisionIds();
					}
					catch
					{
						continue;
					}
					if (subdivisionIds == null)
					{
						continue;
					}
					foreach (ElementId subdivisionId in subdivisionIds)
					{
						if (IsValidElementId(subdivisionId) && added.Add(GetElementIdValue(subdivisionId)) && _doc.GetElement(subdivisionId) is Toposolid subdivision)
						{
							candidates.Add(subdivision);
						}
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Resets the per-element fields first, because GetOrCreatePart and AppendMesh read them
		/// during collection. A null result means the element is dropped. Null happens on missing
		/// geometry, empty parts or cancellation, with missing and empty geometry also noted per
		/// category. Legacy site sub-regions get a second chance through the host-surface rebuild,
		/// which adjusts RecoveredSiteSubRegions or MissingSiteSubRegions.
		/// </summary>
		private ElementGeometry HarvestElement(Element e, Options geoOpts)
		{
			_pendingElement = e;
			_fallbackMaterialId = ElementId.InvalidElementId;
			_fallbackMaterialResolved = false;
			bool isLegacySubRegion = IsLegacySiteSubRegion(e);
			// A small fixed lift in feet, applied only to legacy site sub-regions.
			_surfaceLiftFt = isLegacySubRegion ? 0.016404199475065617 : 0.0;
			GeometryElement geometry;
			if (isLegacySubRegion)
			{
				// Legacy sub-regions first request geometry with non-visible objects included,
				// then retry with the shared options if that gives null.
				Options options = new Options
				{
					ComputeReferences = false,
					IncludeNonVisibleObjects = true,
					DetailLevel = geoOpts.DetailLevel
				};
				geometry = e.get_Geometry(options);
				if (geometry is null)
				{
					geometry = e.get_Geometry(geoOpts);
				}
			}
			else
			{
				geometry = GetGeometryWithMechanicalFallback(e, geoOpts);
			}
			if (geometry is null)
			{
				if (isLegacySubRegion)
				{
					ElementGeometry recovered = HarvestLegacySiteSubRegionFromHost((TopographySurface)e, geoOpts);
					if (recovered != null)
					{
						RecoveredSiteSubRegions++;
						return recovered;
					}
					MissingSiteSubRegions++;
				}
				NoteNoGeometry(e);
				return null;
			}
			// Must be resolved before CollectGeometry, because every new part reads
			// _pendingOverride when it is created.
			_pendingOverride = Colors.Resolve(e);
			Dictionary<long, MeshPart> byMaterial = new Dictionary<long, MeshPart>();
			double categoryLod = StandardMepTessellationLod(e);
			// The largest requirement wins. For example, option LOD 0.3 with a category LOD of
			// 0.65 gives 0.65, and a pipe under RenderByDefault raises that to 0.7.
			double lod = Math.Max(_opts.TessellationLod, categoryLod);
			if (_opts.RenderByDefault)
			{
				string renderCategory = GetRenderCategory(e.Category);
				if (renderCategory == "pipe" || renderCategory == "insulation")
				{
					lod = Math.Max(lod, 0.7);
				}
			}
			// Cleared just before collection so the counters below reflect only this element's
			// parts.
			_overrideUsed = false;
			CollectGeometry(geometry, Transform.Identity, byMaterial, lod);
			// A cancel during face or vertex loops can leave a part half filled, so the whole
			// element is discarded instead of returned.
			if (_isCancelled != null && _isCancelled())
			{
				return null;
			}
			if (byMaterial.Count == 0)
			{
				if (isLegacySubRegion)
				{
					ElementGeometry recovered = HarvestLegacySiteSubRegionFromHost((TopographySurface)e, geoOpts);
					if (recovered != null)
					{
						RecoveredSiteSubRegions++;
						return recovered;
					}
					MissingSiteSubRegions++;
				}
				NoteNoGeometry(e);
				return null;
			}
			if (_overrideUsed)
			{
				if (_pendingOverride.Strength == ColorStrength.Strong)
				{
					ColoredByOverride++;
				}
				else
				{
					ColoredByFallback++;
				}
			}
			// Level lookup happens only for elements that produced parts, so the level cache fills
			// lazily.
			LevelInfo levelInfo = ResolveLevel(e);
			ElementGeometry result = new ElementGeometry
			{
				Guid = IfcGuid.FromElement(e),
				Name = SafeName(e),
				Category = e.Category?.Name,
				RenderCategory = GetRenderCategory(e.Category),
				LevelName = levelInfo.Name,
				LevelElevationM = levelInfo.ElevationM
			};
			result.Parts.AddRange(byMaterial.Values);
			// Only fixtures get lamp shape, color temperature and lumen hints.
			if (result.RenderCategory == "fixture")
			{
				ReadFixtureAppearance(e, result);
			}
			if (_opts.IncludeProperties)
			{
				result.Properties = PropertyExtractor.Extract(e, _doc);
			}
			return result;
		}

		/// <summary>
		/// Returns nonzero only at the Medium lightweight level, and then only for categories in
		/// three fixed id groups, each with its own minimum LOD. A result of 0 leaves the option
		/// LOD unchanged through the Math.Max in HarvestElement.
		/// </summary>
		private double StandardMepTessellationLod(Element e)
		{
			if (_opts.Level != LightweightLevel.Medium || e?.Category == null)
			{
				return 0.0;
			}
			long categoryId;
			try
			{
				categoryId = GetCategoryIdValue(e.Category);
			}
			catch
			{
				return 0.0;
			}
			return categoryId switch
			{
				-2008132L or -2008124L or -2008123L or -2008122L or -2008050L or -2008044L or -2008020L or -2008000L => 0.65, 
				-2008128L or -2008049L or -2008010L => 0.55, 
				-2008099L or -2008055L or -2008016L => 0.4, 
				_ => 0.0, 
			};
		}

		/// <summary>
		/// Maps a few fixed category ids to "pipe", "insulation" or "fixture", and all others to
		/// null. The value is stored on the result and also drives LOD raising and fixture hints.
		/// </summary>
		private static string GetRenderCategory(Category? category)
		{
			if (category == null)
			{
				return null;
			}
			return GetCategoryIdValue(category) switch
			{
				-2008132L or -2008128L or -2008050L or -2008049L or -2008044L => "pipe", 
				-2008124L or -2008123L or -2008122L => "insulation", 
				-2001120L => "fixture", 
				_ => null, 
			};
		}

		/// <summary>
		/// Builds one text from family name, type name and instance name for the name-based hints.
		/// Color temperature comes from a parameter when it lies within 2200 to 7500, otherwise
		/// from the name. Lumens come only from a parameter within 20 to 100000. Any exception
		/// leaves the fields set so far.
		/// </summary>
		private void ReadFixtureAppearance(Element element, ElementGeometry result)
		{
			try
			{
				ElementType type = _doc.GetElement(element.GetTypeId()) as ElementType;
				string nameText = type?.FamilyName + " " + ((type != null) ? SafeName(type) : "") + " " + SafeName(element);
				result.RenderLampShape = RenderHints.LampShape(nameText);
				result.RenderKelvin = ReadFixtureNumber(element, type, (BuiltInParameter)(-1150107), 2200.0, 7500.0, kelvin: true) ?? RenderHints.KelvinFromName(nameText);
				result.RenderLumens = ReadFixtureNumber(element, type, (BuiltInParameter)(-1010503), 20.0, 100000.0, kelvin: false);
			}
			catch
			{
			}
		}

		/// <summary>
		/// The instance is checked before its type, so an in-range instance value wins. Integer
		/// storage is accepted only for the Kelvin case, so an integer lumen parameter is skipped.
		/// Doubles are converted from internal units and rounded, for example 3999.6 becomes 4000.
		/// An out-of-range value or a failed conversion moves on to the type, and null means
		/// neither element supplied a value.
		/// </summary>
		private static int? ReadFixtureNumber(Element instance, ElementType type, BuiltInParameter id, double min, double max, bool kelvin)
		{
			foreach (Element element in new Element[2] { instance, type })
			{
				Parameter parameter = element?.get_Parameter(id);
				if (parameter == null || !parameter.HasValue)
				{
					continue;
				}
				if (parameter.StorageType == StorageType.Integer && kelvin)
				{
					int value = parameter.AsInteger();
					if (value >= min && value <= max)
					{
						return value;
					}
				}
				else
				{
					if (parameter.StorageType != StorageType.Double)
					{
						continue;
					}
					try
					{
						double converted = UnitUtils.ConvertFromInternalUnits(parameter.AsDouble(), kelvin ? UnitTypeId.Kelvin : UnitTypeId.Lumens);
						if (converted >= min && converted <= max)
						{
							return (int)Math.Round(converted);
						}
					}
					catch (ArgumentException)
					{
					}
				}
			}
			return null;
		}

		/// <summary>
		/// True only when the category id equals one fixed value. A missing category or an error
		/// gives false.
		/// </summary>
		private static bool IsMechanicalEquipment(Element? e)
		{
			if (e?.Category == null)
			{
				return false;
			}
			try
			{
				return GetCategoryIdValue(e.Category) == -2001140;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// For elements other than mechanical equipment, the first result is returned unchanged and
		/// a failure propagates. For mechanical equipment, a failed or empty primary read is
		/// retried at Medium and then Coarse detail. The first result with faces or triangles wins;
		/// otherwise the possibly null original comes back.
		/// </summary>
		private GeometryElement GetGeometryWithMechanicalFallback(Element e, Options primary)
		{
			GeometryElement geometry = null;
			try
			{
				geometry = e.get_Geometry(primary);
			}
			catch
			{
				if (!IsMechanicalEquipment(e))
				{
					throw;
				}
			}
			if (!IsMechanicalEquipment(e) || HasRenderableGeometry(geometry))
			{
				return geometry;
			}
			foreach (ViewDetailLevel detailLevel in new[] { ViewDetailLevel.Medium, ViewDetailLevel.Coarse })
			{
				try
				{
					GeometryElement retry = e.get_Geometry(new Options
					{
						ComputeReferences = false,
						IncludeNonVisibleObjects = false,
						DetailLevel = detailLevel
					});
					if (HasRenderableGeometry(retry))
					{
						return retry;
					}
				}
				catch
				{
				}
			}
			return geometry;
		}

		/// <summary>
		/// Recurses into instances. Errors there are ignored, and curves, points and other objects
		/// never count as renderable.
		/// </summary>
		private static bool HasRenderableGeometry(GeometryElement geo)
		{
			if (geo is null)
			{
				return false;
			}
			foreach (GeometryObject geometryObject in geo)
			{
				if (geometryObject is Solid solid)
				{
					if (solid.Faces.Size > 0)
					{
						return true;
					}
				}
				else if (geometryObject is Mesh mesh)
				{
					if (mesh.NumTriangles > 0)
					{
						return true;
					}
				}
				else if (geometryObject is GeometryInstance instance)
				{
					try
					{
						if (HasRenderableGeometry(instance.GetInstanceGeometry()))
						{
							return true;
						}
					}
					catch
					{
					}
				}
			}
			return false;
		}

		/// <summary>
		/// xf is passed unchanged into nested instances, since GetInstanceGeometry already returns
		/// geometry with the instance transform applied. Faceless solids and non-mesh objects are
		/// skipped. A failure inside a nested instance is wrapped and rethrown, which aborts the
		/// whole Harvest.
		/// </summary>
		private void CollectGeometry(GeometryElement geo, Transform xf, Dictionary<long, MeshPart> byMaterial, double lod)
		{
			foreach (GeometryObject geometryObject in geo)
			{
				if (geometryObject is Solid solid)
				{
					if (solid.Faces.Size != 0)
					{
						AppendSolid(solid, xf, byMaterial, lod);
					}
					continue;
				}
				if (geometryObject is Mesh mesh)
				{
					// Bare meshes carry no face, so AppendMesh may try their native vertex normals
					// and always projects textures on XY.
					AppendMesh(mesh, mesh.MaterialElementId, xf, byMaterial, TextureProjection.XY);
					continue;
				}
				if (geometryObject is GeometryInstance instance)
				{
					try
					{
						GeometryElement instanceGeometry = instance.GetInstanceGeometry();
						if (instanceGeometry is not null)
						{
							CollectGeometry(instanceGeometry, xf, byMaterial, lod);
						}
					}
					catch (Exception inner)
					{
						throw new InvalidOperationException("嵌套实例几何提取失败：" + inner.Message, inner);
					}
				}
			}
		}

		/// <summary>
		/// Raises the LOD to CurvedSolidLod when any face is non-planar or any edge is not a line,
		/// but never lowers it. Each face is triangulated and appended separately, so faces with
		/// different materials land in different parts. A triangulation failure aborts the harvest.
		/// </summary>
		private void AppendSolid(Solid solid, Transform xf, Dictionary<long, MeshPart> byMaterial, double lod)
		{
			if (lod < _opts.CurvedSolidLod && HasCurvedBoundary(solid))
			{
				lod = _opts.CurvedSolidLod;
			}
			foreach (Face face in solid.Faces)
			{
				if (_isCancelled != null && _isCancelled())
				{
					break;
				}
				Mesh mesh;
				try
				{
					mesh = face.Triangulate(lod);
				}
				catch (Exception inner)
				{
					throw new InvalidOperationException("构件表面三角化失败：" + inner.Message, inner);
				}
				if (mesh is not null && mesh.NumTriangles != 0)
				{
					AppendMesh(mesh, face.MaterialElementId, xf, byMaterial, TextureProjection.XY, face);
				}
			}
		}

		private static bool HasCurvedBoundary(Solid solid)
		{
			foreach (Face face in solid.Faces)
			{
				if (!(face is PlanarFace))
				{
					return true;
				}
			}
			foreach (Edge edge in solid.Edges)
			{
				using Curve curve = edge.AsCurve();
				if (curve is not null && !(curve is Line))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Native normals are used only when they are stored per vertex and their count equals the
		/// vertex count, so normal i lines up with vertex i. Any reflection or invocation failure
		/// gives null.
		/// </summary>
		private static IList<XYZ> ReadNativeVertexNormals(Mesh mesh, int vertexCount)
		{
			if (MeshGetNormals == null || MeshNormalDistribution == null)
			{
				return null;
			}
			try
			{
				if (!string.Equals(MeshNormalDistribution.GetValue(mesh)?.ToString(), "AtEachPoint", StringComparison.Ordinal))
				{
					return null;
				}
				IList<XYZ> normals = MeshGetNormals.Invoke(mesh, null) as IList<XYZ>;
				if (normals == null || normals.Count != vertexCount)
				{
					return null;
				}
				return normals;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Appends one mesh to the part for its material. Vertices go through the combined
		/// transform and lift, are offset and scaled to meters, and optional texture coordinates
		/// and normals are added for each vertex. Triangle indices are shifted by the part's
		/// existing vertex count so several meshes can share one part.
		/// </summary>
		private void AppendMesh(Mesh mesh, ElementId materialId, Transform xf, Dictionary<long, MeshPart> byMaterial, TextureProjection projection, Face projectionFace = null)
		{
			MeshPart part = GetOrCreatePart(materialId, byMaterial);
			// Face-based projection is computed only for textured parts that come from a face.
			// Other cases use the projection passed in.
			TextureProjection textureProjection = ((part.Texture != null && projectionFace is not null) ? ProjectionFor(projectionFace, xf) : projection);
			// Existing vertex count, later added to every new index. A part that already holds 120
			// floats has 40 vertices, so index 0 of this mesh becomes 40.
			int count = part.Vertices.Count / 3;
			IList<XYZ> vertices = mesh.Vertices;
			int vertexCount = vertices.Count;
			int numTriangles = mesh.NumTriangles;
			// Grows the lists at most once per mesh, to at least the exact need or double the
			// current capacity, whichever is larger.
			int vertexCapacity = part.Vertices.Count + vertexCount * 3;
			if (part.Vertices.Capacity < vertexCapacity)
			{
				part.Vertices.Capacity = Math.Max(vertexCapacity, Math.Max(4, part.Vertices.Capacity * 2));
			}
			int indexCapacity = part.Indices.Count + numTriangles * 3;
			if (part.Indices.Capacity < indexCapacity)
			{
				part.Indices.Capacity = Math.Max(indexCapacity, Math.Max(4, part.Indices.Capacity * 2));
			}
			if (part.Texture != null)
			{
				int texCoordCapacity = part.TexCoords.Count + vertexCount * 2;
				if (part.TexCoords.Capacity < texCoordCapacity)
				{
					part.TexCoords.Capacity = Math.Max(texCoordCapacity, Math.Max(4, part.TexCoords.Capacity * 2));
				}
			}
			XYZ offsetOrZero = _opts.OriginOffset ?? XYZ.Zero;
			Transform toExport;
			try
			{
				// Local placement is applied first, then the unit transform. If the multiplication
				// throws, only the unit transform is used.
				toExport = ((xf == null || xf.IsIdentity) ? _unitTransform : _unitTransform.Multiply(xf));
			}
			catch
			{
				toExport = _unitTransform;
			}
			XYZ basisX = toExport.BasisX;
			XYZ basisY = toExport.BasisY;
			XYZ basisZ = toExport.BasisZ;
			XYZ origin = toExport.Origin;
			// Cylindrical faces get analytic normals. Other curved faces and bare meshes try
			// native normals. Planar faces compute none.
			bool curvedFace = projectionFace is not null && !(projectionFace is PlanarFace);
			CylinderField cylinderField = CircularCylinder(projectionFace);
			IList<XYZ> nativeNormals = ((cylinderField == null && (curvedFace || projectionFace is null)) ? ReadNativeVertexNormals(mesh, vertexCount) : null);
			bool computeNormals = curvedFace || nativeNormals != null;
			SurfaceNormals.Transform normalTransform = null;
			if (computeNormals)
			{
				normalTransform = new SurfaceNormals.Transform(basisX.X, basisX.Y, basisX.Z, basisY.X, basisY.Y, basisY.Z, basisZ.X, basisZ.Y, basisZ.Z);
				// When a part gets normals for the first time, its earlier vertices are padded
				// with zero normals so Normals stays parallel to Vertices. For example, 10 earlier
				// vertices receive 30 zeros.
				while (part.Normals.Count < count * 3)
				{
					part.Normals.Add(0f);
				}
			}
			// Once a part holds any normals, every later append writes one normal per vertex, zero
			// where none was computed, to keep the arrays aligned.
			bool writeNormals = computeNormals || part.Normals.Count > 0;
			if (writeNormals && part.Normals.Capacity < vertexCapacity)
			{
				part.Normals.Capacity = Math.Max(vertexCapacity, Math.Max(4, part.Normals.Capacity * 2));
			}
			double liftX = 0.0;
			double liftY = 0.0;
			double liftZ = 0.0;
			if (_surfaceLiftFt > 0.0)
			{
				// The lift goes through OfVector, so only the rotation and scale of the unit
				// transform apply, not its translation.
				XYZ lift = _unitTransform.OfVector(new XYZ(0.0, 0.0, _surfaceLiftFt));
				liftX = lift.X;
				liftY = lift.Y;
				liftZ = lift.Z;
			}
			for (int i = 0; i < vertexCount; i++)
			{
				// Checks cancellation every 256 vertices. Returning here leaves vertices without
				// indices, which HarvestElement discards by returning null after a cancel.
				if ((i & 0xFF) == 0 && _isCancelled != null && _isCancelled())
				{
					return;
				}
				XYZ vertex = vertices[i];
				// Inline form of origin + BasisX·x + BasisY·y + BasisZ·z, plus the lift.
				double x = origin.X + basisX.X * vertex.X + basisY.X * vertex.Y + basisZ.X * vertex.Z + liftX;
				double y = origin.Y + basisX.Y * vertex.X + basisY.Y * vertex.Y + basisZ.Y * vertex.Z + liftY;
				double z = origin.Z + basisX.Z * vertex.X + basisY.Z * vertex.Y + basisZ.Z * vertex.Z + liftZ;
				if (part.Texture != null)
				{
					// Texture coordinates use the transformed position before the origin offset,
					// so the offset does not shift textures.
					AppendTextureCoordinate(part, new XYZ(x, y, z), textureProjection);
				}
				part.Vertices.Add((float)((x - offsetOrZero.X) * ExportOptions.FeetToMeters));
				part.Vertices.Add((float)((y - offsetOrZero.Y) * ExportOptions.FeetToMeters));
				part.Vertices.Add((float)((z - offsetOrZero.Z) * ExportOptions.FeetToMeters));
				if (!writeNormals)
				{
					continue;
				}
				double nx = 0.0;
				double ny = 0.0;
				double nz = 0.0;
				if (cylinderField != null)
				{
					// Cylinder normals are computed from the untransformed vertex in the face's
					// own coordinates, then rotated by normalTransform below.
					SurfaceNormals.Cylinder(vertex.X, vertex.Y, vertex.Z, cylinderField.Origin.X, cylinderField.Origin.Y, cylinderField.Origin.Z, cylinderField.Axis.X, cylinderField.Axis.Y, cylinderField.Axis.Z, cylinderField.Sign, out nx, out ny, out nz);
				}
				else if (computeNormals)
				{
					XYZ normal = ((nativeNormals != null) ? nativeNormals[i] : null);
					// A curved face whose native normal is missing or degenerate falls back to the
					// face normal at the vertex's projected UV point.
					if (!UsableNormal(normal) && curvedFace)
					{
						normal = ProjectedFaceNormal(projectionFace, vertex);
					}
					if (UsableNormal(normal))
					{
						nx = normal.X;
						ny = normal.Y;
						nz = normal.Z;
					}
				}
				// Zero-length normals skip the rotation and are written as zeros.
				if (nx * nx + ny * ny + nz * nz > 1E-20)
				{
					normalTransform.Apply(ref nx, ref ny, ref nz);
				}
				part.Normals.Add((float)nx);
				part.Normals.Add((float)ny);
				part.Normals.Add((float)nz);
			}
			// A negative triple product means the transform mirrors geometry, for example BasisX =
			// (-1,0,0) gives -1. Indices 1 and 2 are then swapped so triangles keep their facing.
			bool mirrored = basisX.CrossProduct(basisY).DotProduct(basisZ) < 0.0;
			for (int j = 0; j < numTriangles; j++)
			{
				MeshTriangle triangle = mesh.get_Triangle(j);
				part.Indices.Add(count + (int)triangle.get_Index(0));
				if (mirrored)
				{
					part.Indices.Add(count + (int)triangle.get_Index(2));
					part.Indices.Add(count + (int)triangle.get_Index(1));
				}
				else
				{
					part.Indices.Add(count + (int)triangle.get_Index(1));
					part.Indices.Add(count + (int)triangle.get_Index(2));
				}
			}
		}

		/// <summary>
		/// Accepts only non-null vectors with a finite squared length above 1e-20. NaN also fails,
		/// because every comparison with NaN is false.
		/// </summary>
		private static bool UsableNormal(XYZ? n)
		{
			if (n == null)
			{
				return false;
			}
			double lengthSquared = n!.X * n!.X + n.Y * n.Y + n.Z * n.Z;
			if (lengthSquared > 1E-20)
			{
				return !double.IsInfinity(lengthSquared);
			}
			return false;
		}

		/// <summary>
		/// Null when the projection fails or gives no UV point, so the caller keeps a zero normal.
		/// </summary>
		private static XYZ ProjectedFaceNormal(Face? face, XYZ point)
		{
			try
			{
				using IntersectionResult intersectionResult = face!.Project(point);
				return (intersectionResult?.UVPoint != null) ? face!.ComputeNormal(intersectionResult!.UVPoint) : null;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Accepts only true circular cylinders: non-degenerate radius vectors of equal length,
		/// perpendicular to each other, with the first perpendicular to the axis, all within a
		/// relative tolerance of 1e-7. Sign compares the outward radial direction at the face's UV
		/// midpoint with the face normal. A face whose normal points toward the axis gets -1, and
		/// any failure gives null.
		/// </summary>
		private static CylinderField CircularCylinder(Face? face)
		{
			CylindricalFace cylinder = face as CylindricalFace;
			if (cylinder == null)
			{
				return null;
			}
			try
			{
				XYZ radiusX = cylinder.get_Radius(0);
				XYZ radiusY = cylinder.get_Radius(1);
				double length = radiusX.GetLength();
				XYZ axis = cylinder.Axis.Normalize();
				if (length < 1E-09)
				{
					return null;
				}
				if (Math.Abs(length - radiusY.GetLength()) > length * 1E-07)
				{
					return null;
				}
				if (Math.Abs(radiusX.DotProduct(radiusY)) > length * length * 1E-07)
				{
					return null;
				}
				if (Math.Abs(radiusX.DotProduct(axis)) > length * 1E-07)
				{
					return null;
				}
				BoundingBoxUV boundingBox = cylinder.GetBoundingBox();
				UV midUv = new UV((boundingBox.Min.U + boundingBox.Max.U) * 0.5, (boundingBox.Min.V + boundingBox.Max.V) * 0.5);
				XYZ midPoint = cylinder.Evaluate(midUv);
				XYZ midNormal = cylinder.ComputeNormal(midUv);
				XYZ radial = midPoint - cylinder.Origin;
				// Removes the axis component so radial points straight away from the axis at the
				// sample point.
				radial -= axis * radial.DotProduct(axis);
				return new CylinderField
				{
					Origin = cylinder.Origin,
					Axis = axis,
					Sign = ((radial.DotProduct(midNormal) >= 0.0) ? 1 : (-1))
				};
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Parts are keyed by material id value, so all faces with the same material merge into one
		/// part. Faces without a valid material use the element's resolved material, looked up once
		/// per element. If that also fails they share the part keyed by the invalid id's value. A
		/// Strong override always replaces RGB, while a Weak one does so only when the material has
		/// no color. Alpha and texture always come from the material.
		/// </summary>
		private MeshPart GetOrCreatePart(ElementId materialId, Dictionary<long, MeshPart> byMaterial)
		{
			if (!IsValidElementId(materialId) && !_fallbackMaterialResolved)
			{
				_fallbackMaterialId = ResolveElementMaterial(_pendingElement);
				_fallbackMaterialResolved = true;
			}
			ElementId id = (IsValidElementId(materialId) ? materialId : _fallbackMaterialId);
			long elementIdValue = GetElementIdValue(id);
			if (byMaterial.TryGetValue(elementIdValue, out var existing))
			{
				return existing;
			}
			ColorInfo colorInfo = ResolveColor(id);
			ResolvedColor pendingOverride = _pendingOverride;
			bool useOverride = pendingOverride.Strength == ColorStrength.Strong || (pendingOverride.Strength == ColorStrength.Weak && !colorInfo.HasColor);
			if (useOverride)
			{
				_overrideUsed = true;
			}
			MeshPart part = ((!useOverride) ? new MeshPart
			{
				R = colorInfo.R,
				G = colorInfo.G,
				B = colorInfo.B,
				A = colorInfo.A,
				MaterialName = colorInfo.Name,
				AppearanceMaterialName = colorInfo.Name,
				Texture = colorInfo.Texture
			} : new MeshPart
			{
				R = pendingOverride.R,
				G = pendingOverride.G,
				B = pendingOverride.B,
				A = colorInfo.A,
				MaterialName = pendingOverride.Name ?? colorInfo.Name,
				AppearanceMaterialName = colorInfo.Name,
				Texture = colorInfo.Texture
			});
			// Only positive ids that resolved to a real Material are recorded as the part's source
			// material.
			if (elementIdValue > 0 && colorInfo.HasSourceMaterial)
			{
				part.SourceMaterialId = elementIdValue;
			}
			byMaterial[elementIdValue] = part;
			return part;
		}

		private static bool IsValidElementId(ElementId? id)
		{
			if (id != null)
			{
				return id != ElementId.InvalidElementId;
			}
			return false;
		}

		private bool IsLegacySiteSubRegion(Element e)
		{
			try
			{
				TopographySurface surface = e as TopographySurface;
				return surface != null && surface.IsSiteSubRegion;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Rebuilds a sub-region from its host surface. The host's triangles are kept when their
		/// centroid lies inside the boundary loops under the even-odd rule, tested in plan. If no
		/// triangle qualifies, any triangle touching the region is kept instead. Any exception or
		/// empty result gives null, which the caller counts as missing.
		/// </summary>
		private ElementGeometry HarvestLegacySiteSubRegionFromHost(TopographySurface subRegion, Options geoOpts)
		{
			try
			{
				SiteSubRegion siteSubRegion = subRegion?.AsSiteSubRegion();
				if (siteSubRegion == null || !siteSubRegion.IsValidObject)
				{
					return null;
				}
				TopographySurface host = _doc.GetElement(siteSubRegion.HostId) as TopographySurface;
				if (host == null)
				{
					return null;
				}
				List<List<XYZ>> boundary = TessellateBoundary(siteSubRegion.GetBoundary());
				if (boundary.Count == 0)
				{
					return null;
				}
				Options options = new Options
				{
					ComputeReferences = false,
					IncludeNonVisibleObjects = true,
					DetailLevel = geoOpts.DetailLevel
				};
				GeometryElement hostGeometry = host.get_Geometry(options) ?? host.get_Geometry(geoOpts);
				if (hostGeometry is null)
				{
					return null;
				}
				// Sets the per-element fields itself, because this path does not go through
				// GetOrCreatePart.
				_pendingElement = subRegion;
				_pendingOverride = Colors.Resolve(subRegion);
				_overrideUsed = false;
				_fallbackMaterialResolved = true;
				_fallbackMaterialId = ResolveElementMaterial(subRegion);
				MeshPart meshPart = CreateMaterialPart(_fallbackMaterialId);
				List<XYZ[]> triangles = new List<XYZ[]>();
				// Uses the option LOD only; the category and render LOD raises in HarvestElement
				// do not apply here.
				CollectTerrainTriangles(hostGeometry, triangles, _opts.TessellationLod);
				foreach (XYZ[] tri in triangles)
				{
					XYZ centroid = new XYZ((tri[0].X + tri[1].X + tri[2].X) / 3.0, (tri[0].Y + tri[1].Y + tri[2].Y) / 3.0, (tri[0].Z + tri[1].Z + tri[2].Z) / 3.0);
					if (PointInRegion(centroid, boundary))
					{
						AppendTerrainTriangle(meshPart, tri);
					}
				}
				// Second pass for regions smaller than the host triangles, where no centroid falls
				// inside but boundary vertices lie within a triangle.
				if (meshPart.Indices.Count == 0)
				{
					foreach (XYZ[] tri in triangles)
					{
						if (TriangleTouchesRegion(tri, boundary))
						{
							AppendTerrainTriangle(meshPart, tri);
						}
					}
				}
				if (meshPart.Indices.Count == 0)
				{
					return null;
				}
				if (_overrideUsed)
				{
					if (_pendingOverride.Strength == ColorStrength.Strong)
					{
						ColoredByOverride++;
					}
					else
					{
						ColoredByFallback++;
					}
				}
				LevelInfo levelInfo = ResolveLevel(subRegion);
				ElementGeometry elementGeometry = new ElementGeometry
				{
					Guid = IfcGuid.FromElement(subRegion),
					Name = SafeName(subRegion),
					Category = subRegion.Category?.Name,
					LevelName = levelInfo.Name,
					LevelElevationM = levelInfo.ElevationM
				};
				elementGeometry.Parts.Add(meshPart);
				if (_opts.IncludeProperties)
				{
					elementGeometry.Properties = PropertyExtractor.Extract(subRegion, _doc);
				}
				return elementGeometry;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Same override rule as GetOrCreatePart, but the part is not stored in a dictionary. The
		/// source id is clamped to at least 0 when the material is real.
		/// </summary>
		private MeshPart CreateMaterialPart(ElementId materialId)
		{
			ColorInfo colorInfo = ResolveColor(materialId);
			ResolvedColor pendingOverride = _pendingOverride;
			bool useOverride = pendingOverride.Strength == ColorStrength.Strong || (pendingOverride.Strength == ColorStrength.Weak && !colorInfo.HasColor);
			if (useOverride)
			{
				_overrideUsed = true;
			}
			MeshPart meshPart = ((!useOverride) ? new MeshPart
			{
				R = colorInfo.R,
				G = colorInfo.G,
				B = colorInfo.B,
				A = colorInfo.A,
				MaterialName = colorInfo.Name,
				AppearanceMaterialName = colorInfo.Name,
				Texture = colorInfo.Texture
			} : new MeshPart
			{
				R = pendingOverride.R,
				G = pendingOverride.G,
				B = pendingOverride.B,
				A = colorInfo.A,
				MaterialName = pendingOverride.Name ?? colorInfo.Name,
				AppearanceMaterialName = colorInfo.Name,
				Texture = colorInfo.Texture
			});
			if (colorInfo.HasSourceMaterial)
			{
				meshPart.SourceMaterialId = Math.Max(0L, GetElementIdValue(materialId));
			}
			return meshPart;
		}

		/// <summary>
		/// Collects triangles in raw model coordinates for plan-view clipping. Faces that fail to
		/// triangulate are skipped, while an instance failure propagates to the caller's catch.
		/// </summary>
		private void CollectTerrainTriangles(GeometryElement geo, List<XYZ[]> output, double lod)
		{
			foreach (GeometryObject geometryObject in geo)
			{
				if (geometryObject is Mesh mesh)
				{
					AppendMeshTriangles(mesh, output);
					continue;
				}
				if (geometryObject is Solid solid)
				{
					foreach (Face face in solid.Faces)
					{
						Mesh faceMesh;
						try
						{
							faceMesh = face.Triangulate(lod);
						}
						catch
						{
							continue;
						}
						if (faceMesh is not null)
						{
							AppendMeshTriangles(faceMesh, output);
						}
					}
					continue;
				}
				if (geometryObject is GeometryInstance instance)
				{
					GeometryElement instanceGeometry = instance.GetInstanceGeometry();
					if (instanceGeometry is not null)
					{
						CollectTerrainTriangles(instanceGeometry, output, lod);
					}
				}
			}
		}

		/// <summary>
		/// Drops triangles whose plan-projected area is under the tolerance, because vertical or
		/// degenerate triangles cannot be tested in plan. The cross product's Z equals twice the
		/// signed XY area, so (0,0,0),(1,0,0),(0,0,1) gives 0 and is dropped.
		/// </summary>
		private static void AppendMeshTriangles(Mesh mesh, List<XYZ[]> output)
		{
			for (int i = 0; i < mesh.NumTriangles; i++)
			{
				MeshTriangle triangle;
				try
				{
					triangle = mesh.get_Triangle(i);
				}
				catch
				{
					continue;
				}
				XYZ a = triangle.get_Vertex(0);
				XYZ b = triangle.get_Vertex(1);
				XYZ c = triangle.get_Vertex(2);
				if (!(Math.Abs((b - a).CrossProduct(c - a).Z) < 1E-10))
				{
					output.Add(new XYZ[3] { a, b, c });
				}
			}
		}

		/// <summary>
		/// Each triangle gets three new unshared vertices and no normals. The lift is added in
		/// model Z before the unit transform, unlike AppendMesh, which transforms the lift as a
		/// vector.
		/// </summary>
		private void AppendTerrainTriangle(MeshPart part, XYZ[] tri)
		{
			int count = part.Vertices.Count / 3;
			XYZ offsetOrZero = _opts.OriginOffset ?? XYZ.Zero;
			for (int i = 0; i < 3; i++)
			{
				XYZ point = tri[i];
				if (_surfaceLiftFt > 0.0)
				{
					point = new XYZ(point.X, point.Y, point.Z + _surfaceLiftFt);
				}
				XYZ exported = _unitTransform.OfPoint(point);
				if (part.Texture != null)
				{
					AppendTextureCoordinate(part, exported, TextureProjection.XY);
				}
				part.Vertices.Add((float)((exported.X - offsetOrZero.X) * ExportOptions.FeetToMeters));
				part.Vertices.Add((float)((exported.Y - offsetOrZero.Y) * ExportOptions.FeetToMeters));
				part.Vertices.Add((float)((exported.Z - offsetOrZero.Z) * ExportOptions.FeetToMeters));
			}
			part.Indices.Add(count);
			part.Indices.Add(count + 1);
			part.Indices.Add(count + 2);
		}

		/// <summary>
		/// Flattens each curve loop to a point list, dropping consecutive points with the same XY
		/// and a closing point equal to the first. Curves that fail to tessellate are skipped, and
		/// loops left with two points or fewer are discarded.
		/// </summary>
		private static List<List<XYZ>> TessellateBoundary(IList<CurveLoop> curveLoops)
		{
			List<List<XYZ>> loops = new List<List<XYZ>>();
			if (curveLoops == null)
			{
				return loops;
			}
			foreach (CurveLoop curveLoop in curveLoops)
			{
				List<XYZ> points = new List<XYZ>();
				foreach (Curve curve in curveLoop)
				{
					IList<XYZ> tessellated;
					try
					{
						tessellated = curve.Tessellate();
					}
					catch
					{
						continue;
					}
					foreach (XYZ point in tessellated)
					{
						if (points.Count == 0 || !SameXY(points[points.Count - 1], point))
						{
							points.Add(point);
						}
					}
				}
				if (points.Count <= 2)
				{
					continue;
				}
				if (SameXY(points[0], points[points.Count - 1]))
				{
					points.RemoveAt(points.Count - 1);
				}
				if (points.Count > 2)
				{
					loops.Add(points);
				}
			}
			return loops;
		}

		private static bool SameXY(XYZ a, XYZ b)
		{
			return Math.Abs(a.X - b.X) < 1E-08 && Math.Abs(a.Y - b.Y) < 1E-08;
		}

		/// <summary>
		/// Even-odd across loops: a point inside both an outer loop and a hole loop toggles twice
		/// and counts as outside.
		/// </summary>
		private static bool PointInRegion(XYZ p, List<List<XYZ>> loops)
		{
			bool inside = false;
			foreach (List<XYZ> loop in loops)
			{
				if (PointInPolygon(p, loop))
				{
					inside = !inside;
				}
			}
			return inside;
		}

		/// <summary>
		/// Casts a horizontal ray in XY and counts edge crossings. The first half of the condition
		/// rules out horizontal edges before the division, so it never divides by zero.
		/// </summary>
		private static bool PointInPolygon(XYZ p, List<XYZ> polygon)
		{
			bool result = false;
			int i = 0;
			int j = polygon.Count - 1;
			for (; i < polygon.Count; i++)
			{
				XYZ a = polygon[i];
				XYZ b = polygon[j];
				if (a.Y > p.Y != b.Y > p.Y && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
				{
					result = !result;
				}
				j = i;
			}
			return result;
		}

		/// <summary>
		/// Checks vertices only, in both directions: a triangle vertex inside the region, or a
		/// boundary vertex inside the triangle.
		/// </summary>
		private static bool TriangleTouchesRegion(XYZ[] tri, List<List<XYZ>> loops)
		{
			if (PointInRegion(tri[0], loops) || PointInRegion(tri[1], loops) || PointInRegion(tri[2], loops))
			{
				return true;
			}
			foreach (List<XYZ> loop in loops)
			{
				foreach (XYZ point in loop)
				{
					if (PointInTriangleXY(point, tri[0], tri[1], tri[2]))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// A point is inside when the three edge signs do not disagree, which works for either
		/// winding. Zero signs set neither flag, so points on an edge count as inside.
		/// </summary>
		private static bool PointInTriangleXY(XYZ p, XYZ a, XYZ b, XYZ c)
		{
			double d1 = SignXY(p, a, b);
			double d2 = SignXY(p, b, c);
			double d3 = SignXY(p, c, a);
			bool hasNegative = d1 < 0.0 || d2 < 0.0 || d3 < 0.0;
			bool hasPositive = d1 > 0.0 || d2 > 0.0 || d3 > 0.0;
			return !(hasNegative && hasPositive);
		}

		/// <summary>
		/// Z component of (p1−p3)×(p2−p3), the signed doubled area of the plan triangle.
		/// </summary>
		private static double SignXY(XYZ p1, XYZ p2, XYZ p3)
		{
			return (p1.X - p3.X) * (p2.Y - p3.Y) - (p2.X - p3.X) * (p1.Y - p3.Y);
		}

		/// <summary>
		/// Tries sources in a fixed order and returns the first valid id. A toposolid subdivision
		/// first reads its own parameter, then a fixed built-in parameter is read. Next comes the
		/// first element-id parameter that refers to a Material, then the element's material ids,
		/// then the type's material ids, then the first compound-structure layer with a material.
		/// Each stage's exceptions are ignored.
		/// </summary>
		private ElementId ResolveElementMaterial(Element? e)
		{
			if (e == null)
			{
				return ElementId.InvalidElementId;
			}
			ElementId found;
			try
			{
				Toposolid toposolid = e as Toposolid;
				if (toposolid != null && IsValidElementId(toposolid.HostTopoId))
				{
					ElementId subdivisionMaterialId = e.get_Parameter((BuiltInParameter)(-1155267))?.AsElementId();
					if (IsValidElementId(subdivisionMaterialId))
					{
						return subdivisionMaterialId;
					}
				}
			}
			catch
			{
			}
			try
			{
				ElementId materialParamId = e.get_Parameter((BuiltInParameter)(-1002107))?.AsElementId();
				if (IsValidElementId(materialParamId))
				{
					return materialParamId;
				}
			}
			catch
			{
			}
			try
			{
				foreach (Parameter parameter in e.Parameters)
				{
					if (parameter != null && parameter.StorageType == StorageType.ElementId && parameter.HasValue)
					{
						ElementId referencedId = parameter.AsElementId();
						if (IsValidElementId(referencedId) && _doc.GetElement(referencedId) is Material)
						{
							return referencedId;
						}
					}
				}
			}
			catch
			{
			}
			try
			{
				ICollection<ElementId> materialIds = e.GetMaterialIds(false);
				found = materialIds?.FirstOrDefault(IsValidElementId);
				if (IsValidElementId(found))
				{
					return found;
				}
			}
			catch
			{
			}
			try
			{
				Element type = _doc.GetElement(e.GetTypeId());
				ICollection<ElementId> typeMaterialIds = type?.GetMaterialIds(false);
				found = typeMaterialIds?.FirstOrDefault(IsValidElementId);
				if (IsValidElementId(found))
				{
					return found;
				}
				IList<CompoundStructureLayer> layers = (type as HostObjAttributes)?.GetCompoundStructure()?.GetLayers();
				CompoundStructureLayer layer = layers?.FirstOrDefault((CompoundStructureLayer x) => IsValidElementId(x.MaterialId));
				if (layer != null && IsValidElementId(layer.MaterialId))
				{
					return layer.MaterialId;
				}
			}
			catch
			{
			}
			return ElementId.InvalidElementId;
		}

		/// <summary>
		/// Samples the face normal at the midpoint of its UV bounding box. Any failure gives XY.
		/// </summary>
		private TextureProjection ProjectionFor(Face face, Transform localTransform = null)
		{
			try
			{
				BoundingBoxUV boundingBox = face.GetBoundingBox();
				UV midUv = new UV((boundingBox.Min.U + boundingBox.Max.U) * 0.5, (boundingBox.Min.V + boundingBox.Max.V) * 0.5);
				return ProjectionFor(face.ComputeNormal(midUv), localTransform);
			}
			catch
			{
				return TextureProjection.XY;
			}
		}

		/// <summary>
		/// Picks the plane facing the dominant normal axis in export space, with ties favoring XY
		/// and then XZ. For example, a normal of (0.6, 0.8, 0) gives XZ, since |Y| &gt; |X| and Z
		/// is 0.
		/// </summary>
		private TextureProjection ProjectionFor(XYZ normal, Transform localTransform = null)
		{
			try
			{
				XYZ direction = normal;
				if (localTransform != null && !localTransform.IsIdentity)
				{
					direction = localTransform.OfVector(direction);
				}
				direction = _unitTransform.OfVector(direction);
				double ax = Math.Abs(direction.X);
				double ay = Math.Abs(direction.Y);
				double az = Math.Abs(direction.Z);
				if (az >= ax && az >= ay)
				{
					return TextureProjection.XY;
				}
				if (ay >= ax)
				{
					return TextureProjection.XZ;
				}
				return TextureProjection.YZ;
			}
			catch
			{
				return TextureProjection.XY;
			}
		}

		/// <summary>
		/// Projects the position in meters onto the chosen plane, divides by the texture scale (at
		/// least 0.001) and adds the offset, then rotates. V is negated before storing. For
		/// example, 2 m along X with ScaleXM 4 and OffsetX 0.25 gives u = 0.75.
		/// </summary>
		private static void AppendTextureCoordinate(MeshPart part, XYZ p, TextureProjection projection)
		{
			MaterialTexture texture = part.Texture;
			double x = p.X * ExportOptions.FeetToMeters;
			double y = p.Y * ExportOptions.FeetToMeters;
			double z = p.Z * ExportOptions.FeetToMeters;
			double u;
			double v;
			switch (projection)
			{
			case TextureProjection.XZ:
				u = x;
				v = z;
				break;
			case TextureProjection.YZ:
				u = y;
				v = z;
				break;
			default:
				u = x;
				v = y;
				break;
			}
			u = u / Math.Max(0.001, texture.ScaleXM) + texture.OffsetX;
			v = v / Math.Max(0.001, texture.ScaleYM) + texture.OffsetY;
			if (Math.Abs(texture.AngleRadians) > 1E-08)
			{
				double cos = Math.Cos(texture.AngleRadians);
				double sin = Math.Sin(texture.AngleRadians);
				double rotatedU = u * cos - v * sin;
				double rotatedV = u * sin + v * cos;
				u = rotatedU;
				v = rotatedV;
			}
			part.TexCoords.Add((float)u);
			part.TexCoords.Add((float)(0.0 - v));
		}

		/// <summary>
		/// Opaque light grey. HasColor is false, so a Weak override can replace it.
		/// </summary>
		private static ColorInfo DefaultColor()
		{
			return new ColorInfo
			{
				R = 0.72f,
				G = 0.72f,
				B = 0.72f,
				A = 1f,
				Name = "默认",
				HasColor = false
			};
		}

		/// <summary>
		/// Invalid ids return the default without caching. The material color is converted from
		/// sRGB to linear, and alpha is 1 − transparency/100 clamped to [0.08, 1], so transparency
		/// 50 gives 0.5 and 100 gives 0.08. An appearance color replaces the base color, while
		/// appearance opacity can only lower alpha. Ids that are not materials are cached as the
		/// default with HasSourceMaterial false.
		/// </summary>
		private ColorInfo ResolveColor(ElementId materialId)
		{
			if (materialId == null || materialId == ElementId.InvalidElementId)
			{
				return DefaultColor();
			}
			if (_materialCache.TryGetValue(materialId, out var value))
			{
				return value;
			}
			ColorInfo result = DefaultColor();
			if (_doc.GetElement(materialId) is Material material)
			{
				result.HasSourceMaterial = true;
				Color color = material.Color;
				if (color != null && color.IsValid)
				{
					result.R = ColorResolver.SrgbToLinear(color.Red / 255f);
					result.G = ColorResolver.SrgbToLinear(color.Green / 255f);
					result.B = ColorResolver.SrgbToLinear(color.Blue / 255f);
					result.HasColor = true;
				}
				result.A = Math.Max(0.08f, Math.Min(1f, 1f - material.Transparency / 100f));
				result.Name = material.Name;
				MaterialAppearanceInfo materialAppearanceInfo = MaterialAppearanceReader.Read(_doc, material);
				if (materialAppearanceInfo != null)
				{
					if (materialAppearanceInfo.HasColor)
					{
						result.R = materialAppearanceInfo.R;
						result.G = materialAppearanceInfo.G;
						result.B = materialAppearanceInfo.B;
						result.HasColor = true;
					}
					if (materialAppearanceInfo.Opacity.HasValue)
					{
						result.A = Math.Max(0.08f, Math.Min(result.A, materialAppearanceInfo.Opacity.Value));
					}
					result.Texture = materialAppearanceInfo.Texture;
				}
			}
			_materialCache[materialId] = result;
			return result;
		}

		/// <summary>
		/// Falls back from LevelId to three fixed parameters in order. If nothing resolves, the
		/// name is null, which excludes the element from level-scoped export.
		/// </summary>
		private LevelInfo ResolveLevel(Element e)
		{
			ElementId levelId = e.LevelId;
			if (levelId == null || levelId == ElementId.InvalidElementId)
			{
				levelId = GetParamElementId(e, (BuiltInParameter)(-1001352)) ?? GetParamElementId(e, (BuiltInParameter)(-1002062)) ?? GetParamElementId(e, (BuiltInParameter)(-1001383)) ?? ElementId.InvalidElementId;
			}
			if (levelId == ElementId.InvalidElementId)
			{
				return new LevelInfo
				{
					Name = null
				};
			}
			if (_levelCache.TryGetValue(levelId, out var value))
			{
				return value;
			}
			LevelInfo result = new LevelInfo
			{
				Name = null
			};
			if (_doc.GetElement(levelId) is Level level)
			{
				result.Name = level.Name;
				result.ElevationFt = level.Elevation;
				result.ElevationM = level.Elevation * ExportOptions.FeetToMeters;
			}
			_levelCache[levelId] = result;
			return result;
		}

		/// <summary>
		/// Returns null for a missing parameter, non-id storage, an invalid id or an exception, so
		/// the ?? chain in ResolveLevel tries the next parameter.
		/// </summary>
		private static ElementId GetParamElementId(Element e, BuiltInParameter bip)
		{
			try
			{
				Parameter parameter = e.get_Parameter(bip);
				if (parameter != null && parameter.StorageType == StorageType.ElementId)
				{
					ElementId id = parameter.AsElementId();
					if (id != ElementId.InvalidElementId)
					{
						return id;
					}
				}
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Null when reading the name throws.
		/// </summary>
		private static string SafeName(Element e)
		{
			try
			{
				return e.Name;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// A null id maps to -1.
		/// </summary>
		internal static long GetElementIdValue(ElementId? id)
		{
			if (id != null)
			{
				return id.Value;
			}
			return -1L;
		}

		internal static long GetCategoryIdValue(Autodesk.Revit.DB.Category c)
		{
			return GetElementIdValue(c.Id);
		}

		/// <summary>
		/// Origin and Axis are in the face's own coordinates, the same frame as the raw mesh
		/// vertices. Sign is +1 or -1.
		/// </summary>
		private sealed class CylinderField
		{
			public XYZ Origin;

			public XYZ Axis;

			public double Sign;
		}

		/// <summary>
		/// RGB is linear. HasColor tells whether the material or its appearance supplied a color,
		/// and HasSourceMaterial whether the id resolved to a Material.
		/// </summary>
		private struct ColorInfo
		{
			public float R;

			public float G;

			public float B;

			public float A;

			public string Name;

			public bool HasColor;

			public bool HasSourceMaterial;

			public MaterialTexture Texture;
		}

		/// <summary>
		/// The feet value is used for level selection, and the meter value is written to the
		/// output.
		/// </summary>
		private struct LevelInfo
		{
			public string Name;

			public double ElevationFt;

			public double ElevationM;
		}

		/// <summary>
		/// Names the two export axes that become U and V.
		/// </summary>
		private enum TextureProjection
		{
			XY,
			XZ,
			YZ
		}
	}
}
