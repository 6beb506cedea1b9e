/*
 * Holds a table of chart constants keyed by ChartKey, with decimals per song and difficulty flag.
 * It starts from an embedded JSON table, swaps in a disk cache when that cache was built against
 * the same embedded bytes, and starts one background download when constructed. Parse validates
 * every source before it is used, so values is only ever replaced by a complete, checked table.
 * The caller polls UpdateReady, then calls ApplyUpdate once to adopt the downloaded table;
 * Revision then tells readers the values changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Logging;
namespace InFalsusMod.Potential;
#pragma warning disable CA1031
internal sealed class WelnoRoConstants : IDisposable
{
    private const string SourceUrl = "https://api.github.com/repos/example-owner/ExampleTools/contents/config/levels/experimental.json?ref=master";
    private const int MaximumBytes = 1048576;
    private readonly string cachePath;
    private readonly string bundledHash;
    private readonly Task<IReadOnlyDictionary<ChartKey, decimal>?> update;
    private readonly CancellationTokenSource cancellation = new();
    private IReadOnlyDictionary<ChartKey, decimal> values;
    private bool consumed;
    private bool disposed;
    /// <summary>
    /// Counts how many downloaded tables have replaced values. It stays 0 while the embedded or
    /// cached table is in use.
    /// </summary>
    internal int Revision { get; private set; }
    /// <summary>
    /// True once the fetch task has finished, even with a null result, and until ApplyUpdate has
    /// consumed it or the object is disposed.
    /// </summary>
    internal bool UpdateReady => !this.consumed && !this.disposed && this.update.IsCompleted;
    internal WelnoRoConstants(string configDirectory)
    {
        this.cachePath = Path.Combine(configDirectory, "PotentialSystem", "welnoro-cache.json");
        using Stream stream = typeof(WelnoRoConstants).Assembly.GetManifestResourceStream("PotentialSystem.WelnoRoConstants.json")
            ?? throw new InvalidDataException("缺少安小璃内置定数表。");
        using MemoryStream bytes = new();
        stream.CopyTo(bytes);
        // The SHA-256 of the embedded bytes ties the disk cache to this exact table. A changed
        // embedded table makes any older cache be ignored.
        this.bundledHash = Convert.ToHexString(SHA256.HashData(bytes.ToArray()));
        using JsonDocument document = JsonDocument.Parse(bytes.ToArray());
        this.values = Parse(document.RootElement);
        this.LoadCache();
        // The download starts only after the embedded table and cache are loaded. Resolve
        // therefore always has values, even while the fetch runs.
        this.update = Task.Run(() => this.FetchAsync(this.cancellation.Token));
    }

    /// <summary>
    /// Falls back to the integer rating when the chart has no constant. For example, an unknown
    /// chart with rating 11 resolves to 11m.
    /// </summary>
    internal decimal Resolve(ChartKey key, int rating) =>
        this.values.TryGetValue(key, out decimal constant) ? constant : rating;

    internal bool ApplyUpdate()
    {
        if (!this.UpdateReady) return false;
        // The result is consumed before it is inspected, so a failed or identical download is not
        // offered again.
        this.consumed = true;
        IReadOnlyDictionary<ChartKey, decimal>? remote = this.update.GetAwaiter().GetResult();
        // A remote table equal to the current one in size and in every key and value counts as no
        // change. In that case Revision is not bumped.
        if (remote is null || (remote.Count == this.values.Count &&
            remote.All(pair => this.values.TryGetValue(pair.Key, out decimal current) && current == pair.Value)))
            return false;
        this.values = remote;
        this.Revision++;
        return true;
    }
    private void LoadCache()
    {
        try
        {
            using FileStream stream = File.OpenRead(this.cachePath);
            // The allowance over MaximumBytes leaves room for the cache's wrapper object and its
            // hash around the constants.
            if (stream.Length > MaximumBytes + 4096L) throw new InvalidDataException("安小璃缓存体积超限。");
            using JsonDocument document = JsonDocument.Parse(stream);
            JsonElement root = document.RootElement;
            // If the hash does not match, the cache is silently ignored and the embedded table
            // stays. A missing property or malformed JSON lands in the warning handler below.
            if (root.GetProperty("bundledHash").GetString() == this.bundledHash)
                this.values = Parse(root.GetProperty("constants"));
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
        catch (Exception exception)
        { Plugin.Logger.LogWarning($"安小璃缓存读取失败，使用内置定数：{exception.Message}"); }
    }
    private async Task<IReadOnlyDictionary<ChartKey, decimal>?> FetchAsync(CancellationToken token)
    {
        try
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // With HttpClient's own timeout disabled, this linked 15-second token alone bounds the
            // request and the body read. Disposal cancels it as well.
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            using HttpClient client = new() { Timeout = Timeout.InfiniteTimeSpan };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("InFalsus-PotentialSystem/1.0.1");
            client.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github.raw+json");
            using HttpResponseMessage response = await client.GetAsync(Environment.GetEnvironmentVariable("POTENTIAL_WELNORO_URL") ?? SourceUrl, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            long? declaredLength = response.Content.Headers.ContentLength;
            // The declared length is only a first check, because it may be absent. The read loop
            // enforces the same limit on the bytes actually received.
            if (declaredLength is > MaximumBytes)
                throw new InvalidDataException("安小璃远端定数超出 1 MiB 上限。");
            using Stream input = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            using MemoryStream bytes = new();
            byte[] buffer = new byte[8192];
            while (true)
            {
                int read = await input.ReadAsync(buffer.AsMemory(), timeout.Token).ConfigureAwait(false);
                if (read == 0) break;
                // Rejects the body once it would exceed MaximumBytes. A body of exactly 1048576
                // bytes is accepted.
                if (bytes.Length + read > MaximumBytes)
                    throw new InvalidDataException("安小璃远端定数超出 1 MiB 上限。");
                bytes.Write(buffer, 0, read);
            }
            timeout.Token.ThrowIfCancellationRequested();
            using JsonDocument document = JsonDocument.Parse(bytes.ToArray());
            IReadOnlyDictionary<ChartKey, decimal> remote = Parse(document.RootElement);
            // Stops here if the object was disposed during the download, so a disposed instance
            // writes no cache.
            token.ThrowIfCancellationRequested();
            // Only a table that passed Parse is saved. A failure to save is logged but still
            // returns the downloaded table.
            try { this.SaveCache(document.RootElement); }
            catch (Exception exception) { Plugin.Logger.LogWarning($"安小璃定数已下载，但缓存保存失败：{exception.Message}"); }
            return remote;
        }
        catch (OperationCanceledException)
        {
            // A cancellation while the outer token is not cancelled can only come from the
            // 15-second timeout. Cancellation caused by Dispose is not logged.
            if (!token.IsCancellationRequested)
                Plugin.Logger.LogWarning("安小璃定数更新超过 15 秒，继续使用本地定数。");
        }
        catch (Exception exception)
        {
            if (!token.IsCancellationRequested)
                Plugin.Logger.LogWarning($"安小璃定数更新失败，继续使用本地定数：{exception.Message}");
        }
        return null;
    }
    private static IReadOnlyDictionary<ChartKey, decimal> Parse(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("安小璃定数表不是歌曲对象。");
        Dictionary<ChartKey, decimal> parsed = [];
        HashSet<ushort> songs = [];
        foreach (JsonProperty song in root.EnumerateObject())
        {
            // Song keys must be plain digits with no sign or whitespace, from 1 to 65535, and must
            // not repeat.
            if (!ushort.TryParse(song.Name, NumberStyles.None, CultureInfo.InvariantCulture, out ushort songId)
                || songId == 0 || !songs.Add(songId) || song.Value.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("安小璃定数表含无效或重复歌曲身份。");
            int levelCount = 0;
            foreach (JsonProperty level in song.Value.EnumerateObject())
            {
                byte flag = level.Name switch
                {
                    "minimal" => 1, "evolved" => 2,
                    "ultimate" => 4, "forbidden" => 8, _ => 0
                };
                // Constants must lie from 0 to 100 with at most one decimal place. For example,
                // 12.3 times 10 gives 123.0, which is whole and accepted. 12.35 times 10 gives
                // 123.5, which truncates to 123 and is rejected.
                if (flag == 0 || level.Value.ValueKind != JsonValueKind.Number
                    || !level.Value.TryGetDecimal(out decimal constant)
                    || constant < 0m || constant > 100m || decimal.Truncate(constant * 10m) != constant * 10m
                    || !parsed.TryAdd(new ChartKey(songId, flag), constant))
                    throw new InvalidDataException("安小璃定数表含无效难度、重复谱面或非一位小数定数。");
                levelCount++;
            }
            // A song object with no difficulties is rejected rather than skipped.
            if (levelCount == 0) throw new InvalidDataException("安小璃定数表含空歌曲。");
        }
        if (parsed.Count == 0) throw new InvalidDataException("安小璃定数表为空。");
        return parsed;
    }
    private void SaveCache(JsonElement constants)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(this.cachePath)!);
        // A unique temporary name keeps concurrent writers from sharing a file, and CreateNew
        // refuses an existing one.
        string temporary = this.cachePath + '.' + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { JsonSerializer.Serialize(stream, new { bundledHash, constants }); stream.Flush(true); }
            // An existing cache is replaced and its previous content kept as a .bak file.
            // Otherwise the temporary file is simply moved into place.
            if (File.Exists(this.cachePath)) File.Replace(temporary, this.cachePath, this.cachePath + ".bak", false);
            else File.Move(temporary, this.cachePath);
        }
        finally
        {
            // The temporary file only remains if the write, replace or move failed, so it is
            // removed here.
            if (File.Exists(temporary))
            {
                try { File.Delete(temporary); }
                catch (IOException exception) { Plugin.Logger.LogWarning($"安小璃缓存临时文件清理失败：{exception.Message}"); }
                catch (UnauthorizedAccessException exception) { Plugin.Logger.LogWarning($"安小璃缓存临时文件清理失败：{exception.Message}"); }
            }
        }
    }
    public void Dispose()
    {
        if (this.disposed) return;
        this.disposed = true;
        this.cancellation.Cancel();
        // The token source is disposed only after the fetch task ends, because the running fetch
        // still reads its token.
        _ = this.update.ContinueWith(_ => this.cancellation.Dispose(), TaskScheduler.Default);
    }
}
