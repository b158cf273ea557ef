/*
 * Handles the spatial preview's annotation label disk cache, builds a combined four-layer test
 * frame and composes multi-layer native renders. Cache lookups turn the layer, its annotation
 * field schema, the scale and the viewport into a canonical text key and hash it with SHA-256 to
 * get a file name under the cache root. The on-screen overlay path reads that file and keeps the
 * resulting display frame in instance fields, so redraws at the same key skip the disk. The
 * composite path asks the native renderer for one frame per layer and alpha-blends them into one
 * BGRA buffer, summing the per-layer statistics.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GDBPreviewer;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

/// <summary>
/// Spatial preview — a custom map view over the native data-source gateway
/// and native preview runtime.
/// </summary>
public partial class GdbSpatialPreviewControl : UserControl
{
	/// <summary>
	/// Blank or whitespace input resets the override to null, so GetAnnotationLabelCacheRoot falls
	/// back to the PreviewCacheManager root.
	/// </summary>
	internal static void SetAnnotationLabelCacheRootForSmoke(string? cacheRoot) =>
		s_annotationLabelCacheRootOverride = string.IsNullOrWhiteSpace(cacheRoot) ? null : cacheRoot;

	/// <summary>
	/// Hashes layer index, name, every field's index, name and native type, and the projected field
	/// indexes. Both lists are sorted first, so the same schema hashes identically whatever order
	/// the fields arrive in. Any rename, retype or change in the projected set gives a different
	/// hex digest and so a different cache key.
	/// </summary>
	private static string ComputeAnnotationCacheFieldSchemaFingerprint(
		LayerDescriptor layer,
		IReadOnlyList<int> projectedFieldIndexes)
	{
		using var sha = SHA256.Create();
		using var canonical = new MemoryStream();
		// leaveOpen keeps the MemoryStream usable after the writer is disposed; disposing the
		// writer at the end of this block is what flushes the buffered text into the stream before
		// hashing.
		using (var writer = new StreamWriter(
			canonical,
			Encoding.UTF8,
			bufferSize: 1024,
			leaveOpen: true))
		{
			writer.Write(layer.Index.ToString(CultureInfo.InvariantCulture));
			writer.Write('|');
			writer.Write(layer.Name);
			writer.Write('|');
			// Each field is written as "index:name:type;", e.g. field 2 named Angle with type 3
			// becomes "2:Angle:3;".
			foreach (var field in layer.Fields.OrderBy(static field => field.Index))
			{
				writer.Write(field.Index.ToString(CultureInfo.InvariantCulture));
				writer.Write(':');
				writer.Write(field.Name);
				writer.Write(':');
				writer.Write(field.NativeType.ToString(CultureInfo.InvariantCulture));
				writer.Write(';');
			}
			writer.Write("|projected=");
			foreach (var index in projectedFieldIndexes.OrderBy(static index => index))
			{
				writer.Write(index.ToString(CultureInfo.InvariantCulture));
				writer.Write(',');
			}
		}

		// Rewinds so ComputeHash reads the whole canonical text and not from the end of the
		// stream.
		canonical.Position = 0;
		return Convert.ToHexString(sha.ComputeHash(canonical));
	}

	/// <summary>
	/// Returns the indexes of fields whose names match any entry below, ignoring case, with
	/// duplicates removed and in ascending order. A layer with none of these names yields an empty
	/// array.
	/// </summary>
	private static int[] ResolveAnnotationCacheFieldIndexes(LayerDescriptor layer)
	{
		string[] names =
		{
			"TextString", "Text", "FEATURENAME", "Name",
			"AnnotationClassID", "AnnotationClass", "ClassID",
			"Angle", "FlipAngle", "FontSize", "Size",
			"FontName", "Font", "TextFont",
			"Bold", "Italic", "Underline",
			"HorizontalAlignment", "HAlign", "HAlignment",
			"VerticalAlignment", "VAlign", "VAlignment",
			"XOffset", "OffsetX", "YOffset", "OffsetY"
		};

		return layer.Fields
			.Where(field => names.Any(name => string.Equals(field.Name, name, StringComparison.OrdinalIgnoreCase)))
			.Select(static field => field.Index)
			.Distinct()
			.OrderBy(static index => index)
			.ToArray();
	}

	/// <summary>
	/// Values from the activation win when present. A blank layer name, a None geometry kind, a
	/// null row count or a blank spatial reference name each fall back to the matching metadata
	/// value, while the field list always comes from metadata.
	/// </summary>
	private static LayerDescriptor BuildAnnotationLayerDescriptor(
		LayerActivationEventArgs activation,
		LayerMetadataDescriptor metadata)
	{
		return new LayerDescriptor(
			metadata.LayerIndex,
			string.IsNullOrWhiteSpace(activation.LayerName) ? metadata.SourceLayerName : activation.LayerName,
			activation.PreviewGeometryKind == PreviewerGeometryKind.None ? metadata.GeometryKind : activation.PreviewGeometryKind,
			activation.RowCount ?? metadata.FeatureCount,
			string.IsNullOrWhiteSpace(activation.SpatialRefName) ? metadata.SpatialReferenceName : activation.SpatialRefName,
			metadata.Fields);
	}

	private static string GetAnnotationLabelCacheRoot()
	{
		if (!string.IsNullOrWhiteSpace(s_annotationLabelCacheRootOverride))
			return s_annotationLabelCacheRootOverride!;
		return PreviewCacheManager.GetAnnotationLabelCacheRoot();
	}

	/// <summary>
	/// Joins every key component with '|' and names the file after the SHA-256 hex digest plus
	/// ".alc". Viewport coordinates use the "R" round-trip format, so even a last-digit change in a
	/// bound produces a different file.
	/// </summary>
	private static string BuildAnnotationLabelCachePath(AnnotationLabelCacheExpectedKey expectedKey)
	{
		using var sha = SHA256.Create();
		using var canonical = new MemoryStream();
		using (var writer = new StreamWriter(canonical, Encoding.UTF8, 1024, leaveOpen: true))
		{
			writer.Write(expectedKey.DatasourceIdentity); writer.Write('|');
			writer.Write(expectedKey.DatasourceFingerprint); writer.Write('|');
			writer.Write(expectedKey.LayerIndex.ToString(CultureInfo.InvariantCulture)); writer.Write('|');
			writer.Write(expectedKey.LayerName); writer.Write('|');
			writer.Write(expectedKey.AnnotationFieldSchemaFingerprint); writer.Write('|');
			writer.Write(expectedKey.SpatialReferenceIdentity); writer.Write('|');
			writer.Write(expectedKey.ScaleDenominator.ToString(CultureInfo.InvariantCulture)); writer.Write('|');
			writer.Write(expectedKey.ViewportMinX.ToString("R", CultureInfo.InvariantCulture)); writer.Write('|');
			writer.Write(expectedKey.ViewportMinY.ToString("R", CultureInfo.InvariantCulture)); writer.Write('|');
			writer.Write(expectedKey.ViewportMaxX.ToString("R", CultureInfo.InvariantCulture)); writer.Write('|');
			writer.Write(expectedKey.ViewportMaxY.ToString("R", CultureInfo.InvariantCulture)); writer.Write('|');
			writer.Write(expectedKey.LabelDisplayDtoVersion); writer.Write('|');
			writer.Write(expectedKey.LabelStylePolicyVersion); writer.Write('|');
			writer.Write(expectedKey.CollisionBudgetPolicyVersion);
		}
		canonical.Position = 0;
		var hash = Convert.ToHexString(sha.ComputeHash(canonical));
		return Path.Combine(GetAnnotationLabelCacheRoot(), hash + ".alc");
	}

	/// <summary>
	/// Draws cached annotation labels for the current annotation layer on top of the view. The
	/// loaded frame is memoized under a key of cache path plus scale denominator, so the file is
	/// read only when the key changes. A missing file simply leaves no overlay.
	/// </summary>
	private void TryAddPersistentAnnotationCacheOverlay(
		Bounds viewport,
		double scale,
		double offsetX,
		double offsetY,
		double viewW,
		double viewH)
	{
		// Only annotation layers with metadata and a source path have a cache key, so anything
		// else returns without touching the overlay state.
		if (_current is null || !IsAnnotationLayer(_current) || _current.LayerMetadata is null || string.IsNullOrWhiteSpace(_current.GdbPath))
			return;
		var scaleDenominator = EstimateScaleDenominator(scale);
		if (scaleDenominator <= 0) return;
		var descriptor = BuildAnnotationLayerDescriptor(_current, _current.LayerMetadata);
		var expectedKey = BuildAnnotationLabelCacheExpectedKey(
			_current.GdbPath!, descriptor, _current.LayerMetadata, scaleDenominator, viewport);
		var cachePath = BuildAnnotationLabelCachePath(expectedKey);
		var cacheKey = cachePath + "|" + scaleDenominator.ToString(CultureInfo.InvariantCulture);
		try
		{
			if (!string.Equals(_persistentAnnotationOverlayKey, cacheKey, StringComparison.Ordinal))
			{
				// State is cleared before the read, so a missing or unreadable file leaves no
				// stale overlay from the previous key.
				_persistentAnnotationOverlayKey = null;
				_persistentAnnotationOverlayFrame = null;
				if (!File.Exists(cachePath)) return;
				// The expected key is passed to the store along with the path so the stored header
				// can be checked against it.
				var cacheResult = AnnotationLabelCacheStore.Read(cachePath, expectedKey);
				var effectiveViewportCandidateBudget =
					EstimateAnnotationReadableCandidateBudget(
						cacheResult.Metadata.LayerMinX,
						cacheResult.Metadata.LayerMinY,
						cacheResult.Metadata.LayerMaxX,
						cacheResult.Metadata.LayerMaxY,
						viewport);
				// The label budget is derived from the layer extent stored in the cache versus the
				// current viewport, so zooming in allows more labels.
				_persistentAnnotationOverlayFrame = BuildAnnotationDisplayOnlyFrame(
					cacheResult.Labels,
					cacheResult.Metadata.LayerFeatureCount,
					cacheResult.Metadata.LayerMinX, cacheResult.Metadata.LayerMinY,
					cacheResult.Metadata.LayerMaxX, cacheResult.Metadata.LayerMaxY,
					0, viewport, effectiveViewportCandidateBudget);
				_persistentAnnotationOverlayKey = cacheKey;
			}

			// Runs on every call, including when the memoized frame was reused without reading the
			// file.
			if (_persistentAnnotationOverlayFrame is not null)
				AddAnnotationLabelsToOverlay(_persistentAnnotationOverlayFrame, viewport, scale,
					offsetX, offsetY, false, false);
		}
		catch (Exception ex)
		{
			// On any read or build failure the memo is dropped, so the next call retries the read
			// instead of drawing a broken frame.
			_persistentAnnotationOverlayKey = null;
			_persistentAnnotationOverlayFrame = null;
			PerfLog($"persistent annotation overlay skipped: {ex.Message}");
		}
	}

	/// <summary>
	/// Turns pixels per data unit into a scale denominator: 1/scale gives data units per pixel,
	/// which is then divided by CssMetersPerPixelAt96Dpi. A non-finite or non-positive input
	/// returns 0, which callers treat as "no key". Any positive result is rounded away from zero
	/// and kept at least 1.
	/// </summary>
	private static long EstimateScaleDenominator(double scale)
	{
		if (!double.IsFinite(scale) || scale <= 0) return 0;
		var scaleDenominator = (1.0 / scale) / CssMetersPerPixelAt96Dpi;
		if (!double.IsFinite(scaleDenominator) || scaleDenominator <= 0) return 0;
		return Math.Max(1L, (long)Math.Round(scaleDenominator, MidpointRounding.AwayFromZero));
	}

	/// <summary>
	/// Grows the label budget with zoom. Example: data 1000×1000 and viewport 100×100 give ratio
	/// sqrt(10·10)=10, and 120·10^1.25 ≈ 2134. That value is clamped to [120,
	/// AnnotationReadableMaxLabels], multiplied by 4, and capped by MaxAnnotationOverlayLabels.
	/// </summary>
	private static int EstimateAnnotationReadableCandidateBudget(
		double dataMinX,
		double dataMinY,
		double dataMaxX,
		double dataMaxY,
		Bounds viewport)
	{
		// The 1e-9 floors keep a degenerate extent or viewport from dividing by zero.
		var dataWidth = Math.Max(dataMaxX - dataMinX, 1e-9);
		var dataHeight = Math.Max(dataMaxY - dataMinY, 1e-9);
		var viewWidth = Math.Max(viewport.MaxX - viewport.MinX, 1e-9);
		var viewHeight = Math.Max(viewport.MaxY - viewport.MinY, 1e-9);
		// A viewport wider than the data still gives a ratio of 1, so the budget never drops below
		// the 120 base.
		var zoomAreaRatio = Math.Max(1.0, Math.Sqrt((dataWidth / viewWidth) * (dataHeight / viewHeight)));
		var budget = (int)Math.Round(120.0 * Math.Pow(zoomAreaRatio, 1.25));
		budget = Math.Max(120, Math.Min(AnnotationReadableMaxLabels, budget));
		return Math.Min(MaxAnnotationOverlayLabels, Math.Max(budget, budget * 4));
	}

	/// <summary>
	/// Rebuilds the data-space viewport and scale the view currently shows, for use as a cache key.
	/// It mutates _viewCenterX/_viewCenterY: the centre is set lazily on first use and then
	/// clamped.
	/// </summary>
	private bool TryCaptureCurrentAnnotationCacheViewport(
		out Bounds viewport,
		out long scaleDenominator,
		out double viewW,
		out double viewH)
	{
		viewport = default;
		scaleDenominator = 0;
		// Sizes below 200 pixels, such as before layout, are raised to 200 so the fit scale stays
		// meaningful.
		viewW = Math.Max(PreviewViewport.ActualWidth, 200);
		viewH = Math.Max(PreviewViewport.ActualHeight, 200);
		if (_data is null || !_data.HasBounds) return false;
		var dataW = Math.Max(_data.MaxX - _data.MinX, 1e-9);
		var dataH = Math.Max(_data.MaxY - _data.MinY, 1e-9);
		// Fits the data inside the view with a 48-pixel margin and at least 50 usable pixels per
		// axis.
		var fitScale = Math.Min(Math.Max(viewW - 48, 50) / dataW, Math.Max(viewH - 48, 50) / dataH);
		// A ready projected scale takes precedence over the fit scale times the zoom factor.
		var scale = _projReady && _projScale > 0 ? _projScale : fitScale * _zoom;
		if (!double.IsFinite(scale) || scale <= 0) return false;
		if (!_viewCenterReady)
		{
			_viewCenterX = (_data.MinX + _data.MaxX) / 2;
			_viewCenterY = (_data.MinY + _data.MaxY) / 2;
			_viewCenterReady = true;
		}
		ClampViewCenter(scale, viewW, viewH, dataW, dataH);
		var halfW = viewW / 2;
		var halfH = viewH / 2;
		// Widens the captured area by half on each axis. Example: viewW 800 and scale 2 give
		// 400·1.5/2 = 300 data units either side of centre, so 600 units wide instead of the 400
		// visible.
		const double actualViewportOverscan = 0.5;
		double dataX1 = _viewCenterX - halfW * (1 + actualViewportOverscan) / scale;
		double dataX2 = _viewCenterX + halfW * (1 + actualViewportOverscan) / scale;
		double dataY1 = _viewCenterY - halfH * (1 + actualViewportOverscan) / scale;
		double dataY2 = _viewCenterY + halfH * (1 + actualViewportOverscan) / scale;
		// Min/Max keep the bounds ordered even if the scale were negative.
		viewport = new Bounds(Math.Min(dataX1, dataX2), Math.Min(dataY1, dataY2), Math.Max(dataX1, dataX2), Math.Max(dataY1, dataY2));
		scaleDenominator = EstimateScaleDenominator(scale);
		return scaleDenominator > 0 && IsFiniteBounds(viewport);
	}

	/// <summary>
	/// The label cache key of the fit-to-extent view an activation opens at. The viewport is the
	/// one the render derives for that view, so TryAddPersistentAnnotationCacheOverlay reads the
	/// same file; the automatic prebuild writes it.
	/// </summary>
	private bool TryBuildAnnotationActivationCacheKey(
		LayerActivationEventArgs? activation,
		out AnnotationLabelCacheExpectedKey expectedKey,
		out LayerDescriptor descriptor)
	{
		expectedKey = null!;
		descriptor = null!;
		if (!IsAnnotationLayer(activation) ||
			activation!.LayerMetadata is null ||
			string.IsNullOrWhiteSpace(activation.GdbPath) ||
			!activation.LayerMetadata.Extent.IsValid)
		{
			return false;
		}

		var viewW = Math.Max(PreviewViewport.ActualWidth, 200);
		var viewH = Math.Max(PreviewViewport.ActualHeight, 200);
		var extent = activation.LayerMetadata.Extent;
		var dataW = Math.Max(extent.MaxX - extent.MinX, 1e-9);
		var dataH = Math.Max(extent.MaxY - extent.MinY, 1e-9);
		// Example: a 10000×5000 extent in a 848×648 view gives min(800/10000, 600/5000) = 0.08.
		var fitScale = Math.Min(Math.Max(viewW - 48, 50) / dataW, Math.Max(viewH - 48, 50) / dataH);
		var scaleDenominator = EstimateScaleDenominator(fitScale);
		if (scaleDenominator <= 0) return false;
		descriptor = BuildAnnotationLayerDescriptor(activation, activation.LayerMetadata);
		expectedKey = BuildAnnotationLabelCacheExpectedKey(activation.GdbPath!, descriptor, activation.LayerMetadata, scaleDenominator,
			BuildScreenViewport((extent.MinX + extent.MaxX) / 2.0, (extent.MinY + extent.MaxY) / 2.0, fitScale, viewW, viewH));
		return true;
	}

	/// <summary>
	/// Decides at layer activation whether a valid label cache exists for the fit-to-extent view.
	/// If so, it returns an empty overview frame that carries only the layer extent. cachePath is
	/// filled as soon as it is computed, so it is set even when the file is then missing or
	/// invalid.
	/// </summary>
	private bool TryCreatePersistentAnnotationActivationFrame(
		LayerActivationEventArgs activation,
		out GeometryData frame,
		out string cachePath)
	{
		frame = new GeometryData();
		cachePath = string.Empty;
		if (!TryBuildAnnotationActivationCacheKey(activation, out var expectedKey, out _))
		{
			return false;
		}

		var extent = activation.LayerMetadata!.Extent;
		cachePath = BuildAnnotationLabelCachePath(expectedKey);
		if (!File.Exists(cachePath)) return false;
		try
		{
			// Only the header is read and validated here; labels are loaded later by the overlay
			// path.
			var header = AnnotationLabelCacheStore.ReadMetadata(cachePath);
			if (!AnnotationLabelCacheStore.ValidateMetadata(header, expectedKey, out _))
				return false;
		}
		catch
		{
			// Any read failure counts as "no usable cache" and never reaches the caller.
			return false;
		}

		// FeatureCount stays 0 because this frame holds no geometry; TotalFeatureCount still
		// reports the layer size from metadata.
		frame = new GeometryData
		{
			FrameKind = GeometryFrameKind.Overview,
			FeatureCount = 0,
			TotalFeatureCount = activation.LayerMetadata.FeatureCount,
			SpatialRefName = string.IsNullOrWhiteSpace(activation.SpatialRefName)
				? activation.LayerMetadata.SpatialReferenceName
				: activation.SpatialRefName
		};
		// Display-only producer bounds. The stored label DTO remains authoritative.
		frame.Expand(extent.MinX, extent.MinY);
		frame.Expand(extent.MaxX, extent.MaxY);
		return frame.HasBounds;
	}

	/// <summary>
	/// Opens the sample, finds four layers by name and queries each one in parallel over a viewport
	/// sized for the given scale around their combined extent. It then appends the rows serially
	/// into one Full frame. Returns the frame plus per-family counts and timings; a missing layer
	/// or an extent-less set throws.
	/// </summary>
	private static GeometryData BuildFullFamilySmokeFrame(
		string samplePath,
		long scaleDenominator,
		double viewW,
		double viewH,
		string pointLayerName,
		string lineLayerName,
		string polygonLayerName,
		string annotationLayerName,
		out Bounds viewport,
		out FullFamilyAppUiLoadStats load)
	{
		using var session = NativeDataSourceGateway.Open(
			samplePath,
			PreviewerDataSourceKind.Unknown);
		var layers = session.GetLayers();
		var pointLayer = FindSmokeLayer(layers, pointLayerName);
		var lineLayer = FindSmokeLayer(layers, lineLayerName);
		var polygonLayer = FindSmokeLayer(layers, polygonLayerName);
		var annotationLayer = FindSmokeLayer(layers, annotationLayerName);

		var pointMetadata = session.GetLayerMetadata(pointLayer.Index);
		var lineMetadata = session.GetLayerMetadata(lineLayer.Index);
		var polygonMetadata = session.GetLayerMetadata(polygonLayer.Index);
		var annotationMetadata = session.GetLayerMetadata(annotationLayer.Index);

		var unionExtent = CombineExtents(
			pointMetadata.Extent,
			lineMetadata.Extent,
			polygonMetadata.Extent,
			annotationMetadata.Extent);
		viewport = BuildScaleViewport(unionExtent, scaleDenominator, viewW, viewH);
		// The spatial reference comes from the point layer only, and the total count is the sum of
		// the four layers' descriptor counts.
		var data = new GeometryData
		{
			FrameKind = GeometryFrameKind.Full,
			SpatialRefName = string.IsNullOrWhiteSpace(pointLayer.SpatialReferenceName)
				? pointMetadata.SpatialReferenceName
				: pointLayer.SpatialReferenceName,
			TotalFeatureCount = pointLayer.FeatureCount + lineLayer.FeatureCount + polygonLayer.FeatureCount + annotationLayer.FeatureCount
		};
		data.Expand(unionExtent.MinX, unionExtent.MinY);
		data.Expand(unionExtent.MaxX, unionExtent.MaxY);

		// Copies the out parameter into a local because a lambda cannot capture an out parameter.
		var queryViewport = viewport;
		var pointTask = Task.Run(() => ReadSmokeRowsInBounds(samplePath, pointLayer.Index, queryViewport, 0, true));
		var lineTask = Task.Run(() => ReadSmokeRowsInBounds(samplePath, lineLayer.Index, queryViewport, 0, true));
		var polygonTask = Task.Run(() => ReadSmokeRowsInBounds(samplePath, polygonLayer.Index, queryViewport, 0, true));
		// Annotation rows are read with a resolved field projection, while the three geometry
		// layers use the boolean form.
		var annotationFieldIndexes = ResolveAnnotationSmokeFieldIndexes(annotationLayer);
		var annotationTask = Task.Run(() => ReadSmokeRowsInBounds(samplePath, annotationLayer.Index, queryViewport, annotationFieldIndexes));
		// Blocks until all four reads finish; a failure in any task surfaces here as an
		// AggregateException.
		Task.WaitAll(pointTask, lineTask, polygonTask, annotationTask);

		// The vertex budget is shared and passed by ref in point, line, polygon order, so earlier
		// families can use it up before later ones. Annotation rows do not draw on it.
		var remainingVertices = MaxVertices;
		var pointAppend = AppendSmokeGeometryRows(pointTask.Result.Rows, data, 0, ref remainingVertices, out var pointScanned, out var pointParseMs);
		var lineAppend = AppendSmokeGeometryRows(lineTask.Result.Rows, data, 1, ref remainingVertices, out var lineScanned, out var lineParseMs);
		var polygonAppend = AppendSmokeGeometryRows(polygonTask.Result.Rows, data, 2, ref remainingVertices, out var polygonScanned, out var polygonParseMs);
		var annotationAppend = AppendSmokeAnnotationRows(annotationTask.Result.Rows, annotationFieldIndexes, data, 3, out var annotationScanned, out var annotationParseMs);

		var pointQueryMs = pointTask.Result.QueryMilliseconds;
		var lineQueryMs = lineTask.Result.QueryMilliseconds;
		var polygonQueryMs = polygonTask.Result.QueryMilliseconds;
		var annotationQueryMs = annotationTask.Result.QueryMilliseconds;

		// The index is built only after every family has been appended, so it covers all rows.
		data.BuildIndex();
		load = new FullFamilyAppUiLoadStats(
			pointAppend,
			lineAppend,
			polygonAppend,
			annotationAppend,
			data.AnnotationLabels.Count,
			pointScanned + lineScanned + polygonScanned + annotationScanned,
			pointQueryMs,
			pointParseMs,
			lineQueryMs,
			lineParseMs,
			polygonQueryMs,
			polygonParseMs,
			annotationQueryMs,
			annotationParseMs);
		return data;
	}

	/// <summary>
	/// Matches layer names ignoring case and takes the first hit; no match throws with the
	/// requested name.
	/// </summary>
	private static LayerDescriptor FindSmokeLayer(IReadOnlyList<LayerDescriptor> layers, string name)
	{
		return layers.FirstOrDefault(layer => string.Equals(layer.Name, name, StringComparison.OrdinalIgnoreCase))
			?? throw new InvalidOperationException($"Layer not found: {name}");
	}

	private static LayerActivationEventArgs BuildSmokeActivation(
		string samplePath,
		LayerDescriptor layer,
		LayerMetadataDescriptor metadata,
		LayerCapabilityDescriptor capability)
	{
		// The spatial reference name falls back to metadata when the descriptor's is blank, and
		// the preview type is passed through MapSmokeGeometryType.
		return new LayerActivationEventArgs(
			samplePath,
			layer.Index,
			layer.Name,
			layer.GeometryKind.ToString(),
			MapSmokeGeometryType(layer.GeometryKind),
			layer.FeatureCount,
			null,
			DataSourceKind.FileGdb,
			string.IsNullOrWhiteSpace(layer.SpatialReferenceName) ? metadata.SpatialReferenceName : layer.SpatialReferenceName,
			metadata,
			capability,
			layer.GeometryKind);
	}

	/// <summary>
	/// Renders each layer separately through the native renderer and blends the results in order
	/// into one BGRA frame, so later layers sit on top. Any layer that cannot use the native path
	/// or returns an unusable frame aborts the whole composite with false. In that case result
	/// holds that layer's result. An empty layer list returns false straight away.
	/// </summary>
	private bool TryRenderNativeOrdinaryCompositeLocked(
		IReadOnlyList<LayerActivationEventArgs> layers,
		Bounds viewport,
		double scale,
		int width,
		int height,
		int requestId,
		out NativePreviewFrameResult result,
		out long measuredMilliseconds)
	{
		result = NativePreviewFrameResult.Unavailable;
		measuredMilliseconds = 0;
		if (layers.Count == 0)
			return false;

		// checked makes an oversized width or height throw OverflowException instead of allocating
		// a wrapped-around buffer.
		var stride = checked(width * 4);
		var frame = new byte[checked(stride * height)];
		FillNativeCompositeBackground(frame, false);

		long scanned = 0;
		long drawn = 0;
		long vertices = 0;
		long participated = 0;
		long writtenPixels = 0;
		long folded = 0;
		long foldedPolygons = 0;
		long foldedLines = 0;
		long polygonFill = 0;
		long polygonBox = 0;
		long polygonPoint = 0;
		long cursor = 0;
		long parse = 0;
		long raster = 0;
		long wkb = 0;
		long parsedFeatures = 0;
		long visibleFeatures = 0;
		long writtenSegments = 0;
		long malformed = 0;
		long skippedOffscreen = 0;
		long skippedBudget = 0;
		long curveSegments = 0;
		long polygonCoverageRasterized = 0;
		// Converts pixels per data unit into data units per pixel, with 1e-9 guarding against
		// division by zero.
		double pixelScaleMetersPerPixel = 1.0 / Math.Max(scale, 1e-9);

		// Caps features at one per output pixel, with at least 1.
		int maxFeatures = Math.Max(1, width * height);
		int maxQueueSlots = 512;
		// Each native request gets its own id: the first is requestId+1, the next requestId+2 and
		// so on. The composite result reports the caller's requestId.
		int nextRequestId = requestId;
		var renderWatch = Stopwatch.StartNew();
		foreach (var layerActivation in layers)
		{
			if (!CanUseNativeRasterLayer(layerActivation))
				return false;
			if (!TryGetNativeSessionLocked(layerActivation, out var nativeSession) || nativeSession is null)
				return false;

			var nativeLayer = new NativePreviewLayerV2(
				nativeSession,
				layerActivation.LayerIndex,
				MapNativeSourceKind(layerActivation.DataSourceKind));
			int stageMask = 5;
			var layerResult = NativePreviewFrameResult.Unavailable;
			var layerRendered = false;
			// Polygon layers first try the base stage mask with bit 2 added; if that fails or
			// reports failure, they fall through to the plain request below.
			if (IsPolygonLayer(layerActivation))
			{
				var fillRequestV4 = new NativePreviewFrameRequestV4(
					Interlocked.Increment(ref nextRequestId),
					new[] { nativeLayer },
					viewport.MinX,
					viewport.MinY,
					viewport.MaxX,
					viewport.MaxY,
					width,
					height,
					pixelScaleMetersPerPixel,
					0,
					0,
					maxFeatures,
					maxQueueSlots,
					stageMask | 2,
					PackBgra(_backgroundColor, 0),
					PackBgra(_normalLineColor, 255),
					PackBgra(_normalFillColor),
					PackBgra(_normalPointColor, 255));
				layerRendered = GdbPreviewNative.TryRenderViewportFrameV5(
					in fillRequestV4,
					out layerResult) &&
					layerResult.Succeeded;
			}

			// This is the only request for non-polygon layers and the fallback for polygon ones.
			if (!layerRendered)
			{
				var rasterRequestV4 = new NativePreviewFrameRequestV4(
					Interlocked.Increment(ref nextRequestId),
					new[] { nativeLayer },
					viewport.MinX,
					viewport.MinY,
					viewport.MaxX,
					viewport.MaxY,
					width,
					height,
					pixelScaleMetersPerPixel,
					0,
					0,
					maxFeatures,
					maxQueueSlots,
					stageMask,
					PackBgra(_backgroundColor, 0),
					PackBgra(_normalLineColor, 255),
					PackBgra(_normalFillColor),
					PackBgra(_normalPointColor, 255));
				layerRendered = GdbPreviewNative.TryRenderViewportFrameV5(
					in rasterRequestV4,
					out layerResult) &&
					layerResult.Succeeded;
			}

			// A frame whose size differs from the target, whose stride is narrower, or whose pixel
			// array is shorter than stride×height would make blending read out of range, so it
			// ends the composite.
			if (!layerRendered ||
				!IsValidFinalNativeFrame(layerResult) ||
				layerResult.Width != width ||
				layerResult.Height != height ||
				layerResult.Stride < stride ||
				layerResult.Pixels.Length < layerResult.Stride * layerResult.Height)
			{
				result = layerResult;
				renderWatch.Stop();
				measuredMilliseconds = renderWatch.ElapsedMilliseconds;
				return false;
			}

			// Blends this layer over the accumulated frame, using each buffer's own stride.
			AlphaCompositeBgra32(
				frame,
				stride,
				layerResult.Pixels,
				layerResult.Stride,
				width,
				height);

			// Statistics are summed across layers, so the final result describes the whole
			// composite.
			scanned += layerResult.ScannedFeatures;
			drawn += layerResult.DrawnFeatures;
			vertices += layerResult.DrawnVertices;
			participated += layerResult.ParticipatedFeatures;
			writtenPixels += layerResult.WrittenPixels;
			folded += layerResult.FoldedGeometries;
			foldedPolygons += layerResult.FoldedPolygons;
			foldedLines += layerResult.FoldedLines;
			polygonFill += layerResult.PolygonRenderedAsFill;
			polygonBox += layerResult.PolygonRenderedAsBox;
			polygonPoint += layerResult.PolygonRenderedAsPoint;
			cursor += layerResult.CursorMilliseconds;
			parse += layerResult.ParseMilliseconds;
			raster += layerResult.RasterMilliseconds;
			wkb += layerResult.WkbFeatures;
			parsedFeatures += layerResult.ParsedFeatures;
			visibleFeatures += layerResult.VisibleFeatures;
			writtenSegments += layerResult.WrittenSegments;
			malformed += layerResult.MalformedFeatures;
			skippedOffscreen += layerResult.SkippedOffscreenFeatures;
			skippedBudget += layerResult.SkippedBudgetFeatures;
			curveSegments += layerResult.CurveSegments;
			polygonCoverageRasterized += layerResult.PolygonCoverageRasterized;
		}

		// The elapsed time covers every native call and blend, and it is reported both as the out
		// value and inside the result.
		renderWatch.Stop();
		measuredMilliseconds = renderWatch.ElapsedMilliseconds;
		result = new NativePreviewFrameResult(
			true,
			requestId,
			width,
			height,
			stride,
			frame,
			scanned,
			drawn,
			vertices,
			false,
			renderWatch.ElapsedMilliseconds,
			0,
			"",
			participated,
			writtenPixels,
			folded,
			foldedPolygons,
			foldedLines,
			polygonFill,
			polygonBox,
			polygonPoint,
			cursor,
			parse,
			raster,
			wkb,
			parsedFeatures,
			visibleFeatures,
			writtenSegments,
			malformed,
			skippedOffscreen,
			skippedBudget,
			curveSegments,
			polygonCoverageRasterized,
			0L,
			0L,
			0L,
			-1,
			-1,
			-1,
			-1,
			-1,
			-1,
			-1,
			-1,
			0,
			0,
			0,
			false);
		return true;
	}


	/// <summary>
	/// Annotation layers are presented as MultiPoint; any kind not listed maps to Unknown.
	/// </summary>
	private static PreviewerGeometryKind MapSmokeGeometryType(PreviewerGeometryKind geometryKind)
	{
		return geometryKind switch
		{
			PreviewerGeometryKind.Point => PreviewerGeometryKind.Point,
			PreviewerGeometryKind.Line => PreviewerGeometryKind.Line,
			PreviewerGeometryKind.Polygon => PreviewerGeometryKind.Polygon,
			PreviewerGeometryKind.MultiPoint => PreviewerGeometryKind.MultiPoint,
			PreviewerGeometryKind.Annotation => PreviewerGeometryKind.MultiPoint,
			_ => PreviewerGeometryKind.Unknown
		};
	}

	/// <summary>
	/// Unions only the valid extents, seeding from the first one. Example: (0,0,10,10), an invalid
	/// one and (5,-2,20,8) give (0,-2,20,10). With none valid it throws instead of returning an
	/// all-zero box.
	/// </summary>
	private static Bounds CombineExtents(params LayerExtent[] extents)
	{
		var valid = false;
		double minX = 0, minY = 0, maxX = 0, maxY = 0;
		foreach (var extent in extents)
		{
			if (!extent.IsValid) continue;
			if (!valid)
			{
				minX = extent.MinX;
				minY = extent.MinY;
				maxX = extent.MaxX;
				maxY = extent.MaxY;
				valid = true;
				continue;
			}
			minX = Math.Min(minX, extent.MinX);
			minY = Math.Min(minY, extent.MinY);
			maxX = Math.Max(maxX, extent.MaxX);
			maxY = Math.Max(maxY, extent.MaxY);
		}
		if (!valid) throw new InvalidOperationException("No valid extent for full-family smoke.");
		return new Bounds(minX, minY, maxX, maxY);
	}
}
