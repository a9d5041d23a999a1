/*
 * Admin endpoints for tuning and checking the embedding pipeline. BenchmarkEmbedding times the
 * ONNX model on CPU and on each hardware DirectML adapter, picks a provider, writes the choice
 * into the shared _hybridSettings, persists it and reloads the embedding service.
 * EmbeddingDiagnostic embeds one text, searches the vector store and, when a Qdrant store returns
 * nothing, attaches sample points and its last error. GetTrialStatus reports trial and index
 * state, and UpdateIndex starts an update build of the Catalog index. Every action answers with
 * JSON carrying a success flag instead of throwing.
 */
using System.Text.Json;
using QUALARA.HybridSearch.Configuration;
using QUALARA.HybridSearch.Models;
using QUALARA.HybridSearch.Services;
using QUALARA.HybridSearch.Services.Embedding;
using QUALARA.HybridSearch.Services.Indexing;
using QUALARA.HybridSearch.Services.Vector;
using QUALARA.HybridSearch.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Smartstore;
using Smartstore.Core;
using Smartstore.Core.Configuration;
using Smartstore.Core.Security;
using Smartstore.Web.Controllers;

namespace QUALARA.HybridSearch.Controllers;

/// <summary>
/// Admin controller for the HybridSearch module.
/// Handles settings, index management, and status display.
/// </summary>
public partial class HybridSearchAdminController : AdminController
{
    [HttpPost]
    [Permission("permission.hybridsearch.manage")]
    public async Task<IActionResult> BenchmarkEmbedding([FromServices] ISettingFactory settingFactory, [FromServices] OnnxEmbeddingService embeddingService)
    {
        var modelPath = FindOnnxModelPath();
        if (modelPath == null)
        {
            return Json(new { success = false, message = "ONNX-Modell nicht gefunden. Gesucht in: Modules/QUALARA.HybridSearch/App_Data/Models/bge-m3-onnx/ und App_Data/Models/bge-m3-onnx/" });
        }

        // Forcing the ONNX Runtime environment into existence first means a native load failure
        // gets its own message with likely causes, instead of appearing as a failed CPU benchmark.
        try
        {
            _ = Microsoft.ML.OnnxRuntime.OrtEnv.Instance();
        }
        catch (Exception envEx)
        {
            // Prefers the inner exception's message and falls back to the outer one when there is
            // no inner exception.
            var inner = envEx.InnerException?.Message ?? envEx.Message;
            return Json(new { success = false, message = $"ONNX Runtime konnte nicht geladen werden: {inner}. Moegliche Ursachen: (1) Nativer runtimes/-Ordner fehlt im Modul-Deployment. (2) Visual C++ Redistributable 2019+ nicht installiert. (3) Falsche Plattform (x86 statt x64). Modell gefunden: {modelPath}" });
        }

        var dxgiInfo = DxgiAdapterEnumerator.EnumerateAdapters();
        var dxgiByIndex = dxgiInfo.ToDictionary(a => a.Index);

        // CPU baseline
        var cpuResult = RunBenchmark(new Microsoft.ML.OnnxRuntime.SessionOptions { GraphOptimizationLevel = Microsoft.ML.OnnxRuntime.GraphOptimizationLevel.ORT_ENABLE_ALL, LogSeverityLevel = Microsoft.ML.OnnxRuntime.OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR }, "cpu", modelPath);
        // Without a CPU time there is nothing to compare DirectML against, so the action stops
        // here and saves nothing.
        if (cpuResult.AvgMs == null)
        {
            return Json(new { success = false, message = $"CPU-Benchmark fehlgeschlagen: {cpuResult.Message}" });
        }

        var dmlCandidates = new List<(int DeviceId, long AvgMs, string Description)>();
        // Device ids 0 to 7 are probed in order. The first id with no adapter ends the scan, so a
        // gap hides later adapters, and software adapters are skipped.
        for (var deviceId = 0; deviceId < 8; deviceId++)
        {
            if (!dxgiByIndex.TryGetValue(deviceId, out var adapter) || adapter == null) break;
            if (adapter.IsSoftware) continue;

            // Sequential execution with memory patterns off is the configuration the DirectML
            // provider expects.
            var dmlOpts = new Microsoft.ML.OnnxRuntime.SessionOptions
            {
                GraphOptimizationLevel = Microsoft.ML.OnnxRuntime.GraphOptimizationLevel.ORT_ENABLE_ALL,
                ExecutionMode = Microsoft.ML.OnnxRuntime.ExecutionMode.ORT_SEQUENTIAL,
                EnableMemoryPattern = false,
                LogSeverityLevel = Microsoft.ML.OnnxRuntime.OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR
            };

            // AppendExecutionProvider throws when DirectML is not available in the loaded runtime
            // or rejects the device. The options are then disposed here, because RunBenchmark will
            // not receive them.
            try
            {
                dmlOpts.AppendExecutionProvider("DML", new Dictionary<string, string> { ["device_id"] = deviceId.ToString() });
            }
            catch
            {
                dmlOpts.Dispose();
                continue;
            }

            // RunBenchmark takes ownership of dmlOpts and disposes it, so it is not touched again
            // in this loop.
            var result = RunBenchmark(dmlOpts, $"directml:{deviceId}", modelPath);

            // A device whose session fails to build or run is dropped without a trace in the
            // response.
            if (result.AvgMs != null)
            {
                dmlCandidates.Add((deviceId, result.AvgMs.Value, adapter.Description ?? "?"));
            }
        }

        var cpuMs = cpuResult.AvgMs.Value;
        // A nullable tuple keeps "no candidates" distinct from a real device 0 result.
        var best = dmlCandidates.Count > 0 ? dmlCandidates.OrderBy(c => c.AvgMs).First() : ((int DeviceId, long AvgMs, string Description)?)null;

        string selectedProvider;
        string selectedDescription;

        // DirectML must beat CPU by more than 20%. With CPU at 60 ms, a 45 ms device gives 54 < 60
        // and is chosen ("1.3x faster"). A 52 ms device gives 62.4, so CPU stays.
        if (best.HasValue && best.Value.AvgMs * 1.2 < cpuMs)
        {
            selectedProvider = $"directml:{best.Value.DeviceId}";
            selectedDescription = $"DirectML device {best.Value.DeviceId} ({best.Value.Description}, {best.Value.AvgMs} ms) selected - {(double)cpuMs / best.Value.AvgMs:F1}x faster than CPU baseline ({cpuMs} ms)";
        }
        else
        {
            selectedProvider = "cpu";
            if (best != null)
            {
                selectedDescription = $"CPU baseline ({cpuMs} ms) selected - fastest DirectML candidate was device {best.Value.DeviceId} ({best.Value.Description}, {best.Value.AvgMs} ms), not enough faster to switch (threshold: {1.2:F1}x)";
            }
            else
            {
                selectedDescription = $"CPU baseline ({cpuMs} ms) selected - no DirectML hardware candidates available";
            }
        }

        // Both values go into the shared settings instance, are persisted, and are then pushed
        // into the running service through Reload. That is why no restart is needed when the
        // provider is set to 'auto'.
        _hybridSettings.OnnxAutoSelectedProvider = selectedProvider;
        _hybridSettings.OnnxAutoSelectedDescription = selectedDescription;
        await settingFactory.SaveSettingsAsync(_hybridSettings);

        embeddingService.Reload(_hybridSettings);

        return Json(new
        {
            success = true,
            selectedProvider,
            selectedDescription,
            cpuMs,
            candidates = dmlCandidates.Select(c => new { deviceId = c.DeviceId, avgMs = c.AvgMs, description = c.Description }),
            message = "Empfehlung wurde gespeichert. Bei OnnxExecutionProvider='auto' ist der neue Provider sofort aktiv."
        });
    }

    /// <summary>
    /// Times the ONNX model under the given session options: one warmup run, then three
    /// timed runs of a 7-token input. AvgMs is null when the session cannot be created or run.
    /// </summary>
    private static (long? AvgMs, string Message) RunBenchmark(Microsoft.ML.OnnxRuntime.SessionOptions sessionOptions, string label, string modelPath)
    {
        try
        {
            // The using takes ownership of the caller's options, so they are disposed even if
            // session creation throws.
            using (sessionOptions)
            using (var session = new Microsoft.ML.OnnxRuntime.InferenceSession(modelPath, sessionOptions))
            {
                // The same fixed input goes to every provider so their timings are comparable. The
                // mask is all ones, so every token is attended.
                var inputIds = new long[] { 0, 100, 200, 300, 400, 500, 2 };
                var attentionMask = inputIds.Select(_ => 1L).ToArray();
                var inputTensor = new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<long>(inputIds, new[] { 1, inputIds.Length });
                var maskTensor = new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<long>(attentionMask, new[] { 1, attentionMask.Length });
                var inputs = new List<Microsoft.ML.OnnxRuntime.NamedOnnxValue>
                {
                    Microsoft.ML.OnnxRuntime.NamedOnnxValue.CreateFromTensor("input_ids", inputTensor),
                    Microsoft.ML.OnnxRuntime.NamedOnnxValue.CreateFromTensor("attention_mask", maskTensor)
                };

                // Models that also expect token_type_ids get zeros.
                if (session.InputMetadata.ContainsKey("token_type_ids"))
                {
                    // The extra input is an all-zero tensor with the same [1, 7] shape as
                    // input_ids.
                    inputs.Add(Microsoft.ML.OnnxRuntime.NamedOnnxValue.CreateFromTensor("token_type_ids",
                        new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<long>(new long[inputIds.Length], new[] { 1, inputIds.Length })));
                }

                // The first run is discarded so one-time initialisation cost does not inflate the
                // average.
                using (session.Run(inputs)) { /* discard warmup */ }

                var times = new long[3];
                for (var run = 0; run < times.Length; run++)
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // Each result is disposed at the end of its iteration, after the stopwatch has
                    // stopped, so disposal is not timed.
                    using var results = session.Run(inputs);
                    sw.Stop();
                    times[run] = sw.ElapsedMilliseconds;
                }

                // The average is truncated to whole milliseconds: runs of 10, 11 and 11 ms give
                // 10.67, reported as 10. Runs under 1 ms each count as 0.
                var avgMs = (long)times.Average();
                return (avgMs, $"{label}: {avgMs} ms");
            }
        }
        catch (Exception ex)
        {
            // A null AvgMs is the only failure signal callers check. The message keeps the label
            // so the failing provider is identifiable.
            return (null, $"{label}: {ex.Message}");
        }
    }

    [HttpPost]
    [Permission("permission.hybridsearch.manage")]
    public async Task<IActionResult> EmbeddingDiagnostic([FromServices] IEmbeddingService embeddingService, [FromServices] IWorkContext workContext, [FromServices] IVectorStore vectorStore, [FromServices] QdrantVectorStore qdrantForDiagnostic, string text, int? languageId, int topN = 5)
    {
        // An unavailable service is reported with its provider name, without attempting to embed.
        if (!embeddingService.IsAvailable)
        {
            return Json(new { success = false, message = $"Embedding-Service nicht verfuegbar ({embeddingService.ProviderName})." });
        }

        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Normalisation follows the LowercaseEmbeddingText setting, but the response echoes
            // the original text as sample.
            var textToEmbed = _hybridSettings.LowercaseEmbeddingText ? EmbeddingQueryNormalizer.Normalize(text) : text;
            var embedding = await embeddingService.GenerateEmbeddingAsync(textToEmbed);
            // sw keeps running, so elapsedMs in the response covers embedding plus search, while
            // embedElapsedMs is embedding alone.
            var embedElapsedMs = sw.ElapsedMilliseconds;

            // A low count of non-zero values makes an empty or degenerate embedding easy to spot.
            var nonZeroCount = embedding.Count(v => v != 0f);

            object[]? searchHits = null;
            long searchElapsedMs = 0;
            long vectorCount = 0;

            // An explicit languageId wins, then the working language. The value can stay null, and
            // it is passed on that way to the search.
            var effectiveLanguageId = languageId ?? workContext.WorkingLanguage?.Id;

            // Search failures are caught separately so embedding results are still returned. The
            // error becomes a single hit entry, which makes searchResultCount 1.
            try
            {
                vectorCount = await vectorStore.GetPointCountAsync();

                // An empty store skips the search, leaving searchHits null and the result count 0.
                if (vectorCount > 0)
                {
                    var searchSw = System.Diagnostics.Stopwatch.StartNew();
                    var results = await vectorStore.SearchAsync(embedding, topN, _hybridSettings.CosineSimilarityThreshold, excludeIds: null, languageId: effectiveLanguageId);
                    searchSw.Stop();
                    searchElapsedMs = searchSw.ElapsedMilliseconds;

                    searchHits = results.Select(r => new
                    {
                        productId = r.ProductId,
                        name = r.Name,
                        score = Math.Round(r.Score, 4),
                        price = r.Price
                    }).ToArray();
                }
            }
            catch (Exception searchEx)
            {
                // Because this error entry counts as a hit, the Qdrant sample below is not
                // collected after a search exception.
                searchHits = [new { searchError = searchEx.Message }];
            }

            sw.Stop();

            object? qdrantDiagnostic = null;
            // A missing provider setting counts as "local". Trimming and lowercasing make " Qdrant
            // " match.
            var activeProvider = (_hybridSettings.VectorStoreProvider ?? "local").Trim().ToLowerInvariant();
            // Qdrant details are gathered only when the search produced zero hits despite stored
            // vectors, and only when Qdrant is the active store.
            if ((searchHits?.Length ?? 0) == 0 && vectorCount > 0 && activeProvider == "qdrant")
            {
                try
                {
                    // Five sample points plus the language and threshold in effect show whether
                    // stored payloads can match the search filter.
                    var sample = await qdrantForDiagnostic.DebugSampleAsync(5);
                    qdrantDiagnostic = new
                    {
                        samplePoints = sample,
                        config_languageId = effectiveLanguageId,
                        config_cosineSimilarityThreshold = _hybridSettings.CosineSimilarityThreshold,
                        lastSearchError = qdrantForDiagnostic.LastSearchError
                    };
                }
                catch (Exception diagEx)
                {
                    qdrantDiagnostic = new { error = diagEx.Message };
                }
            }

            return Json(new
            {
                success = true,
                provider = embeddingService.ProviderName,
                embeddingLength = embedding.Length,
                nonZeroElements = nonZeroCount,
                elapsedMs = sw.ElapsedMilliseconds,
                embedElapsedMs = embedElapsedMs,
                searchElapsedMs = searchElapsedMs,
                sample = text,
                languageId = effectiveLanguageId,
                vectorCount = vectorCount,
                searchResultCount = searchHits?.Length ?? 0,
                searchHits = searchHits,
                firstVectorSnippet = embedding.Take(10).Select(v => Math.Round(v, 6)).ToArray(),
                qdrantDiagnostic = qdrantDiagnostic
            });
        }
        catch (Exception ex)
        {
            // Reached when embedding itself fails. Search and Qdrant-diagnostic errors are handled
            // by their own catches above.
            return Json(new { success = false, message = ex.Message });
        }
    }

    public async Task<IActionResult> GetTrialStatus()
    {
        // success in the response reflects whether the trial service is operational, not whether
        // this request worked.
        var trialInfo = await _trialService.GetTrialInfoAsync();
        var isOperational = _trialService.IsOperational();

        // The "O" round-trip format keeps the start time's full precision and UTC marker for the
        // client.
        return Json(new
        {
            success = isOperational,
            trialStart = trialInfo.TrialStartUtc.ToString("O"),
            trialDurationDays = trialInfo.TrialDays,
            trialElapsedDays = trialInfo.ElapsedDays,
            trialRemainingDays = trialInfo.RemainingDays,
            trialExpired = trialInfo.IsExpired,
            remoteKilled = trialInfo.RemoteKilled,
            remoteKillReason = trialInfo.RemoteKillReason,
            catalogIndexActive = _indexProvider.IsActive("Catalog"),
            hybridSearchEnabled = _hybridSettings.Enabled
        });
    }

    [HttpPost]
    [Permission("permission.hybridsearch.manage")]
    public async Task<IActionResult> UpdateIndex()
    {
        try
        {
            // Requests an "update" build of the Catalog index and waits for it to finish before
            // answering.
            await _indexingService.BuildIndexAsync("Catalog", null, "update");

            return Json(new
            {
                success = true,
                message = T("Plugins.QUALARA.HybridSearch.IndexUpdated").Value
            });
        }
        catch (Exception ex)
        {
            // The failure is logged with its exception and the raw message is returned to the
            // admin page.
            Logger.Error(ex, "[QUALARA.HybridSearch] UpdateIndex failed: {Message}", ex.Message);
            return Json(new
            {
                success = false,
                message = ex.Message
            });
        }
    }

}
