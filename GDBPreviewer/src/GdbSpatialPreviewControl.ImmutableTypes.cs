/*
 * Defines the small immutable value types the map preview control passes around: a point with
 * value equality, a snapshot of viewport geometry, the outcome of a native cache prebuild, a load
 * request tied to a cancellation token, a source fingerprint string and two shapes of feature pick
 * result. All are nested private types, so only this control creates and reads them. The record
 * types supply value equality and with-expressions. The explicit Deconstruct methods let callers
 * unpack the types positionally, in declaration order.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using GDBPreviewer;

namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl
{

    /// <summary>
    /// Bundles view size, scale, center and offset with the screen and prefetch bounds into one
    /// value. Because the struct is readonly and copied, a snapshot cannot change if the control's
    /// own state changes during an operation.
    /// </summary>
    private readonly record struct ViewportGeometry(
        double ViewW,
        double ViewH,
        double Scale,
        double CenterX,
        double CenterY,
        double OffsetX,
        double OffsetY,
        Bounds ScreenViewport,
        Bounds PrefetchViewport)
    {
        public double ViewW { get; init; } = ViewW;

        public double ViewH { get; init; } = ViewH;

        public double Scale { get; init; } = Scale;

        public double CenterX { get; init; } = CenterX;

        public double CenterY { get; init; } = CenterY;

        public double OffsetX { get; init; } = OffsetX;

        public double OffsetY { get; init; } = OffsetY;

        public Bounds ScreenViewport { get; init; } = ScreenViewport;

        public Bounds PrefetchViewport { get; init; } = PrefetchViewport;

        /// <summary>
        /// The out parameters follow the primary constructor order, so positional deconstruction
        /// lines up with construction.
        /// </summary>
        public void Deconstruct(
            out double ViewW,
            out double ViewH,
            out double Scale,
            out double CenterX,
            out double CenterY,
            out double OffsetX,
            out double OffsetY,
            out Bounds ScreenViewport,
            out Bounds PrefetchViewport)
        {
            ViewW = this.ViewW;
            ViewH = this.ViewH;
            Scale = this.Scale;
            CenterX = this.CenterX;
            CenterY = this.CenterY;
            OffsetX = this.OffsetX;
            OffsetY = this.OffsetY;
            ScreenViewport = this.ScreenViewport;
            PrefetchViewport = this.PrefetchViewport;
        }
    }

    /// <summary>
    /// Outcome of one prebuild. The factories give three distinct states: Skipped has Attempted
    /// false, Failed has Attempted true with Succeeded false, and Completed has both true.
    /// </summary>
    private readonly record struct NativeCachePrebuildResult(
        bool Attempted,
        bool Succeeded,
        long ElapsedMilliseconds,
        long ScannedFeatures,
        long DrawnFeatures,
        int TileCount,
        int CompletedTiles,
        int CachedTiles,
        bool ScreenSimplify,
        int WorkerCount,
        string CacheStatus,
        string Message)
    {
        public bool Attempted { get; init; } = Attempted;

        public bool Succeeded { get; init; } = Succeeded;

        public long ElapsedMilliseconds { get; init; } = ElapsedMilliseconds;

        public long ScannedFeatures { get; init; } = ScannedFeatures;

        public long DrawnFeatures { get; init; } = DrawnFeatures;

        public int TileCount { get; init; } = TileCount;

        public int CompletedTiles { get; init; } = CompletedTiles;

        public int CachedTiles { get; init; } = CachedTiles;

        public bool ScreenSimplify { get; init; } = ScreenSimplify;

        public int WorkerCount { get; init; } = WorkerCount;

        public string CacheStatus { get; init; } = CacheStatus;

        public string Message { get; init; } = Message;

        /// <summary>
        /// For a prebuild that never ran: every count is zero and the reason is kept in Message.
        /// </summary>
        public static NativeCachePrebuildResult Skipped(string message)
        {
            return new NativeCachePrebuildResult(
                Attempted: false,
                Succeeded: false,
                ElapsedMilliseconds: 0,
                ScannedFeatures: 0,
                DrawnFeatures: 0,
                TileCount: 0,
                CompletedTiles: 0,
                CachedTiles: 0,
                ScreenSimplify: false,
                WorkerCount: 0,
                CacheStatus: string.Empty,
                Message: message);
        }

        /// <summary>
        /// Same zeroed counts as Skipped, but Attempted is true, which separates a run that failed
        /// from one that never started.
        /// </summary>
        public static NativeCachePrebuildResult Failed(string message)
        {
            return new NativeCachePrebuildResult(
                Attempted: true,
                Succeeded: false,
                ElapsedMilliseconds: 0,
                ScannedFeatures: 0,
                DrawnFeatures: 0,
                TileCount: 0,
                CompletedTiles: 0,
                CachedTiles: 0,
                ScreenSimplify: false,
                WorkerCount: 0,
                CacheStatus: string.Empty,
                Message: message);
        }

        /// <summary>
        /// Timing and feature counts come from result. Tile figures come from stats and fall back
        /// to zero, false or an empty status when stats is null, so a completed result without
        /// stats still reports success. Message is empty on success.
        /// </summary>
        public static NativeCachePrebuildResult Completed(NativePreviewFrameResult result, NativeViewportLazyStats? stats)
        {
            return new NativeCachePrebuildResult(
                Attempted: true,
                Succeeded: true,
                ElapsedMilliseconds: result.ElapsedMilliseconds,
                ScannedFeatures: result.ScannedFeatures,
                DrawnFeatures: result.DrawnFeatures,
                TileCount: stats?.TileCount ?? 0,
                CompletedTiles: stats?.CompletedTiles ?? 0,
                CachedTiles: stats?.CachedTiles ?? 0,
                ScreenSimplify: stats?.ScreenSimplify ?? false,
                WorkerCount: stats?.WorkerCount ?? 0,
                CacheStatus: stats?.Status ?? string.Empty,
                Message: string.Empty);
        }
    }

    /// <summary>
    /// Carries a request number together with the token to observe for cancellation; it
    /// deconstructs as (RequestId, Token).
    /// </summary>
    private readonly record struct LoadRequest(int RequestId, CancellationToken Token)
    {
        public int RequestId { get; init; } = RequestId;

        public CancellationToken Token { get; init; } = Token;

        public void Deconstruct(out int RequestId, out CancellationToken Token)
        {
            RequestId = this.RequestId;
            Token = this.Token;
        }
    }

    /// <summary>
    /// A sealed record class, so two instances compare equal exactly when their Value strings are
    /// ordinally equal.
    /// </summary>
    private sealed record SourceFingerprint(string Value);

    /// <summary>
    /// A hit always has an object id. SourcePickResult differs in that its Oid may be null and it
    /// carries an Uncertain flag.
    /// </summary>
    private readonly record struct FeatureHit(LayerActivationEventArgs Activation, long Oid)
    {
        public LayerActivationEventArgs Activation { get; init; } = Activation;

        public long Oid { get; init; } = Oid;

        public void Deconstruct(out LayerActivationEventArgs Activation, out long Oid)
        {
            Activation = this.Activation;
            Oid = this.Oid;
        }
    }

}
