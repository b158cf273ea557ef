/*
 * STAND-IN for the program's native map renderer (gdbpreview_native.dll). The real renderer is not
 * rebuilt: this plain stand-in opens the data source through GDAL (OpenFileGDB for a .gdb folder,
 * ESRI Shapefile for a .shp), reads the features of the requested viewport and rasterises them
 * simply into the BGRA frame (scanline polygon fill and outline, 1-px lines, 5x5 point squares),
 * filling every count it returns truthfully. It also hit-tests points, answers the lazy viewport
 * statistics from the last render and cancels renders by request id. Entry points that no C# code
 * reaches fail with an error text.
 */
#include "gdbpreview_native.h"

#include <gdal.h>
#include <ogr_api.h>
#include <cpl_error.h>

#include <algorithm>
#include <atomic>
#include <chrono>
#include <cmath>
#include <cstdlib>
#include <cstring>
#include <map>
#include <mutex>
#include <string>
#include <vector>

namespace {

// Native return codes; -1..-3 are produced by the C# itself.
constexpr int32_t kOk = 0;
constexpr int32_t kInvalidArgument = 1;
constexpr int32_t kOpenFailed = 2;
constexpr int32_t kLayerNotFound = 3;
constexpr int32_t kCancelled = 4;
constexpr int32_t kNotSupported = 5;
constexpr int32_t kNoStats = 6;
constexpr int32_t kOutOfMemory = 7;

constexpr int kCancelCheckEvery = 256;
constexpr double kFilterPaddingPixels = 3.0;

thread_local std::string t_lastError;

int32_t Fail(int32_t rc, const std::string& message)
{
    t_lastError = message;
    return rc;
}

// Keeps GDAL warnings off stderr for the duration of one call.
struct QuietGdal {
    QuietGdal() { CPLPushErrorHandler(CPLQuietErrorHandler); CPLErrorReset(); }
    ~QuietGdal() { CPLPopErrorHandler(); }
};

std::string GdalMessage(const std::string& prefix)
{
    const char* msg = CPLGetLastErrorMsg();
    if (msg != nullptr && *msg != '\0') return prefix + ": " + msg;
    return prefix;
}

struct Session {
    GDALDatasetH dataset = nullptr;
    std::mutex mutex;
    std::map<int32_t, NativeViewportLazyStats> lastRender;  // per layer, from the last completed render
};

// Request id -> flags of the renders in flight with that id; Cancel only reaches those.
std::mutex g_cancelMutex;
std::multimap<int32_t, std::atomic<bool>*> g_inFlight;

struct InFlightScope {
    int32_t id;
    std::atomic<bool> cancelled{false};
    std::multimap<int32_t, std::atomic<bool>*>::iterator it;
    explicit InFlightScope(int32_t requestId) : id(requestId)
    {
        std::lock_guard<std::mutex> lock(g_cancelMutex);
        it = g_inFlight.emplace(id, &cancelled);
    }
    ~InFlightScope()
    {
        std::lock_guard<std::mutex> lock(g_cancelMutex);
        g_inFlight.erase(it);
    }
};

using Clock = std::chrono::steady_clock;

int64_t MicrosSince(Clock::time_point start)
{
    return std::chrono::duration_cast<std::chrono::microseconds>(Clock::now() - start).count();
}

int ClampToInt(double v, int lo, int hi)
{
    if (!(v >= lo)) return lo;  // also NaN
    if (v > hi) return hi;
    return static_cast<int>(v);
}

void CopyText(char* dst, size_t size, const char* text)
{
    std::strncpy(dst, text, size - 1);
    dst[size - 1] = '\0';
}

struct Bounds {
    int minX = -1, minY = -1, maxX = -1, maxY = -1;
    void Add(int x, int y)
    {
        if (minX < 0) { minX = maxX = x; minY = maxY = y; return; }
        minX = std::min(minX, x); maxX = std::max(maxX, x);
        minY = std::min(minY, y); maxY = std::max(maxY, y);
    }
    void Add(const Bounds& b)
    {
        if (b.minX < 0) return;
        Add(b.minX, b.minY);
        Add(b.maxX, b.maxY);
    }
};

struct LayerCounters {
    int64_t scanned = 0, participated = 0, drawn = 0, visible = 0, vertices = 0, written = 0,
            segments = 0, malformed = 0, polygonFill = 0, wkb = 0, parsed = 0, offscreen = 0,
            curveSegments = 0, cursorUs = 0, parseUs = 0, rasterUs = 0, elapsedUs = 0;
    Bounds rendered, expected;
};

// Source-over blend of a non-premultiplied 0xAARRGGBB colour onto a non-premultiplied pixel.
uint32_t Blend(uint32_t dst, uint32_t src)
{
    uint32_t sa = src >> 24;
    if (sa == 255) return src;
    if (sa == 0) return dst;
    double fs = sa / 255.0;
    double fd = (dst >> 24) / 255.0 * (1.0 - fs);
    double fa = fs + fd;
    uint32_t out = static_cast<uint32_t>(std::lround(fa * 255.0)) << 24;
    for (int shift = 0; shift <= 16; shift += 8) {
        double c = (((src >> shift) & 0xFF) * fs + ((dst >> shift) & 0xFF) * fd) / fa;
        out |= static_cast<uint32_t>(std::lround(std::min(255.0, c))) << shift;
    }
    return out;
}

struct Canvas {
    int width = 0, height = 0;
    uint32_t* pixels = nullptr;           // BGRA in memory = 0xAARRGGBB little-endian words
    std::vector<uint32_t> touchedBy;      // 1-based ordinal of the last layer that changed the pixel
    uint32_t layerOrdinal = 0;
    int64_t writtenPixels = 0;
    Bounds rendered;
    LayerCounters* layer = nullptr;
    bool featureChanged = false;

    void Put(int x, int y, uint32_t colour)
    {
        if (x < 0 || y < 0 || x >= width || y >= height) return;
        size_t i = static_cast<size_t>(y) * width + x;
        uint32_t now = Blend(pixels[i], colour);
        if (now == pixels[i]) return;
        pixels[i] = now;
        featureChanged = true;
        if (touchedBy[i] == 0) { writtenPixels++; rendered.Add(x, y); }
        if (touchedBy[i] != layerOrdinal) {
            touchedBy[i] = layerOrdinal;
            layer->written++;
            layer->rendered.Add(x, y);
        }
    }
};

struct Mapping {
    double minX, maxY, unitsPerPixel;
    double Px(double x) const { return (x - minX) / unitsPerPixel; }
    double Py(double y) const { return (maxY - y) / unitsPerPixel; }
};

using Ring = std::vector<std::pair<double, double>>;  // pixel coordinates

Ring ReadPixelPoints(OGRGeometryH g, const Mapping& m)
{
    int n = OGR_G_GetPointCount(g);
    std::vector<double> xs(std::max(n, 0)), ys(std::max(n, 0));
    if (n > 0) OGR_G_GetPoints(g, xs.data(), sizeof(double), ys.data(), sizeof(double), nullptr, 0);
    Ring ring(n);
    for (int i = 0; i < n; i++) ring[i] = {m.Px(xs[i]), m.Py(ys[i])};
    return ring;
}

// Liang-Barsky clip of a segment to the image (with one pixel of slack).
bool ClipSegment(double& x0, double& y0, double& x1, double& y1, int w, int h)
{
    double t0 = 0.0, t1 = 1.0, dx = x1 - x0, dy = y1 - y0;
    const double p[4] = {-dx, dx, -dy, dy};
    const double q[4] = {x0 + 1.0, w + 1.0 - x0, y0 + 1.0, h + 1.0 - y0};
    for (int k = 0; k < 4; k++) {
        if (p[k] == 0.0) {
            if (q[k] < 0.0) return false;
            continue;
        }
        double r = q[k] / p[k];
        if (p[k] < 0.0) { if (r > t1) return false; t0 = std::max(t0, r); }
        else { if (r < t0) return false; t1 = std::min(t1, r); }
    }
    double ox = x0, oy = y0;
    x0 = ox + t0 * dx; y0 = oy + t0 * dy;
    x1 = ox + t1 * dx; y1 = oy + t1 * dy;
    return std::isfinite(x0) && std::isfinite(y0) && std::isfinite(x1) && std::isfinite(y1);
}

void StrokeRing(Canvas& c, const Ring& ring, uint32_t colour)
{
    if (ring.size() == 1) {
        c.Put(ClampToInt(std::floor(ring[0].first), -1, c.width), ClampToInt(std::floor(ring[0].second), -1, c.height), colour);
        return;
    }
    for (size_t i = 1; i < ring.size(); i++) {
        double x0 = ring[i - 1].first, y0 = ring[i - 1].second, x1 = ring[i].first, y1 = ring[i].second;
        if (!ClipSegment(x0, y0, x1, y1, c.width, c.height)) continue;
        c.layer->segments++;
        double dx = x1 - x0, dy = y1 - y0;
        int steps = std::max(1, static_cast<int>(std::ceil(std::max(std::fabs(dx), std::fabs(dy)))));
        int lastX = INT32_MIN, lastY = INT32_MIN;
        for (int k = 0; k <= steps; k++) {
            int x = static_cast<int>(std::floor(x0 + dx * k / steps));
            int y = static_cast<int>(std::floor(y0 + dy * k / steps));
            if (x == lastX && y == lastY) continue;  // never blend one pixel twice in a segment
            c.Put(x, y, colour);
            lastX = x; lastY = y;
        }
    }
}

// Even-odd scanline fill over all rings of one polygon, sampling pixel centres.
void FillPolygon(Canvas& c, const std::vector<Ring>& rings, uint32_t colour)
{
    struct Edge { double xAtTop, dxdy; int firstRow, lastRow; };
    std::vector<Edge> edges;
    for (const Ring& ring : rings) {
        for (size_t i = 1; i < ring.size(); i++) {
            double x0 = ring[i - 1].first, y0 = ring[i - 1].second, x1 = ring[i].first, y1 = ring[i].second;
            if (y0 == y1 || !std::isfinite(x0) || !std::isfinite(y0) || !std::isfinite(x1) || !std::isfinite(y1)) continue;
            if (y0 > y1) { std::swap(x0, x1); std::swap(y0, y1); }
            // Rows whose centre j + 0.5 lies in [y0, y1).
            int first = ClampToInt(std::ceil(y0 - 0.5), 0, c.height);
            int last = ClampToInt(std::ceil(y1 - 0.5) - 1, -1, c.height - 1);
            if (first > last) continue;
            double dxdy = (x1 - x0) / (y1 - y0);
            edges.push_back({x0 + (first + 0.5 - y0) * dxdy, dxdy, first, last});
        }
    }
    if (edges.empty()) return;
    std::sort(edges.begin(), edges.end(), [](const Edge& a, const Edge& b) { return a.firstRow < b.firstRow; });
    std::vector<size_t> active;
    std::vector<double> xs;
    size_t next = 0;
    int row = edges[0].firstRow;
    while (row < c.height && (next < edges.size() || !active.empty())) {
        if (active.empty() && next < edges.size()) row = std::max(row, edges[next].firstRow);
        while (next < edges.size() && edges[next].firstRow <= row) active.push_back(next++);
        xs.clear();
        for (size_t k = 0; k < active.size();) {
            const Edge& e = edges[active[k]];
            if (e.lastRow < row) { active[k] = active.back(); active.pop_back(); continue; }
            xs.push_back(e.xAtTop + (row - e.firstRow) * e.dxdy);
            k++;
        }
        std::sort(xs.begin(), xs.end());
        for (size_t k = 0; k + 1 < xs.size(); k += 2) {
            int from = ClampToInt(std::ceil(xs[k] - 0.5), 0, c.width);
            int to = ClampToInt(std::ceil(xs[k + 1] - 0.5) - 1, -1, c.width - 1);
            for (int x = from; x <= to; x++) c.Put(x, row, colour);
        }
        row++;
    }
}

struct Colours { uint32_t line, fill, point; };

void CountCurveSegments(OGRGeometryH g, int64_t& count)
{
    OGRwkbGeometryType t = OGR_GT_Flatten(OGR_G_GetGeometryType(g));
    if (t == wkbCircularString) {
        int n = OGR_G_GetPointCount(g);
        if (n >= 3) count += (n - 1) / 2;
        return;
    }
    int parts = OGR_G_GetGeometryCount(g);
    for (int i = 0; i < parts; i++) CountCurveSegments(OGR_G_GetGeometryRef(g, i), count);
}

// Draws one linear geometry; returns the vertices it read.
int64_t DrawGeometry(Canvas& c, OGRGeometryH g, const Mapping& m, const Colours& colours, bool& polygonFilled)
{
    OGRwkbGeometryType t = OGR_GT_Flatten(OGR_G_GetGeometryType(g));
    if (t == wkbPoint) {
        if (OGR_G_IsEmpty(g)) return 0;
        int cx = ClampToInt(std::floor(m.Px(OGR_G_GetX(g, 0))), -3, c.width + 2);
        int cy = ClampToInt(std::floor(m.Py(OGR_G_GetY(g, 0))), -3, c.height + 2);
        for (int dy = -2; dy <= 2; dy++)
            for (int dx = -2; dx <= 2; dx++) c.Put(cx + dx, cy + dy, colours.point);
        return 1;
    }
    if (t == wkbLineString || t == wkbLinearRing) {
        Ring line = ReadPixelPoints(g, m);
        StrokeRing(c, line, colours.line);
        return static_cast<int64_t>(line.size());
    }
    if (t == wkbPolygon || t == wkbTriangle) {
        std::vector<Ring> rings;
        int64_t vertices = 0;
        for (int i = 0; i < OGR_G_GetGeometryCount(g); i++) {
            rings.push_back(ReadPixelPoints(OGR_G_GetGeometryRef(g, i), m));
            vertices += static_cast<int64_t>(rings.back().size());
        }
        FillPolygon(c, rings, colours.fill);
        for (const Ring& ring : rings) StrokeRing(c, ring, colours.line);
        polygonFilled = true;
        return vertices;
    }
    int64_t vertices = 0;
    for (int i = 0; i < OGR_G_GetGeometryCount(g); i++)
        vertices += DrawGeometry(c, OGR_G_GetGeometryRef(g, i), m, colours, polygonFilled);
    return vertices;
}

struct View {
    double minX, minY, maxX, maxY, unitsPerPixel;
    int width, height;
};

void ExpectedBounds(const OGREnvelope& env, const View& v, Bounds& out)
{
    int x0 = ClampToInt(std::floor((env.MinX - v.minX) / v.unitsPerPixel), 0, v.width - 1);
    int x1 = ClampToInt(std::floor((env.MaxX - v.minX) / v.unitsPerPixel), 0, v.width - 1);
    int y0 = ClampToInt(std::floor((v.maxY - env.MaxY) / v.unitsPerPixel), 0, v.height - 1);
    int y1 = ClampToInt(std::floor((v.maxY - env.MinY) / v.unitsPerPixel), 0, v.height - 1);
    out.Add(x0, y0);
    out.Add(x1, y1);
}

// Renders one layer of one session into the canvas. Returns kOk, kCancelled or an error code.
int32_t RenderLayer(Session* session, int32_t layerIndex, const View& v, const Colours& colours,
                    Canvas& canvas, const std::atomic<bool>& cancelled)
{
    OGRLayerH layer = nullptr;
    if (layerIndex >= 0 && layerIndex < GDALDatasetGetLayerCount(session->dataset))
        layer = GDALDatasetGetLayer(session->dataset, layerIndex);
    if (layer == nullptr)
        return Fail(kLayerNotFound, "layer index " + std::to_string(layerIndex) + " out of range (" +
                                        std::to_string(GDALDatasetGetLayerCount(session->dataset)) + " layers)");

    LayerCounters& counters = *canvas.layer;
    Mapping m{v.minX, v.maxY, v.unitsPerPixel};
    double pad = kFilterPaddingPixels * v.unitsPerPixel;
    double fMinX = v.minX - pad, fMinY = v.minY - pad, fMaxX = v.maxX + pad, fMaxY = v.maxY + pad;
    OGR_L_SetSpatialFilterRect(layer, fMinX, fMinY, fMaxX, fMaxY);
    OGR_L_ResetReading(layer);
    int32_t rc = kOk;
    for (;;) {
        if (counters.scanned % kCancelCheckEvery == 0 && cancelled.load()) {
            rc = Fail(kCancelled, "render cancelled");
            break;
        }
        auto cursorStart = Clock::now();
        OGRFeatureH feature = OGR_L_GetNextFeature(layer);
        counters.cursorUs += MicrosSince(cursorStart);
        if (feature == nullptr) break;
        counters.scanned++;

        auto parseStart = Clock::now();
        OGRGeometryH geometry = OGR_F_GetGeometryRef(feature);
        if (geometry == nullptr || OGR_G_IsEmpty(geometry)) {
            counters.malformed++;
            counters.parseUs += MicrosSince(parseStart);
            OGR_F_Destroy(feature);
            continue;
        }
        counters.wkb++;
        OGRGeometryH linear = nullptr;
        if (OGR_G_HasCurveGeometry(geometry, TRUE)) {
            CountCurveSegments(geometry, counters.curveSegments);
            linear = OGR_G_GetLinearGeometry(geometry, 0.0, nullptr);
            if (linear == nullptr) {
                counters.malformed++;
                counters.parseUs += MicrosSince(parseStart);
                OGR_F_Destroy(feature);
                continue;
            }
        }
        counters.parsed++;
        OGREnvelope env;
        OGR_G_GetEnvelope(geometry, &env);
        counters.parseUs += MicrosSince(parseStart);

        if (env.MaxX < fMinX || env.MinX > fMaxX || env.MaxY < fMinY || env.MinY > fMaxY) {
            counters.offscreen++;
        } else {
            counters.participated++;
            if (!(env.MaxX < v.minX || env.MinX > v.maxX || env.MaxY < v.minY || env.MinY > v.maxY))
                ExpectedBounds(env, v, counters.expected);
            auto rasterStart = Clock::now();
            canvas.featureChanged = false;
            bool polygonFilled = false;
            counters.vertices += DrawGeometry(canvas, linear != nullptr ? linear : geometry, m, colours, polygonFilled);
            counters.drawn++;
            if (polygonFilled) counters.polygonFill++;
            if (canvas.featureChanged) counters.visible++;
            counters.rasterUs += MicrosSince(rasterStart);
        }
        if (linear != nullptr) OGR_G_DestroyGeometry(linear);
        OGR_F_Destroy(feature);
    }
    OGR_L_SetSpatialFilter(layer, nullptr);
    return rc;
}

NativeViewportLazyStats MakeLazyStats(int32_t layerIndex, const NativePreviewFrameRequestV4& req, const LayerCounters& c)
{
    NativeViewportLazyStats s;
    std::memset(&s, 0, sizeof s);
    s.LayerIndex = layerIndex;
    s.TileSize = req.TileSize;
    s.TileCount = 1;
    s.CompletedTiles = 1;
    s.InspectionFrame = (req.Flags & 1) != 0 ? 1 : 0;
    s.ScannedFeatures = c.scanned;
    s.ParticipatedFeatures = c.participated;
    s.WkbFeatures = c.wkb;
    s.ParsedFeatures = c.parsed;
    s.VisibleFeatures = c.visible;
    s.WrittenPixels = c.written;
    s.MalformedFeatures = c.malformed;
    s.CursorMilliseconds = c.cursorUs / 1000;
    s.ParseMilliseconds = c.parseUs / 1000;
    s.RasterMilliseconds = c.rasterUs / 1000;
    CopyText(s.Status, sizeof s.Status, "stand-in");
    s.WorkerCount = 1;
    s.TileElapsedMilliseconds = c.elapsedUs / 1000;
    s.MaxTileElapsedMilliseconds = c.elapsedUs / 1000;
    s.MaxTileCursorMilliseconds = c.cursorUs / 1000;
    s.MaxTileParseMilliseconds = c.parseUs / 1000;
    s.MaxTileScannedFeatures = c.scanned;
    s.MaxTileParticipatedFeatures = c.participated;
    s.MaxTileWrittenPixels = c.written;
    s.RenderedPixelMinX = c.rendered.minX; s.RenderedPixelMinY = c.rendered.minY;
    s.RenderedPixelMaxX = c.rendered.maxX; s.RenderedPixelMaxY = c.rendered.maxY;
    s.ExpectedPixelMinX = c.expected.minX; s.ExpectedPixelMinY = c.expected.minY;
    s.ExpectedPixelMaxX = c.expected.maxX; s.ExpectedPixelMaxY = c.expected.maxY;
    return s;
}

int32_t RenderViewport(const NativePreviewFrameRequestV4* req, NativePreviewFrame** frameOut)
{
    auto start = Clock::now();
    if (frameOut == nullptr) return Fail(kInvalidArgument, "frame pointer is NULL");
    *frameOut = nullptr;
    if (req == nullptr) return Fail(kInvalidArgument, "request is NULL");
    if (req->Layers == nullptr || req->LayerCount < 1) return Fail(kInvalidArgument, "request has no layers");
    if (req->PixelWidth <= 0 || req->PixelHeight <= 0 ||
        static_cast<int64_t>(req->PixelWidth) * 4 * req->PixelHeight > INT32_MAX)
        return Fail(kInvalidArgument, "invalid frame size " + std::to_string(req->PixelWidth) + "x" +
                                          std::to_string(req->PixelHeight));
    if (!(req->MapUnitsPerPixel > 0.0) || !std::isfinite(req->MapUnitsPerPixel))
        return Fail(kInvalidArgument, "invalid map units per pixel");
    for (int32_t i = 0; i < req->LayerCount; i++)
        if (req->Layers[i].DataSource == nullptr) return Fail(kInvalidArgument, "layer data source handle is NULL");

    InFlightScope inFlight(req->RequestId);
    QuietGdal quiet;

    size_t pixelCount = static_cast<size_t>(req->PixelWidth) * req->PixelHeight;
    auto* frame = static_cast<NativePreviewFrame*>(std::calloc(1, sizeof(NativePreviewFrame)));
    uint32_t* pixels = static_cast<uint32_t*>(std::malloc(pixelCount * 4));
    if (frame == nullptr || pixels == nullptr) {
        std::free(frame);
        std::free(pixels);
        return Fail(kOutOfMemory, "out of memory allocating the frame");
    }
    std::fill(pixels, pixels + pixelCount, req->BackgroundBgra);

    Canvas canvas;
    canvas.width = req->PixelWidth;
    canvas.height = req->PixelHeight;
    canvas.pixels = pixels;
    canvas.touchedBy.assign(pixelCount, 0);
    View view{req->MinX, req->MinY, req->MaxX, req->MaxY, req->MapUnitsPerPixel, req->PixelWidth, req->PixelHeight};
    Colours colours{req->LineBgra, req->FillBgra, req->PointBgra};

    std::vector<LayerCounters> counters(req->LayerCount);
    int32_t rc = kOk;
    for (int32_t i = 0; i < req->LayerCount && rc == kOk; i++) {
        auto* session = static_cast<Session*>(req->Layers[i].DataSource);
        auto layerStart = Clock::now();
        canvas.layer = &counters[i];
        canvas.layerOrdinal = static_cast<uint32_t>(i + 1);
        std::lock_guard<std::mutex> lock(session->mutex);
        rc = RenderLayer(session, req->Layers[i].LayerIndex, view, colours, canvas, inFlight.cancelled);
        counters[i].elapsedUs = MicrosSince(layerStart);
        if (rc == kOk)
            session->lastRender[req->Layers[i].LayerIndex] = MakeLazyStats(req->Layers[i].LayerIndex, *req, counters[i]);
    }
    if (rc != kOk) {
        std::free(frame);
        std::free(pixels);
        return rc;
    }

    frame->RequestId = req->RequestId;
    frame->Width = req->PixelWidth;
    frame->Height = req->PixelHeight;
    frame->Stride = req->PixelWidth * 4;
    frame->Pixels = reinterpret_cast<uint8_t*>(pixels);
    Bounds expected;
    int64_t cursorUs = 0, parseUs = 0, rasterUs = 0;
    for (const LayerCounters& c : counters) {
        frame->ScannedFeatures += c.scanned;
        frame->DrawnFeatures += c.drawn;
        frame->DrawnVertices += c.vertices;
        frame->ParticipatedFeatures += c.participated;
        frame->PolygonRenderedAsFill += c.polygonFill;
        frame->WkbFeatures += c.wkb;
        frame->ParsedFeatures += c.parsed;
        frame->VisibleFeatures += c.visible;
        frame->WrittenSegments += c.segments;
        frame->MalformedFeatures += c.malformed;
        frame->SkippedOffscreenFeatures += c.offscreen;
        frame->CurveSegments += c.curveSegments;
        cursorUs += c.cursorUs;
        parseUs += c.parseUs;
        rasterUs += c.rasterUs;
        expected.Add(c.expected);
    }
    frame->WrittenPixels = canvas.writtenPixels;
    frame->CursorMilliseconds = cursorUs / 1000;
    frame->ParseMilliseconds = parseUs / 1000;
    frame->RasterMilliseconds = rasterUs / 1000;
    frame->RenderedPixelMinX = canvas.rendered.minX; frame->RenderedPixelMinY = canvas.rendered.minY;
    frame->RenderedPixelMaxX = canvas.rendered.maxX; frame->RenderedPixelMaxY = canvas.rendered.maxY;
    frame->ExpectedPixelMinX = expected.minX; frame->ExpectedPixelMinY = expected.minY;
    frame->ExpectedPixelMaxX = expected.maxX; frame->ExpectedPixelMaxY = expected.maxY;
    frame->ElapsedMilliseconds = MicrosSince(start) / 1000;
    *frameOut = frame;
    return kOk;
}

int32_t Unreachable(const char* entry)
{
    return Fail(kNotSupported, std::string(entry) + " is not provided by the preview renderer stand-in");
}

}  // namespace

GDBPREVIEW_API const char* GdbPreview_GetVersion(void)
{
    return "gdbpreview_native stand-in 1.0 (GDAL)";
}

GDBPREVIEW_API const char* GdbPreview_GetLastError(void)
{
    return t_lastError.c_str();
}

GDBPREVIEW_API int32_t GdbPreview_OpenDataSource(const char* path, int32_t sourceKind, void** handle)
{
    t_lastError.clear();
    if (handle == nullptr) return Fail(kInvalidArgument, "handle pointer is NULL");
    *handle = nullptr;
    if (path == nullptr || *path == '\0') return Fail(kInvalidArgument, "path is empty");
    const char* fileGdb[] = {"OpenFileGDB", nullptr};
    const char* shapefile[] = {"ESRI Shapefile", nullptr};
    const char* const* drivers = nullptr;
    if (sourceKind == 0) drivers = fileGdb;
    else if (sourceKind == 1) drivers = shapefile;
    else return Fail(kNotSupported, "source kind " + std::to_string(sourceKind) + " is not supported");

    static std::once_flag registered;
    std::call_once(registered, [] { GDALAllRegister(); });
    QuietGdal quiet;
    GDALDatasetH ds = GDALOpenEx(path, GDAL_OF_VECTOR | GDAL_OF_READONLY, drivers, nullptr, nullptr);
    if (ds == nullptr) return Fail(kOpenFailed, GdalMessage(std::string("cannot open ") + path));
    auto* session = new Session();
    session->dataset = ds;
    *handle = session;
    return kOk;
}

GDBPREVIEW_API void GdbPreview_CloseDataSource(void* handle)
{
    if (handle == nullptr) return;
    auto* session = static_cast<Session*>(handle);
    {
        std::lock_guard<std::mutex> lock(session->mutex);
        QuietGdal quiet;
        GDALClose(session->dataset);
        session->dataset = nullptr;
    }
    delete session;
}

GDBPREVIEW_API void GdbPreview_Cancel(int32_t requestId)
{
    std::lock_guard<std::mutex> lock(g_cancelMutex);
    auto range = g_inFlight.equal_range(requestId);
    for (auto it = range.first; it != range.second; ++it) it->second->store(true);
}

GDBPREVIEW_API int32_t GdbPreview_RenderViewportFrameV5(const NativePreviewFrameRequestV4* request, NativePreviewFrame** frame)
{
    t_lastError.clear();
    return RenderViewport(request, frame);
}

GDBPREVIEW_API void GdbPreview_FreeFrame(void* frame)
{
    if (frame == nullptr) return;
    auto* f = static_cast<NativePreviewFrame*>(frame);
    std::free(f->Pixels);
    std::free(f);
}

GDBPREVIEW_API int32_t GdbPreview_QueryViewportLazyStats(void* handle, int32_t layer, NativeViewportLazyStats* out)
{
    t_lastError.clear();
    if (out == nullptr) return Fail(kInvalidArgument, "stats pointer is NULL");
    std::memset(out, 0, sizeof *out);
    if (handle == nullptr) return Fail(kInvalidArgument, "data source handle is NULL");
    auto* session = static_cast<Session*>(handle);
    std::lock_guard<std::mutex> lock(session->mutex);
    auto it = session->lastRender.find(layer);
    if (it == session->lastRender.end())
        return Fail(kNoStats, "no viewport rendered yet for layer " + std::to_string(layer));
    *out = it->second;
    return kOk;
}

GDBPREVIEW_API int32_t GdbPreview_HitTestPoint(void* handle, int32_t layerIndex, double x, double y, double tolerance,
                                               NativeHitTestResult* out)
{
    t_lastError.clear();
    auto start = Clock::now();
    if (out == nullptr) return Fail(kInvalidArgument, "result pointer is NULL");
    std::memset(out, 0, sizeof *out);
    out->Fid = -1;
    if (handle == nullptr) return Fail(kInvalidArgument, "data source handle is NULL");
    if (!std::isfinite(x) || !std::isfinite(y) || !(tolerance >= 0.0) || !std::isfinite(tolerance))
        return Fail(kInvalidArgument, "invalid hit-test point or tolerance");
    auto* session = static_cast<Session*>(handle);
    std::lock_guard<std::mutex> lock(session->mutex);
    QuietGdal quiet;
    OGRLayerH layer = nullptr;
    if (layerIndex >= 0 && layerIndex < GDALDatasetGetLayerCount(session->dataset))
        layer = GDALDatasetGetLayer(session->dataset, layerIndex);
    if (layer == nullptr)
        return Fail(kLayerNotFound, "layer index " + std::to_string(layerIndex) + " out of range");

    OGRGeometryH point = OGR_G_CreateGeometry(wkbPoint);
    OGR_G_SetPoint_2D(point, 0, x, y);
    OGR_L_SetSpatialFilterRect(layer, x - tolerance, y - tolerance, x + tolerance, y + tolerance);
    OGR_L_ResetReading(layer);
    int64_t hitFid = -1;
    OGRFeatureH feature;
    while ((feature = OGR_L_GetNextFeature(layer)) != nullptr) {
        OGRGeometryH g = OGR_F_GetGeometryRef(feature);
        if (g != nullptr && !OGR_G_IsEmpty(g)) {
            out->CandidateCount++;
            double d = OGR_G_Distance(point, g);
            if (d >= 0.0 && d <= tolerance) hitFid = OGR_F_GetFID(feature);  // last hit in draw order wins
        }
        OGR_F_Destroy(feature);
    }
    OGR_L_SetSpatialFilter(layer, nullptr);
    OGR_G_DestroyGeometry(point);

    if (hitFid >= 0) {
        out->Fid = hitFid;
        out->Hit = 1;
        out->DirectRead = 1;
    } else {
        CopyText(out->Reason, sizeof out->Reason, "no-hit");
    }
    out->ElapsedMilliseconds = MicrosSince(start) / 1000;
    return kOk;
}

// --- entry points that no C# code reaches -----------------------------------------------------

GDBPREVIEW_API int32_t GdbPreview_BuildLayerStore(void*, int32_t, int32_t)
{
    return Unreachable("GdbPreview_BuildLayerStore");
}

GDBPREVIEW_API int32_t GdbPreview_BuildLayerStoreV2(void*, int32_t, int32_t, NativeLayerStoreStats* out)
{
    if (out != nullptr) std::memset(out, 0, sizeof *out);
    return Unreachable("GdbPreview_BuildLayerStoreV2");
}

GDBPREVIEW_API int32_t GdbPreview_GetLayerStoreStats(void*, int32_t, NativeLayerStoreStats* out)
{
    if (out != nullptr) std::memset(out, 0, sizeof *out);
    return Unreachable("GdbPreview_GetLayerStoreStats");
}

GDBPREVIEW_API int32_t GdbPreview_ClearLayerStore(void*, int32_t)
{
    return Unreachable("GdbPreview_ClearLayerStore");
}

GDBPREVIEW_API int32_t GdbPreview_RenderFrame(const NativePreviewFrameRequest*, NativePreviewFrame** frame)
{
    if (frame != nullptr) *frame = nullptr;
    return Unreachable("GdbPreview_RenderFrame");
}

GDBPREVIEW_API int32_t GdbPreview_RenderFrameV2(const NativePreviewFrameRequest*, NativePreviewFrame** frame)
{
    if (frame != nullptr) *frame = nullptr;
    return Unreachable("GdbPreview_RenderFrameV2");
}

GDBPREVIEW_API int32_t GdbPreview_RenderFrameV3(const NativePreviewFrameRequest*, NativePreviewFrame** frame)
{
    if (frame != nullptr) *frame = nullptr;
    return Unreachable("GdbPreview_RenderFrameV3");
}

GDBPREVIEW_API int32_t GdbPreview_RenderViewportFrameV4(const NativePreviewFrameRequestV4*, NativePreviewFrame** frame)
{
    if (frame != nullptr) *frame = nullptr;
    return Unreachable("GdbPreview_RenderViewportFrameV4");
}

GDBPREVIEW_API int32_t GdbPreview_BuildViewportLazyStore(void*, int32_t, double, double, double, double, int32_t, int32_t,
                                                         double, int32_t, int32_t, NativeViewportLazyStats* out)
{
    if (out != nullptr) std::memset(out, 0, sizeof *out);
    return Unreachable("GdbPreview_BuildViewportLazyStore");
}

GDBPREVIEW_API int32_t GdbPreview_ClearViewportLazyStore(void*, int32_t)
{
    return Unreachable("GdbPreview_ClearViewportLazyStore");
}

GDBPREVIEW_API int32_t GdbPreview_QueryViewport(void*, int32_t, double, double, double, double, NativeViewportQuery* out)
{
    if (out != nullptr) std::memset(out, 0, sizeof *out);
    return Unreachable("GdbPreview_QueryViewport");
}

GDBPREVIEW_API int32_t GdbPreview_QueryViewportCandidates(void*, int32_t, double, double, double, double, NativeViewportQuery* out)
{
    if (out != nullptr) std::memset(out, 0, sizeof *out);
    return Unreachable("GdbPreview_QueryViewportCandidates");
}

GDBPREVIEW_API int32_t GdbPreview_QueryStoreParity(void*, int32_t, double, double, double, double, NativeViewportQuery* out)
{
    if (out != nullptr) std::memset(out, 0, sizeof *out);
    return Unreachable("GdbPreview_QueryStoreParity");
}

GDBPREVIEW_API int32_t GdbPreview_QueryFeatureProbe(void*, int32_t, int64_t fid, double, double, double, double,
                                                    NativeFeatureProbe* out)
{
    if (out != nullptr) {
        std::memset(out, 0, sizeof *out);
        out->Fid = fid;
    }
    return Unreachable("GdbPreview_QueryFeatureProbe");
}
