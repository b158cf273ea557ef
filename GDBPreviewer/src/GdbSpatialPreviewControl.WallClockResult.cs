/*
 * Holds, as one immutable value, the result of a timed run of the preview control. It records load
 * time, query and append times for each geometry kind, feature and label counts, and query,
 * project, draw and screen-write figures for a first and a second pass. It also keeps annotation
 * cache snapshots from before and after each pass. Every property is init-only, so an object
 * initializer fills the result once. As a record struct, two results are equal only when every
 * property matches, and any property left unset keeps its default.
 */
using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using AttributeRecord = GDBPreviewer.Abstractions.AttributeRecord;
using System.Reflection.PortableExecutable;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using FieldDefinition = GDBPreviewer.Abstractions.FieldDefinition;
using GeometryType = GDBPreviewer.Abstractions.GeometryType;
using SpatialFeatureData = GDBPreviewer.Abstractions.SpatialFeatureData;

namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl : UserControl
{
    internal readonly partial record struct FullFamilyAppUiWallClockSmokeResult : IEquatable<FullFamilyAppUiWallClockSmokeResult>
    {
        /// <summary>
        /// Set independently of AnnotationLabelCount; nothing here keeps the two counts equal.
        /// </summary>
        public int AnnotationLabels { get; init; }

        public int SkippedWkb { get; init; }

        /// <summary>
        /// Times are whole milliseconds held as long, so a sub-millisecond step reads as zero.
        /// </summary>
        public long LoadElapsedMilliseconds { get; init; }

        public long PointQueryMilliseconds { get; init; }

        public long PointAppendMilliseconds { get; init; }

        public long LineQueryMilliseconds { get; init; }

        public long LineAppendMilliseconds { get; init; }

        public long PolygonQueryMilliseconds { get; init; }

        public long PolygonAppendMilliseconds { get; init; }

        public long AnnotationQueryMilliseconds { get; init; }

        public long AnnotationAppendMilliseconds { get; init; }

        public int PointCount { get; init; }

        public int PolylinePartCount { get; init; }

        public int PolygonPartCount { get; init; }

        public int AnnotationLabelCount { get; init; }

        /// <summary>
        /// Unlike the neighbouring timings, FirstDrawn and SecondDrawn carry no unit in their
        /// names.
        /// </summary>
        public long FirstDrawn { get; init; }

        public long SecondDrawn { get; init; }

        public int ViewportLabelCount { get; init; }

        public int MaxCandidateCount { get; init; }

        public int MaxVisibleLabels { get; init; }

        public long FirstElapsedMilliseconds { get; init; }

        public long SecondElapsedMilliseconds { get; init; }

        public long FirstPresentMilliseconds { get; init; }

        public long SecondPresentMilliseconds { get; init; }

        public long FirstTargetMilliseconds { get; init; }

        public long HotTargetMilliseconds { get; init; }

        public long FirstQueryMilliseconds { get; init; }

        public long FirstProjectMilliseconds { get; init; }

        public long FirstDrawMilliseconds { get; init; }

        public long FirstWriteScreenMilliseconds { get; init; }

        /// <summary>
        /// The visible polygon, line and point counts come in one set per pass, so the two passes
        /// can be compared field by field.
        /// </summary>
        public int FirstVisiblePolygons { get; init; }

        public int FirstVisibleLines { get; init; }

        public int FirstVisiblePoints { get; init; }

        public long SecondQueryMilliseconds { get; init; }

        public long SecondProjectMilliseconds { get; init; }

        public long SecondDrawMilliseconds { get; init; }

        public long SecondWriteScreenMilliseconds { get; init; }

        public int SecondVisiblePolygons { get; init; }

        public int SecondVisibleLines { get; init; }

        public int SecondVisiblePoints { get; init; }

        /// <summary>
        /// The three snapshots share one type, and the struct's equality also compares them.
        /// </summary>
        public AnnotationDisplayCacheDebugSnapshot Before { get; init; }

        public AnnotationDisplayCacheDebugSnapshot AfterFirst { get; init; }

        public AnnotationDisplayCacheDebugSnapshot AfterSecond { get; init; }

        public int FirstOverlayChildren { get; init; }

        public int SecondOverlayChildren { get; init; }

        /// <summary>
        /// Last of the init-only fields.
        /// </summary>
        public int SelectedOidCount { get; init; }
    }
}
