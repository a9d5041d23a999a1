/*
 * Provides two admin JSON actions for vector search: one runs the embedding task by hand, the
 * other reports embedding and vector store state. Both read `_hybridSettings`, which comes from
 * the rest of the partial controller class.
 */
using System;
using System.Threading.Tasks;
using QUALARA.HybridSearch.Services.Embedding;
using QUALARA.HybridSearch.Services.Vector;
using QUALARA.HybridSearch.Tasks;
using Microsoft.AspNetCore.Mvc;
using Smartstore.Web.Controllers;

namespace QUALARA.HybridSearch.Controllers
{
    public partial class HybridSearchAdminController : AdminController
    {
        /// <summary>
        /// Fuehrt eine inkrementelle Vektor-Indizierung manuell aus.
        /// </summary>
        public async Task<IActionResult> InkrementelleVektorsuche([FromServices] VectorEmbeddingTask task)
        {
            try
            {
                // The task only runs when vector search is enabled; otherwise a failure message
                // asks the user to enable and save it first.
                if (!_hybridSettings.EnableVectorSearch)
                {
                    return Json(new { success = false, message = "Vektor-Suche ist nicht aktiviert. Bitte zuerst aktivieren und speichern." });
                }

                // Calls the task directly with a null first argument and a default second
                // argument, and waits until it finishes.
                await task.Run(null, default);

                return Json(new { success = true, message = "Vektor-Index wurde aktualisiert." });
            }
            catch (Exception ex)
            {
                // Any exception from the task is returned as a JSON failure with its message, so
                // the caller gets JSON in every case.
                return Json(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Gibt den aktuellen Vektor-Suche-Status zurueck.
        /// </summary>
        public async Task<IActionResult> VektorStatus([FromServices] IEmbeddingService embeddingService, [FromServices] IVectorStore vectorStore)
        {
            // These defaults, 0 points and no collection, are reported if the store check throws
            // or reports unavailable.
            long pointCount = 0;
            bool collectionExists = false;
            try
            {
                collectionExists = await vectorStore.IsAvailableAsync();
                if (collectionExists)
                {
                    // The point count is only queried once the store reports itself available.
                    pointCount = await vectorStore.GetPointCountAsync();
                }
            }
            catch
            {
                // Vektor-Store nicht verfuegbar
            }

            string activeProvider = null;
            // Only the ONNX implementation exposes `ActiveProvider`; for any other service, or if
            // reading it throws, `activeProvider` stays null.
            if (embeddingService is OnnxEmbeddingService onnxSvc)
            {
                try
                {
                    activeProvider = onnxSvc.ActiveProvider;
                }
                catch
                {
                }
            }

            // The response puts live service values next to the configured settings, so a
            // configured provider can be compared with the active one.
            return Json(new
            {
                providerName = embeddingService.ProviderName,
                activeProvider,
                isAvailable = embeddingService.IsAvailable,
                embeddingDimension = embeddingService.EmbeddingDimension,
                vectorSearchEnabled = _hybridSettings.EnableVectorSearch,
                configuredProvider = _hybridSettings.EmbeddingProvider,
                onnxExecutionProvider = _hybridSettings.OnnxExecutionProvider,
                vectorProviderName = vectorStore.ProviderName,
                vectorCollectionExists = collectionExists,
                vectorPointCount = pointCount
            });
        }
    }
}
