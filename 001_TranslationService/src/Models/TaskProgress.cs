/*
 * Tracks a running task's messages, flags, two progress numbers and error list. Clone gives a
 * snapshot with every other property copied and an error list of its own.
 */
using Smartstore;

namespace QUALARA.TranslationService.Models;

public class TaskProgress : ICloneable<TaskProgress>
{
    public TaskProgress()
    {
        Errors = new List<string>();
    }

    public string ProgressMessage { get; set; }
    public string Details { get; set; }

    public bool Started { get; set; }
    public bool Completed { get; set; }
    public bool Success { get; set; }
    public string RedirectUrl { get; set; }

    public IList<string> Errors { get; private set; }
    public bool HasErrors => Errors.Count > 0;

    public int ProgressStage { get; set; }
    public int ProgressOverall { get; set; }

    public TaskProgress Clone()
    {
        var clone = new TaskProgress
        {
            ProgressMessage = ProgressMessage,
            Details = Details,
            Started = Started,
            Completed = Completed,
            RedirectUrl = RedirectUrl,
            Success = Success,
            ProgressStage = ProgressStage,
            ProgressOverall = ProgressOverall
        };
        // Copies the error strings into the list the clone's constructor created, so errors added
        // later to either object stay separate.
        clone.Errors.AddRange(Errors);
        return clone;
    }

    object ICloneable.Clone()
        => this.Clone();
}
