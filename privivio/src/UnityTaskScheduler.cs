using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Queues the tasks given to it and runs them when ExecutePendingTasks is called, which
/// NextFrameHelper does on the main thread every frame.
/// </summary>
public class UnityTaskScheduler : TaskScheduler
{
    private readonly Queue<Task> tasks = new Queue<Task>();

    protected override void QueueTask(Task task)
    {
        lock (tasks) tasks.Enqueue(task);
    }

    // Tasks run only from ExecutePendingTasks, never inline on the caller's thread.
    protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => false;

    protected override IEnumerable<Task> GetScheduledTasks()
    {
        lock (tasks) return tasks.ToArray();
    }

    /// <summary>
    /// Runs the tasks queued so far; tasks they queue wait for the next call.
    /// </summary>
    public void ExecutePendingTasks()
    {
        Task[] pending;
        lock (tasks)
        {
            pending = tasks.ToArray();
            tasks.Clear();
        }

        foreach (var task in pending) TryExecuteTask(task);
    }
}

public static class AsyncTools
{
    public static TaskScheduler MainThreadScheduler { get; } = new UnityTaskScheduler();
}
