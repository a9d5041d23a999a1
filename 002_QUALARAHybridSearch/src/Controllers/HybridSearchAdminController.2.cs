using System.Threading.Tasks;
using QUALARA.HybridSearch.Configuration;
using QUALARA.HybridSearch.Extensions;
using QUALARA.HybridSearch.Services;
using QUALARA.HybridSearch.Services.Embedding;
using QUALARA.HybridSearch.Services.Qdrant;
using QUALARA.Licensing;
using QUALARA.Licensing.Models;
using QUALARA.Licensing.Storage;
using Lucene.Net.Util;
using Microsoft.AspNetCore.Mvc;
using Smartstore.ComponentModel;
using Smartstore.Core.Configuration;
using Smartstore.Core.Data;
using Smartstore.Core.Localization;
using Smartstore.Web.Controllers;
using Smartstore.Core.Common.Services;
using Smartstore.Core.Content.Media;
using QUALARA.HybridSearch.Models;

namespace QUALARA.HybridSearch.Controllers
{
    public partial class HybridSearchAdminController : AdminController
    {
        public async Task<IActionResult> Configure(HybridSearchSettings settings, int justSaved = 0)
        {
            var model = MiniMapper.Map<HybridSearchSettings, ConfigurationModel>(settings);

            ViewBag.HasBgeModel = HasBgeM3Model(settings);

            bool wasJustSaved = justSaved == 1 || TempData["HybridSearch_JustSaved"] != null;

            if (!wasJustSaved && string.IsNullOrWhiteSpace(settings.LicensePublicKeyOverride) &&
                string.IsNullOrWhiteSpace(Module.LicenseOptions.PublicKey))
            {
                if (await TryAutoFetchPublicKeyAsync(settings))
                    return RedirectToAction(nameof(Configure));
            }

            // Refresh the trial counters via the same heartbeat layer for consistency.
            TriggerHeartbeatResult hb;
            // Skip the heartbeat right after Save.
            if (wasJustSaved)
            {
                hb = new TriggerHeartbeatResult { Sent = false, Status = "skipped-post-save" };
                hb.StateAtCall = (await _licenseService.GetStatusAsync()).State;
            }
            else
            {
                hb = await _licenseService.TriggerHeartbeatAsync();
            }
            ViewBag.TrialInfo = await _trialService.GetTrialInfoAsync();
            // Surface the live license status + diagnostics so the admin can
            // tell why the embedded heartbeat/auto-activate didn't run.
            var licenseOptions = HttpContext.RequestServices.GetService(typeof(QualaraLicenseOptions)) as QualaraLicenseOptions;
            var store = HttpContext.RequestServices.GetService(typeof(QUALARA.Licensing.Storage.ILicenseStateStore))
                        as QUALARA.Licensing.Storage.ILicenseStateStore;
            var autoSuppressed = store is not null
                && await store.ReadAutoActivationSuppressedAsync();
            var status = await _licenseService.GetStatusAsync();
            ViewBag.LicenseStatusVm = new LicenseStatusVm
            {
                StateName = status.State.ToString(),
                IsLicensed = status.State == QUALARA.Licensing.LicenseState.Licensed,
                IsLicensedInGrace = status.State == QUALARA.Licensing.LicenseState.LicensedInGrace,
                IsLicensedExpired = status.State == QUALARA.Licensing.LicenseState.LicensedExpired,
                IsRemoteKilled = status.State == QUALARA.Licensing.LicenseState.RemoteKilled,
                IsTrialActive = status.State == QUALARA.Licensing.LicenseState.TrialActive,
                IsTrialExpired = status.State == QUALARA.Licensing.LicenseState.TrialExpired,
                DisplayLicenseKey = status.DisplayLicenseKey ?? string.Empty,
                ValidUntilUtc = status.ValidUntilUtc,
                GraceRemainingDays = status.GraceRemainingDays,
                TrialRemainingDays = status.TrialRemainingDays,
                TrialDays = status.TrialDays,
                RemoteKillReason = status.RemoteKillReason ?? string.Empty,
                LastServerPingUtc = status.LastServerPingUtc,
                HasPublicKey = !string.IsNullOrWhiteSpace(licenseOptions?.PublicKey),
                LicenseServerUrl = licenseOptions?.LicenseServerUrl ?? string.Empty,
                AutoActivationSuppressed = autoSuppressed,
                LastHeartbeat = new HeartbeatDiagnostics
                {
                    Sent = hb.Sent,
                    Status = hb.Status ?? string.Empty,
                    KillApplied = hb.KillApplied,
                    KillReason = hb.KillReason ?? string.Empty,
                    AutoActivated = hb.AutoActivated,
                    AutoActivationLicenseKey = hb.AutoActivationLicenseKey ?? string.Empty,
                    Error = hb.Error ?? string.Empty,
                    StateAtCall = hb.StateAtCall.ToString()
                }
            };

            return View(model);
        }

        [HttpPost]
        public async Task<IActionResult> Configure(
            ConfigurationModel model,
            HybridSearchSettings settings,
            [FromServices] ISettingFactory settingFactory,
            [FromServices] OnnxEmbeddingService embeddingService)
        {
            if (!ModelState.IsValid)
                return await Configure(settings);

            var priorQdrantKey = settings.QdrantApiKey;
            var priorRemoteKey = settings.RemoteEmbeddingApiKey;

            // Map the model first, then restore any previously stored API key
            // the admin left blank.
            MiniMapper.Map(model, settings);

            if (string.IsNullOrEmpty(model.QdrantApiKey))
                settings.QdrantApiKey = priorQdrantKey;
            if (string.IsNullOrEmpty(model.RemoteEmbeddingApiKey))
                settings.RemoteEmbeddingApiKey = priorRemoteKey;

            // Persist via the settings factory so the change reliably reaches the database
            await settingFactory.SaveSettingsAsync(settings);

            // Hot-reload the debug logging gate (no restart required)
            HybridSearchLoggingGate.Refresh(settings.EnableDebugLogging);

            // Hot-reload the embedding service so engine switch / model swap
            // takes effect without an app restart.
            embeddingService.Reload(settings);

            // Signal to the next page load that the settings were just saved
            TempData["HybridSearch_JustSaved"] = "1";

            NotifySuccess(T("Admin.Common.DataSuccessfullySaved"));
            return RedirectToAction(nameof(Configure), new { selectTab = 1 });
        }
    }
}
