// Writer entry points (GdbWrite_*, GdbEdit_ExportFeatures). Layers and features are written
// through GDAL's OpenFileGDB and ESRI Shapefile drivers; GdbWrite_Close is the commit.
#include "common.h"
#include <atomic>
#include <cmath>
#include <memory>
#include <mutex>
#include <set>
#include <unordered_set>

using namespace gdbedit;

namespace {

struct WDataset;

// A GDB layer without a usable default grid waits for its first geometry: OpenFileGDB 3.6.2 snaps
// coordinates to the layer grid (1e-4 for projected CRS), so the grid is XYSCALE=1e9 with the
// origin placed below that geometry. Fields and geometry-less features wait with it.
struct WLayer {
    WDataset* owner = nullptr;
    OGRLayerH layer = nullptr;
    std::string name;
    OGRwkbGeometryType type = wkbUnknown;
    OGRSpatialReferenceH srs = nullptr;
    OGRFeatureDefnH pendingDefn = nullptr;
    std::vector<OGRFeatureH> pending;
    ~WLayer() {
        for (auto f : pending) OGR_F_Destroy(f);
        if (pendingDefn) OGR_FD_Release(pendingDefn);
        if (srs) OSRRelease(srs);
    }
};

struct WDataset {
    GDALDatasetH ds = nullptr;
    bool gdb = false;
    std::atomic<bool> cancel{false};
    std::vector<std::unique_ptr<WLayer>> layers;
};

// Live dataset handles: RequestCancel may arrive from another thread after Close.
std::mutex g_liveMutex;
std::set<void*> g_live;

const int32_t kCancelled = 10;

std::string Str(const char* s) { return s ? s : ""; }

// Shapefile field names hold 10 bytes; cut at a UTF-8 boundary instead of mid-character.
std::string DbfName(const char* name) {
    std::string s = Str(name);
    size_t n = s.size() < 10 ? s.size() : 10;
    while (n > 0 && n < s.size() && (static_cast<unsigned char>(s[n]) & 0xC0) == 0x80) n--;
    return s.substr(0, n);
}

// Field definition as the target driver should create it. Shapefiles take DateTime as String
// (GDAL would make it Date), Integer at width 9 (wider reads back as Integer64) and String widths
// up to 254.
OGRFieldDefnH MakeField(const char* name, OGRFieldType type, int width, bool gdb) {
    if (gdb) {
        OGRFieldDefnH fd = OGR_Fld_Create(name, type);
        if (width > 0) OGR_Fld_SetWidth(fd, width);
        return fd;
    }
    if (type == OFTDateTime) {
        OGRFieldDefnH fd = OGR_Fld_Create(DbfName(name).c_str(), OFTString);
        OGR_Fld_SetWidth(fd, width > 24 ? width : 24);
        return fd;
    }
    OGRFieldDefnH fd = OGR_Fld_Create(DbfName(name).c_str(), type);
    if (type == OFTInteger) OGR_Fld_SetWidth(fd, width > 0 && width <= 9 ? width : 9);
    else if (type == OFTString) OGR_Fld_SetWidth(fd, width > 0 ? (width < 254 ? width : 254) : 254);
    else if (width > 0) OGR_Fld_SetWidth(fd, width);
    return fd;
}

OGRwkbGeometryType MapGeometry(int32_t code, bool gdb) {
    if (code == 100) return wkbNone;
    if (code == 0) return gdb ? wkbNone : wkbUnknown;
    return static_cast<OGRwkbGeometryType>(code);
}

std::string Num(double v) { return CPLSPrintf("%.17g", v); }

// Creates the GDAL layer (and its waiting fields and features) of a deferred GDB layer.
bool Materialize(WLayer* w, OGREnvelope* env, std::string& err) {
    if (w->layer) return true;
    CPLStringList options;
    if (env != nullptr) {
        options.SetNameValue("XYSCALE", "1e9");
        options.SetNameValue("XORIGIN", Num(std::floor(env->MinX) - 1e7).c_str());
        options.SetNameValue("YORIGIN", Num(std::floor(env->MinY) - 1e7).c_str());
    }
    w->layer = GDALDatasetCreateLayer(w->owner->ds, w->name.c_str(), w->srs, w->type, options.List());
    if (w->layer == nullptr) {
        err = LastError("cannot create layer " + w->name);
        return false;
    }
    for (int i = 0; w->pendingDefn && i < OGR_FD_GetFieldCount(w->pendingDefn); i++) {
        OGRFieldDefnH fd = OGR_FD_GetFieldDefn(w->pendingDefn, i);
        if (OGR_L_CreateField(w->layer, fd, TRUE) != OGRERR_NONE) {
            err = LastError(std::string("cannot create field ") + OGR_Fld_GetNameRef(fd));
            return false;
        }
    }
    std::vector<int> map(w->pendingDefn ? OGR_FD_GetFieldCount(w->pendingDefn) : 0);
    for (size_t i = 0; i < map.size(); i++) map[i] = static_cast<int>(i);
    bool ok = true;
    for (auto f : w->pending) {
        OGRFeatureH out = OGR_F_Create(OGR_L_GetLayerDefn(w->layer));
        OGR_F_SetFromWithMap(out, f, TRUE, map.data());
        if (ok && OGR_L_CreateFeature(w->layer, out) != OGRERR_NONE) {
            err = LastError("cannot write feature");
            ok = false;
        }
        OGR_F_Destroy(out);
        OGR_F_Destroy(f);
    }
    w->pending.clear();
    return ok;
}

// Fills fieldCount slots of int32 LE length + UTF-8 bytes; -1 is NULL, as is "" on a non-String field.
bool FillFields(OGRFeatureH f, const uint8_t* blob, int32_t blobLen, int32_t fieldCount, std::string& err) {
    if (fieldCount > OGR_F_GetFieldCount(f)) {
        err = "field count exceeds the layer's fields";
        return false;
    }
    int64_t pos = 0;
    for (int i = 0; i < fieldCount; i++) {
        if (blob == nullptr || pos + 4 > blobLen) {
            err = "field blob too short";
            return false;
        }
        int32_t len = blob[pos] | blob[pos + 1] << 8 | blob[pos + 2] << 16 | static_cast<int32_t>(blob[pos + 3]) << 24;
        pos += 4;
        if (len == -1) {
            OGR_F_SetFieldNull(f, i);
            continue;
        }
        if (len < 0 || pos + len > blobLen) {
            err = "field blob slot " + std::to_string(i) + " is malformed";
            return false;
        }
        std::string value(reinterpret_cast<const char*>(blob + pos), len);
        pos += len;
        if (value.empty() && OGR_Fld_GetType(OGR_F_GetFieldDefnRef(f, i)) != OFTString)
            OGR_F_SetFieldNull(f, i);
        else
            OGR_F_SetFieldString(f, i, value.c_str());
    }
    return true;
}

// Reads the source layer's XY/Z/M grid from its GDB_Items definition XML, so a GDB -> GDB copy
// keeps the coordinates exactly (3.6.2 has no API for the grid).
void SourceGridOptions(const char* srcPath, const char* layerName, CPLStringList& options) {
    const char* oo[] = {"LIST_ALL_TABLES=YES", nullptr};
    const char* drivers[] = {"OpenFileGDB", nullptr};
    DatasetCloser src{GDALOpenEx(srcPath, GDAL_OF_VECTOR | GDAL_OF_READONLY, drivers, oo, nullptr)};
    OGRLayerH items = src.ds ? GDALDatasetGetLayerByName(src.ds, "GDB_Items") : nullptr;
    if (items == nullptr) return;
    int iName = OGR_FD_GetFieldIndex(OGR_L_GetLayerDefn(items), "Name");
    int iDef = OGR_FD_GetFieldIndex(OGR_L_GetLayerDefn(items), "Definition");
    if (iName < 0 || iDef < 0) return;
    std::string xml;
    OGR_L_ResetReading(items);
    while (OGRFeatureH f = OGR_L_GetNextFeature(items)) {
        bool match = EQUAL(OGR_F_GetFieldAsString(f, iName), layerName);
        if (match) xml = OGR_F_GetFieldAsString(f, iDef);
        OGR_F_Destroy(f);
        if (match) break;
    }
    for (const char* tag : {"XOrigin", "YOrigin", "XYScale", "ZOrigin", "ZScale", "MOrigin", "MScale",
                            "XYTolerance", "ZTolerance", "MTolerance"}) {
        std::string open = std::string("<") + tag + ">", close = std::string("</") + tag + ">";
        size_t a = xml.find(open);
        size_t b = a == std::string::npos ? a : xml.find(close, a);
        if (b == std::string::npos) continue;
        std::string value = xml.substr(a + open.size(), b - a - open.size());
        options.SetNameValue(CPLString(tag).toupper().c_str(), value.c_str());
    }
}

// name=target lines separated by \n.
std::string MapName(const char* mapping, const char* name) {
    if (mapping == nullptr || name == nullptr) return Str(name);
    CPLStringList lines(CSLTokenizeString2(mapping, "\n", 0));
    for (int i = 0; i < lines.size(); i++) {
        std::string line = lines[i];
        size_t eq = line.find('=');
        if (eq != std::string::npos && line.substr(0, eq) == name) return line.substr(eq + 1);
    }
    return name;
}

struct CopyOptions {
    const int64_t* fids = nullptr;
    int32_t fidCount = 0;
    const char* srs = nullptr;            // assigned (not reprojected) SRS
    const char* featureDataset = nullptr;
    const char* alias = nullptr;
    const char* domainMapping = nullptr;  // non-NULL: keep field domains, renamed through it
    bool preserveFid = false;
};

// Copies a source layer into the open dataset: definition, fields in order, then features in
// cursor order, or the distinct existing FIDs in request order.
int32_t CopyLayer(WDataset* w, const char* srcPath, const char* srcLayerName, const char* outName,
                  const CopyOptions& o, std::string& err) {
    if (srcLayerName == nullptr || outName == nullptr) {
        err = "invalid argument";
        return 1;
    }
    DatasetCloser src{OpenSource(srcPath, false)};
    if (src.ds == nullptr) {
        err = LastError("cannot open source " + Str(srcPath));
        return 1;
    }
    OGRLayerH sl = GDALDatasetGetLayerByName(src.ds, srcLayerName);
    if (sl == nullptr) {
        err = "source layer not found (FileGDB rasters cannot be copied with GDAL 3.6.2): " + Str(srcLayerName);
        return 2;
    }
    OGRSpatialReferenceH srs = nullptr;
    if (o.srs != nullptr && *o.srs != '\0') {
        if ((srs = ParseSrs(o.srs)) == nullptr) {
            err = LastError("cannot parse spatial reference");
            return 3;
        }
    } else if (OGR_L_GetSpatialRef(sl) != nullptr) {
        srs = OSRClone(OGR_L_GetSpatialRef(sl));
    }
    OGRwkbGeometryType type = OGR_L_GetGeomType(sl);
    CPLStringList options;
    if (!w->gdb) {
        options.SetNameValue("ENCODING", "UTF-8");
    } else {
        OGREnvelope env;
        if (type != wkbNone && IsDirectory(srcPath)) {
            SourceGridOptions(srcPath, srcLayerName, options);
        } else if (type != wkbNone && OGR_L_GetFeatureCount(sl, TRUE) > 0 && OGR_L_GetExtent(sl, &env, TRUE) == OGRERR_NONE) {
            options.SetNameValue("XYSCALE", "1e9");
            options.SetNameValue("XORIGIN", Num(std::floor(env.MinX) - 1).c_str());
            options.SetNameValue("YORIGIN", Num(std::floor(env.MinY) - 1).c_str());
        }
        if (o.featureDataset && *o.featureDataset) options.SetNameValue("FEATURE_DATASET", o.featureDataset);
        if (o.alias && *o.alias) options.SetNameValue("LAYER_ALIAS", o.alias);
    }
    CPLErrorReset();
    OGRLayerH dl = GDALDatasetCreateLayer(w->ds, outName, srs, type, options.List());
    if (srs) OSRRelease(srs);
    if (dl == nullptr) {
        err = LastError("cannot create layer " + Str(outName));
        return 4;
    }

    OGRFeatureDefnH sdefn = OGR_L_GetLayerDefn(sl);
    int n = OGR_FD_GetFieldCount(sdefn);
    std::vector<int> map(n), asText;
    for (int i = 0; i < n; i++) {
        OGRFieldDefnH sf = OGR_FD_GetFieldDefn(sdefn, i);
        OGRFieldType ft = OGR_Fld_GetType(sf);
        OGRFieldDefnH fd = MakeField(OGR_Fld_GetNameRef(sf), ft, OGR_Fld_GetWidth(sf), w->gdb);
        if (w->gdb || ft == OFTReal) OGR_Fld_SetPrecision(fd, OGR_Fld_GetPrecision(sf));
        if (w->gdb) {
            OGR_Fld_SetSubType(fd, OGR_Fld_GetSubType(sf));
            OGR_Fld_SetNullable(fd, OGR_Fld_IsNullable(sf));
            if (OGR_Fld_GetDefault(sf)) OGR_Fld_SetDefault(fd, OGR_Fld_GetDefault(sf));
            OGR_Fld_SetAlternativeName(fd, OGR_Fld_GetAlternativeNameRef(sf));
            const char* domain = OGR_Fld_GetDomainName(sf);
            if (o.domainMapping && domain && *domain) OGR_Fld_SetDomainName(fd, MapName(o.domainMapping, domain).c_str());
        } else if (ft == OFTDateTime) {
            asText.push_back(i);
        }
        OGRErr rc = OGR_L_CreateField(dl, fd, TRUE);
        OGR_Fld_Destroy(fd);
        if (rc != OGRERR_NONE) {
            err = LastError(std::string("cannot create field ") + OGR_Fld_GetNameRef(sf));
            return 5;
        }
        map[i] = i;
    }

    OGRFeatureDefnH ddefn = OGR_L_GetLayerDefn(dl);
    int64_t copied = 0;
    auto copy = [&](OGRFeatureH sf) -> int32_t {
        if (++copied % 256 == 0 && w->cancel.load()) {
            err = "cancelled";
            return kCancelled;
        }
        OGRFeatureH df = OGR_F_Create(ddefn);
        OGR_F_SetFromWithMap(df, sf, TRUE, map.data());
        for (int i : asText)
            if (OGR_F_IsFieldSetAndNotNull(sf, i)) OGR_F_SetFieldString(df, i, FormatDateTime(sf, i).c_str());
        if (o.preserveFid) OGR_F_SetFID(df, OGR_F_GetFID(sf));
        int32_t rc = 0;
        if (OGR_L_CreateFeature(dl, df) != OGRERR_NONE) {
            err = LastError("cannot write feature " + std::to_string(OGR_F_GetFID(sf)));
            rc = 6;
        }
        OGR_F_Destroy(df);
        return rc;
    };
    int32_t rc = 0;
    if (o.fids != nullptr && o.fidCount > 0) {
        std::unordered_set<int64_t> seen;
        for (int32_t i = 0; i < o.fidCount && rc == 0; i++) {
            if (!seen.insert(o.fids[i]).second) continue;
            OGRFeatureH sf = OGR_L_GetFeature(sl, o.fids[i]);
            if (sf == nullptr) continue;
            rc = copy(sf);
            OGR_F_Destroy(sf);
        }
    } else {
        OGR_L_SetSpatialFilter(sl, nullptr);
        OGR_L_ResetReading(sl);
        while (rc == 0) {
            OGRFeatureH sf = OGR_L_GetNextFeature(sl);
            if (sf == nullptr) break;
            rc = copy(sf);
            OGR_F_Destroy(sf);
        }
    }
    if (rc == 0 && w->cancel.load()) {
        err = "cancelled";
        rc = kCancelled;
    }
    return rc;
}

WDataset* Live(void* ds) {
    std::lock_guard<std::mutex> lock(g_liveMutex);
    return g_live.count(ds) ? static_cast<WDataset*>(ds) : nullptr;
}

WDataset* CreateDataset(const char* destPath, const char* destFormat, std::string& err) {
    bool gdb = destFormat != nullptr && EQUAL(destFormat, "gdb");
    if (destPath == nullptr || destFormat == nullptr || (!gdb && !EQUAL(destFormat, "shp"))) {
        err = "invalid destination path or format";
        return nullptr;
    }
    GDALDriverH drv = GDALGetDriverByName(gdb ? "OpenFileGDB" : "ESRI Shapefile");
    GDALDatasetH ds = drv ? GDALCreate(drv, destPath, 0, 0, 0, GDT_Unknown, nullptr) : nullptr;
    if (ds == nullptr) {
        err = LastError("cannot create " + Str(destPath));
        return nullptr;
    }
    auto* w = new WDataset();
    w->ds = ds;
    w->gdb = gdb;
    std::lock_guard<std::mutex> lock(g_liveMutex);
    g_live.insert(w);
    return w;
}

int32_t CloseDataset(WDataset* w, std::string& err) {
    {
        std::lock_guard<std::mutex> lock(g_liveMutex);
        g_live.erase(w);
    }
    int32_t rc = 0;
    for (auto& l : w->layers)
        if (!Materialize(l.get(), nullptr, err)) rc = 1;
    w->layers.clear();
    CPLErrorReset();
    GDALClose(w->ds);
    if (rc == 0 && CPLGetLastErrorType() >= CE_Failure) {
        err = LastError("cannot close dataset");
        rc = 2;
    }
    delete w;
    return rc;
}

void MaterializeAll(WDataset* w) {
    std::string ignored;
    for (auto& l : w->layers) Materialize(l.get(), nullptr, ignored);
}

int32_t Finish(int32_t rc, const std::string& err, char* buf, int32_t size) {
    PutText(buf, size, rc == 0 ? std::string() : err);
    return rc;
}

int32_t AddFieldCore(void* layer, const char* name, int32_t type, int32_t width, const char* domain, char* err,
                     int32_t errSize) {
    Quiet q;
    auto* w = static_cast<WLayer*>(layer);
    if (w == nullptr || name == nullptr) return Finish(1, "invalid layer handle or name", err, errSize);
    OGRFieldDefnH fd = MakeField(name, static_cast<OGRFieldType>(type), width, w->owner->gdb);
    if (domain && *domain) OGR_Fld_SetDomainName(fd, domain);
    int32_t rc = 0;
    if (w->layer == nullptr) {
        OGR_FD_AddFieldDefn(w->pendingDefn, fd);
    } else if (OGR_L_CreateField(w->layer, fd, TRUE) != OGRERR_NONE) {
        rc = 6;
    }
    OGR_Fld_Destroy(fd);
    return Finish(rc, LastError(std::string("cannot create field ") + name), err, errSize);
}

// Creates a feature on the layer (or queues it while the layer waits for its grid).
int32_t AddFeatureCore(WLayer* w, OGRGeometryH g, OGRFeatureH f, std::string& err) {
    OGREnvelope env;
    if (g != nullptr) {
        OGRwkbGeometryType lt = OGR_GT_Flatten(w->type), gt = OGR_GT_Flatten(OGR_G_GetGeometryType(g));
        if (lt != wkbUnknown && lt != gt && (OGR_GT_GetCollection(gt) == lt || OGR_GT_GetCollection(lt) == gt))
            g = OGR_G_ForceTo(g, w->type, nullptr);
        OGR_G_GetEnvelope(g, &env);
        OGR_F_SetGeometryDirectly(f, g);
    }
    if (w->layer == nullptr) {
        w->pending.push_back(f);
        if (g == nullptr) return 0;
        return Materialize(w, &env, err) ? 0 : 7;
    }
    int32_t rc = 0;
    if (OGR_L_CreateFeature(w->layer, f) != OGRERR_NONE) {
        err = LastError("cannot write feature");
        rc = 7;
    }
    OGR_F_Destroy(f);
    return rc;
}

}  // namespace

GDBEDIT_API void* GdbWrite_Create(const char* destPath, const char* destFormat, char* err, int32_t errSize) {
    Quiet q;
    std::string message;
    WDataset* w = CreateDataset(destPath, destFormat, message);
    Finish(w ? 0 : 1, message, err, errSize);
    return w;
}

GDBEDIT_API void* GdbWrite_AddLayerWithSrs(void* ds, const char* layerName, int32_t ogrGeomType, const char* srsWkt,
                                           char* err, int32_t errSize) {
    Quiet q;
    WDataset* w = Live(ds);
    if (w == nullptr || layerName == nullptr) {
        Finish(1, "invalid dataset handle or layer name", err, errSize);
        return nullptr;
    }
    auto l = std::make_unique<WLayer>();
    l->owner = w;
    l->name = layerName;
    l->type = MapGeometry(ogrGeomType, w->gdb);
    if (srsWkt != nullptr && *srsWkt != '\0' && (l->srs = ParseSrs(srsWkt)) == nullptr) {
        Finish(2, LastError("cannot parse spatial reference"), err, errSize);
        return nullptr;
    }
    if (w->gdb && l->type != wkbNone && (l->srs == nullptr || !OSRIsGeographic(l->srs))) {
        l->pendingDefn = OGR_FD_Create(layerName);
        OGR_FD_Reference(l->pendingDefn);
        OGR_FD_SetGeomType(l->pendingDefn, l->type);
    } else {
        const char* shpOptions[] = {"ENCODING=UTF-8", nullptr};
        l->layer = GDALDatasetCreateLayer(w->ds, layerName, l->srs, l->type, w->gdb ? nullptr : shpOptions);
        if (l->layer == nullptr) {
            Finish(3, LastError(std::string("cannot create layer ") + layerName), err, errSize);
            return nullptr;
        }
    }
    Finish(0, "", err, errSize);
    w->layers.push_back(std::move(l));
    return w->layers.back().get();
}

GDBEDIT_API void* GdbWrite_AddLayer(void* ds, const char* layerName, int32_t ogrGeomType, char* err, int32_t errSize) {
    return GdbWrite_AddLayerWithSrs(ds, layerName, ogrGeomType, nullptr, err, errSize);
}

GDBEDIT_API int32_t GdbWrite_AddField(void* layer, const char* name, int32_t ogrFieldType, int32_t width, char* err,
                                      int32_t errSize) {
    return AddFieldCore(layer, name, ogrFieldType, width, nullptr, err, errSize);
}

GDBEDIT_API int32_t GdbWrite_AddFieldWithDomain(void* layer, const char* name, int32_t ogrFieldType, int32_t width,
                                                const char* domainName, char* err, int32_t errSize) {
    return AddFieldCore(layer, name, ogrFieldType, width, domainName, err, errSize);
}

GDBEDIT_API int32_t GdbWrite_AddFeature(void* layer, const uint8_t* wkb, int32_t wkbLen, const uint8_t* fieldsBlob,
                                        int32_t fieldsBlobLen, int32_t fieldCount, char* err, int32_t errSize) {
    Quiet q;
    auto* w = static_cast<WLayer*>(layer);
    if (w == nullptr) return Finish(1, "invalid layer handle", err, errSize);
    std::string message;
    OGRFeatureH f = OGR_F_Create(w->layer ? OGR_L_GetLayerDefn(w->layer) : w->pendingDefn);
    if (!FillFields(f, fieldsBlob, fieldsBlobLen, fieldCount, message)) {
        OGR_F_Destroy(f);
        return Finish(2, message, err, errSize);
    }
    OGRGeometryH g = nullptr;
    if (wkb != nullptr && wkbLen > 0 && OGR_G_CreateFromWkbEx(wkb, nullptr, &g, wkbLen) != OGRERR_NONE) {
        OGR_F_Destroy(f);
        return Finish(3, LastError("invalid WKB geometry"), err, errSize);
    }
    return Finish(AddFeatureCore(w, g, f, message), message, err, errSize);
}

GDBEDIT_API int32_t GdbWrite_AddFeatureWithBinaryField(void* layer, const uint8_t* fieldsBlob, int32_t fieldsBlobLen,
                                                       int32_t fieldCount, int32_t binaryFieldIndex,
                                                       const uint8_t* data, int32_t dataLen, char* err,
                                                       int32_t errSize) {
    Quiet q;
    auto* w = static_cast<WLayer*>(layer);
    if (w == nullptr) return Finish(1, "invalid layer handle", err, errSize);
    std::string message;
    OGRFeatureH f = OGR_F_Create(w->layer ? OGR_L_GetLayerDefn(w->layer) : w->pendingDefn);
    if (!FillFields(f, fieldsBlob, fieldsBlobLen, fieldCount, message) || binaryFieldIndex < 0 ||
        binaryFieldIndex >= OGR_F_GetFieldCount(f) || dataLen < 0) {
        OGR_F_Destroy(f);
        return Finish(2, message.empty() ? "invalid binary field index or data" : message, err, errSize);
    }
    OGR_F_SetFieldBinary(f, binaryFieldIndex, dataLen, data);
    return Finish(AddFeatureCore(w, nullptr, f, message), message, err, errSize);
}

GDBEDIT_API int32_t GdbWrite_CopyLayerFromDatasetWithSrs(void* ds, const char* srcPath, const char* srcLayerName,
                                                         const char* outLayerName, const char* overrideSrsWkt,
                                                         char* err, int32_t errSize) {
    Quiet q;
    WDataset* w = Live(ds);
    if (w == nullptr) return Finish(1, "invalid dataset handle", err, errSize);
    CopyOptions o;
    o.srs = overrideSrsWkt;
    std::string message;
    return Finish(CopyLayer(w, srcPath, srcLayerName, outLayerName, o, message), message, err, errSize);
}

GDBEDIT_API int32_t GdbWrite_CopyLayerFromDataset(void* ds, const char* srcPath, const char* srcLayerName,
                                                  const char* outLayerName, char* err, int32_t errSize) {
    return GdbWrite_CopyLayerFromDatasetWithSrs(ds, srcPath, srcLayerName, outLayerName, nullptr, err, errSize);
}

GDBEDIT_API int32_t GdbWrite_CopyLayerFromDatasetAdvanced(void* ds, const char* srcPath, const char* srcLayerName,
                                                          const char* outLayerName, const char* featureDataset,
                                                          const char* layerAlias, const char* domainNameMapping,
                                                          int32_t preserveSourceFid, char* err, int32_t errSize) {
    Quiet q;
    WDataset* w = Live(ds);
    if (w == nullptr) return Finish(1, "invalid dataset handle", err, errSize);
    if (w->cancel.load()) return Finish(kCancelled, "cancelled", err, errSize);
    CopyOptions o;
    o.featureDataset = featureDataset;
    o.alias = layerAlias;
    o.domainMapping = domainNameMapping ? domainNameMapping : "";
    o.preserveFid = preserveSourceFid != 0;
    std::string message;
    return Finish(CopyLayer(w, srcPath, srcLayerName, outLayerName, o, message), message, err, errSize);
}

GDBEDIT_API int32_t GdbWrite_Close(void* ds, char* err, int32_t errSize) {
    Quiet q;
    WDataset* w = Live(ds);
    if (w == nullptr) return Finish(1, "invalid or already closed dataset handle", err, errSize);
    std::string message;
    return Finish(CloseDataset(w, message), message, err, errSize);
}

GDBEDIT_API void GdbWrite_RequestCancel(void* ds) {
    std::lock_guard<std::mutex> lock(g_liveMutex);
    if (g_live.count(ds)) static_cast<WDataset*>(ds)->cancel.store(true);
}

static int32_t AddDomain(void* ds, OGRFieldDomainH domain, char* err, int32_t errSize) {
    WDataset* w = Live(ds);
    if (w == nullptr || domain == nullptr) {
        if (domain) OGR_FldDomain_Destroy(domain);
        return Finish(1, "invalid dataset handle or domain", err, errSize);
    }
    char* reason = nullptr;
    bool ok = GDALDatasetAddFieldDomain(w->ds, domain, &reason);
    std::string message = reason ? reason : LastError("cannot add field domain");
    CPLFree(reason);
    OGR_FldDomain_Destroy(domain);
    return Finish(ok ? 0 : 2, message, err, errSize);
}

GDBEDIT_API int32_t GdbWrite_CopyFieldDomain(void* ds, const char* srcPath, const char* srcDomainName,
                                             const char* outDomainName, char* err, int32_t errSize) {
    Quiet q;
    WDataset* w = Live(ds);
    if (w == nullptr) return Finish(1, "invalid dataset handle", err, errSize);
    if (w->cancel.load()) return Finish(kCancelled, "cancelled", err, errSize);
    DatasetCloser src{OpenSource(srcPath, false)};
    OGRFieldDomainH d = src.ds && srcDomainName ? GDALDatasetGetFieldDomain(src.ds, srcDomainName) : nullptr;
    if (d == nullptr) return Finish(3, "field domain not found: " + Str(srcDomainName), err, errSize);
    const char* name = outDomainName && *outDomainName ? outDomainName : srcDomainName;
    const char* desc = OGR_FldDomain_GetDescription(d);
    OGRFieldType type = OGR_FldDomain_GetFieldType(d);
    OGRFieldSubType sub = OGR_FldDomain_GetFieldSubType(d);
    OGRFieldDomainH nd = nullptr;
    switch (OGR_FldDomain_GetDomainType(d)) {
    case OFDT_CODED:
        nd = OGR_CodedFldDomain_Create(name, desc, type, sub, OGR_CodedFldDomain_GetEnumeration(d));
        break;
    case OFDT_RANGE: {
        bool minIn = false, maxIn = false;
        const OGRField* mn = OGR_RangeFldDomain_GetMin(d, &minIn);
        const OGRField* mx = OGR_RangeFldDomain_GetMax(d, &maxIn);
        nd = OGR_RangeFldDomain_Create(name, desc, type, sub, mn, minIn, mx, maxIn);
        break;
    }
    case OFDT_GLOB:
        nd = OGR_GlobFldDomain_Create(name, desc, type, sub, OGR_GlobFldDomain_GetGlob(d));
        break;
    }
    if (nd == nullptr) return Finish(4, LastError("cannot rebuild field domain"), err, errSize);
    OGR_FldDomain_SetMergePolicy(nd, OGR_FldDomain_GetMergePolicy(d));
    OGR_FldDomain_SetSplitPolicy(nd, OGR_FldDomain_GetSplitPolicy(d));
    return AddDomain(ds, nd, err, errSize);
}

GDBEDIT_API int32_t GdbWrite_AddCodedStringDomainSimple(void* ds, const char* domainName, const char* description,
                                                        const char* code, const char* label, char* err,
                                                        int32_t errSize) {
    Quiet q;
    OGRCodedValue values[2] = {{const_cast<char*>(code), const_cast<char*>(label)}, {nullptr, nullptr}};
    return AddDomain(ds, OGR_CodedFldDomain_Create(domainName, description, OFTString, OFSTNone, values), err,
                     errSize);
}

GDBEDIT_API int32_t GdbWrite_AddRangeIntegerDomainSimple(void* ds, const char* domainName, const char* description,
                                                         int32_t minimum, int32_t maximum, char* err,
                                                         int32_t errSize) {
    Quiet q;
    OGRField mn, mx;
    mn.Integer = minimum;
    mx.Integer = maximum;
    return AddDomain(ds, OGR_RangeFldDomain_Create(domainName, description, OFTInteger, OFSTNone, &mn, true, &mx, true),
                     err, errSize);
}

static int32_t AddRelationship(WDataset* w, GDALRelationshipH rel, char* err, int32_t errSize) {
    // Tables created in this session must reach disk first, or 3.6.2 reports "Left table ... is
    // not an existing layer".
    MaterializeAll(w);
    GDALFlushCache(w->ds);
    char* reason = nullptr;
    bool ok = GDALDatasetAddRelationship(w->ds, rel, &reason);
    std::string message = reason ? reason : LastError("cannot add relationship");
    CPLFree(reason);
    GDALDestroyRelationship(rel);
    return Finish(ok ? 0 : 2, message, err, errSize);
}

GDBEDIT_API int32_t GdbWrite_AddRelationshipSimple(void* ds, const char* name, const char* leftTable,
                                                   const char* rightTable, const char* leftField,
                                                   const char* rightField, int32_t cardinality,
                                                   int32_t relationshipType, const char* relatedTableType,
                                                   char* err, int32_t errSize) {
    Quiet q;
    WDataset* w = Live(ds);
    if (w == nullptr || !name || !leftTable || !rightTable || !leftField || !rightField)
        return Finish(1, "invalid dataset handle or argument", err, errSize);
    GDALRelationshipH rel = GDALRelationshipCreate(name, leftTable, rightTable,
                                                   static_cast<GDALRelationshipCardinality>(cardinality));
    const char* left[] = {leftField, nullptr};
    const char* right[] = {rightField, nullptr};
    GDALRelationshipSetLeftTableFields(rel, left);
    GDALRelationshipSetRightTableFields(rel, right);
    GDALRelationshipSetType(rel, static_cast<GDALRelationshipType>(relationshipType));
    if (relatedTableType && *relatedTableType) GDALRelationshipSetRelatedTableType(rel, relatedTableType);
    return AddRelationship(w, rel, err, errSize);
}

GDBEDIT_API int32_t GdbWrite_CopyRelationshipAdvanced(void* ds, const char* srcPath, const char* srcRelName,
                                                      const char* outRelName, const char* tableNameMapping,
                                                      char* err, int32_t errSize) {
    Quiet q;
    WDataset* w = Live(ds);
    if (w == nullptr) return Finish(1, "invalid dataset handle", err, errSize);
    if (w->cancel.load()) return Finish(kCancelled, "cancelled", err, errSize);
    DatasetCloser src{OpenSource(srcPath, false)};
    GDALRelationshipH s = src.ds && srcRelName ? GDALDatasetGetRelationship(src.ds, srcRelName) : nullptr;
    if (s == nullptr) return Finish(3, "relationship not found: " + Str(srcRelName), err, errSize);
    GDALRelationshipH rel = GDALRelationshipCreate(
        outRelName && *outRelName ? outRelName : srcRelName,
        MapName(tableNameMapping, GDALRelationshipGetLeftTableName(s)).c_str(),
        MapName(tableNameMapping, GDALRelationshipGetRightTableName(s)).c_str(), GDALRelationshipGetCardinality(s));
    const char* mappingTable = GDALRelationshipGetMappingTableName(s);
    if (mappingTable && *mappingTable)
        GDALRelationshipSetMappingTableName(rel, MapName(tableNameMapping, mappingTable).c_str());
    char** list = GDALRelationshipGetLeftTableFields(s);
    GDALRelationshipSetLeftTableFields(rel, list);
    CSLDestroy(list);
    list = GDALRelationshipGetRightTableFields(s);
    GDALRelationshipSetRightTableFields(rel, list);
    CSLDestroy(list);
    list = GDALRelationshipGetLeftMappingTableFields(s);
    GDALRelationshipSetLeftMappingTableFields(rel, list);
    CSLDestroy(list);
    list = GDALRelationshipGetRightMappingTableFields(s);
    GDALRelationshipSetRightMappingTableFields(rel, list);
    CSLDestroy(list);
    GDALRelationshipSetType(rel, GDALRelationshipGetType(s));
    GDALRelationshipSetForwardPathLabel(rel, GDALRelationshipGetForwardPathLabel(s));
    GDALRelationshipSetBackwardPathLabel(rel, GDALRelationshipGetBackwardPathLabel(s));
    GDALRelationshipSetRelatedTableType(rel, GDALRelationshipGetRelatedTableType(s));
    return AddRelationship(w, rel, err, errSize);
}

GDBEDIT_API int32_t GdbEdit_ExportFeatures(const char* srcPath, const char* srcLayerName, const int64_t* fids,
                                           int32_t fidCount, const char* destPath, const char* destFormat,
                                           const char* outLayerName, char* err, int32_t errSize) {
    Quiet q;
    std::string message;
    WDataset* w = CreateDataset(destPath, destFormat, message);
    if (w == nullptr) return Finish(1, message, err, errSize);
    CopyOptions o;
    o.fids = fids;
    o.fidCount = fidCount;
    // A shapefile's single layer is named after its file whatever name is passed.
    int32_t rc = CopyLayer(w, srcPath, srcLayerName, outLayerName ? outLayerName : srcLayerName, o, message);
    std::string closeMessage;
    int32_t closeRc = CloseDataset(w, closeMessage);
    if (rc == 0 && closeRc != 0) {
        rc = 20 + closeRc;
        message = closeMessage;
    }
    return Finish(rc, message, err, errSize);
}
