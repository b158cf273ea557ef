// Attribute edit entry points (GdbEdit_*, ABI version 2). Each SetField writes its feature back at
// once (OpenFileGDB update mode); the C# compensates a failed batch by calling SetField again with
// the old values, so no GDAL transaction is used.
#include "common.h"
#include <cerrno>
#include <cstdlib>
#include <cstring>
#include <unistd.h>

using namespace gdbedit;

namespace {
struct Editor {
    GDALDatasetH ds = nullptr;
};

// OGR_F_SetFieldString clamps or cuts a number that its field cannot hold instead of failing.
bool FitsField(OGRFieldDefnH defn, const char* value) {
    OGRFieldType type = OGR_Fld_GetType(defn);
    char* end = nullptr;
    errno = 0;
    if (type == OFTInteger || type == OFTInteger64) {
        long long n = strtoll(value, &end, 10);
        if (type == OFTInteger && (n < INT32_MIN || n > INT32_MAX)) return false;
        if (OGR_Fld_GetSubType(defn) == OFSTInt16 && (n < INT16_MIN || n > INT16_MAX)) return false;
    } else if (type == OFTReal) {
        strtod(value, &end);
    } else {
        return true;
    }
    while (end != value && (*end == ' ' || *end == '\t')) end++;
    return errno != ERANGE && end != value && *end == '\0';
}

}  // namespace

GDBEDIT_API int32_t GdbEdit_GetAbiVersion(void) { return 2; }

GDBEDIT_API void* GdbEdit_Open(const char* gdbPath, char* err, int32_t errSize) {
    Quiet q;
    if (!IsDirectory(gdbPath)) {
        PutText(err, errSize, std::string("not an existing .gdb directory: ") + (gdbPath ? gdbPath : ""));
        return nullptr;
    }
    if (access(gdbPath, W_OK) != 0) {
        PutText(err, errSize, std::string("no write permission on ") + gdbPath);
        return nullptr;
    }
    GDALDatasetH ds = OpenSource(gdbPath, true);
    if (ds == nullptr) {
        PutText(err, errSize, LastError(std::string("cannot open for update ") + gdbPath));
        return nullptr;
    }
    PutText(err, errSize, "");
    auto* e = new Editor();
    e->ds = ds;
    return e;
}

GDBEDIT_API int32_t GdbEdit_SetField(void* h, const char* layerName, int64_t fid, const char* fieldName,
                                     const char* value, char* err, int32_t errSize) {
    Quiet q;
    auto* e = static_cast<Editor*>(h);
    if (e == nullptr || layerName == nullptr || fieldName == nullptr) {
        PutText(err, errSize, "invalid handle or argument");
        return 1;
    }
    OGRLayerH l = GDALDatasetGetLayerByName(e->ds, layerName);
    if (l == nullptr) {
        PutText(err, errSize, std::string("layer not found: ") + layerName);
        return 2;
    }
    int field = OGR_FD_GetFieldIndex(OGR_L_GetLayerDefn(l), fieldName);
    if (field < 0) {
        PutText(err, errSize, std::string("field not found: ") + fieldName);
        return 3;
    }
    OGRFeatureH f = OGR_L_GetFeature(l, fid);
    if (f == nullptr) {
        PutText(err, errSize, "FID not found: " + std::to_string(fid));
        return 4;
    }
    OGRFieldType type = OGR_Fld_GetType(OGR_F_GetFieldDefnRef(f, field));
    int32_t rc = 0;
    if (value == nullptr || (*value == '\0' && type != OFTString)) {
        OGR_F_SetFieldNull(f, field);
    } else if (!FitsField(OGR_F_GetFieldDefnRef(f, field), value)) {
        OGR_F_Destroy(f);
        PutText(err, errSize, std::string("value does not fit field ") + fieldName + ": " + value);
        return 5;
    } else {
        OGR_F_SetFieldString(f, field, value);
    }
    if (OGR_L_SetFeature(l, f) != OGRERR_NONE) {
        PutText(err, errSize, LastError("cannot write feature " + std::to_string(fid)));
        rc = 5;
    }
    OGR_F_Destroy(f);
    if (rc == 0) PutText(err, errSize, "");
    return rc;
}

GDBEDIT_API int32_t GdbEdit_Commit(void* h, char* err, int32_t errSize) {
    Quiet q;
    auto* e = static_cast<Editor*>(h);
    if (e == nullptr) {
        PutText(err, errSize, "invalid handle");
        return 1;
    }
    bool ok = true;
    for (int i = 0; i < GDALDatasetGetLayerCount(e->ds); i++)
        ok = OGR_L_SyncToDisk(GDALDatasetGetLayer(e->ds, i)) == OGRERR_NONE && ok;
    GDALFlushCache(e->ds);
    if (!ok || CPLGetLastErrorType() >= CE_Failure) {
        PutText(err, errSize, LastError("cannot flush edits to disk"));
        return 2;
    }
    PutText(err, errSize, "");
    return 0;
}

GDBEDIT_API void GdbEdit_Close(void* h) {
    Quiet q;
    auto* e = static_cast<Editor*>(h);
    if (e == nullptr) return;
    GDALClose(e->ds);
    delete e;
}
