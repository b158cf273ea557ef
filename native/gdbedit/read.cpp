// Read entry points (GdbRead_*, GdbSpatialRef_AreEquivalent). Each C# call opens its own handle,
// uses at most one cursor on it and closes both; layer indexes are GDAL layer positions.
#include "common.h"
#include <climits>
#include <cstring>

using namespace gdbedit;

namespace {

struct Reader {
    GDALDatasetH ds = nullptr;
    // Last feature fetched by FID: GetFeatureWkbSizeByFid and GetFeatureWkbByFid come in pairs.
    int layer = -1;
    int64_t requested = 0;
    int64_t actual = 0;
    std::vector<uint8_t> wkb;
};

struct Cursor {
    OGRLayerH layer = nullptr;
    OGRFeatureH feature = nullptr;
    bool wkbReady = false;
    std::vector<uint8_t> wkb;
};

OGRLayerH LayerAt(void* h, int32_t index) {
    auto* r = static_cast<Reader*>(h);
    if (r == nullptr || index < 0 || index >= GDALDatasetGetLayerCount(r->ds)) return nullptr;
    return GDALDatasetGetLayer(r->ds, index);
}

int32_t WkbSize(const std::vector<uint8_t>& wkb) {
    return wkb.size() > static_cast<size_t>(INT_MAX) ? -1 : static_cast<int32_t>(wkb.size());
}

const std::vector<uint8_t>& CursorWkb(Cursor* c) {
    if (!c->wkbReady) {
        OGRGeometryH g = c->feature ? OGR_F_GetGeometryRef(c->feature) : nullptr;
        c->wkb = g ? IsoWkb(g) : std::vector<uint8_t>();
        c->wkbReady = true;
    }
    return c->wkb;
}

// Fetches the feature into the handle's cache; false when the FID does not exist.
bool FetchByFid(void* h, int32_t layer, int64_t fid) {
    auto* r = static_cast<Reader*>(h);
    if (r != nullptr && r->layer == layer && r->requested == fid) return true;
    OGRLayerH l = LayerAt(h, layer);
    if (l == nullptr) return false;
    OGRFeatureH f = OGR_L_GetFeature(l, fid);
    if (f == nullptr) return false;
    OGRGeometryH g = OGR_F_GetGeometryRef(f);
    r->wkb = g ? IsoWkb(g) : std::vector<uint8_t>();
    r->layer = layer;
    r->requested = fid;
    r->actual = OGR_F_GetFID(f);
    OGR_F_Destroy(f);
    return true;
}

int EpsgOf(OGRSpatialReferenceH srs) {
    const char* auth = OSRGetAuthorityName(srs, nullptr);
    if (auth != nullptr && EQUAL(auth, "EPSG")) return atoi(OSRGetAuthorityCode(srs, nullptr));
    int count = 0;
    int* confidence = nullptr;
    OGRSpatialReferenceH* matches = OSRFindMatches(srs, nullptr, &count, &confidence);
    int code = 0;
    if (matches != nullptr && count > 0 && confidence[0] >= 70) {
        auth = OSRGetAuthorityName(matches[0], nullptr);
        if (auth != nullptr && EQUAL(auth, "EPSG")) code = atoi(OSRGetAuthorityCode(matches[0], nullptr));
    }
    if (matches != nullptr) OSRFreeSRSArray(matches);
    CPLFree(confidence);
    return code;
}

}  // namespace

GDBEDIT_API void* GdbRead_Open(const char* path, char* err, int32_t errSize) {
    Quiet q;
    GDALDatasetH ds = OpenSource(path, false);
    if (ds == nullptr) {
        PutText(err, errSize, LastError(std::string("cannot open data source ") + (path ? path : "")));
        return nullptr;
    }
    PutText(err, errSize, "");
    auto* r = new Reader();
    r->ds = ds;
    return r;
}

GDBEDIT_API int32_t GdbRead_HasDriver(const char* driverName) {
    Quiet q;
    return driverName != nullptr && GDALGetDriverByName(driverName) != nullptr ? 1 : 0;
}

GDBEDIT_API int32_t GdbRead_GetLayerCount(void* h) {
    return h ? GDALDatasetGetLayerCount(static_cast<Reader*>(h)->ds) : 0;
}

GDBEDIT_API int32_t GdbRead_GetLayerInfo(void* h, int32_t layer, char* nameBuf, int32_t nameBufSize,
                                         int32_t* geomType, int64_t* featureCount) {
    Quiet q;
    OGRLayerH l = LayerAt(h, layer);
    if (l == nullptr || geomType == nullptr || featureCount == nullptr) return 1;
    PutText(nameBuf, nameBufSize, OGR_L_GetName(l));
    *geomType = OGR_GT_Flatten(OGR_L_GetGeomType(l));
    *featureCount = OGR_L_GetFeatureCount(l, TRUE);
    return 0;
}

GDBEDIT_API int32_t GdbRead_GetLayerSpatialRefWkt(void* h, int32_t layer, char* wktBuf, int32_t wktBufSize) {
    Quiet q;
    OGRLayerH l = LayerAt(h, layer);
    if (l == nullptr) return 1;
    OGRSpatialReferenceH srs = OGR_L_GetSpatialRef(l);
    if (srs == nullptr) {
        PutText(wktBuf, wktBufSize, "");
        return 0;
    }
    char* wkt = nullptr;
    if (OSRExportToWkt(srs, &wkt) != OGRERR_NONE || wkt == nullptr) {
        CPLFree(wkt);
        return 2;
    }
    int32_t rc = strlen(wkt) + 1 > static_cast<size_t>(wktBufSize > 0 ? wktBufSize : 0) ? 3 : 0;
    if (rc == 0) PutText(wktBuf, wktBufSize, wkt);
    CPLFree(wkt);
    return rc;
}

GDBEDIT_API int32_t GdbSpatialRef_AreEquivalent(const char* leftWkt, const char* rightWkt) {
    Quiet q;
    OGRSpatialReferenceH a = ParseSrs(leftWkt);
    OGRSpatialReferenceH b = ParseSrs(rightWkt);
    int32_t rc = -1;
    if (a != nullptr && b != nullptr) {
        const char* options[] = {"IGNORE_DATA_AXIS_TO_SRS_AXIS_MAPPING=YES",
                                 "CRITERION=EQUIVALENT_EXCEPT_AXIS_ORDER_GEOGCRS", nullptr};
        rc = OSRIsSameEx(a, b, options) ? 1 : 0;
        // OpenFileGDB's WKT dialect and a .prj may name one CRS differently: compare EPSG codes.
        if (rc == 0) {
            int left = EpsgOf(a);
            rc = left != 0 && left == EpsgOf(b) ? 1 : 0;
        }
    }
    if (a) OSRDestroySpatialReference(a);
    if (b) OSRDestroySpatialReference(b);
    return rc;
}

GDBEDIT_API int32_t GdbRead_GetLayerExtent(void* h, int32_t layer, double* minX, double* minY, double* maxX,
                                           double* maxY, char* err, int32_t errSize) {
    Quiet q;
    OGRLayerH l = LayerAt(h, layer);
    if (l == nullptr || !minX || !minY || !maxX || !maxY) {
        PutText(err, errSize, "invalid handle or layer index");
        return 1;
    }
    if (OGR_L_GetGeomType(l) == wkbNone || OGR_L_GetFeatureCount(l, TRUE) == 0) {
        PutText(err, errSize, "layer has no geometry extent");
        return 2;
    }
    OGREnvelope env;
    if (OGR_L_GetExtent(l, &env, TRUE) != OGRERR_NONE) {
        PutText(err, errSize, LastError("cannot compute layer extent"));
        return 3;
    }
    *minX = env.MinX;
    *minY = env.MinY;
    *maxX = env.MaxX;
    *maxY = env.MaxY;
    PutText(err, errSize, "");
    return 0;
}

GDBEDIT_API int32_t GdbRead_GetFieldCount(void* h, int32_t layer) {
    OGRLayerH l = LayerAt(h, layer);
    return l ? OGR_FD_GetFieldCount(OGR_L_GetLayerDefn(l)) : -1;
}

GDBEDIT_API int32_t GdbRead_GetFieldInfo(void* h, int32_t layer, int32_t field, char* nameBuf, int32_t nameBufSize,
                                         int32_t* ogrFieldType) {
    OGRLayerH l = LayerAt(h, layer);
    if (l == nullptr || ogrFieldType == nullptr) return 1;
    OGRFeatureDefnH defn = OGR_L_GetLayerDefn(l);
    if (field < 0 || field >= OGR_FD_GetFieldCount(defn)) return 2;
    OGRFieldDefnH fd = OGR_FD_GetFieldDefn(defn, field);
    PutText(nameBuf, nameBufSize, OGR_Fld_GetNameRef(fd));
    *ogrFieldType = OGR_Fld_GetType(fd);
    return 0;
}

static void* NewCursor(OGRLayerH l) {
    auto* c = new Cursor();
    c->layer = l;
    return c;
}

GDBEDIT_API void* GdbRead_OpenCursor(void* h, int32_t layer, char* err, int32_t errSize) {
    Quiet q;
    OGRLayerH l = LayerAt(h, layer);
    if (l == nullptr) {
        PutText(err, errSize, "invalid handle or layer index");
        return nullptr;
    }
    OGR_L_SetSpatialFilter(l, nullptr);
    OGR_L_ResetReading(l);
    PutText(err, errSize, "");
    return NewCursor(l);
}

GDBEDIT_API void* GdbRead_OpenCursorAtIndex(void* h, int32_t layer, int64_t startIndex, int32_t* fastSeek,
                                            char* err, int32_t errSize) {
    Quiet q;
    OGRLayerH l = LayerAt(h, layer);
    if (fastSeek) *fastSeek = 0;
    if (l == nullptr || startIndex < 0) {
        PutText(err, errSize, "invalid handle, layer index or start index");
        return nullptr;
    }
    OGR_L_SetSpatialFilter(l, nullptr);
    OGR_L_ResetReading(l);
    int fast = OGR_L_TestCapability(l, OLCFastSetNextByIndex);
    if (startIndex > 0 && OGR_L_SetNextByIndex(l, startIndex) != OGRERR_NONE) {
        PutText(err, errSize, LastError("cannot seek to feature index " + std::to_string(startIndex)));
        return nullptr;
    }
    if (fastSeek) *fastSeek = fast ? 1 : 0;
    PutText(err, errSize, "");
    return NewCursor(l);
}

GDBEDIT_API void* GdbRead_OpenSpatialCursor(void* h, int32_t layer, double minX, double minY, double maxX,
                                            double maxY, char* err, int32_t errSize) {
    Quiet q;
    OGRLayerH l = LayerAt(h, layer);
    if (l == nullptr) {
        PutText(err, errSize, "invalid handle or layer index");
        return nullptr;
    }
    OGR_L_SetSpatialFilterRect(l, minX, minY, maxX, maxY);
    OGR_L_ResetReading(l);
    PutText(err, errSize, "");
    return NewCursor(l);
}

GDBEDIT_API int32_t GdbRead_NextFeature(void* cursor) {
    Quiet q;
    auto* c = static_cast<Cursor*>(cursor);
    if (c == nullptr) return -1;
    if (c->feature) OGR_F_Destroy(c->feature);
    c->feature = OGR_L_GetNextFeature(c->layer);
    c->wkbReady = false;
    if (c->feature) return 1;
    return CPLGetLastErrorType() >= CE_Failure ? -2 : 0;
}

GDBEDIT_API int64_t GdbRead_GetFID(void* cursor) {
    auto* c = static_cast<Cursor*>(cursor);
    return c && c->feature ? OGR_F_GetFID(c->feature) : -1;
}

GDBEDIT_API int32_t GdbRead_GetWkbSize(void* cursor) {
    Quiet q;
    auto* c = static_cast<Cursor*>(cursor);
    return c && c->feature ? WkbSize(CursorWkb(c)) : -1;
}

GDBEDIT_API int32_t GdbRead_GetWkb(void* cursor, uint8_t* buf, int32_t bufSize) {
    Quiet q;
    auto* c = static_cast<Cursor*>(cursor);
    if (c == nullptr || c->feature == nullptr || buf == nullptr) return -1;
    const auto& wkb = CursorWkb(c);
    int32_t size = WkbSize(wkb);
    if (size < 0 || size > bufSize) return -1;
    memcpy(buf, wkb.data(), wkb.size());
    return size;
}

GDBEDIT_API int32_t GdbRead_GetFeatureWkbSizeByFid(void* h, int32_t layer, int64_t fid, int64_t* actualFid) {
    Quiet q;
    if (!FetchByFid(h, layer, fid)) return -1;
    auto* r = static_cast<Reader*>(h);
    if (actualFid) *actualFid = r->actual;
    return WkbSize(r->wkb);
}

GDBEDIT_API int32_t GdbRead_GetFeatureWkbByFid(void* h, int32_t layer, int64_t fid, uint8_t* buf, int32_t bufSize,
                                               int64_t* actualFid) {
    Quiet q;
    if (!FetchByFid(h, layer, fid)) return -1;
    auto* r = static_cast<Reader*>(h);
    int32_t size = WkbSize(r->wkb);
    if (size < 0 || size > bufSize || (size > 0 && buf == nullptr)) return -1;
    if (size > 0) memcpy(buf, r->wkb.data(), r->wkb.size());
    if (actualFid) *actualFid = r->actual;
    return size;
}

GDBEDIT_API int32_t GdbRead_GetFieldString(void* cursor, int32_t field, char* buf, int32_t bufSize) {
    Quiet q;
    auto* c = static_cast<Cursor*>(cursor);
    if (c == nullptr || c->feature == nullptr) return -2;
    if (field < 0 || field >= OGR_F_GetFieldCount(c->feature)) return -1;
    if (!OGR_F_IsFieldSetAndNotNull(c->feature, field)) {
        PutText(buf, bufSize, "");
        return 1;
    }
    if (OGR_Fld_GetType(OGR_F_GetFieldDefnRef(c->feature, field)) == OFTDateTime)
        PutText(buf, bufSize, FormatDateTime(c->feature, field));
    else
        PutText(buf, bufSize, OGR_F_GetFieldAsString(c->feature, field));
    return 0;
}

GDBEDIT_API void GdbRead_CloseCursor(void* cursor) {
    Quiet q;
    auto* c = static_cast<Cursor*>(cursor);
    if (c == nullptr) return;
    if (c->feature) OGR_F_Destroy(c->feature);
    OGR_L_SetSpatialFilter(c->layer, nullptr);
    OGR_L_ResetReading(c->layer);
    delete c;
}

GDBEDIT_API void GdbRead_Close(void* h) {
    Quiet q;
    auto* r = static_cast<Reader*>(h);
    if (r == nullptr) return;
    GDALClose(r->ds);
    delete r;
}
