// Shared helpers of gdbedit.dll (see native/gdbedit/*.cpp for the entry points).
#pragma once
#include <cstdint>
#include <string>
#include <vector>
#include <gdal.h>
#include <ogr_api.h>
#include <ogr_srs_api.h>
#include <cpl_conv.h>
#include <cpl_error.h>
#include <cpl_string.h>

#define GDBEDIT_API extern "C" __attribute__((visibility("default")))

namespace gdbedit {

// Registers GDAL once, silences its error printing for the scope and starts from a clean error
// state; every entry point holds one.
struct Quiet {
    Quiet();
    ~Quiet();
};

// GDAL's last error message, or the fallback when GDAL left none.
std::string LastError(const std::string& fallback);
// Writes NUL-terminated UTF-8, cut at a character boundary; NULL or size <= 0 is ignored.
void PutText(char* buf, int32_t size, const std::string& text);
bool IsDirectory(const char* path);
// Directories open with OpenFileGDB, anything else with ESRI Shapefile.
GDALDatasetH OpenSource(const char* path, bool update, const char* const* openOptions = nullptr);
// OSRSetFromUserInput with traditional GIS axis order; NULL when the text does not parse.
OGRSpatialReferenceH ParseSrs(const char* text);
// yyyy/MM/dd HH:mm:ss, with .fff only when the milliseconds are not 0, never a TZ suffix.
std::string FormatDateTime(OGRFeatureH f, int field);
// Little-endian ISO WKB, curves linearised.
std::vector<uint8_t> IsoWkb(OGRGeometryH g);

struct DatasetCloser {
    GDALDatasetH ds;
    ~DatasetCloser() { if (ds) GDALClose(ds); }
};

}  // namespace gdbedit
