/*
 * Supplies Rx schedulers by role: default, immediate and current-thread.
 */
using System.Reactive.Concurrency;

namespace DraftingService.Services {
    public interface ISchedulerProvider {
        IScheduler Default { get; }
        IScheduler Immediate { get; }
        IScheduler CurrentThread { get; }
    }
}
