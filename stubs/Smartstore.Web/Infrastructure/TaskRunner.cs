// Stand-in for Smartstore's task scheduler: runs a stored task now, in its own scope, and records the outcome.
using Smartstore.Scheduling;

namespace Smartstore.Web.Infrastructure
{
    public class TaskRunner(IServiceProvider services, ITaskStore taskStore)
    {
        public async Task<bool> RunAsync(TaskDescriptor task, CancellationToken cancelToken = default)
        {
            task.LastStartUtc = DateTime.UtcNow;
            task.LastError = null;
            try
            {
                var type = Type.GetType(task.Type, throwOnError: true);
                await using var scope = services.CreateAsyncScope();
                scope.ServiceProvider.GetRequiredService<ShopHost.ModuleContext>().SystemName = scope.ServiceProvider.GetRequiredService<ShopHost>().ModuleOf(type);
                var instance = (ITask)scope.ServiceProvider.GetRequiredService(type);
                await instance.Run(new TaskExecutionContext(taskStore, task, scope.ServiceProvider), cancelToken);
                task.LastSuccess = true;
            }
            catch (Exception ex)
            {
                task.LastSuccess = false;
                task.LastError = ex.Message;
            }
            task.LastEndUtc = DateTime.UtcNow;
            await taskStore.UpdateTaskAsync(task);
            return task.LastSuccess == true;
        }
    }
}
