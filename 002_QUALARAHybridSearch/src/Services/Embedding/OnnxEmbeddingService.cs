/*
 * Turns texts into L2-normalised embedding vectors with a local ONNX model, loading everything it
 * needs lazily on first use. Every public member goes through EnsureLoaded, which builds one
 * ModelState at most once per RetryInterval. LoadCore finds the model file and tokenizer, creates
 * a session on the requested execution provider and maps the model's inputs and output in
 * ConfigureState. A probe inference then fixes the vector dimension. Embed holds the read lock
 * while it splits texts into batches and calls Infer, which tokenizes, pads, runs, pools and
 * normalises. Reload and Dispose take the write lock to swap or drop the state, so they wait for
 * running embeddings to finish.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Microsoft.ML.Tokenizers;
using QUALARA.HybridSearch.Configuration;
using Smartstore.Core.Configuration;
using Smartstore.Engine;

namespace QUALARA.HybridSearch.Services.Embedding;

/// <summary>
/// Local embedding service: a sentence-embedding transformer in ONNX format, run by
/// ONNX Runtime in-process.
///
/// Model lookup (the same order the admin's model check uses):
///   1. <c>HybridSearchSettings.OnnxModelPath</c> — a model directory or an .onnx file,
///      absolute or relative to the content root;
///   2. {ContentRoot}/Modules/QUALARA.HybridSearch/App_Data/Models/bge-m3-onnx;
///   3. {ContentRoot}/App_Data/Models/bge-m3-onnx.
/// In a directory the first of bge_m3_model.onnx, model.onnx, model_optimized.onnx,
/// bge-m3.onnx is taken. The tokenizer sits beside the model: <c>vocab.txt</c> (BERT
/// WordPiece, e.g. MiniLM) or else <c>tokenizer.json</c> (Hugging Face Unigram, e.g. BGE-M3).
///
/// Pooling: a model with a pooled output (sentence_embedding / dense_vecs) is used as is;
/// otherwise the token states are mean-pooled over the attention mask (BGE models: the
/// [CLS] state, as they are trained). Every vector is L2-normalised.
///
/// Execution provider from <c>OnnxExecutionProvider</c>: "cpu", "directml:N", "cuda:N", or
/// "auto" (= <c>OnnxAutoSelectedProvider</c> from the admin benchmark, else CPU). A provider
/// that cannot be loaded falls back to CPU.
///
/// Without a model (or when ONNX Runtime cannot load) the service reports
/// <see cref="IsAvailable"/> = false instead of failing; it looks again at most every
/// <see cref="RetryInterval"/> and immediately after <see cref="Reload"/>.
/// </summary>
public sealed class OnnxEmbeddingService : IEmbeddingService, IDisposable
{
    /// <summary>Model file names looked for in a model directory, in this order.</summary>
    internal static readonly string[] ModelFileNames = ["bge_m3_model.onnx", "model.onnx", "model_optimized.onnx", "bge-m3.onnx"];

    /// <summary>
    /// This is the token cap per text. Encode cuts longer encodings to this length but keeps the
    /// final token.
    /// </summary>
    private const int MaxTokens = 512;
    /// <summary>
    /// Embed splits the input into runs of this size. For example, 70 texts run as batches of 32,
    /// 32 and 6.
    /// </summary>
    private const int MaxBatchSize = 32;
    /// <summary>
    /// LoadCore pushes the next attempt this far out before it tries, so a failed load is not
    /// retried on every call. Reload loads at once regardless.
    /// </summary>
    private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(2);

    private readonly ISettingFactory _settingFactory;
    private readonly IApplicationContext _appContext;
    private readonly ILogger<OnnxEmbeddingService> _logger;
    /// <summary>
    /// NoRecursion is why Embed calls EnsureLoaded, which may take the write lock, before it enters
    /// the read lock. Nesting the two would throw.
    /// </summary>
    private readonly ReaderWriterLockSlim _lock = new(LockRecursionPolicy.NoRecursion);

    /// <summary>
    /// Null while no model is loaded. It is only replaced under the write lock, but EnsureLoaded
    /// reads it without the lock as a fast path.
    /// </summary>
    private ModelState _state;
    /// <summary>
    /// Shown in ProviderName and in Embed's exception message. It becomes null after a successful
    /// load.
    /// </summary>
    private string _unavailableReason = "nicht initialisiert";
    /// <summary>
    /// MinValue makes the very first access try to load.
    /// </summary>
    private DateTime _nextAttemptUtc = DateTime.MinValue;

    public OnnxEmbeddingService(
        ISettingFactory settingFactory,
        IApplicationContext appContext,
        ILogger<OnnxEmbeddingService> logger)
    {
        _settingFactory = settingFactory;
        _appContext = appContext;
        _logger = logger;
    }

    // ------------------------------------------------------------------
    // IEmbeddingService
    // ------------------------------------------------------------------

    public bool IsAvailable => EnsureLoaded() != null;

    /// <summary>
    /// Gives 0 while no model is loaded, and the probe run's vector length once one is.
    /// </summary>
    public int EmbeddingDimension => EnsureLoaded()?.Dimension ?? 0;

    public string ProviderName
    {
        get
        {
            // Reading ProviderName can itself trigger a load attempt.
            var state = EnsureLoaded();
            return state != null
                ? $"ONNX-{state.ModelName}"
                : $"ONNX ({_unavailableReason})";
        }
    }

    /// <summary>
    /// Execution provider the loaded session actually runs on ("cpu", "directml:0", …);
    /// null while no model is loaded.
    /// </summary>
    public string ActiveProvider => EnsureLoaded()?.ActiveProvider;

    /// <summary>
    /// A null text is embedded as an empty string. The method is not async, so with no model the
    /// InvalidOperationException from Embed is thrown directly rather than returned as a faulted
    /// task.
    /// </summary>
    public Task<float[]> GenerateEmbeddingAsync(string text, CancellationToken cancelToken = default)
    {
        var vectors = Embed([text ?? string.Empty], cancelToken);
        return Task.FromResult(vectors[0]);
    }

    public Task<float[][]> GenerateBatchEmbeddingsAsync(IList<string> texts, CancellationToken cancelToken = default)
    {
        // Null or empty input returns an empty array without touching or loading the model.
        if (texts == null || texts.Count == 0)
            return Task.FromResult(Array.Empty<float[]>());

        return Task.FromResult(Embed(texts, cancelToken));
    }

    /// <summary>
    /// Drops the loaded session and loads the model again with <paramref name="settings"/>
    /// (model path, execution provider). Called after the admin saved the settings.
    /// </summary>
    public void Reload(HybridSearchSettings settings)
    {
        // The write lock waits for running Embed calls, which hold read locks, so the session is
        // never disposed while it is in use.
        _lock.EnterWriteLock();
        try
        {
            _state?.Dispose();
            _state = null;
            _nextAttemptUtc = DateTime.MinValue;
            // Null settings are loaded from the setting factory, so Reload(null) reloads with the
            // stored configuration.
            LoadCore(settings ?? _settingFactory.LoadSettings<HybridSearchSettings>());
        }
        finally
        {
            _lock.ExitWriteLock();
        }
    }

    /// <summary>
    /// Times one warm-up embedding and <paramref name="runs"/> further runs of a fixed sample
    /// text on the loaded session. Returns (0, 0, "unavailable") without a model.
    /// </summary>
    public (long WarmupMs, long AvgMs, string ActiveProvider) RunBenchmark(int runs)
    {
        var state = EnsureLoaded();
        if (state == null)
            return (0, 0, "unavailable");

        const string sample = "Bequeme Laufschuhe aus atmungsaktivem Mesh, ideal fuer lange Strecken und den Alltag.";
        // Runs are clamped so the average below never divides by zero. For example, runs = 0
        // becomes 1.
        runs = Math.Max(1, runs);

        var sw = Stopwatch.StartNew();
        // The first call after a load carries the session's start-up cost, so it is timed apart
        // from the average.
        Embed([sample], CancellationToken.None);
        var warmupMs = sw.ElapsedMilliseconds;

        sw.Restart();
        for (var i = 0; i < runs; i++)
        {
            Embed([sample], CancellationToken.None);
        }
        // This is integer division, so the average is truncated. For example, 250 ms over 3 runs
        // gives 83.
        var avgMs = sw.ElapsedMilliseconds / runs;

        return (warmupMs, avgMs, state.ActiveProvider);
    }

    public void Dispose()
    {
        // Takes the write lock like Reload, so no Embed is in progress when the session is
        // released.
        _lock.EnterWriteLock();
        try
        {
            _state?.Dispose();
            _state = null;
        }
        finally
        {
            _lock.ExitWriteLock();
        }
    }

    // ------------------------------------------------------------------
    // Loading
    // ------------------------------------------------------------------

    private ModelState EnsureLoaded()
    {
        // The fast path needs no lock. A loaded state is returned at once, and during the retry
        // wait null is returned without a load attempt.
        var state = _state;
        if (state != null || DateTime.UtcNow < _nextAttemptUtc)
            return state;

        _lock.EnterWriteLock();
        try
        {
            // Checked again under the lock because another thread may have loaded, or failed and
            // moved the retry time, while this one waited.
            if (_state == null && DateTime.UtcNow >= _nextAttemptUtc)
            {
                HybridSearchSettings settings = null;
                try
                {
                    // If the settings can't be read, loading still goes on. LoadCore with null
                    // settings uses only the default directories and the CPU.
                    settings = _settingFactory.LoadSettings<HybridSearchSettings>();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "OnnxEmbeddingService: settings could not be loaded; using the default model locations.");
                }

                LoadCore(settings);
            }

            return _state;
        }
        finally
        {
            _lock.ExitWriteLock();
        }
    }

    /// <summary>Loads model + tokenizer into <see cref="_state"/>. Caller holds the write lock.</summary>
    private void LoadCore(HybridSearchSettings settings)
    {
        // Set first so that every failure exit, whether an early return or the catch, waits a full
        // RetryInterval before the next try.
        _nextAttemptUtc = DateTime.UtcNow + RetryInterval;

        string modelPath = null;
        try
        {
            modelPath = FindModelFile(settings?.OnnxModelPath, _appContext?.ContentRoot?.Root);
            if (modelPath == null)
            {
                _unavailableReason = "Modell nicht gefunden";
                _logger.LogInformation(
                    "OnnxEmbeddingService: no ONNX model found (OnnxModelPath='{Configured}', " +
                    "Modules/QUALARA.HybridSearch/App_Data/Models/bge-m3-onnx, App_Data/Models/bge-m3-onnx). Vector search stays off.",
                    settings?.OnnxModelPath);
                return;
            }

            var modelDir = Path.GetDirectoryName(modelPath);
            // The tokenizer must sit in the same directory as the model file.
            var (tokenizer, isBert) = CreateTokenizer(modelDir);
            if (tokenizer == null)
            {
                _unavailableReason = "Tokenizer (vocab.txt / tokenizer.json) fehlt";
                _logger.LogWarning(
                    "OnnxEmbeddingService: model '{Model}' found, but neither vocab.txt nor tokenizer.json beside it.", modelPath);
                return;
            }

            var requested = ResolveRequestedProvider(settings);
            // The session may end up on the CPU even when a GPU was requested. activeProvider
            // reports what was actually used.
            var (session, activeProvider) = CreateSession(modelPath, requested);

            var state = new ModelState
            {
                Session = session,
                Tokenizer = tokenizer,
                IsBert = isBert,
                ModelPath = modelPath,
                ModelName = ModelNameOf(modelPath),
                ActiveProvider = activeProvider
            };

            // If configuration or the probe fails, the session is disposed before the exception is
            // rethrown to the outer catch, so no native session is left behind and _state stays
            // null.
            try
            {
                ConfigureState(state);

                // Probe run: proves the session works and tells the output dimension.
                var probe = Infer(state, ["probe"]);
                // The probe gives the output width, which becomes EmbeddingDimension.
                state.Dimension = probe[0].Length;
            }
            catch
            {
                state.Dispose();
                throw;
            }

            // The state is published only once it is fully configured and probed, so readers never
            // see a half-built model.
            _state = state;
            _unavailableReason = null;
            _logger.LogInformation(
                "OnnxEmbeddingService: model '{Model}' loaded (dim={Dim}, provider={Provider}, tokenizer={Tokenizer}, output={Output}, pooling={Pooling}).",
                modelPath, state.Dimension, activeProvider, isBert ? "WordPiece" : "Unigram", state.OutputName,
                state.OutputIsPooled ? "model" : state.ClsPooling ? "cls" : "mean");
        }
        catch (Exception ex)
        {
            _state = null;
            // An inner exception is used when the failure comes wrapped in a
            // TypeInitializationException, so the reason carries the underlying message.
            var inner = ex is TypeInitializationException && ex.InnerException != null ? ex.InnerException : ex;
            _unavailableReason = "Fehler: " + inner.Message;
            _logger.LogError(ex,
                "OnnxEmbeddingService: model '{Model}' could not be loaded (ONNX Runtime native library, model or tokenizer).",
                modelPath);
        }
    }

    /// <summary>
    /// Path of the model file, or null: the configured path first (a file, or a directory,
    /// absolute or relative to <paramref name="contentRoot"/>), then the default directories.
    /// </summary>
    internal static string FindModelFile(string configuredPath, string contentRoot)
    {
        var candidateDirs = new List<string>();

        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            var configured = configuredPath.Trim();
            var paths = new List<string> { configured };
            // A relative configured path is tried both as given, which resolves against the
            // process's working directory, and joined to the content root.
            if (!Path.IsPathRooted(configured) && !string.IsNullOrEmpty(contentRoot))
            {
                paths.Add(Path.Combine(contentRoot, configured));
            }

            foreach (var path in paths)
            {
                // An existing file counts only if it ends in .onnx. A directory is kept as a
                // candidate for the name search below.
                if (File.Exists(path) && path.EndsWith(".onnx", StringComparison.OrdinalIgnoreCase))
                    return Path.GetFullPath(path);
                if (Directory.Exists(path))
                    candidateDirs.Add(path);
            }
        }

        // The default directories come after any configured directory, so a configured directory
        // with no known model file falls through to the defaults.
        if (!string.IsNullOrEmpty(contentRoot))
        {
            candidateDirs.Add(Path.Combine(contentRoot, "Modules", "QUALARA.HybridSearch", "App_Data", "Models", "bge-m3-onnx"));
            candidateDirs.Add(Path.Combine(contentRoot, "App_Data", "Models", "bge-m3-onnx"));
        }

        foreach (var dir in candidateDirs)
        {
            // Directory order comes before file-name order. The first existing combination wins.
            foreach (var fileName in ModelFileNames)
            {
                var path = Path.Combine(dir, fileName);
                if (File.Exists(path))
                    return Path.GetFullPath(path);
            }
        }

        return null;
    }

    private static string ModelNameOf(string modelPath)
    {
        // The model is named after its parent folder. For example, .../bge-m3-onnx/model.onnx
        // gives "bge-m3-onnx", and ProviderName becomes "ONNX-bge-m3-onnx".
        var dirName = Path.GetFileName(Path.GetDirectoryName(modelPath));
        return string.IsNullOrEmpty(dirName) ? Path.GetFileNameWithoutExtension(modelPath) : dirName;
    }

    private static (Tokenizer Tokenizer, bool IsBert) CreateTokenizer(string modelDir)
    {
        // vocab.txt takes precedence. tokenizer.json is only read when there is no vocab.txt.
        var vocabPath = Path.Combine(modelDir, "vocab.txt");
        if (File.Exists(vocabPath))
        {
            // A cased vocabulary (bert-base-cased …) has thousands of word pieces with A-Z; an
            // uncased one (MiniLM, bert-base-uncased) none but the [SPECIAL] tokens, so its
            // input must be lower-cased. (Symbols such as "ℝ" count as upper case too: hence a threshold.)
            var cased = File.ReadLines(vocabPath)
                .Where(t => t.Length > 0 && t[0] != '[')
                .Count(t => t.Any(c => c >= 'A' && c <= 'Z')) >= 50;

            // The vocabulary counts as cased when at least 50 entries outside the lines starting
            // with "[" contain A-Z. Only an uncased vocabulary gets lower-cased input.
            var tokenizer = BertTokenizer.Create(vocabPath, new BertOptions
            {
                LowerCaseBeforeTokenization = !cased
            });
            return (tokenizer, true);
        }

        var tokenizerJson = Path.Combine(modelDir, "tokenizer.json");
        if (File.Exists(tokenizerJson))
        {
            using var stream = File.OpenRead(tokenizerJson);
            // The tokenizer adds the start and end tokens, so the encodings carry them just as the
            // BERT path does with special tokens.
            var tokenizer = SentencePieceTokenizer.CreateFromTokenizerJson(stream, addBeginningOfSentence: true, addEndOfSentence: true);
            return (tokenizer, false);
        }

        // With neither file present, the result is null and LoadCore marks the model unavailable.
        return (null, false);
    }

    private string ResolveRequestedProvider(HybridSearchSettings settings)
    {
        // Null settings mean cpu. "auto" is replaced by the benchmark's choice. For example,
        // "Auto" with no stored choice resolves to "cpu".
        var configured = (settings?.OnnxExecutionProvider ?? "cpu").Trim().ToLowerInvariant();
        if (configured == "auto")
        {
            configured = (settings?.OnnxAutoSelectedProvider ?? "cpu").Trim().ToLowerInvariant();
        }

        // A blank result, or an auto-selected value that is itself "auto", ends up as "cpu".
        return string.IsNullOrEmpty(configured) || configured == "auto" ? "cpu" : configured;
    }

    private (InferenceSession Session, string ActiveProvider) CreateSession(string modelPath, string requested)
    {
        // Any failure on this path is logged and falls through to a CPU session. That includes an
        // unknown name, a provider that can't be appended, or the session constructor failing.
        if (requested != "cpu")
        {
            SessionOptions options = null;
            try
            {
                options = CreateOptions(gpu: true);
                var (name, deviceId) = ParseProvider(requested);
                switch (name)
                {
                    case "directml":
                    case "dml":
                        // "dml" is accepted as an alias. The requested value is normalised so that
                        // ActiveProvider reads, for example, "directml:0".
                        options.AppendExecutionProvider("DML", new Dictionary<string, string> { ["device_id"] = deviceId.ToString() });
                        requested = $"directml:{deviceId}";
                        break;
                    case "cuda":
                        options.AppendExecutionProvider_CUDA(deviceId);
                        requested = $"cuda:{deviceId}";
                        break;
                    default:
                        // Names other than directml, dml and cuda end up in the catch and so on
                        // the CPU.
                        throw new NotSupportedException($"Unknown execution provider '{requested}'.");
                }

                var session = new InferenceSession(modelPath, options);
                return (session, requested);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    "OnnxEmbeddingService: execution provider '{Provider}' not usable ({Error}); falling back to CPU.",
                    requested, ex.Message);
            }
            finally
            {
                // The options are disposed on both success and failure, after the session
                // constructor has already run.
                options?.Dispose();
            }
        }

        using var cpuOptions = CreateOptions(gpu: false);
        return (new InferenceSession(modelPath, cpuOptions), "cpu");
    }

    private static SessionOptions CreateOptions(bool gpu)
    {
        // Full graph optimisation is used, and only errors from ONNX Runtime are logged.
        var options = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR
        };

        if (gpu)
        {
            // DirectML requires sequential execution without memory patterns.
            options.ExecutionMode = ExecutionMode.ORT_SEQUENTIAL;
            options.EnableMemoryPattern = false;
        }

        return options;
    }

    private static (string Name, int DeviceId) ParseProvider(string provider)
    {
        var parts = provider.Split(':', 2, StringSplitOptions.TrimEntries);
        // "cuda:1" gives ("cuda", 1). "cuda", "cuda:x" and "cuda:-1" all give device 0.
        var deviceId = parts.Length > 1 && int.TryParse(parts[1], out var id) && id >= 0 ? id : 0;
        return (parts[0], deviceId);
    }

    /// <summary>Reads the model's inputs and picks the output to pool.</summary>
    private static void ConfigureState(ModelState state)
    {
        var session = state.Session;

        foreach (var (name, meta) in session.InputMetadata)
        {
            // Each model input name is recorded with whether it expects int32. Infer feeds every
            // recorded input.
            state.Inputs[name] = meta.ElementType == typeof(int);
        }

        if (!state.Inputs.ContainsKey("input_ids"))
            throw new InvalidDataException("The ONNX model has no 'input_ids' input.");

        string pooled = null, tokens = null;
        foreach (var (name, meta) in session.OutputMetadata)
        {
            // Only float outputs are considered. A rank-2 output with one of the three pooled
            // names is taken first. For rank 3, the first output found is kept unless
            // last_hidden_state or token_embeddings appears, which takes over.
            if (meta.ElementType != typeof(float)) continue;
            var rank = meta.Dimensions?.Length ?? 0;

            if (rank == 2 && pooled == null &&
                (name.Equals("sentence_embedding", StringComparison.OrdinalIgnoreCase)
                 || name.Equals("dense_vecs", StringComparison.OrdinalIgnoreCase)
                 || name.Equals("sentence_embeddings", StringComparison.OrdinalIgnoreCase)))
            {
                pooled = name;
            }
            else if (rank == 3 && (tokens == null
                     || name.Equals("last_hidden_state", StringComparison.OrdinalIgnoreCase)
                     || name.Equals("token_embeddings", StringComparison.OrdinalIgnoreCase)))
            {
                tokens ??= name;
                if (name.Equals("last_hidden_state", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("token_embeddings", StringComparison.OrdinalIgnoreCase))
                {
                    tokens = name;
                }
            }
        }

        // A pooled output is preferred. Token states are pooled here only when the model has no
        // pooled output.
        if (pooled != null)
        {
            state.OutputName = pooled;
            state.OutputIsPooled = true;
        }
        else if (tokens != null)
        {
            state.OutputName = tokens;
            state.OutputIsPooled = false;
            // BGE models are trained with [CLS] pooling; sentence-transformers models with mean pooling.
            state.ClsPooling = state.ModelPath.Contains("bge", StringComparison.OrdinalIgnoreCase);
        }
        else
        {
            // Thrown into LoadCore's handling, so the model is reported unavailable instead of
            // being used.
            throw new InvalidDataException("The ONNX model has neither a pooled [batch, dim] nor a token [batch, seq, dim] float output.");
        }

        // PadId stays 0 unless the BERT tokenizer or a "<pad>" special token gives another id.
        if (state.Tokenizer is BertTokenizer bert)
        {
            state.PadId = bert.PaddingTokenId;
        }
        else if (state.Tokenizer is SentencePieceTokenizer spm && spm.SpecialTokens != null
                 && spm.SpecialTokens.TryGetValue("<pad>", out var padId))
        {
            state.PadId = padId;
        }
    }

    // ------------------------------------------------------------------
    // Inference
    // ------------------------------------------------------------------

    private float[][] Embed(IList<string> texts, CancellationToken ct)
    {
        if (EnsureLoaded() == null)
            throw new InvalidOperationException($"ONNX embedding model not available ({_unavailableReason}).");

        var result = new float[texts.Count][];

        _lock.EnterReadLock();
        try
        {
            // Checked again because a Reload or Dispose may have cleared the state between
            // EnsureLoaded and taking the read lock.
            var state = _state ?? throw new InvalidOperationException("ONNX embedding model was unloaded.");

            for (var offset = 0; offset < texts.Count; offset += MaxBatchSize)
            {
                ct.ThrowIfCancellationRequested();

                var count = Math.Min(MaxBatchSize, texts.Count - offset);
                var chunk = new string[count];
                for (var i = 0; i < count; i++)
                {
                    // A null entry inside the list is embedded as an empty string.
                    chunk[i] = texts[offset + i] ?? string.Empty;
                }

                var vectors = Infer(state, chunk);
                // The chunk's vectors go to the same positions as their texts, so result[i] always
                // belongs to texts[i].
                Array.Copy(vectors, 0, result, offset, count);
            }
        }
        finally
        {
            _lock.ExitReadLock();
        }

        return result;
    }

    private static float[][] Infer(ModelState state, string[] texts)
    {
        var batch = texts.Length;
        var encoded = new IReadOnlyList<int>[batch];
        // Starts at 1 so the tensor shape is never zero-wide, even if every encoding comes out
        // empty.
        var seqLen = 1;

        for (var b = 0; b < batch; b++)
        {
            var ids = Encode(state, texts[b]);
            encoded[b] = ids;
            // Rows are padded to the longest encoding in the batch. For example, lengths 5 and 9
            // both become 9, and the first row gets 4 padding positions.
            seqLen = Math.Max(seqLen, ids.Count);
        }

        var inputIds = new long[batch * seqLen];
        var attention = new long[batch * seqLen];
        for (var b = 0; b < batch; b++)
        {
            var ids = encoded[b];
            for (var t = 0; t < seqLen; t++)
            {
                // Row-major flat index: row b fills positions b*seqLen through b*seqLen+seqLen-1.
                var at = b * seqLen + t;
                if (t < ids.Count)
                {
                    inputIds[at] = ids[t];
                    attention[at] = 1;
                }
                else
                {
                    // Padding positions get the pad id. Their attention value stays 0 from the
                    // array's default, so the model ignores them.
                    inputIds[at] = state.PadId;
                }
            }
        }

        var shape = new[] { batch, seqLen };
        var inputs = new List<NamedOnnxValue>(state.Inputs.Count);
        foreach (var (name, isInt32) in state.Inputs)
        {
            var data = name switch
            {
                "input_ids" => inputIds,
                "attention_mask" => attention,
                // Single-sequence input: all segment ids 0; position ids counted per row.
                "token_type_ids" => new long[batch * seqLen],
                "position_ids" => Enumerable.Range(0, batch * seqLen).Select(i => (long)(i % seqLen)).ToArray(),
                _ => throw new InvalidDataException($"The ONNX model wants the unknown input '{name}'.")
            };

            // The long arrays are converted when the model declares int32 inputs.
            inputs.Add(isInt32
                ? NamedOnnxValue.CreateFromTensor(name, new DenseTensor<int>(data.Select(v => (int)v).ToArray(), shape))
                : NamedOnnxValue.CreateFromTensor(name, new DenseTensor<long>(data, shape)));
        }

        // Only the chosen output is requested. The outputs are disposed after the vectors have
        // been copied out.
        using var outputs = state.Session.Run(inputs, [state.OutputName]);
        var tensor = outputs.First().AsTensor<float>();
        var dims = tensor.Dimensions;

        var vectors = new float[batch][];
        if (state.OutputIsPooled)
        {
            // A pooled output has the shape [batch, dim].
            var dim = dims[1];
            for (var b = 0; b < batch; b++)
            {
                var v = new float[dim];
                for (var d = 0; d < dim; d++) v[d] = tensor[b, d];
                vectors[b] = Normalize(v);
            }
        }
        else
        {
            // A token output has the shape [batch, seq, dim].
            var dim = dims[2];
            for (var b = 0; b < batch; b++)
            {
                var v = new float[dim];
                if (state.ClsPooling)
                {
                    // CLS pooling takes the state at position 0, the first token of the sequence.
                    for (var d = 0; d < dim; d++) v[d] = tensor[b, 0, d];
                }
                else
                {
                    // Mean over the real tokens (attention mask = 1), padding left out.
                    var tokens = encoded[b].Count;
                    // Real tokens come before the padding, so the first encoded[b].Count positions
                    // are exactly the masked-in tokens. For example, 3 tokens give the sum of 3
                    // states times 1/3.
                    for (var t = 0; t < tokens; t++)
                    {
                        for (var d = 0; d < dim; d++) v[d] += tensor[b, t, d];
                    }
                    // Guards against dividing by zero. An empty encoding leaves a zero vector.
                    if (tokens > 0)
                    {
                        var inv = 1f / tokens;
                        for (var d = 0; d < dim; d++) v[d] *= inv;
                    }
                }
                vectors[b] = Normalize(v);
            }
        }

        return vectors;
    }

    /// <summary>Token ids with the model's special tokens, cut to <see cref="MaxTokens"/> (the end token kept).</summary>
    private static IReadOnlyList<int> Encode(ModelState state, string text)
    {
        // BERT is asked for special tokens here. The other tokenizer already adds its start and
        // end tokens.
        IReadOnlyList<int> ids = state.Tokenizer is BertTokenizer bert
            ? bert.EncodeToIds(text, addSpecialTokens: true, considerPreTokenization: true, considerNormalization: true)
            : state.Tokenizer.EncodeToIds(text);

        if (ids.Count <= MaxTokens)
            return ids;

        var cut = new int[MaxTokens];
        // The first 511 ids are kept, plus the last id in the final slot. For example, 600 ids
        // give ids[0..510] followed by ids[599].
        for (var i = 0; i < MaxTokens - 1; i++) cut[i] = ids[i];
        cut[MaxTokens - 1] = ids[ids.Count - 1];
        return cut;
    }

    private static float[] Normalize(float[] v)
    {
        double sumSq = 0;
        // Squares are summed in double so that long vectors lose less precision.
        for (var i = 0; i < v.Length; i++) sumSq += (double)v[i] * v[i];
        var norm = Math.Sqrt(sumSq);
        // A zero or near-zero vector is returned unchanged rather than divided by almost nothing.
        if (norm <= 1e-12) return v;
        // For example, [3, 4] has norm 5 and becomes [0.6, 0.8].
        var inv = (float)(1.0 / norm);
        for (var i = 0; i < v.Length; i++) v[i] *= inv;
        return v;
    }

    /// <summary>
    /// Everything belonging to one loaded model. Only the session holds native resources, so
    /// Dispose frees only that.
    /// </summary>
    private sealed class ModelState : IDisposable
    {
        public InferenceSession Session;
        public Tokenizer Tokenizer;
        public bool IsBert;
        public string ModelPath;
        public string ModelName;
        public string ActiveProvider;
        public int Dimension;
        public long PadId;

        /// <summary>Model inputs; value = true when the input is int32 rather than int64.</summary>
        public readonly Dictionary<string, bool> Inputs = new(StringComparer.Ordinal);

        public string OutputName;
        public bool OutputIsPooled;
        /// <summary>
        /// ClsPooling only matters when OutputIsPooled is false.
        /// </summary>
        public bool ClsPooling;

        public void Dispose() => Session?.Dispose();
    }
}
