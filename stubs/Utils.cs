// Stand-in for the client's own utility assembly (Utils): tracing to System.Diagnostics.Trace,
// equality helpers, a thread-safe event and the Windows version check.
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace Utils
{
    /// <summary>The user whose profile the client runs for.</summary>
    public interface ILoggedUserContext
    {
        string UserName { get; }
    }

    public sealed class LoggedUserContext : ILoggedUserContext
    {
        public LoggedUserContext(string userName)
        {
            UserName = userName;
        }

        public string UserName { get; private set; }
    }

    public static class Logger
    {
        public static SmartTraceSource GetTraceSource(string name, ILoggedUserContext user)
        {
            return new SmartTraceSource(user == null ? name : name + "/" + user.UserName);
        }

        public static void WriteText(ILoggedUserContext user, string format, params object[] args)
        {
            Trace.WriteLine(string.Format(format, args), user == null ? null : user.UserName);
        }
    }

    /// <summary>A named trace source; contexts group the lines of one operation.</summary>
    public sealed class SmartTraceSource
    {
        private readonly string name;

        public SmartTraceSource(string name)
        {
            this.name = name;
        }

        public SmartTraceHandle CreateTraceContext(object owner, Guid contextId, string operation, string format, params object[] args)
        {
            return new SmartTraceHandle(this, contextId, (owner is Type ? ((Type)owner).Name : owner.GetType().Name) + "." + operation);
        }

        public void TraceEvent(TraceEventType type, string format, params object[] args)
        {
            Trace.WriteLine(type + ": " + (args.Length == 0 ? format : string.Format(format, args)), name);
        }

        public void TraceInformation(string format, params object[] args)
        {
            TraceEvent(TraceEventType.Information, format, args);
        }

        public void TraceVerbose(string format, params object[] args)
        {
            TraceEvent(TraceEventType.Verbose, format, args);
        }

        public void TraceException(Exception exception)
        {
            TraceEvent(TraceEventType.Error, "{0}", exception);
        }

        public void Flush()
        {
            Trace.Flush();
        }
    }

    public sealed class SmartTraceHandle : IDisposable
    {
        private readonly SmartTraceSource source;
        private readonly string operation;

        public SmartTraceHandle(SmartTraceSource source, Guid contextId, string operation)
        {
            this.source = source;
            this.operation = operation;
            ContextId = contextId;
        }

        public Guid ContextId { get; private set; }

        public void StartContext()
        {
            TraceVerbose("start");
        }

        public void StopContext()
        {
            TraceVerbose("stop");
        }

        public void TraceEvent(TraceEventType type, string format, params object[] args)
        {
            source.TraceEvent(type, "[" + ContextId + "] " + operation + ": " + (args.Length == 0 ? format : string.Format(format, args)));
        }

        public void TraceInformation(string format, params object[] args)
        {
            TraceEvent(TraceEventType.Information, format, args);
        }

        public void TraceVerbose(string format, params object[] args)
        {
            TraceEvent(TraceEventType.Verbose, format, args);
        }

        public void TraceException(Exception exception)
        {
            TraceEvent(TraceEventType.Error, "{0}", exception);
        }

        public void Dispose()
        {
        }
    }

    public static class EqualityHelper<T> where T : class
    {
        public delegate bool EqualityHelperComparer<TItem>(TItem self, TItem other);

        /// <summary>
        /// Same reference, or both of type T and the comparer says so.
        /// </summary>
        public static bool Equals(T self, object other, EqualityHelperComparer<T> comparer)
        {
            if (ReferenceEquals(self, other))
                return true;
            T typed = other as T;
            return typed != null && comparer(self, typed);
        }

        public static int GetHashCode(object value)
        {
            return value == null ? 0 : value.GetHashCode();
        }
    }

    /// <summary>An event whose handlers are added, removed and raised under one lock.</summary>
    public sealed class ThreadSafeEventWrapper<T> where T : EventArgs
    {
        private readonly object syncRoot = new object();
        private EventHandler<T> handlers;

        public void AddHandler(EventHandler<T> handler)
        {
            lock (syncRoot)
                handlers += handler;
        }

        public void RemoveHandler(EventHandler<T> handler)
        {
            lock (syncRoot)
                handlers -= handler;
        }

        public void Raise(object sender, T args)
        {
            EventHandler<T> current;
            lock (syncRoot)
                current = handlers;
            if (current != null)
                current(sender, args);
        }
    }

    public static class WindowsVersioning
    {
        public static bool IsSystemHigherThanWindowsXP()
        {
            Version version = Environment.OSVersion.Version;
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && (version.Major > 5 || (version.Major == 5 && version.Minor > 1));
        }
    }
}
