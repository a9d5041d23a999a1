/*
 * Admin endpoints for the hybrid search plugin. Two GET actions look up a scheduled task
 * descriptor by its type name and redirect either to its edit page or to the task list. Three POST
 * actions delete the catalog index, empty the output caches or drop the vector collection, and
 * report the outcome as JSON, and one action returns the embedding task's progress. The largest
 * action finds the ONNX model through FindOnnxModelPath, then benchmarks it on each DirectML
 * device id and on the CPU, labelling the results with data from the DXGI and DXCore adapter
 * enumerators.
 */
using Autofac;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using QUALARA.HybridSearch.Filters;
using QUALARA.HybridSearch.Services;
using QUALARA.HybridSearch.Services.Embedding;
using QUALARA.HybridSearch.Services.Vector;
using QUALARA.HybridSearch.Tasks;
using Smartstore;
using Smartstore.Core.Configuration;
using Smartstore.Core.Data;
using Smartstore.Core.Search.Indexing;
using Smartstore.Core.Security;
using Smartstore.Engine;
using Smartstore.Scheduling;
using Smartstore.Web.Controllers;
using System.Diagnostics;
using System.Text.Json;

namespace QUALARA.HybridSearch.Controllers
{
    public partial class HybridSearchAdminController : AdminController
    {
        /// <summary>
        /// Opens the scheduled task edit page for the Hybrid Search indexing task.
        /// If the task does not exist yet, redirects to the task list.
        /// </summary>
        [HttpGet]
        [Permission("configuration.setting.read")]
        public async Task<IActionResult> OpenScheduledTask()
        {
            // Matches on a prefix of the stored type name, so a longer, assembly-qualified name
            // that begins with this type name still matches. No tracking is needed because only
            // the Id is read, and if several descriptors match, FirstOrDefaultAsync picks one
            // without any defined order.
            var task = await _db.TaskDescriptors
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Type.StartsWith("QUALARA.HybridSearch.Tasks.IndexingTask"));

            if (task != null)
            {
                // The area route value sends the redirect to the Scheduling controller in the
                // Admin area, passing the descriptor id as the record to edit.
                return RedirectToAction("Edit", "Scheduling", new { id = task.Id, area = "Admin" });
            }

            // Reached when no descriptor matches, for example before the task has been registered,
            // so the admin lands on the full task list instead of an error page.
            return RedirectToAction("List", "Scheduling", new { area = "Admin" });
        }

        /// <summary>
        /// Deletes the search index named "Catalog" through the indexing service and answers with
        /// success and a localized message; any exception is caught and returned as success false
        /// with its message, so failures reach the client as JSON instead of as an error response.
        /// </summary>
        [HttpPost]
        [Permission("configuration.setting.update")]
        public async Task<IActionResult> DeleteIndex()
        {
            try
            {
                await _indexingService.DeleteIndexAsync("Catalog");
                return Json(new { success = true, message = T("Plugins.QUALARA.HybridSearch.IndexDeleted").Value });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Manually clears all Output Cache entries and the route cache.
        /// </summary>
        [HttpPost]
        [Permission("configuration.setting.update")]
        public async Task<IActionResult> ClearOutputCache([FromServices] QUALARA.HybridSearch.Services.OutputCache.MemoryOutputCacheProvider cacheProvider)
        {
            try
            {
                // Stored responses are removed through the provider first and the static route
                // cache of OutputCacheFilter second; if RemoveAllAsync throws, the route cache is
                // left as it was and the exception message is returned.
                await cacheProvider.RemoveAllAsync();
                OutputCacheFilter.ResetRouteCache();
                return Json(new { success = true, message = "Output Cache geleert." });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = ex.Message });
            }
        }

        /// <summary>Deletes the vector collection.</summary>
        [HttpPost]
        [Permission("configuration.setting.update")]
        public async Task<IActionResult> DeleteVectorCollection([FromServices] IVectorStore vectorStore)
        {
            try
            {
                // Drops the whole collection of the vector store resolved for this request; the
                // catch turns any store error into a JSON failure with the exception message.
                await vectorStore.DeleteCollectionAsync();
                return Json(new { success = true, message = "Vektor-Collection geloescht." });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Enumerates every DXGI and DXCore adapter the system exposes, then runs the same ONNX
        /// inference benchmark against each DirectML device id plus a CPU baseline. Results are
        /// rated by average run time (&lt; 25 ms excellent, &lt; 50 ms good); failures are listed
        /// with their error.
        /// </summary>
        [HttpGet]
        [Permission("configuration.setting.read")]
        public IActionResult ListDirectMlDevices()
        {
            // Receives one entry per probed DirectML device id plus one CPU baseline entry; the
            // entries are anonymous objects of different shapes, so the JSON fields differ between
            // successful, failed and baseline entries.
            var devices = new List<object>();
            // Keyed by adapter index so that a DirectML device id can be looked up under the same
            // number; ToDictionary throws if two adapters report the same index.
            var dxgiAdapters = DxgiAdapterEnumerator.EnumerateAdapters().ToDictionary(a => a.Index);
            var coreEnumeration = DxCoreAdapterEnumerator.EnumerateAdapters();
            // Flattens each DXCore adapter into JSON-friendly values: vendor and device ids become
            // four-digit upper-case hex strings (a value of 255 becomes 0x00FF) and the instance
            // LUID is also rendered as hex.
            var dxcoreAdapters = coreEnumeration.Adapters.Select(a => new
            {
                description = a.Description,
                vendor = a.Vendor,
                vendorId = $"0x{a.VendorId:X4}",
                deviceId = $"0x{a.DeviceId:X4}",
                type = a.DeviceType,
                hardware = a.IsHardware,
                integrated = a.IsIntegrated,
                detachable = a.IsDetachable,
                memory = a.MemoryFormatted,
                attributes = a.MatchedAttributes,
                luid = a.InstanceLuid.ToString("X"),
            }).ToList();

            // Without a model file there is nothing to benchmark, so the action returns early with
            // success false and the still-empty device list.
            var modelPath = FindOnnxModelPath();

            if (modelPath == null)
            {
                return Json(new
                {
                    success = false,
                    error = "ONNX-Modell nicht gefunden. Gesucht in: Modules/QUALARA.HybridSearch/App_Data/Models/bge-m3-onnx/ und App_Data/Models/bge-m3-onnx/",
                    onnxDevices = devices
                });
            }

            // Trigger ORT native binary loading.
            try { Microsoft.ML.OnnxRuntime.OrtEnv.Instance(); }
            catch (Exception ex)
            {
                // OrtEnv's initialization is captured as InnerException — that's where the actual
                // DllNotFound / BadImageFormat / Access-Violation lives. Surfacing it makes setup
                // failures (missing VC++ redist, wrong-architecture DLL, etc.) actually diagnosable.
                var inner = ex.InnerException?.Message ?? ex.Message;
                // Returns before any device is probed; the DXCore adapter list and its diagnostics
                // are still included, so the admin can inspect the adapters even when the runtime
                // cannot be loaded.
                return Json(new
                {
                    success = false,
                    error = $"ONNX Runtime konnte nicht geladen werden: {inner}. Nativer runtimes/-Ordner fehlt vermutlich im Modul-Deployment, oder Visual C++ Redistributable 2019+ ist nicht installiert.",
                    onnxDevices = devices,
                    dxcoreAdapters,
                    diagnostics = coreEnumeration.Diagnostics
                });
            }

            // Enumerate every adapter the DXGI runtime sees by trying DirectML-creation with each
            // device_id until we exhaust the list. Stops when no adapter exists at an index, or at
            // the first failure with index > 0.
            for (int deviceId = 0; deviceId < 8; deviceId++)
            {
                try
                {
                    // The DirectML execution provider in ONNX Runtime needs memory pattern
                    // disabled and sequential execution, and logging is limited to errors so
                    // failed probes do not flood the log.
                    using var sessionOptions = new Microsoft.ML.OnnxRuntime.SessionOptions
                    {
                        GraphOptimizationLevel = Microsoft.ML.OnnxRuntime.GraphOptimizationLevel.ORT_ENABLE_ALL,
                        ExecutionMode = Microsoft.ML.OnnxRuntime.ExecutionMode.ORT_SEQUENTIAL,
                        EnableMemoryPattern = false,
                        LogSeverityLevel = Microsoft.ML.OnnxRuntime.OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR
                    };
                    // device_id selects the adapter DirectML binds to; an id with no adapter makes
                    // this call or the session creation below throw, and the catch then records a
                    // not-found or error entry.
                    sessionOptions.AppendExecutionProvider("DML", new Dictionary<string, string>
                    {
                        ["device_id"] = deviceId.ToString()
                    });

                    // This stopwatch covers only model loading and session creation, reported as
                    // sessionInitMs, and is kept separate from the run timings.
                    var sw = Stopwatch.StartNew();
                    using var session = new Microsoft.ML.OnnxRuntime.InferenceSession(modelPath, sessionOptions);
                    sw.Stop();

                    // A fixed seven-token input with shape [1, 7]; the attention mask has a 1 for
                    // every token, so no position is masked out.
                    var inputIds = new long[] { 0, 100, 200, 300, 400, 500, 2 };
                    var attentionMask = inputIds.Select(_ => 1L).ToArray();
                    var inputTensor = new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<long>(inputIds, new[] { 1, inputIds.Length });
                    var maskTensor = new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<long>(attentionMask, new[] { 1, attentionMask.Length });

                    var inputs = new List<Microsoft.ML.OnnxRuntime.NamedOnnxValue>
                    {
                        Microsoft.ML.OnnxRuntime.NamedOnnxValue.CreateFromTensor("input_ids", inputTensor),
                        Microsoft.ML.OnnxRuntime.NamedOnnxValue.CreateFromTensor("attention_mask", maskTensor)
                    };

                    // Warmup run — discarded.
                    using (session.Run(inputs)) { /* discard results */ }

                    // Three timed runs.
                    var times = new long[3];
                    // Every timed run reuses the same input list and disposes its results right
                    // away, so only inference time is measured.
                    for (int run = 0; run < 3; run++)
                    {
                        var sw2 = Stopwatch.StartNew();
                        using var results = session.Run(inputs);
                        sw2.Stop();
                        // ElapsedMilliseconds truncates to whole milliseconds, so a very fast run
                        // can record 0.
                        times[run] = sw2.ElapsedMilliseconds;
                    }

                    // The cast truncates the mean: runs of 20, 22 and 25 ms average 22.33 and are
                    // reported as 22, which is below 25 and rates EXCELLENT; an average of 49
                    // rates GOOD and 50 or more rates POOR.
                    var avgTime = (long)times.Average();

                    // Labels come from the DXGI adapter with the same index as the DirectML device
                    // id; when no adapter has that index, the name, type and vendor fall back to
                    // placeholders.
                    dxgiAdapters.TryGetValue(deviceId, out var dxgi);
                    var adapterName = dxgi?.Description ?? "(unknown)";
                    var deviceType = dxgi?.DeviceType ?? "Unknown";
                    var vendor = dxgi?.Vendor ?? "?";

                    devices.Add(new
                    {
                        deviceId,
                        success = true,
                        adapterName,
                        deviceType,
                        vendor,
                        memory = dxgi?.MemoryFormatted ?? "?",
                        isSoftware = dxgi?.IsSoftware ?? false,
                        sessionInitMs = sw.ElapsedMilliseconds,
                        avgRunMs = avgTime,
                        runMs = times,
                        recommendation = avgTime < 25
                            ? "EXCELLENT (Hardware acceleration active)"
                            : avgTime < 50 ? "GOOD (Some acceleration)" : "POOR (Likely silent CPU fallback)"
                    });
                }
                catch (Exception ex)
                {
                    // Messages are matched against a few known not-found markers,
                    // case-insensitively, to tell the end of the adapter range apart from a real
                    // failure on an existing adapter.
                    var msg = ex.Message ?? "(no message)";
                    // Common "no adapter at this index" markers across DXGI / DXCore / ORT versions.
                    var notFound = msg.Contains("C0262002", StringComparison.OrdinalIgnoreCase)
                        || msg.Contains("Adapter not found", StringComparison.OrdinalIgnoreCase)
                        || msg.Contains("DXGI_ERROR_NOT_FOUND", StringComparison.OrdinalIgnoreCase);
                    dxgiAdapters.TryGetValue(deviceId, out var dxgi);
                    // Failed probes are still listed, with the short error for display, rawError
                    // capped at 1500 characters for diagnosis, and the exception type name.
                    devices.Add(new
                    {
                        deviceId,
                        success = false,
                        notFound,
                        adapterName = dxgi?.Description,
                        deviceType = dxgi?.DeviceType,
                        vendor = dxgi?.Vendor,
                        // Cap reported error length so client-side UI isn't bloated, but keep
                        // enough context that the admin sees what actually went wrong (DXGI
                        // adapter lookup, D3D12 device creation, ORT-side options, etc.).
                        error = notFound ? "Kein Geraet an dieser ID (Probing-Ende)" : msg.Length > 100 ? msg.Substring(0, 100) + "..." : msg,
                        rawError = msg.Length > 1500 ? msg.Substring(0, 1500) : msg,
                        exceptionType = ex.GetType().FullName
                    });
                    // Probing stops at the first id reported as missing, while any other error
                    // stops it only above id 0. Example: id 0 fails with a driver error, id 1
                    // succeeds, id 2 reports not found, which gives three entries before the loop
                    // ends; at most ids 0 to 7 are tried.
                    if (notFound)
                        break; // ran out of adapters
                    if (deviceId > 0)
                        break; // assume contiguous probe index range
                }
            }

            // Always run CPU baseline
            try
            {
                // No execution provider is appended, so ONNX Runtime runs on its default CPU
                // provider; memory pattern and execution mode keep their defaults here.
                using var sessionOptions = new Microsoft.ML.OnnxRuntime.SessionOptions
                {
                    GraphOptimizationLevel = Microsoft.ML.OnnxRuntime.GraphOptimizationLevel.ORT_ENABLE_ALL,
                    LogSeverityLevel = Microsoft.ML.OnnxRuntime.OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR
                };
                using var session = new Microsoft.ML.OnnxRuntime.InferenceSession(modelPath, sessionOptions);

                // Same 7-token input the GPU benchmark uses so the comparison is fair.
                var inputIds = new long[] { 0, 100, 200, 300, 400, 500, 2 };
                var attentionMask = inputIds.Select(_ => 1L).ToArray();
                var inputTensor = new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<long>(inputIds, new[] { 1, inputIds.Length });
                var maskTensor = new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<long>(attentionMask, new[] { 1, attentionMask.Length });
                var inputs = new List<Microsoft.ML.OnnxRuntime.NamedOnnxValue>
                {
                    Microsoft.ML.OnnxRuntime.NamedOnnxValue.CreateFromTensor("input_ids", inputTensor),
                    Microsoft.ML.OnnxRuntime.NamedOnnxValue.CreateFromTensor("attention_mask", maskTensor)
                };
                // token_type_ids is added as an all-zero tensor of the same [1, 7] shape only when
                // the model declares such an input, so models with and without it both accept the
                // feed.
                if (session.InputMetadata.ContainsKey("token_type_ids"))
                    inputs.Add(Microsoft.ML.OnnxRuntime.NamedOnnxValue.CreateFromTensor("token_type_ids",
                        new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<long>(new long[inputIds.Length], new[] { 1, inputIds.Length })));

                // The warmup run keeps one-time setup costs out of the three timed runs, as in the
                // DirectML benchmark.
                using (session.Run(inputs)) { /* discard warmup */ }

                var times = new long[3];
                for (int run = 0; run < 3; run++)
                {
                    var sw = Stopwatch.StartNew();
                    using var results = session.Run(inputs);
                    sw.Stop();
                    times[run] = sw.ElapsedMilliseconds;
                }

                // deviceId -1 marks the CPU entry, which gets no rating thresholds and is labelled
                // BASELINE for comparison with the DirectML averages.
                devices.Add(new
                {
                    deviceId = -1,
                    adapterName = "CPU (baseline)",
                    success = true,
                    vendor = 0,
                    avgRunMs = (long)times.Average(),
                    runMs = times,
                    recommendation = "BASELINE"
                });
            }
            catch (Exception ex)
            {
                // A CPU failure becomes its own entry instead of failing the action, so the
                // DirectML results gathered above are still returned.
                devices.Add(new
                {
                    deviceId = -1,
                    adapterName = "CPU (baseline)",
                    success = false,
                    error = ex.Message
                });
            }

            // success is true once the model was found and the runtime loaded, even if every
            // device entry failed; the outcome for each device is in that entry's own success
            // field.
            return Json(new { success = true, onnxDevices = devices, dxcoreAdapters, diagnostics = coreEnumeration.Diagnostics });
        }

        /// <summary>
        /// Returns the current progress of the vector embedding task.
        /// </summary>
        [HttpGet]
        [Permission("configuration.setting.read")]
        public IActionResult VectorEmbeddingProgress()
        {
            // Progress comes from a static method on VectorEmbeddingTask, so no task instance or
            // database query is needed; the three tuple values are passed through unchanged.
            var (percent, message, isRunning) = VectorEmbeddingTask.GetProgress();
            return Json(new { percent, message, isRunning });
        }

        /// <summary>
        /// Opens the scheduled task edit page for the vector embedding task.
        /// If the task does not exist yet, redirects to the task list.
        /// </summary>
        [HttpGet]
        [Permission("configuration.setting.read")]
        public async Task<IActionResult> OpenVectorScheduledTask()
        {
            // Unlike OpenScheduledTask, this matches by substring: the type name must contain both
            // the task class name and the plugin namespace, in any position.
            var task = await _db.TaskDescriptors
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Type.Contains("VectorEmbeddingTask") && x.Type.Contains("QUALARA.HybridSearch"));

            if (task != null)
            {
                return RedirectToAction("Edit", "Scheduling", new { id = task.Id, area = "Admin" });
            }

            return RedirectToAction("List", "Scheduling", new { area = "Admin" });
        }

        /// <summary>
        /// Locates the bge-m3 ONNX model file. Sources, in priority order:
        ///   1. The configured <see cref="HybridSearchSettings.OnnxModelPath"/> (absolute or content-root-relative).
        ///   2. ContentRoot/Modules/QUALARA.HybridSearch/App_Data/Models/bge-m3-onnx
        ///   3. ContentRoot/App_Data/Models/bge-m3-onnx
        /// Returns the path of the first known model file name that exists, or null if no model is present.
        /// </summary>
        private string? FindOnnxModelPath()
        {
            // Relative paths are resolved against the application's content root, which is also
            // the base for both default model directories.
            var contentRoot = HttpContext.RequestServices.GetRequiredService<IApplicationContext>().ContentRoot.Root;
            // Within each directory the names are tried in this order, so a directory holding both
            // model.onnx and bge-m3.onnx yields model.onnx.
            string[] modelFilenamePatterns = ["bge_m3_model.onnx", "model.onnx", "model_optimized.onnx", "bge-m3.onnx"];
            var candidateDirs = new List<string>();

            // 1. Admin-configured override (highest priority — explicit beats implicit).
            var configuredPath = _hybridSettings.OnnxModelPath;
            // A blank setting skips the override entirely and the search starts with the default
            // directories.
            if (!string.IsNullOrWhiteSpace(configuredPath))
            {
                // A path that exists as given is used directly, otherwise it is retried relative
                // to the content root; if the setting names a file instead of a directory, both
                // checks fail and it is ignored.
                if (System.IO.Directory.Exists(configuredPath))
                    candidateDirs.Add(configuredPath);
                else
                {
                    var relative = System.IO.Path.Combine(contentRoot, configuredPath);
                    if (System.IO.Directory.Exists(relative))
                        candidateDirs.Add(relative);
                }
            }

            // 2. Default install location: ContentRoot/Modules/QUALARA.HybridSearch/App_Data/Models/bge-m3-onnx
            candidateDirs.Add(System.IO.Path.Combine(contentRoot, "Modules", "QUALARA.HybridSearch", "App_Data", "Models", "bge-m3-onnx"));

            // 3. Fallback location: ContentRoot/App_Data/Models/bge-m3-onnx
            candidateDirs.Add(System.IO.Path.Combine(contentRoot, "App_Data", "Models", "bge-m3-onnx"));

            // Directories are searched in priority order and file names within each, and the first
            // existing file wins; a configured directory holding any known name therefore shadows
            // the defaults, while one without falls through to them.
            foreach (var dir in candidateDirs)
            {
                foreach (var filename in modelFilenamePatterns)
                {
                    var path = System.IO.Path.Combine(dir, filename);
                    if (System.IO.File.Exists(path))
                        return path;
                }
            }
            // A null result sends ListDirectMlDevices down its model-not-found response, which
            // lists the two default directories searched.
            return null;
        }
    }
}
