using System.Reactive.Concurrency;

namespace DraftingService.Services {
    /// <summary>
    /// Hands out Rx's static schedulers unchanged; Immediate runs work inline, and CurrentThread
    /// queues it on the calling thread.
    /// </summary>
    public class SchedulerProvider : ISchedulerProvider {
        public IScheduler Default => Scheduler.Default;
        public IScheduler Immediate => Scheduler.Immediate;
        public IScheduler CurrentThread => Scheduler.CurrentThread;
    }
}
