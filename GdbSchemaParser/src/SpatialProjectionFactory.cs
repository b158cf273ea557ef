/*
 * Chooses the projection used to draw a layer's spatial preview from its coordinate system name
 * and extent, and supplies the point transforms behind it. CreateDefaultViewportProjection is the
 * entry point: it tests for Web Mercator, then for geographic coordinates, then parses UTM or
 * Gauss-Kruger names, and otherwise falls back to a pass-through. The parsers pass a central
 * meridian, a false easting and an axis-order decision into private ISpatialProjection classes. An
 * axis-swap wrapper goes over the Gauss-Kruger transform when the extent shows X holding
 * northings. Every projection is read-only after construction, so one instance can serve every
 * point of a layer.
 */
using System;
using System.Text.RegularExpressions;

namespace GdbSchemaParser;

internal static class SpatialProjectionFactory
{
    /// <summary>
    /// Used as TargetName and in the status text by every projection that outputs Web Mercator, so
    /// the preview can label its target the same way in each case.
    /// </summary>
    public const string WebMercatorName = "WGS 1984 Web Mercator Auxiliary Sphere (EPSG:3857)";

    /// <summary>
    /// Reduces a coordinate system description to a short display name. A WKT string yields its
    /// first quoted CRS name, a bare authority clause yields "EPSG:n", and any other text is kept
    /// trimmed. Null or blank input gives an empty string.
    /// </summary>
    public static string NormalizeSpatialReferenceName(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var normalized = text.Trim();
        // Regex.Match returns the leftmost match. In a PROJCS string the nested GEOGCS comes
        // later, so the projected name wins: PROJCS["CGCS2000_3_Degree_GK_CM_117E",GEOGCS[...]]
        // gives "CGCS2000_3_Degree_GK_CM_117E".
        var projectedMatch = Regex.Match(normalized, @"(?:PROJCS|PROJCRS|GEOGCS|GEOGCRS)\s*\[\s*""([^""]+)""", RegexOptions.IgnoreCase);
        if (projectedMatch.Success)
            return projectedMatch.Groups[1].Value.Trim();

        // Reached only when no named CRS was found. It accepts the code quoted or unquoted, so
        // both AUTHORITY["EPSG","4326"] and ID["EPSG",4326] give "EPSG:4326".
        var epsgMatch = Regex.Match(normalized, @"(?:AUTHORITY|ID)\s*\[\s*""EPSG""\s*,\s*""?(\d+)""?\s*\]", RegexOptions.IgnoreCase);
        if (epsgMatch.Success)
            return "EPSG:" + epsgMatch.Groups[1].Value.Trim();

        // Caps unrecognised text at 240 characters so a long description stays usable as a label.
        return normalized.Length <= 240 ? normalized : normalized[..240];
    }

    /// <summary>
    /// Order matters here. Web Mercator is tested first because names like "WGS 1984 Web Mercator"
    /// also contain "wgs" and would otherwise be taken as geographic. The extent is only used as a
    /// hint: to spot degree-valued bounds and, for Gauss-Kruger, to choose the false easting and
    /// axis order.
    /// </summary>
    public static ISpatialProjection CreateDefaultViewportProjection(string? sourceName, double minX, double minY, double maxX, double maxY)
    {
        // A blank name becomes a fixed placeholder label, which matches none of the keyword tests
        // below.
        var normalizedSource = string.IsNullOrWhiteSpace(sourceName) ? "未知坐标系" : sourceName.Trim();

        // Data already in the preview's system only needs a pass-through, so this is an identity
        // projection that still reports success.
        if (LooksLikeWebMercator(normalizedSource))
            return new IdentityProjection(normalizedSource, WebMercatorName, $"要素类坐标系：{normalizedSource}{Environment.NewLine}空间预览坐标系：{WebMercatorName}", canProject: true);

        // Either test is enough. A layer with no recognisable name but with bounds inside ±180/±90
        // is still projected from degrees.
        if (LooksLikeGeographic(normalizedSource) || BoundsLookGeographic(minX, minY, maxX, maxY))
            return new GeographicToWebMercatorProjection(normalizedSource);

        if (TryCreateProjectedToWebMercator(normalizedSource, minX, minY, maxX, maxY, out var projectedProjection))
            return projectedProjection!;

        // The fallback copies coordinates unchanged but is built with canProject false, so its
        // TryProject and TryUnproject return false for every point.
        return new IdentityProjection(normalizedSource, normalizedSource, $"要素类坐标系：{normalizedSource}{Environment.NewLine}空间预览坐标系：{normalizedSource}（未投影；接口已保留）", canProject: false);
    }

    /// <summary>
    /// Plain case-insensitive substring test on the lowered name. It covers WKT-style underscores,
    /// spaced names and EPSG or WKID codes.
    /// </summary>
    public static bool LooksLikeWebMercator(string? spatialRefName)
    {
        if (string.IsNullOrWhiteSpace(spatialRefName))
            return false;

        var text = spatialRefName.ToLowerInvariant();
        return text.Contains("web_mercator")
            || text.Contains("web mercator")
            || text.Contains("pseudo-mercator")
            || text.Contains("pseudo mercator")
            || text.Contains("epsg:3857")
            || text.Contains("wkid 3857")
            || text.Contains("auxiliary sphere")
            || text.Contains("mercator_auxiliary_sphere");
    }

    public static bool LooksLikeGeographic(string? spatialRefName)
    {
        if (string.IsNullOrWhiteSpace(spatialRefName))
            return false;

        var text = spatialRefName.ToLowerInvariant();
        // Projected keywords act as a veto. A name like "Xian_1980_3_Degree_GK_Zone_39" or
        // "WGS_1984_UTM_Zone_50N" describes a projected grid even though it mentions a geographic
        // datum.
        if (LooksLikeProjected(text))
            return false;

        return text.Contains("geogcs")
            || text.Contains("geogcrs")
            || text.Contains("gcs_")
            || text.Contains("cgcs")
            || text.Contains("wgs")
            || text.Contains("epsg:4326")
            || text.Contains("wkid 4326")
            || text.Contains("epsg:4490")
            || text.Contains("wkid 4490")
            || text.Contains("longitude")
            || text.Contains("latitude");
    }

    /// <summary>
    /// Takes text that is already lower-cased. Its only caller, LooksLikeGeographic, lowers it
    /// before the call.
    /// </summary>
    private static bool LooksLikeProjected(string text)
        => text.Contains("projcs")
            || text.Contains("projcrs")
            || text.Contains("projected")
            || text.Contains("gauss")
            || text.Contains("kruger")
            || text.Contains("_gk_")
            || text.Contains("gk_cm")
            || text.Contains("transverse_mercator")
            || text.Contains("transverse mercator")
            || text.Contains("utm")
            || text.Contains("albers")
            || text.Contains("lambert");

    /// <summary>
    /// Only names mentioning CGCS, China Geodetic Coordinate System 2000, WGS, Xian 1980, Beijing
    /// 1954 or an EPSG code are parsed. Any other name returns false and leaves projection null, so
    /// the caller falls back to the identity projection.
    /// </summary>
    private static bool TryCreateProjectedToWebMercator(string sourceName, double minX, double minY, double maxX, double maxY, out ISpatialProjection? projection)
    {
        projection = null;
        var text = sourceName.ToLowerInvariant();

        var isChineseOrWgsLike = text.Contains("cgcs")
            || text.Contains("china geodetic coordinate system 2000")
            || text.Contains("wgs")
            || text.Contains("xian")
            || text.Contains("beijing")
            || text.Contains("epsg:");

        if (!isChineseOrWgsLike)
            return false;

        // UTM is tried before Gauss-Kruger. A name such as "WGS_1984_UTM_Zone_50N" is therefore
        // never read as a Gauss-Kruger zone by the looser zone pattern below.
        if (TryParseUtm(sourceName, out var utmZone, out var isSouth))
        {
            projection = ProjectedToWebMercatorProjection.CreateUtm(sourceName, utmZone, isSouth);
            return true;
        }

        if (TryParseGaussKruger(sourceName, minX, minY, maxX, maxY, out var centralMeridian, out var falseEasting, out var swapAxes))
        {
            ISpatialProjection inner = ProjectedToWebMercatorProjection.CreateGaussKruger(sourceName, centralMeridian, falseEasting);
            // The swap wrapper passes each point to the inner transform with X and Y exchanged,
            // for data whose X field holds northings.
            projection = swapAxes ? new AxisSwapProjection(inner) : inner;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reads the zone number and hemisphere from either a "utm" token or an EPSG 326xx/327xx code.
    /// Example: "epsg:32650" matches "326", and the digits that follow give zone 50.
    /// </summary>
    private static bool TryParseUtm(string sourceName, out int zone, out bool south)
    {
        zone = 0;
        south = false;
        var text = sourceName.ToLowerInvariant();

        var utmMatch = Regex.Match(text, @"(?:utm|epsg[: ]?32(?<h>[67]))\D*(\d{1,2})\s*([ns])?");
        if (!utmMatch.Success)
            return false;

        // Zones outside 1 to 60 are rejected, so text such as "utm 99" falls through to the
        // Gauss-Kruger parser.
        if (!int.TryParse(utmMatch.Groups[1].Value, out zone) || zone is < 1 or > 60)
            return false;

        // A trailing "s", the word "south" anywhere or an EPSG 327xx code selects the southern hemisphere.
        south = string.Equals(utmMatch.Groups[2].Value, "s", StringComparison.OrdinalIgnoreCase)
            || text.Contains("south") || utmMatch.Groups["h"].Value == "7";

        return true;
    }

    /// <summary>
    /// Takes the central meridian from the name in one of two ways: an explicit CM value, or a zone
    /// number plus the zone width. The false easting and axis order come from the extent. It
    /// returns false when nothing Gauss-Kruger-like is named or the meridian falls outside ±180.
    /// </summary>
    private static bool TryParseGaussKruger(string sourceName, double minX, double minY, double maxX, double maxY, out double centralMeridian, out double falseEasting, out bool swapAxes)
    {
        centralMeridian = 0d;
        // 500000 is the standard false easting, kept whenever the extent does not point to
        // zone-prefixed eastings.
        falseEasting = 500000d;
        swapAxes = false;

        var text = sourceName.ToLowerInvariant();
        var mentionsGaussKruger = text.Contains("gauss")
            || text.Contains("kruger")
            || text.Contains("_gk")
            || text.Contains("gk_")
            || text.Contains("xian")
            || text.Contains("beijing")
            || text.Contains("cgcs2000")
            || text.Contains("cgcs_2000");

        if (!mentionsGaussKruger)
            return false;

        // Example: "cgcs2000_3_degree_gk_cm_117e" captures 117. With an explicit meridian the zone
        // is unknown, so 0 is passed below and the prefixed-easting tests are skipped.
        var cmMatch = Regex.Match(text, @"(?:cm|central[_ ]?meridian|longitude[_ ]?of[_ ]?central[_ ]?meridian)\D*(\d{2,3}(?:\.\d+)?)");
        if (cmMatch.Success && double.TryParse(cmMatch.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out centralMeridian))
        {
            (falseEasting, swapAxes) = InferGaussKrugerFalseEasting(minX, minY, maxX, maxY, 0);
            return centralMeridian is >= -180 and <= 180;
        }

        // No CM value was found, so the name must give a positive zone number, as in
        // "cgcs2000_3_degree_gk_zone_39".
        var zoneMatch = Regex.Match(text, @"zone\D*(\d{1,2})");
        if (!zoneMatch.Success || !int.TryParse(zoneMatch.Groups[1].Value, out var zone) || zone <= 0)
            return false;

        var isThreeDegree = text.Contains("3_degree") || text.Contains("3 degree") || text.Contains("3-degree") || text.Contains("3deg");
        var isSixDegree = text.Contains("6_degree") || text.Contains("6 degree") || text.Contains("6-degree") || text.Contains("6deg");

        // Without a width hint, zones 25 and above are taken as 3-degree zones and lower ones as
        // 6-degree zones.
        if (!isThreeDegree && !isSixDegree)
            isThreeDegree = zone >= 25;

        // Example: 3-degree zone 39 gives 39 × 3 = 117, and 6-degree zone 20 gives 20 × 6 − 3 =
        // 117.
        centralMeridian = isThreeDegree ? zone * 3d : (zone * 6d - 3d);
        (falseEasting, swapAxes) = InferGaussKrugerFalseEasting(minX, minY, maxX, maxY, zone);
        return centralMeridian is >= -180 and <= 180;
    }

    /// <summary>
    /// Classifies each axis by the midpoint of its absolute bounds. It returns the false easting
    /// together with a flag saying whether X and Y hold northing and easting. The zone-prefixed
    /// tests run first, then the standard easting/northing ranges, then a fallback for values above
    /// 10,000,000.
    /// </summary>
    private static (double FalseEasting, bool SwapAxes) InferGaussKrugerFalseEasting(double minX, double minY, double maxX, double maxY, int zone)
    {
        var midXAbs = AxisMidAbs(minX, maxX);
        var midYAbs = AxisMidAbs(minY, maxY);

        if (zone > 0)
        {
            // Zone-prefixed eastings carry the zone number in the millions. Zone 39 gives a false
            // easting of 39,500,000.
            var prefixedEastingFalseEasting = zone * 1000000d + 500000d;
            var xPrefixed = AxisLooksLikePrefixedGaussKrugerEasting(midXAbs, zone);
            // Prefixed values only in the Y field mean the axes are swapped. Prefixed values in X
            // keep the normal order, even when Y also looks prefixed.
            if (AxisLooksLikePrefixedGaussKrugerEasting(midYAbs, zone) && !xPrefixed)
                return (prefixedEastingFalseEasting, true);

            if (xPrefixed)
                return (prefixedEastingFalseEasting, false);
        }

        var xStandard = AxisLooksLikeStandardGaussKrugerEasting(midXAbs);
        var yStandard = AxisLooksLikeStandardGaussKrugerEasting(midYAbs);
        var xNorthing = AxisLooksLikeGaussKrugerNorthing(midXAbs);
        var yNorthing = AxisLooksLikeGaussKrugerNorthing(midYAbs);

        // 处理经常出现的 Y/X 写反情况：X 字段里是北坐标，Y 字段里是东坐标。
        if (yStandard && xNorthing && !xStandard)
            return (500000d, true);

        // Standard easting in X and a northing in Y is the normal order with a 500000 false
        // easting.
        if (xStandard && yNorthing)
            return (500000d, false);

        // Values above 10,000,000 that fit no range above are still treated as prefixed eastings
        // on whichever axis holds them.
        if (zone > 0)
        {
            if (midXAbs > 10000000d)
                return (zone * 1000000d + 500000d, false);

            if (midYAbs > 10000000d)
                return (zone * 1000000d + 500000d, true);
        }

        // When no pattern fits, the standard false easting and normal axis order are assumed.
        return (500000d, false);
    }

    /// <summary>
    /// Averages absolute values, so bounds of 39,400,000 and 39,600,000 give 39,500,000. Negative
    /// bounds count by their size.
    /// </summary>
    private static double AxisMidAbs(double min, double max)
        => (Math.Abs(min) + Math.Abs(max)) / 2d;

    /// <summary>
    /// For zone 39 this accepts midpoints from 39,100,000 to 39,900,000, so that is the easting
    /// band of that zone with the prefix added.
    /// </summary>
    private static bool AxisLooksLikePrefixedGaussKrugerEasting(double midAbs, int zone)
    {
        if (zone <= 0 || !double.IsFinite(midAbs))
            return false;

        var min = zone * 1000000d + 100000d;
        var max = zone * 1000000d + 900000d;
        return midAbs >= min && midAbs <= max;
    }

    private static bool AxisLooksLikeStandardGaussKrugerEasting(double midAbs)
        => double.IsFinite(midAbs) && midAbs >= 100000d && midAbs <= 900000d;

    /// <summary>
    /// Northings from 1,000,000 to 10,000,000. This range does not overlap the 100,000 to 900,000
    /// range of standard eastings.
    /// </summary>
    private static bool AxisLooksLikeGaussKrugerNorthing(double midAbs)
        => double.IsFinite(midAbs) && midAbs >= 1000000d && midAbs <= 10000000d;

    /// <summary>
    /// The tiny margin past ±180/±90 lets bounds that end exactly on those limits pass even with
    /// rounding error.
    /// </summary>
    private static bool BoundsLookGeographic(double minX, double minY, double maxX, double maxY)
        => minX >= -180.000001 && maxX <= 180.000001 && minY >= -90.000001 && maxY <= 90.000001;

    /// <summary>
    /// Returns input coordinates unchanged in both directions. Success depends only on CanProject,
    /// so one class serves both the Web Mercator case and the unprojected fallback.
    /// </summary>
    private sealed class IdentityProjection : ISpatialProjection
    {
        public IdentityProjection(string sourceName, string targetName, string statusText, bool canProject = true)
        {
            SourceName = sourceName;
            TargetName = targetName;
            StatusText = statusText;
            CanProject = canProject;
        }

        public string SourceName { get; }
        public string TargetName { get; }
        public string StatusText { get; }
        public bool CanProject { get; }
        public bool IsIdentity => true;

        public bool TryProject(double x, double y, out double projectedX, out double projectedY)
        {
            projectedX = x;
            projectedY = y;
            return CanProject;
        }

        public bool TryUnproject(double x, double y, out double sourceX, out double sourceY)
        {
            sourceX = x;
            sourceY = y;
            return CanProject;
        }
    }

    private sealed class GeographicToWebMercatorProjection : ISpatialProjection
    {
        /// <summary>
        /// Equal to π × 6,378,137, half the equator length of a sphere with that radius. One degree
        /// of longitude is Origin/180 metres.
        /// </summary>
        private const double Origin = 20037508.342789244d;
        /// <summary>
        /// Clamping latitude to this value keeps projected Y within ±Origin, which makes the map
        /// square. At the poles the tangent below would otherwise grow without bound.
        /// </summary>
        private const double MaxLat = 85.05112878d;

        public GeographicToWebMercatorProjection(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }
        public string TargetName => WebMercatorName;
        public string StatusText => $"要素类坐标系：{SourceName}{Environment.NewLine}空间预览坐标系：{WebMercatorName}";
        public bool CanProject => true;
        public bool IsIdentity => false;

        public bool TryProject(double x, double y, out double projectedX, out double projectedY)
        {
            if (!double.IsFinite(x) || !double.IsFinite(y))
            {
                projectedX = projectedY = double.NaN;
                return false;
            }

            // Out-of-range degrees are clamped, not rejected, so a stray point lands on the map
            // edge and TryProject still returns true.
            var lon = Math.Max(-180.0, Math.Min(180.0, x));
            var lat = Math.Max(-MaxLat, Math.Min(MaxLat, y));
            // Example: longitude 117 gives 117 × 111,319.49 ≈ 13,024,380 metres.
            projectedX = lon * Origin / 180.0;
            var radians = lat * Math.PI / 180.0;
            // Spherical Mercator northing: ln(tan(π/4 + φ/2)) scaled to metres. Latitude 0 gives
            // 0.
            projectedY = Math.Log(Math.Tan((Math.PI / 4.0) + (radians / 2.0))) * Origin / Math.PI;
            return double.IsFinite(projectedX) && double.IsFinite(projectedY);
        }

        /// <summary>
        /// Exact inverse of TryProject for points within the clamped range. Input is not clamped
        /// here, so very large Y gives latitudes close to ±90.
        /// </summary>
        public bool TryUnproject(double x, double y, out double sourceX, out double sourceY)
        {
            if (!double.IsFinite(x) || !double.IsFinite(y))
            {
                sourceX = sourceY = double.NaN;
                return false;
            }

            sourceX = x / Origin * 180.0;
            var radians = 2.0 * Math.Atan(Math.Exp(y / Origin * Math.PI)) - (Math.PI / 2.0);
            sourceY = radians * 180.0 / Math.PI;
            return double.IsFinite(sourceX) && double.IsFinite(sourceY);
        }
    }

    /// <summary>
    /// Decorator that exchanges X and Y on the source side only. Names, status text and CanProject
    /// come from the inner projection, and the status text gets an extra line noting the axis
    /// change.
    /// </summary>
    private sealed class AxisSwapProjection : ISpatialProjection
    {
        private readonly ISpatialProjection _inner;

        public AxisSwapProjection(ISpatialProjection inner)
        {
            _inner = inner;
        }

        public string SourceName => _inner.SourceName;
        public string TargetName => _inner.TargetName;
        public string StatusText => _inner.StatusText + Environment.NewLine + "坐标轴：已自动适配 X/Y 轴顺序";
        public bool CanProject => _inner.CanProject;
        public bool IsIdentity => false;

        /// <summary>
        /// Source Y is passed as the inner X, so a northing stored in X reaches the transform in
        /// its northing slot.
        /// </summary>
        public bool TryProject(double x, double y, out double projectedX, out double projectedY)
            => _inner.TryProject(y, x, out projectedX, out projectedY);

        /// <summary>
        /// The inner result is flipped back so callers get coordinates in the layer's own field
        /// order.
        /// </summary>
        public bool TryUnproject(double x, double y, out double sourceX, out double sourceY)
        {
            if (!_inner.TryUnproject(x, y, out var rawX, out var rawY))
            {
                sourceX = sourceY = double.NaN;
                return false;
            }

            sourceX = rawY;
            sourceY = rawX;
            return true;
        }
    }

    /// <summary>
    /// Converts grid coordinates of a transverse Mercator system such as UTM or Gauss-Kruger to Web
    /// Mercator through longitude and latitude, and converts back the same way. The transform
    /// series run on an ellipsoid built from the fixed semi-major axis and a flattening chosen from
    /// the name.
    /// </summary>
    private sealed class ProjectedToWebMercatorProjection : ISpatialProjection
    {
        private const double WebMercatorOrigin = 20037508.342789244d;
        private const double WebMercatorMaxLat = 85.05112878d;

        private ProjectedToWebMercatorProjection(string sourceName, double centralMeridianDeg, double falseEasting, double falseNorthing, double scaleFactor, double flattening)
        {
            SourceName = sourceName;
            _centralMeridianDeg = centralMeridianDeg;
            _falseEasting = falseEasting;
            _falseNorthing = falseNorthing;
            _scaleFactor = scaleFactor;
            // The semi-major axis is always 6,378,137 metres. Only the flattening differs between
            // the two ellipsoids FlatteningFor can choose.
            _a = 6378137.0;
            _f = flattening;
        }

        private readonly double _centralMeridianDeg;
        private readonly double _falseEasting;
        private readonly double _falseNorthing;
        private readonly double _scaleFactor;
        private readonly double _a;
        private readonly double _f;

        public static ProjectedToWebMercatorProjection CreateUtm(string sourceName, int zone, bool south)
        {
            // UTM zone 1 is centred on −177°, and each zone adds 6°. Zone 50 gives 50 × 6 − 183 =
            // 117.
            var centralMeridian = zone * 6d - 183d;
            return new ProjectedToWebMercatorProjection(
                sourceName,
                centralMeridianDeg: centralMeridian,
                falseEasting: 500000d,
                falseNorthing: south ? 10000000d : 0d,
                scaleFactor: 0.9996d,
                flattening: FlatteningFor(sourceName));
        }

        /// <summary>
        /// Gauss-Kruger uses scale factor 1 and no false northing. The false easting comes from
        /// InferGaussKrugerFalseEasting, so it may include a zone prefix.
        /// </summary>
        public static ProjectedToWebMercatorProjection CreateGaussKruger(string sourceName, double centralMeridian, double falseEasting)
        {
            return new ProjectedToWebMercatorProjection(
                sourceName,
                centralMeridianDeg: centralMeridian,
                falseEasting: falseEasting,
                falseNorthing: 0d,
                scaleFactor: 1d,
                flattening: FlatteningFor(sourceName));
        }

        public string SourceName { get; }
        public string TargetName => WebMercatorName;
        public string StatusText => $"要素类坐标系：{SourceName}{Environment.NewLine}空间预览坐标系：{WebMercatorName}";
        public bool CanProject => true;
        public bool IsIdentity => false;

        /// <summary>
        /// Grid to Web Mercator in two steps: an inverse transverse Mercator gives longitude and
        /// latitude, and the spherical Mercator formula then gives metres. Results are clamped as
        /// in the geographic projection.
        /// </summary>
        public bool TryProject(double x, double y, out double projectedX, out double projectedY)
        {
            if (!TryInverseTransverseMercator(x, y, out var lon, out var lat))
            {
                projectedX = projectedY = double.NaN;
                return false;
            }

            lon = Clamp(lon, -180.0, 180.0);
            lat = Clamp(lat, -WebMercatorMaxLat, WebMercatorMaxLat);

            projectedX = lon * WebMercatorOrigin / 180.0;
            var radians = lat * Math.PI / 180.0;
            projectedY = Math.Log(Math.Tan((Math.PI / 4.0) + (radians / 2.0))) * WebMercatorOrigin / Math.PI;
            return double.IsFinite(projectedX) && double.IsFinite(projectedY);
        }

        /// <summary>
        /// Web Mercator to grid, the reverse path: spherical inverse to degrees, then forward
        /// transverse Mercator back to easting and northing.
        /// </summary>
        public bool TryUnproject(double x, double y, out double sourceX, out double sourceY)
        {
            if (!TryWebMercatorToLonLat(x, y, out var lon, out var lat))
            {
                sourceX = sourceY = double.NaN;
                return false;
            }

            return TryForwardTransverseMercator(lon, lat, out sourceX, out sourceY);
        }

        private static bool TryWebMercatorToLonLat(double x, double y, out double lonDeg, out double latDeg)
        {
            lonDeg = latDeg = double.NaN;
            if (!double.IsFinite(x) || !double.IsFinite(y))
                return false;

            // Input is clamped to the square Web Mercator extent before converting, so points off
            // the map map to its edge.
            x = Clamp(x, -WebMercatorOrigin, WebMercatorOrigin);
            y = Clamp(y, -WebMercatorOrigin, WebMercatorOrigin);

            lonDeg = x / WebMercatorOrigin * 180.0;
            var lat = 2.0 * Math.Atan(Math.Exp(y / WebMercatorOrigin * Math.PI)) - (Math.PI / 2.0);
            latDeg = lat * 180.0 / Math.PI;
            return double.IsFinite(lonDeg) && double.IsFinite(latDeg);
        }

        /// <summary>
        /// Forward transverse Mercator series in powers of A, the longitude offset from the central
        /// meridian scaled by cos φ. It is accurate near the central meridian and less so far from
        /// it.
        /// </summary>
        private bool TryForwardTransverseMercator(double lonDeg, double latDeg, out double x, out double y)
        {
            x = y = double.NaN;
            if (!double.IsFinite(lonDeg) || !double.IsFinite(latDeg))
                return false;

            latDeg = Clamp(latDeg, -WebMercatorMaxLat, WebMercatorMaxLat);
            lonDeg = Clamp(lonDeg, -180.0, 180.0);

            var lat = latDeg * Math.PI / 180.0;
            var lon = lonDeg * Math.PI / 180.0;
            var centralMeridian = _centralMeridianDeg * Math.PI / 180.0;
            // e2 is the first eccentricity squared, taken from the flattening as 2f − f². ep2 is
            // the second eccentricity squared.
            var e2 = (2.0 * _f - _f * _f);
            var ep2 = e2 / (1.0 - e2);

            var sinLat = Math.Sin(lat);
            var cosLat = Math.Cos(lat);
            var tanLat = Math.Tan(lat);
            var n = _a / Math.Sqrt(1.0 - e2 * sinLat * sinLat);
            var t = tanLat * tanLat;
            var c = ep2 * cosLat * cosLat;
            // The longitude offset is wrapped into ±π first, so a point just across the
            // antimeridian from the central meridian is not taken as almost a full turn away.
            var aLon = cosLat * NormalizeLongitudeRadians(lon - centralMeridian);

            // Meridian arc length from the equator to latitude φ, from the truncated series in e2.
            var m = _a * ((1.0 - e2 / 4.0 - 3.0 * e2 * e2 / 64.0 - 5.0 * e2 * e2 * e2 / 256.0) * lat
                - (3.0 * e2 / 8.0 + 3.0 * e2 * e2 / 32.0 + 45.0 * e2 * e2 * e2 / 1024.0) * Math.Sin(2.0 * lat)
                + (15.0 * e2 * e2 / 256.0 + 45.0 * e2 * e2 * e2 / 1024.0) * Math.Sin(4.0 * lat)
                - (35.0 * e2 * e2 * e2 / 3072.0) * Math.Sin(6.0 * lat));

            var a2 = aLon * aLon;
            var a3 = a2 * aLon;
            var a4 = a2 * a2;
            var a5 = a4 * aLon;
            var a6 = a4 * a2;

            // Easting is the false easting plus the scaled series. On the central meridian A is 0,
            // so x equals the false easting, for example 500000.
            x = _falseEasting + _scaleFactor * n * (aLon + ((1.0 - t + c) * a3 / 6.0) + ((5.0 - 18.0 * t + t * t + 72.0 * c - 58.0 * ep2) * a5 / 120.0));
            // Northing adds the meridian arc to correction terms in even powers of A. The false
            // northing is 10,000,000 only for southern UTM.
            y = _falseNorthing + _scaleFactor * (m + n * tanLat * (a2 / 2.0 + ((5.0 - t + 9.0 * c + 4.0 * c * c) * a4 / 24.0) + ((61.0 - 58.0 * t + t * t + 600.0 * c - 330.0 * ep2) * a6 / 720.0)));
            return double.IsFinite(x) && double.IsFinite(y);
        }

        /// <summary>
        /// Example: an offset of 190° (about 3.316 rad) becomes −170°. Each loop pass moves the
        /// value by one full turn.
        /// </summary>
        private static double NormalizeLongitudeRadians(double radians)
        {
            while (radians > Math.PI)
                radians -= 2.0 * Math.PI;
            while (radians < -Math.PI)
                radians += 2.0 * Math.PI;
            return radians;
        }

        /// <summary>
        /// Inverse transverse Mercator. It first finds the footpoint latitude mu from the scaled
        /// northing, then corrects latitude and longitude with series in d, the scaled easting
        /// offset.
        /// </summary>
        private bool TryInverseTransverseMercator(double x, double y, out double lonDeg, out double latDeg)
        {
            lonDeg = latDeg = double.NaN;
            if (!double.IsFinite(x) || !double.IsFinite(y))
                return false;

            var e2 = (2.0 * _f - _f * _f);
            var eccSquared = e2 / (1.0 - e2);
            var n = (1.0 - Math.Sqrt(1.0 - e2)) / (1.0 + Math.Sqrt(1.0 - e2));
            // The false northing and scale factor are removed first. Dividing by the arc-length
            // coefficient turns metres into a rectifying latitude in radians.
            var m = (y - _falseNorthing) / _scaleFactor / (_a * (1.0 - e2 / 4.0 - 3.0 * e2 * e2 / 64.0 - 5.0 * e2 * e2 * e2 / 256.0));
            var mu = m + (3.0 * n / 2.0 - 27.0 * Math.Pow(n, 3.0) / 32.0) * Math.Sin(2.0 * m)
                + (21.0 * n * n / 16.0 - 55.0 * Math.Pow(n, 4.0) / 32.0) * Math.Sin(4.0 * m)
                + (151.0 * Math.Pow(n, 3.0) / 96.0) * Math.Sin(6.0 * m)
                + (1097.0 * Math.Pow(n, 4.0) / 512.0) * Math.Sin(8.0 * m);

            var sinMu = Math.Sin(mu);
            var cosMu = Math.Cos(mu);
            // At a footpoint latitude near ±90°, cos(mu) is almost zero and the longitude term
            // below divides by it, so those points are rejected instead of giving huge values.
            if (Math.Abs(cosMu) < 1e-12)
                return false;

            var n1 = _a / Math.Sqrt(1.0 - e2 * sinMu * sinMu);
            var m1 = _a * (1.0 - e2) / Math.Pow(1.0 - e2 * sinMu * sinMu, 1.5);
            var t1 = Math.Tan(mu) * Math.Tan(mu);
            var c1 = eccSquared * cosMu * cosMu;
            // A point on the central meridian gives d = 0, so its longitude is exactly the central
            // meridian.
            var d = (x - _falseEasting) / (n1 * _scaleFactor);

            var lat = mu - ((n1 * Math.Tan(mu) / m1) * ((d * d / 2.0)
                - ((5.0 + 3.0 * t1 + 10.0 * c1 - 4.0 * c1 * c1 - 9.0 * eccSquared) * Math.Pow(d, 4.0) / 24.0)
                + ((61.0 + 90.0 * t1 + 298.0 * c1 + 45.0 * t1 * t1 - 252.0 * eccSquared - 3.0 * c1 * c1) * Math.Pow(d, 6.0) / 720.0)));

            // The longitude series is divided by cos(mu) and added to the central meridian. It is
            // not wrapped, so the result can pass ±180 and is clamped later by TryProject.
            var lon = _centralMeridianDeg * Math.PI / 180.0 + ((d
                - ((1.0 + 2.0 * t1 + c1) * Math.Pow(d, 3.0) / 6.0)
                + ((5.0 - 2.0 * c1 + 28.0 * t1 - 3.0 * c1 * c1 + 8.0 * eccSquared + 24.0 * t1 * t1) * Math.Pow(d, 5.0) / 120.0)) / cosMu);

            lonDeg = lon * 180.0 / Math.PI;
            latDeg = lat * 180.0 / Math.PI;
            return double.IsFinite(lonDeg) && double.IsFinite(latDeg);
        }

        /// <summary>
        /// Any name mentioning CGCS, GRS or "2000" gets the first flattening value, and every other
        /// name gets the second. Both are used with the same semi-major axis.
        /// </summary>
        private static double FlatteningFor(string sourceName)
        {
            var text = sourceName.ToLowerInvariant();
            if (text.Contains("cgcs") || text.Contains("grs") || text.Contains("2000"))
                return 1.0 / 298.257222101;
            return 1.0 / 298.257223563;
        }

        private static double Clamp(double value, double min, double max)
            => Math.Max(min, Math.Min(max, value));
    }
}
