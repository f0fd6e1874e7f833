// Stand-in for the client's scheduler (Utils.Chronic): runs registered servants on their
// schedule.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Utils.Chronic
{
    public enum ChronType
    {
        /// <summary>A single run at the first time.</summary>
        Once,

        /// <summary>A run at the first time, then every interval.</summary>
        Periodic
    }

    public enum ServantRestDelayStrategy
    {
        /// <summary>A run that falls due while the previous one still runs is skipped.</summary>
        IgnoreIfLate
    }

    public abstract class ChronServant
    {
        protected ChronServant(DateTime firstRunUtc, TimeSpan interval, ChronType type, ServantRestDelayStrategy strategy, string name)
        {
            FirstRunUtc = firstRunUtc;
            Interval = interval;
            Type = type;
            Name = name;
        }

        public DateTime FirstRunUtc { get; private set; }

        public TimeSpan Interval { get; private set; }

        public ChronType Type { get; private set; }

        public string Name { get; private set; }

        public abstract void Serve();
    }

    /// <summary>
    /// Runs each registered servant at its first time, then (a periodic one) every interval, one run
    /// at a time.
    /// </summary>
    public sealed class ChronMaster
    {
        private readonly Dictionary<ChronServant, Timer> timers = new Dictionary<ChronServant, Timer>();

        public void RegisterServant(ChronServant servant)
        {
            object running = new object();
            TimeSpan due = servant.FirstRunUtc - DateTime.UtcNow;
            Timer timer = new Timer(state =>
            {
                if (!Monitor.TryEnter(running))
                    return;
                try
                {
                    servant.Serve();
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(e, servant.Name);
                }
                finally
                {
                    Monitor.Exit(running);
                }
            }, null, due < TimeSpan.Zero ? TimeSpan.Zero : due, servant.Type == ChronType.Once ? Timeout.InfiniteTimeSpan : servant.Interval);
            lock (timers)
                timers.Add(servant, timer);
        }

        public void UnregisterServant(ChronServant servant)
        {
            Timer timer;
            lock (timers)
            {
                if (!timers.TryGetValue(servant, out timer))
                    return;
                timers.Remove(servant);
            }
            timer.Dispose();
        }

        public int ServantCount
        {
            get
            {
                lock (timers)
                    return timers.Count;
            }
        }
    }
}
