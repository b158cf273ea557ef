#include "common.h"
#include <cmath>
#include <cstring>
#include <mutex>
#include <sys/stat.h>

namespace gdbedit {

Quiet::Quiet() {
    static std::once_flag once;
    std::call_once(once, [] { GDALAllRegister(); });
    CPLPushErrorHandler(CPLQuietErrorHandler);
    CPLErrorReset();
}

Quiet::~Quiet() { CPLPopErrorHandler(); }

std::string LastError(const std::string& fallback) {
    const char* msg = CPLGetLastErrorMsg();
    if (msg == nullptr || *msg == '\0') return fallback;
    return fallback.empty() ? std::string(msg) : fallback + ": " + msg;
}

void PutText(char* buf, int32_t size, const std::string& text) {
    if (buf == nullptr || size <= 0) return;
    size_t n = text.size() < static_cast<size_t>(size - 1) ? text.size() : static_cast<size_t>(size - 1);
    // Step back over continuation bytes so a multi-byte character is never cut in half.
    while (n > 0 && n < text.size() && (static_cast<unsigned char>(text[n]) & 0xC0) == 0x80) n--;
    memcpy(buf, text.data(), n);
    buf[n] = '\0';
}

bool IsDirectory(const char* path) {
    struct stat st;
    return path != nullptr && stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

GDALDatasetH OpenSource(const char* path, bool update, const char* const* openOptions) {
    if (path == nullptr || *path == '\0') return nullptr;
    const char* gdb[] = {"OpenFileGDB", nullptr};
    const char* shp[] = {"ESRI Shapefile", nullptr};
    return GDALOpenEx(path, GDAL_OF_VECTOR | (update ? GDAL_OF_UPDATE : GDAL_OF_READONLY),
                      IsDirectory(path) ? gdb : shp, openOptions, nullptr);
}

OGRSpatialReferenceH ParseSrs(const char* text) {
    if (text == nullptr || *text == '\0') return nullptr;
    OGRSpatialReferenceH srs = OSRNewSpatialReference(nullptr);
    if (OSRSetFromUserInput(srs, text) != OGRERR_NONE) {
        OSRDestroySpatialReference(srs);
        return nullptr;
    }
    OSRSetAxisMappingStrategy(srs, OAMS_TRADITIONAL_GIS_ORDER);
    return srs;
}

std::string FormatDateTime(OGRFeatureH f, int field) {
    int y = 0, mo = 0, d = 0, h = 0, mi = 0, tz = 0;
    float sec = 0;
    OGR_F_GetFieldAsDateTimeEx(f, field, &y, &mo, &d, &h, &mi, &sec, &tz);
    long ms = lround(static_cast<double>(sec) * 1000.0);
    char text[48];
    int n = snprintf(text, sizeof text, "%04d/%02d/%02d %02d:%02d:%02ld", y, mo, d, h, mi, ms / 1000);
    if (ms % 1000 != 0) snprintf(text + n, sizeof text - n, ".%03ld", ms % 1000);
    return text;
}

std::vector<uint8_t> IsoWkb(OGRGeometryH g) {
    OGRGeometryH linear = OGR_G_HasCurveGeometry(g, FALSE) ? OGR_G_GetLinearGeometry(g, 0, nullptr) : nullptr;
    OGRGeometryH src = linear ? linear : g;
    std::vector<uint8_t> wkb(OGR_G_WkbSizeEx(src));
    if (OGR_G_ExportToIsoWkb(src, wkbNDR, wkb.data()) != OGRERR_NONE) wkb.clear();
    if (linear) OGR_G_DestroyGeometry(linear);
    return wkb;
}

}  // namespace gdbedit
