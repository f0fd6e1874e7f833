// Stand-in for the client's core declarations of background synchronization
// (IBardCoreStructure.HighLevelLogic.*, Configuration, Crypt): the tree contract, the kinds of
// roots and modes, the GUI context and the profile configuration.
using System;
using System.Collections.Generic;
using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.HighLevelLogic.GUI;

namespace IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement
{
    /// <summary>What a tree node asks to be done with its path; the old tree format reads 0/1.</summary>
    public enum QuickTreeAction
    {
        NoAction = 0,
        Update = 1,
        Recovery,
        Push,
        Delete,
        Remove,
        IndirectCancellationRoot,
        IndirectOpening,
        UploadRecovery,
        CommitConflict
    }

    [Flags]
    public enum SynchronizationType
    {
        Archive = 1,
        TwoWay = 2,
        WorkingCopy = 4,
        Continuous = 8,
        OneTime = 16,
        LocalToLocal = 32
    }

    public enum SyncNowMode
    {
        Normal,
        AlwaysTakeVersion,
        SkipArchivesProcessing,
        HighPriority,
        LowPriority
    }

    public delegate bool BreakableQuickTreeSearchAction(IQuickFSTree node);

    public delegate bool BreakableDoubleQuickTreeSearchAction(IQuickFSTree node, IQuickFSTree other);

    /// <summary>A tree of path segments, each node marked with an action.</summary>
    public interface IQuickFSTree
    {
        string Name { get; }

        QuickTreeAction QuickAction { get; set; }

        object Extra { get; set; }

        int IncludedAmount { get; }

        bool HasAtLeast(int amount);

        void PlainSearch(BreakableQuickTreeSearchAction action);

        void BreadthFirstSearch(BreakableQuickTreeSearchAction action);

        void BreadthFirstSearch(IQuickFSTree other, BreakableDoubleQuickTreeSearchAction action);

        IQuickFSTree Find(IBardPath path);

        IQuickFSTree GetChild(string name);

        IQuickFSTree AddChild(string name, QuickTreeAction action, object extra = null);

        void AddUnrootedPath(string path, QuickTreeAction action, object extra = null);

        void AddRootedPath(IBardLocalPath path, QuickTreeAction action, object extra = null);

        string GetFullPath(string root = null);

        string GetStringDescription();
    }

    public interface ISynchronizationManager
    {
        bool TryRecover(ICrashRecoveryInfo info, ICrashRecoveryInfoHandle handle);
    }

    /// <summary>A recovery record of background synchronization.</summary>
    public interface ISynchronizationProcessRecoveryInfo : ICrashRecoveryInfo
    {
        GuiProviderContext GuiContext { get; }

        void Init(ISynchronizationManager manager);
    }

    public interface ISynchronizationAttemptRequestForRecovery
    {
        IBardLocalPath LocalPath { get; }

        Guid TransferGroupGuid { get; }
    }

    public interface IBackgroundSynchronizationPerformer
    {
    }

    public sealed class SynchronizeNowChangedEventArgs : EventArgs
    {
    }
}

namespace IBardCoreStructure.HighLevelLogic.GUI
{
    public enum GuiProviderContext
    {
        InteractiveGui = 0
    }

    public interface IGuiDispatcher
    {
    }
}

namespace IBardCoreStructure.HighLevelLogic.Exceptions
{
    public sealed class UnknownErrorTypeException : Exception
    {
    }
}

namespace IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper
{
    public interface ISynchronizationDatabaseHandlesManager
    {
    }
}

namespace IBardCoreStructure.FunctionalSubsystems.Crypt
{
    public interface IStreamDecoratorProviderFactory
    {
    }
}

namespace IBardCoreStructure.Configuration
{
    /// <summary>The settings of the user's profile.</summary>
    public sealed class ProfileConfiguration
    {
        public bool AutoRestartBackups { get; set; }

        public int SynchronizationVersion { get; set; }

        public bool ForceVSSByDefault { get; set; }
    }
}

namespace IBardCoreStructure.CrashRecovery
{
    public enum BehaviourAfterRecovery
    {
        STOP_PROCCESSING
    }

    public enum CrashRecoveryCycleType
    {
        BACKGROUND_SYNCHRONIZATION
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CrashRecoveryCycleAttribute : Attribute
    {
        public CrashRecoveryCycleType RecoveryCycleTypes { get; set; }
    }

    /// <summary>A record kept by the crash-recovery manager until its work is done.</summary>
    public interface ICrashRecoveryInfo
    {
        BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle handle);
    }

    public interface ICrashRecoveryInfoHandle
    {
        Guid Id { get; }

        void Remove();
    }

    public interface ICrashRecoveryManager
    {
        ICrashRecoveryInfoHandle Register(ICrashRecoveryInfo info);
    }

    public interface ICrashRecoveryFactory
    {
        bool CanHandleType(Type type);

        void Initialize(ICrashRecoveryInfo info);
    }

    /// <summary>
    /// Keeps the registered records as the client does on disk; Replay hands each kept record to
    /// a factory that handles its type and recovers it, as the client does after a crash.
    /// </summary>
    public sealed class CrashRecoveryManager : ICrashRecoveryManager
    {
        private readonly Dictionary<Guid, ICrashRecoveryInfo> records = new Dictionary<Guid, ICrashRecoveryInfo>();

        public ICrashRecoveryInfoHandle Register(ICrashRecoveryInfo info)
        {
            Handle handle = new Handle(this, Guid.NewGuid());
            lock (records)
                records.Add(handle.Id, info);
            return handle;
        }

        public IList<ICrashRecoveryInfo> GetRecords()
        {
            lock (records)
                return new List<ICrashRecoveryInfo>(records.Values);
        }

        public void Replay(params ICrashRecoveryFactory[] factories)
        {
            List<KeyValuePair<Guid, ICrashRecoveryInfo>> kept;
            lock (records)
                kept = new List<KeyValuePair<Guid, ICrashRecoveryInfo>>(records);
            foreach (KeyValuePair<Guid, ICrashRecoveryInfo> record in kept)
            {
                foreach (ICrashRecoveryFactory factory in factories)
                {
                    if (!factory.CanHandleType(record.Value.GetType()))
                        continue;
                    factory.Initialize(record.Value);
                    record.Value.Recover(new Handle(this, record.Key));
                    break;
                }
            }
        }

        private sealed class Handle : ICrashRecoveryInfoHandle
        {
            private readonly CrashRecoveryManager owner;

            public Handle(CrashRecoveryManager owner, Guid id)
            {
                this.owner = owner;
                Id = id;
            }

            public Guid Id { get; private set; }

            public void Remove()
            {
                lock (owner.records)
                    owner.records.Remove(Id);
            }
        }
    }
}
