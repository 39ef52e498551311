// Stand-in for the engine's Unity.Jobs package, written for this project from its callers;
// it is not the real library. Jobs run at once on the calling thread, in the order scheduled.
namespace Unity.Jobs
{
    public interface IJob
    {
        void Execute();
    }

    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    // Every job has already run by the time its handle exists, so a handle is always complete.
    public struct JobHandle
    {
        public void Complete()
        {
        }

        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1)
        {
            return default;
        }
    }

    // The job is taken by value, as in the engine: only writes through containers or pointers
    // reach the caller.
    public static class IJobExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob
        {
            dependsOn.Complete();
            jobData.Execute();
            return default;
        }

        public static void Run<T>(this T jobData) where T : struct, IJob
        {
            jobData.Execute();
        }
    }

    public static class IJobParallelForExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default)
            where T : struct, IJobParallelFor
        {
            dependsOn.Complete();
            for (var i = 0; i < arrayLength; i++) jobData.Execute(i);
            return default;
        }

        public static void Run<T>(this T jobData, int arrayLength) where T : struct, IJobParallelFor
        {
            for (var i = 0; i < arrayLength; i++) jobData.Execute(i);
        }
    }
}
