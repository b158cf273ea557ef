/*
 * Serves byte-level random reads from a database file through a bounded page cache and refuses to
 * go on once the file on disk differs from what was opened. The constructor records size,
 * last-write time and a SHA-256 fingerprint of sampled pages. Every uncached page read first
 * checks size and timestamp, and EnsureSnapshotUnchanged also recomputes the fingerprint. All
 * typed reads go through CopyTo and then GetPage, which shares the page dictionary and recency
 * list under one lock. MdbDatabaseLease pairs a database with a write-excluding read handle and
 * releases both on Dispose.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace GdbSchemaParser;

internal sealed class MdbRandomAccessSource : IDisposable
{
    internal const int JetPageSize = 4096;

    private const int DefaultCacheCapacityPages = 128;

    private readonly FileStream _stream;

    private readonly object _gate = new();

    /// <summary>
    /// Maps page number to cached bytes plus its node in _lru; both collections change together and
    /// only under _gate.
    /// </summary>
    private readonly Dictionary<int, CacheEntry> _pages = new();

    /// <summary>
    /// Most recently used page at the front, eviction from the back.
    /// </summary>
    private readonly LinkedList<int> _lru = new();

    private readonly string _fullPath;

    private readonly DateTime _lastWriteTimeUtc;

    private readonly string _fingerprint;

    private readonly int _capacityPages;

    private int _peakCachedPages;

    /// <summary>
    /// Int rather than bool so Interlocked.Exchange can make Dispose run once.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Static counters shared by every instance in the process, reported through GetDiagnostics.
    /// </summary>
    private static int s_openSourceCount;

    private static int s_peakOpenSourceCount;

    private MdbRandomAccessSource(string path, int capacityPages)
    {
        _fullPath = Path.GetFullPath(path);
        var fileInfo = new FileInfo(_fullPath);
        if (!fileInfo.Exists)
            throw new FileNotFoundException("MDB 数据源不存在。", _fullPath);

        _stream = new FileStream(
            _fullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            bufferSize: JetPageSize,
            FileOptions.RandomAccess);
        try
        {
            Length = _stream.Length;
            _lastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
            // Metadata is checked again after hashing, so a write that lands while the samples are
            // read makes the open fail instead of recording a mixed fingerprint.
            _fingerprint = ComputeFingerprint(_stream, Length);
            var current = new FileInfo(_fullPath);
            if (!current.Exists || current.Length != Length || current.LastWriteTimeUtc != _lastWriteTimeUtc)
                throw new MdbSourceChangedException(_fullPath);
            // Requests below 8 are raised, e.g. 3 becomes 8.
            _capacityPages = Math.Max(8, capacityPages);
            // Counted only after every check passed, so a failed open never increments and
            // Dispose's decrement stays paired.
            var openCount = Interlocked.Increment(ref s_openSourceCount);
            UpdatePeak(ref s_peakOpenSourceCount, openCount);
        }
        catch
        {
            // A throwing constructor yields no object to dispose, so the handle must be closed
            // here.
            _stream.Dispose();
            throw;
        }
    }

    public long Length { get; }

    public MdbSourceSnapshot Snapshot => new(_fullPath, Length, _lastWriteTimeUtc, _fingerprint);

    internal static int OpenSourceCount => Volatile.Read(ref s_openSourceCount);

    public byte this[long offset]
    {
        get
        {
            // The unsigned cast rejects negatives in the same test: -1 becomes a huge value and
            // fails.
            if ((ulong)offset >= (ulong)Length)
                throw new EndOfStreamException("MDB 读取位置超出文件范围。");
            // E.g. offset 10000 gives page 2 and position 1808 within it.
            var page = checked((int)(offset / JetPageSize));
            var within = unchecked((int)(offset % JetPageSize));
            return GetPage(page)[within];
        }
    }

    public static MdbRandomAccessSource Open(string path)
        => new(path, DefaultCacheCapacityPages);

    /// <summary>
    /// Leaves out FileShare.Write, so where the OS enforces share modes, other opens for writing
    /// are refused while this handle stays open, and an existing writer makes this open fail with
    /// an IOException, reported as a changed source.
    /// </summary>
    internal FileStream AcquireReadGuard()
    {
        EnsureMetadataUnchanged();
        try
        {
            return new FileStream(
                _fullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete,
                bufferSize: JetPageSize,
                FileOptions.RandomAccess);
        }
        catch (IOException ex)
        {
            throw new MdbSourceChangedException(_fullPath, ex);
        }
    }

    public void EnsureMetadataUnchanged()
    {
        if (Volatile.Read(ref _disposed) != 0)
            throw new ObjectDisposedException(nameof(MdbRandomAccessSource));
        var current = new FileInfo(_fullPath);
        if (!current.Exists || current.Length != Length || current.LastWriteTimeUtc != _lastWriteTimeUtc)
            throw new MdbSourceChangedException(_fullPath);
    }

    /// <summary>
    /// Checks metadata before and after hashing, so a change either before or during the hash is
    /// caught; any other failure while hashing is also reported as a change.
    /// </summary>
    public void EnsureSnapshotUnchanged()
    {
        EnsureMetadataUnchanged();
        string currentFingerprint;
        try
        {
            using var stream = new FileStream(
                _fullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                bufferSize: JetPageSize,
                FileOptions.RandomAccess);
            currentFingerprint = ComputeFingerprint(stream, stream.Length);
        }
        catch (MdbSourceChangedException)
        {
            throw;
        }
        catch
        {
            throw new MdbSourceChangedException(_fullPath);
        }

        EnsureMetadataUnchanged();
        if (!string.Equals(currentFingerprint, _fingerprint, StringComparison.Ordinal))
            throw new MdbSourceChangedException(_fullPath);
    }

    public void CopyTo(long sourceOffset, byte[] destination, int destinationOffset, int count)
        => CopyTo(sourceOffset, destination.AsSpan(destinationOffset, count));

    public void CopyTo(long sourceOffset, Span<byte> destination)
    {
        // Range is checked once up front, so the loop never asks for a page past the end.
        if (sourceOffset < 0 || sourceOffset + destination.Length > Length)
            throw new EndOfStreamException("MDB 读取范围超出文件范围。");
        var copied = 0;
        while (copied < destination.Length)
        {
            var absolute = sourceOffset + copied;
            var pageNumber = checked((int)(absolute / JetPageSize));
            var pageOffset = unchecked((int)(absolute % JetPageSize));
            var page = GetPage(pageNumber);
            // Splits reads across page boundaries: 10 bytes at 4090 take 6 bytes from page 0, then
            // 4 from page 1 at position 0.
            var count = Math.Min(page.Length - pageOffset, destination.Length - copied);
            page.AsSpan(pageOffset, count).CopyTo(destination.Slice(copied, count));
            copied += count;
        }
    }

    public void WriteTo(Stream destination, long sourceOffset, int count)
    {
        ArgumentNullException.ThrowIfNull(destination);
        if (sourceOffset < 0 || sourceOffset + count > Length)
            throw new EndOfStreamException("MDB 读取范围超出文件范围。");
        var copied = 0;
        while (copied < count)
        {
            var absolute = sourceOffset + copied;
            var pageNumber = checked((int)(absolute / JetPageSize));
            var pageOffset = unchecked((int)(absolute % JetPageSize));
            var page = GetPage(pageNumber);
            var toCopy = Math.Min(page.Length - pageOffset, count - copied);
            // Writes straight from the cached page array; the caller's stream never receives a
            // copy of the whole range.
            destination.Write(page, pageOffset, toCopy);
            copied += toCopy;
        }
    }

    /// <summary>
    /// All typed reads are little-endian and can span a page boundary because they go through
    /// CopyTo.
    /// </summary>
    public short ReadInt16(long offset)
    {
        Span<byte> b = stackalloc byte[2];
        CopyTo(offset, b);
        return BinaryPrimitives.ReadInt16LittleEndian(b);
    }

    public int ReadInt32(long offset)
    {
        Span<byte> b = stackalloc byte[4];
        CopyTo(offset, b);
        return BinaryPrimitives.ReadInt32LittleEndian(b);
    }

    public long ReadInt64(long offset)
    {
        Span<byte> b = stackalloc byte[8];
        CopyTo(offset, b);
        return BinaryPrimitives.ReadInt64LittleEndian(b);
    }

    /// <summary>
    /// Reinterprets the 32 bits as IEEE single precision; no numeric conversion happens.
    /// </summary>
    public float ReadSingle(long offset)
        => BitConverter.Int32BitsToSingle(ReadInt32(offset));

    public double ReadDouble(long offset)
        => BitConverter.Int64BitsToDouble(ReadInt64(offset));

    public MdbIoDiagnostics GetDiagnostics()
    {
        // Locked so the page count and its peak are read as one consistent pair.
        lock (_gate)
        {
            return new MdbIoDiagnostics(
                Length,
                JetPageSize,
                _capacityPages,
                _pages.Count,
                _peakCachedPages,
                (long)_peakCachedPages * JetPageSize,
                Volatile.Read(ref s_openSourceCount),
                Volatile.Read(ref s_peakOpenSourceCount));
        }
    }

    public void Dispose()
    {
        // A second call returns early, so the stream is closed and the open count decremented only
        // once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        _stream.Dispose();
        Interlocked.Decrement(ref s_openSourceCount);
    }

    private byte[] GetPage(int pageNumber)
    {
        lock (_gate)
        {
            // A hit moves the page to the front and does not touch the disk or the file metadata.
            if (_pages.TryGetValue(pageNumber, out var entry))
            {
                _lru.Remove(entry.Node);
                _lru.AddFirst(entry.Node);
                return entry.Bytes;
            }

            var offset = (long)pageNumber * JetPageSize;
            // Only misses check metadata, so a change is detected the next time an uncached page
            // is needed.
            EnsureMetadataUnchanged();
            if (offset < 0 || offset >= Length)
                throw new EndOfStreamException("MDB 页号超出文件范围。");
            // The last page may be short: with Length 10000, page 2 starts at 8192 and holds 1808
            // bytes.
            var count = checked((int)Math.Min(JetPageSize, Length - offset));
            var page = new byte[count];
            var read = 0;
            while (read < count)
            {
                // RandomAccess.Read may return fewer bytes than asked, so the loop continues; zero
                // means the file ended early.
                var n = RandomAccess.Read(_stream.SafeFileHandle, page.AsSpan(read), offset + read);
                if (n <= 0)
                    throw new EndOfStreamException("MDB 页读取不完整。");
                read += n;
            }
            var node = _lru.AddFirst(pageNumber);
            _pages.Add(pageNumber, new CacheEntry(page, node));

            // Evicts from the least recently used end until back within capacity, so the peak
            // recorded below never exceeds _capacityPages.
            while (_pages.Count > _capacityPages)
            {
                var last = _lru.Last!;
                _lru.RemoveLast();
                _pages.Remove(last.Value);
            }
            _peakCachedPages = Math.Max(_peakCachedPages, _pages.Count);
            return page;
        }
    }

    private static void UpdatePeak(ref int target, int value)
    {
        // Compare-and-swap loop: retries if another thread changed the peak in between, and stops
        // once the stored value is already at least as large.
        while (true)
        {
            var oldValue = Volatile.Read(ref target);
            if (value <= oldValue)
                return;
            if (Interlocked.CompareExchange(ref target, value, oldValue) == oldValue)
                return;
        }
    }

    private static string ComputeFingerprint(FileStream stream, long length)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> lengthBytes = stackalloc byte[sizeof(long)];
        BinaryPrimitives.WriteInt64LittleEndian(lengthBytes, length);
        // The length is hashed first, so files of different sizes with identical samples still
        // differ.
        hash.AppendData(lengthBytes);

        // A sorted set merges overlapping offsets in small files: for length 3000 the five
        // candidates collapse to 0 and 202.
        var probeOffsets = new SortedSet<long>();
        if (length > 0)
        {
            probeOffsets.Add(0);
            // Samples are centred on the quarter points: for length 100000 they start at 0, 22952,
            // 47952, 72952 and 95904.
            probeOffsets.Add(Math.Max(0, length / 4 - JetPageSize / 2));
            probeOffsets.Add(Math.Max(0, length / 2 - JetPageSize / 2));
            probeOffsets.Add(Math.Max(0, length * 3 / 4 - JetPageSize / 2));
            probeOffsets.Add(Math.Max(0, length - JetPageSize));
        }

        var buffer = new byte[JetPageSize];
        foreach (var offset in probeOffsets)
        {
            // Near the end a sample is cut short, e.g. offset 202 in a 3000-byte file hashes 2798
            // bytes.
            var count = checked((int)Math.Min(buffer.Length, length - offset));
            var read = 0;
            while (read < count)
            {
                var n = RandomAccess.Read(stream.SafeFileHandle, buffer.AsSpan(read, count - read), offset + read);
                if (n <= 0)
                    throw new MdbSourceChangedException(stream.Name);
                read += n;
            }
            hash.AppendData(buffer, 0, count);
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private sealed record CacheEntry(byte[] Bytes, LinkedListNode<int> Node);
}

internal sealed class MdbDatabaseLease : IDisposable
{
    private MdbDatabase? _database;
    private FileStream? _readGuard;
    private readonly MdbSourceSnapshot _snapshot;

    internal MdbDatabaseLease(MdbDatabase database)
    {
        // The guard is taken first; if it throws, no fields are set and no reference is released.
        _readGuard = database.AcquireReadGuard();
        _database = database;
        _snapshot = database.SourceSnapshot;
    }

    internal MdbDatabase Database => _database ?? throw new ObjectDisposedException(nameof(MdbDatabaseLease));

    internal MdbSourceSnapshot Snapshot => _snapshot;

    internal void ValidateUnchanged()
    {
        var database = _database ?? throw new ObjectDisposedException(nameof(MdbDatabaseLease));
        try
        {
            // Compares the snapshot captured when the lease was made with the database's current
            // one, then runs the full check; either failure invalidates the cached database before
            // rethrowing.
            if (!database.SourceSnapshot.Equals(_snapshot))
                throw new MdbSourceChangedException(_snapshot.FullPath);
            database.ValidateSourceUnchanged();
        }
        catch (MdbSourceChangedException)
        {
            MdbDatabase.InvalidateCached(database);
            throw;
        }
    }

    public void Dispose()
    {
        // Exchange makes Dispose repeatable, and the read guard is closed before the database
        // reference is released.
        Interlocked.Exchange(ref _readGuard, null)?.Dispose();
        Interlocked.Exchange(ref _database, null)?.ReleaseReference();
    }
}
