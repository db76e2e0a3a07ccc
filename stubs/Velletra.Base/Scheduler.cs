// Stand-in for the Velletra.Base library (Velletra.Base.Scheduler): a scheduler its owner's game loop drives.
using System;
using System.Collections.Generic;

namespace Velletra.Base.Scheduler
{
    public interface IScheduledHandle
    {
    }

    public interface IScheduler
    {
        double CurrentTime { get; }

        IScheduledHandle InsertTask(double delaySeconds, Action task, string name = null);

        /// <summary>
        /// Runs the task at the current time, on the next update.
        /// </summary>
        void InsertTaskImmediate(Action task, string name = null);

        void RemoveTask(IScheduledHandle handle);
    }

    public class Scheduler : IScheduler
    {
        private class ScheduledTask : IScheduledHandle
        {
            public double Due;
            public long Order;
            public Action Task;
        }

        private readonly List<ScheduledTask> tasks = new List<ScheduledTask>();
        private long nextOrder;

        public double CurrentTime { get; private set; }

        public IScheduledHandle InsertTask(double delaySeconds, Action task, string name = null)
        {
            var t = new ScheduledTask { Due = CurrentTime + delaySeconds, Order = nextOrder++, Task = task };
            tasks.Add(t);
            return t;
        }

        public void InsertTaskImmediate(Action task, string name = null)
        {
            InsertTask(0, task, name);
        }

        public void RemoveTask(IScheduledHandle handle)
        {
            if (handle is ScheduledTask t)
                tasks.Remove(t);
        }

        /// <summary>
        /// Runs, in due-time order (ties in insertion order), every task due by CurrentTime +
        /// deltaSeconds, including those that running tasks insert within that window.
        /// </summary>
        public void Update(double deltaSeconds)
        {
            var end = CurrentTime + deltaSeconds;
            while (true)
            {
                ScheduledTask next = null;
                foreach (var t in tasks)
                {
                    if (t.Due <= end && (next == null || t.Due < next.Due || (t.Due == next.Due && t.Order < next.Order)))
                        next = t;
                }
                if (next == null)
                    break;
                tasks.Remove(next);
                CurrentTime = next.Due;
                next.Task();
            }
            CurrentTime = end;
        }
    }
}
