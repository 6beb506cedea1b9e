/*
 * Keeps a table of chart constants keyed by chart id, built from an embedded JSON resource and
 * overlaid with a disk cache only when that cache was saved against the same bundled hash. Resolve
 * returns a stored constant only while its level and difficulty still match the chart, and
 * otherwise falls back to the level itself. Start takes a snapshot of the song library on the
 * caller's thread, finds charts whose entry is missing or stale, maps them to files, and runs
 * ComputeAsync on the thread pool against a copy of the table. The caller polls UpdateReady, then
 * calls ApplyUpdate once to swap in the result and bump Revision, and Dispose cancels any pending
 * work.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Str;

namespace InFalsusMod.Potential;

internal sealed class DortaNoConstants : IDisposable
{
    /// <summary>
    /// Path and Length stay null and 0 until the mapping step fills them with a with-expression, so
    /// an unmapped chart later fails inside ComputeAsync with FileNotFoundException.
    /// </summary>
    private sealed record ChartFile(string Id, byte Difficulty, int Level, string? Path, long Length);

    private readonly CancellationTokenSource cancellation = new();
    private readonly string cachePath;
    private readonly string bundledHash;
    private readonly byte[] modelBytes;
    private Dictionary<string, DortaNoValue> values;
    /// <summary>
    /// Null until Start runs; after that it holds either an already completed null result or the
    /// background computation, which limits Start to one run per instance.
    /// </summary>
    private Task<Dictionary<string, DortaNoValue>?>? update;
    /// <summary>
    /// consumed lets ApplyUpdate take the finished result only once.
    /// </summary>
    private bool consumed, disposed;

    internal int Revision { get; private set; }
    internal bool UpdateReady => !consumed && !disposed && update?.IsCompleted == true;

    internal DortaNoConstants(string configDirectory)
    {
        cachePath = Path.Combine(configDirectory, "PotentialSystem", "xingsha-v6-cache.json");
        byte[] resource = Resource("DortaNoConstants");
        modelBytes = Resource("DortaNoModel");
        // The hash covers the constants and the model bytes together, so changing either one
        // invalidates any cache written earlier.
        bundledHash = Convert.ToHexString(SHA256.HashData([.. resource, .. modelBytes]));
        using var document = JsonDocument.Parse(resource);
        values = Parse(document.RootElement);
        try
        {
            using var stream = File.OpenRead(cachePath);
            // Parse finishes before any overlay, so an oversized or invalid cache is logged and
            // leaves the bundled values untouched, while a missing file or directory is ignored
            // silently.
            if (stream.Length > 2 * 1024 * 1024) throw new InvalidDataException("星砂缓存体积超限。");
            using var cache = JsonDocument.Parse(stream);
            if (cache.RootElement.GetProperty("bundledHash").GetString() == bundledHash)
                foreach (KeyValuePair<string, DortaNoValue> pair in Parse(cache.RootElement.GetProperty("constants"))) values[pair.Key] = pair.Value;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { }
        catch (Exception exception) { Plugin.Logger.LogWarning($"星砂缓存读取失败，使用内置定数：{exception.Message}"); }
    }

    /// <summary>
    /// Example: a stored entry with level 12, difficulty 4 and constant 12.3 gives 12.3 for a query
    /// with level 12 and difficulty 4, but gives 13 if the chart is now rated 13.
    /// </summary>
    internal decimal Resolve(string id, byte difficulty, int level)
        => values.TryGetValue(id, out DortaNoValue value) && value.Level == level && value.Difficulty == difficulty ? value.Constant : level;

    internal void Start(ifapp.Game.Data.DataAccess access)
    {
        // Returns early if disposed, if already started, or if the song list reached through
        // access._oLA() is null.
        if (disposed || update is not null || access?._oLA()?.allSongInfo is not { } songs) return;
        try
        {
            List<ChartFile> charts = [];
            foreach (ifapp.Game.Data.SongInfo? info in songs)
            {
                if (info?.ChartInfos is not { } infos) continue;
                foreach (ifapp.Game.Data.SongChartInfo? chart in infos)
                {
                    if (chart is not { Available: true }) continue;
                    string id = chart.Id;
                    byte difficulty = (byte)chart.Difficulty;
                    int level = chart.Rating;
                    // A single unsupported chart aborts the whole snapshot through the outer
                    // catch, which leaves update as a completed null.
                    if (string.IsNullOrWhiteSpace(id) || difficulty is not (1 or 2 or 4 or 8) || level is < 0 or > 99)
                        throw new InvalidDataException("曲库包含不受支持的谱面身份、难度或等级。");
                    if (!values.TryGetValue(id, out DortaNoValue value) || value.Level != level || value.Difficulty != difficulty)
                        charts.Add(new ChartFile(id, difficulty, level, null, 0));
                }
            }
            // With nothing to compute, UpdateReady becomes true while ApplyUpdate returns false.
            if (charts.Count == 0) { update = Task.FromResult<Dictionary<string, DortaNoValue>?>(null); return; }

            var files = new Dictionary<string, (string Path, long Length)>(StringComparer.Ordinal);
            // Lookup paths are the chart id plus ".spc", and they are compared ordinally against
            // each mapping entry's FullLookupPath.
            HashSet<string> needed = [.. charts.Select(chart => chart.Id + ".spc")];
            string appRoot = Directory.GetParent(UnityEngine.Application.dataPath)!.FullName;
            // Skips entries that are not needed, checks the Guid before it is joined to a
            // directory, and rejects a lookup path that appears twice in core and DLC mappings
            // taken together.
            void add(ifapp.Game.Common.StreamingAssetsMapping.Entry entry, string directory)
            {
                string path = entry.FullLookupPath;
                if (!needed.Contains(path)) return;
                if (!SafeName(entry.Guid)) throw new InvalidDataException("谱面映射文件名无效。");
                if (!files.TryAdd(path, (Path.Combine(directory, entry.Guid), entry.FileLength)))
                    throw new InvalidDataException("谱面映射重复：" + path + "。");
            }
            if (access._OLA()?.Entries is { } coreEntries)
                foreach (ifapp.Game.Common.StreamingAssetsMapping.Entry entry in coreEntries)
                    add(entry, Path.Combine(UnityEngine.Application.streamingAssetsPath, "sam"));
            if (access._pLA()?.Entries is { } dlcPacks)
                foreach (ifapp.Game.Data.DlcRuntimePackConfiguration pack in dlcPacks)
                {
                    if (pack?.StreamingAssets is not { } entries) continue;
                    // The DLC id becomes a path segment, so it must pass the same name check as
                    // entry Guids.
                    if (!SafeName(pack.DlcId)) throw new InvalidDataException("DLC 文件夹身份无效。");
                    foreach (ifapp.Game.Common.StreamingAssetsMapping.Entry entry in entries)
                        add(entry, Path.Combine(appRoot, "dlc", pack.DlcId, "sam"));
                }
            // A chart with no mapping entry keeps Path null, so only that chart fails later and
            // the rest go on.
            ChartFile[] mapped = [.. charts.Select(c => files.TryGetValue(c.Id + ".spc", out var file) ? c with { Path = file.Path, Length = file.Length } : c)];
            // The background task writes into this copy, never into the values dictionary that
            // Resolve reads.
            var baseline = new Dictionary<string, DortaNoValue>(values, StringComparer.Ordinal);
            update = Task.Run(() => ComputeAsync(mapped, baseline, cancellation.Token));
            Plugin.Logger.LogInfo($"星砂 v6 开始后台计算 {mapped.Length} 个未收录或等级变化的谱面。");
        }
        catch (Exception exception)
        {
            Plugin.Logger.LogWarning($"星砂曲库快照读取失败，本次保留本地定数：{exception}");
            update = Task.FromResult<Dictionary<string, DortaNoValue>?>(null);
        }
    }

    internal bool ApplyUpdate()
    {
        if (!UpdateReady) return false;
        consumed = true;
        // This does not block, because UpdateReady already requires that the task has completed.
        Dictionary<string, DortaNoValue>? next = update!.GetAwaiter().GetResult();
        // Reports no change when the result has the same count and every key maps to an equal
        // value.
        if (next is null || next.Count == values.Count && next.All(pair => values.TryGetValue(pair.Key, out DortaNoValue current) && current == pair.Value))
            return false;
        values = next;
        Revision++;
        return true;
    }

    /// <summary>
    /// Each chart is read, decoded, turned into features and predicted, then written into next; a
    /// failing chart is logged and skipped, while cancellation or the time cap ends the loop.
    /// </summary>
    private async Task<Dictionary<string, DortaNoValue>?> ComputeAsync(ChartFile[] charts, Dictionary<string, DortaNoValue> next, CancellationToken token)
    {
        int completed = 0;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Linked to the Dispose token, so either disposal or the two-minute cap stops the
            // work.
            timeout.CancelAfter(TimeSpan.FromMinutes(2));
            var model = new DortaNoModel(modelBytes);
            foreach (ChartFile chart in charts)
            {
                if (timeout.IsCancellationRequested) break;
                try
                {
                    if (chart.Path is not { } path) throw new FileNotFoundException("缺少谱面文件映射。");
                    using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 8192, FileOptions.Asynchronous | FileOptions.SequentialScan);
                    // The length must match the mapping and lie between 20 bytes and 16 MiB, and
                    // that cap keeps the int cast below in range.
                    if (input.Length != chart.Length || input.Length is < 20 or > 16 * 1024 * 1024)
                        throw new InvalidDataException("谱面文件长度与映射不符或超限。");
                    byte[] bytes = GC.AllocateUninitializedArray<byte>((int)input.Length);
                    // ReadAsync may return fewer bytes than asked, so the loop advances by the
                    // amount read, and a zero read means the file ended early.
                    for (int offset = 0, read; offset < bytes.Length; offset += read)
                        if ((read = await input.ReadAsync(bytes.AsMemory(offset), timeout.Token).ConfigureAwait(false)) == 0)
                            throw new EndOfStreamException("谱面文件不完整。");
                    Dictionary<string, double> features = ChartFeatures.Extract(ChartDecoder.Decode(bytes, chart.Id + ".spc", timeout.Token), chart.Difficulty, timeout.Token);
                    decimal constant = model.Predict(chart.Difficulty, chart.Level, features);
                    // Checked after Predict, so a chart that finishes after cancellation is not
                    // stored.
                    timeout.Token.ThrowIfCancellationRequested();
                    next[chart.Id] = new DortaNoValue(chart.Level, chart.Difficulty, constant);
                    completed++;
                }
                catch (OperationCanceledException) { break; }
                catch (Exception exception) { Plugin.Logger.LogWarning($"星砂谱面 {chart.Id} 计算失败，保留官方等级：{exception.Message}"); }
            }
            // After disposal, partial results are dropped without saving, whereas hitting the time
            // cap alone still saves and returns what completed.
            if (token.IsCancellationRequested) return null;
            if (timeout.IsCancellationRequested) Plugin.Logger.LogWarning("星砂后台计算达到 2 分钟上限，未完成谱面下次启动重试。");
            if (completed > 0)
                try { SaveCache(next); }
                catch (Exception exception) { Plugin.Logger.LogWarning($"星砂计算完成，但缓存保存失败：{exception.Message}"); }
            Plugin.Logger.LogInfo($"星砂 v6 后台计算结束：成功 {completed}/{charts.Length}。");
            // Returns the whole table, bundled entries included; null means nothing new was
            // computed.
            return completed > 0 ? next : null;
        }
        catch (Exception exception) { if (!token.IsCancellationRequested) Plugin.Logger.LogWarning($"星砂后台计算失败，保留本地定数：{exception}"); return null; }
    }

    /// <summary>
    /// Accepts only ASCII letters, digits, underscore and hyphen, which excludes path separators.
    /// </summary>
    private static bool SafeName(string value)
        => !string.IsNullOrWhiteSpace(value) && value != "." && value != ".." && value.All(c => c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '_' or '-');

    /// <summary>
    /// Loads the embedded resource named "PotentialSystem.&lt;name&gt;.json" fully into memory and
    /// throws if it is absent.
    /// </summary>
    private static byte[] Resource(string name)
    {
        using Stream stream = typeof(DortaNoConstants).Assembly.GetManifestResourceStream("PotentialSystem." + name + ".json")
            ?? throw new InvalidDataException("缺少星砂资源：" + name + "。");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    private static Dictionary<string, DortaNoValue> Parse(JsonElement root)
    {
        var result = new Dictionary<string, DortaNoValue>(StringComparer.Ordinal);
        foreach (JsonProperty property in root.EnumerateObject())
        {
            DortaNoValue value = property.Value.Deserialize<DortaNoValue>() ?? throw new InvalidDataException("定数缓存含空条目。");
            // An entry is rejected if the id is blank, the difficulty is not 1, 2, 4 or 8, the
            // level is outside 0 to 99, the key is a duplicate, or the constant differs from
            // DortaNoModel.Quantize of itself, meaning it is not already on the model's grid.
            if (string.IsNullOrWhiteSpace(property.Name) || value.Difficulty is not (1 or 2 or 4 or 8) || value.Level is < 0 or > 99
                || value.Constant != DortaNoModel.Quantize(value.Level, (double)value.Constant) || !result.TryAdd(property.Name, value))
                throw new InvalidDataException("定数缓存身份、等级或档位无效。");
            if (result.Count > 10000) throw new InvalidDataException("定数缓存条目过多。");
        }
        // The same rules also cover the cache, so an empty or oversized constants object there
        // makes the cache load fail.
        if (result.Count == 0) throw new InvalidDataException("星砂定数表为空。");
        return result;
    }

    private void SaveCache(Dictionary<string, DortaNoValue> constants)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
        // Writes to a unique temporary file and then replaces or moves it, so the cache path holds
        // either the old file or the new fully flushed one; Replace also keeps the previous file
        // as .bak.
        string temp = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var writer = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Stores bundledHash next to the constants so the constructor can reject this
                // cache after the resources change.
                JsonSerializer.Serialize(writer, new { bundledHash, constants });
                writer.Flush(true);
            }
            if (File.Exists(cachePath)) File.Replace(temp, cachePath, cachePath + ".bak", false);
            else File.Move(temp, cachePath);
        }
        finally
        {
            if (File.Exists(temp))
                try { File.Delete(temp); }
                catch (Exception exception) { Plugin.Logger.LogWarning($"星砂缓存临时文件清理失败：{exception.Message}"); }
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        cancellation.Cancel();
        if (update is null) { cancellation.Dispose(); return; }
        // ComputeAsync may still hold the token, so the source is disposed only after the task
        // ends, or at once if nothing was started.
        _ = update.ContinueWith(_ => cancellation.Dispose(), TaskScheduler.Default);
    }
}
