using Smartstore.Scheduling;

namespace QUALARA.TranslationService
{
    /// <summary>
    /// Scheduled task: translates the localized content of the master language into the other languages.
    /// </summary>
    public class ContentTranslationTask : ITask
    {
        private readonly ITranslationService _translationService;

        public ContentTranslationTask(ITranslationService translationService)
        {
            _translationService = translationService;
        }

        /// <summary>
        /// Translates program data only. update and translateUI are false, and the key group and
        /// entity filters stay at their null defaults.
        /// </summary>
        public Task Run(TaskExecutionContext ctx, CancellationToken cancelToken = default)
            => _translationService.TranslateAsync(false, false, true, cancelToken);
    }
}
