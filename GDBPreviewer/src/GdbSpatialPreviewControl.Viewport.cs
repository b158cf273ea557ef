/*
 * Declares the coordinate modes the viewport code distinguishes for a basemap: none, geographic
 * coordinates, or Web Mercator.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using GDBPreviewer.Abstractions;
using Microsoft.Win32;

namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl
{
    private enum BasemapCoordinateMode
    {
        None,
        Geographic,
        WebMercator
    }
}
