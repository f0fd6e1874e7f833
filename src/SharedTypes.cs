/*
 * Shared declarations used across the program: a message-handler delegate, two enums, interfaces
 * for callback dispatch, synchronization tasks, contexts and crash-recovery snapshots, two
 * delegate shapes for synchronization steps, and plain structs whose fields are laid out in
 * declaration order for native interop. Nothing here holds logic or state; the types only fix
 * contracts and memory layouts that other code fills in and passes around.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement.DataElements;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;

/// <summary>
/// The type parameter is contravariant, so an ElementHandler&lt;Message&gt; can be assigned where a
/// handler for any narrower Message subtype is expected.
/// </summary>
internal delegate void ElementHandler<in T>(T message) where T : Message;

/// <summary>
/// Each member has an explicit number, so casts between this enum and int keep the same mapping if
/// members are reordered.
/// </summary>
internal enum RecoveryState
{
    Unbinded = 0,
    BindedNewlyRecovered = 1,
    BindedPending = 2,
    Completed = 3,
    Disposed = 4
}

/// <summary>
/// Members combine bitwise; Abort is zero and so means no flag is set, which makes HasFlag(Abort)
/// true for every value, so test it with ==. For example, ContinueChildren | ContinueAncestor is 6.
/// </summary>
[Flags]
internal enum SearchContinuation
{
    /// <summary>
    /// Do not process sibling, do not process any children, do not request anyone
    /// </summary>
    Abort = 0,

    ContinueSiblings = 1,

    /// <summary>
    /// Process this node children, but not its siblings
    /// </summary>
    ContinueChildren = 2,

    /// <summary>
    /// Request parent to continue its siblings
    /// </summary>
    ContinueAncestor = 4
}

/// <summary>
/// No StructLayout is given, so the default sequential layout applies: 8 + 4 bytes of fields,
/// padded to 16.
/// </summary>
internal struct UsnFileKey
{
    public ulong UsnJournalId;
    public uint DeleteFlags;
}

/// <summary>
/// With default packing, Buffer starts at offset 8 in a 64-bit process and at offset 4 in a 32-bit
/// one.
/// </summary>
internal struct JournalHeader
{
    public ushort Length;
    public ushort MaximumLength;
    public IntPtr Buffer;
}

/// <summary>
/// Keeps one untyped handler for all Message values beside per-type handlers and a minimum
/// LogLevel.
/// </summary>
internal interface ICallbackRegistry
{
    ElementHandler<Message> GetElementHandler();

    void SetElementHandler(ElementHandler<Message> handler);

    ElementHandler<T> GetTypedHandler<T>() where T : Message;

    LogLevel GetMinimumLevel();

    void SetMinimumLevel(LogLevel level);

    void RegisterHandler<T>(ElementHandler<T> handler) where T : Message;

    void UnregisterHandler<T>(ElementHandler<T> handler) where T : Message;

    void ReplaceHandler<T>(ElementHandler<T> handler) where T : Message;

    void Dispatch<T>(T message) where T : Message;
}

/// <summary>
/// Takes the same arguments as SynchronizationOperation except the last, which is an earlier
/// OperationResult&lt;T&gt;, so one step's result can be passed into the next.
/// </summary>
internal delegate OperationResult<T> ChainedSynchronizationOperation<T>(
    ISynchronizationContext context,
    IQuickFSTree tree,
    IBardLocalPath localPath,
    IBardVisualRemotePath remotePath,
    IFSInfo fileSystemInfo,
    ISynchronizedElement element,
    object extra,
    OperationResult<T> previousResult);

internal interface ISynchronizationSnapshot :
    ICrashRecoveryInfo,
    ISynchronizationProcessRecoveryInfo,
    IDisposable
{
    DateTime GetTimestamp();

    IQuickFSTree GetFileTree();

    ICollection<ISynchronizationAttemptRequestForRecovery> GetAttemptRequests();
}

/// <summary>
/// Pack = 1 removes padding: the struct is exactly 12 bytes, with Information at offset 4 rather
/// than the 8 that default alignment would give.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct UsnRecordHeader
{
    public uint Status;
    public ulong Information;
}

/// <summary>
/// Every field is 8 bytes, so the struct is 56 bytes with or without Pack = 1.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct UsnJournalData
{
    public ulong JournalId;
    public long FirstUsn;
    public long NextUsn;
    public long LowestValidUsn;
    public long MaxUsn;
    public long MaximumSize;
    public long AllocationDelta;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct ExtentPair
{
    public ulong MaximumSize;
    public ulong AllocationDelta;
}

internal delegate OperationResult<T> SynchronizationOperation<T>(
    ISynchronizationContext context,
    IQuickFSTree tree,
    IBardLocalPath localPath,
    IBardVisualRemotePath remotePath,
    IFSInfo fileSystemInfo,
    ISynchronizedElement element,
    object extra,
    bool option);

internal interface ISynchronizationTask : IDisposable
{
    IBardLocalPath GetLocalPath();

    IQuickFSTree GetTree();

    RecoveryState GetState();

    ITransferGroup GetTransferGroup();

    void Start();

    void AttachGroup(
        ITransferGroup group,
        ITransferGroupPreparingHandle preparingHandle);

    TransferResult CreateTransfer(ITransferToken token);

    void Complete();

    bool IsRelatedTo(ISynchronizationTask other);

    void SetTree(IQuickFSTree tree);

    bool IsCancelled();
}

/// <summary>
/// Without Pack, a 64-bit process inserts 4 padding bytes after Length and after Attributes, for 48
/// bytes in all; a 32-bit process gives 24.
/// </summary>
internal struct NativeBufferInfo
{
    public int Length;
    public IntPtr RootDirectory;
    public IntPtr ObjectName;
    public uint Attributes;
    public IntPtr SecurityDescriptor;
    public IntPtr SecurityQualityOfService;
}

internal interface IRevisionRecoveryInfo :
    ICrashRecoveryInfo,
    ISynchronizationProcessRecoveryInfo,
    IDisposable
{
    DateTime GetRecoveryTime();

    IQuickFSTree GetRecoveryTree();

    Guid GetTransferGroupGuid();

    IBardLocalPath GetRootPath();

    IDictionary<long, JalvoMex.FileRevision> GetRevisions();
}

internal interface IPathRecoveryInfo :
    ICrashRecoveryInfo,
    ISynchronizationProcessRecoveryInfo,
    IDisposable
{
    IBardLocalPath GetElementPath();

    Guid GetElementId();
}

internal interface ISynchronizationContext
{
    IBardLocalPath GetLocalPath();

    void SetLocalPath(IBardLocalPath path);

    ISynchronizationRoot GetSynchronizationRoot();

    IFileFilter GetFileFilter();

    IElementsCache GetElementsCache();

    bool IsEnabled();

    void SetEnabled(bool enabled);

    object GetLockObject();

    SynchronizationType GetSynchronizationType();

    IQuickFSTree GetTree();

    void AddTask(ISynchronizationTask task);

    void RemoveTask(ISynchronizationTask task);

    bool TryRefreshRoot();

    bool TryRefresh(bool useCache);

    HashSet<QuickTreeAction> GetActionSet(IBardLocalPath path);
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct VolumeDataBuffer
{
    public long StartUsn;
    public uint ReasonMask;
    public uint ReturnOnlyOnClose;
    public ulong Timeout;
    public ulong BytesToWaitFor;
    public ulong UsnJournalId;
}

/// <summary>
/// Packed, this is 60 bytes, with FileNameLength at offset 56 and FileNameOffset at 58; any bytes
/// past that are not covered by these fields.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct UsnRecordData
{
    public uint RecordLength;
    public ushort MajorVersion;
    public ushort MinorVersion;
    public ulong FileReferenceNumber;
    public ulong ParentReferenceNumber;
    public long Usn;
    public long TimeStamp;
    public uint Reason;
    public uint SourceInfo;
    public uint SecurityId;
    public uint FileAttributes;
    public ushort FileNameLength;
    public ushort FileNameOffset;
}
