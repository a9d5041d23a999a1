/*
 * Contract for the translation workflow: running a translation pass over UI resources and program
 * data, optionally narrowed by locale key group or entity id, reading and seeding localized
 * properties, translating one entity, reporting task progress and live usage, and setting SEO URL
 * tags.
 */
using Smartstore.Core.Localization;
using QUALARA.TranslationService.Service;
using QUALARA.TranslationService.Models;

namespace QUALARA.TranslationService
{
    public interface ITranslationService
    {
        Task<bool> TranslateAsync(bool update, bool translateUI, bool translateProgramData, CancellationToken cancellationToken,
            string localeKeyGroup = null, int? entityId = null);

        IList<LocalizedProperty> GetLocalizedProperties(int languageId);

        TranslationServiceApiClient.Models.ServiceUsage GetUsageLive();

        TaskProgress GetTaskProgress();
        Task SetDefaultResourcesAsync(int defaultLanguageId, List<LocalizedProperty> list);
        Task<bool> SetSeoUrlTagsAsync();
        Task<bool> TranslateSingleEntity(int entityId, string localeKeyGroup, bool includeOptions = false);
    }
}
