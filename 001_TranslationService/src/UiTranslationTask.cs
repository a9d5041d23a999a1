using Smartstore.Scheduling;

namespace QUALARA.TranslationService
{
    /// <summary>
    /// Scheduled task: translates the UI string resources of the master language into the other languages.
    /// </summary>
    public class UiTranslationTask : ITask
    {
        private readonly ITranslationService _translationService;

        public UiTranslationTask(ITranslationService translationService)
        {
            _translationService = translationService;
        }

        /// <summary>
        /// The three flags go to ITranslationService unchanged, and the token is handed on so a
        /// cancelled task run stops the translation.
        /// </summary>
        public Task Run(TaskExecutionContext ctx, CancellationToken cancelToken = default)
            => _translationService.TranslateAsync(false, true, false, cancelToken);
    }
}
