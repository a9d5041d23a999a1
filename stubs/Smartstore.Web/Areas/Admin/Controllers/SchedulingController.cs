// Stand-in for Smartstore's admin Scheduling pages: task list, edit, run now.
using Microsoft.AspNetCore.Mvc;
using Smartstore.Scheduling;
using Smartstore.Web.Infrastructure;

namespace Smartstore.Web.Areas.Admin.Controllers
{
    [Area("Admin")]
    public class SchedulingController(ITaskStore taskStore, TaskRunner runner) : Controller
    {
        public async Task<IActionResult> List() => View(await taskStore.GetAllTasksAsync(true));

        public async Task<IActionResult> Edit(int id)
        {
            var task = await taskStore.GetTaskByIdAsync(id);
            return task == null ? NotFound() : View(task);
        }

        [HttpPost]
        public async Task<IActionResult> Edit(int id, string name, string cronExpression, bool enabled)
        {
            var task = await taskStore.GetTaskByIdAsync(id);
            if (task == null) return NotFound();
            task.Name = name;
            task.CronExpression = cronExpression;
            task.Enabled = enabled;
            await taskStore.UpdateTaskAsync(task);
            return RedirectToAction(nameof(Edit), new { id });
        }

        [HttpPost]
        public async Task<IActionResult> RunJob(int id)
        {
            var task = await taskStore.GetTaskByIdAsync(id);
            if (task == null) return NotFound();
            // The request waits here until the task has finished, whereas Smartstore's "run now"
            // starts the task in the background and returns at once.
            await runner.RunAsync(task, HttpContext.RequestAborted);
            return RedirectToAction(nameof(Edit), new { id });
        }
    }
}
