using System;
using System.IO;
using IBardCommon.Paths;
using IBardCoreStructure.Configuration;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.CredentialsStore;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using JalvoMex;
using JalvoMex.CrashRecovery;
using Utils;
using Utils.Chronic;

/// <summary>
/// The client's part, as the example joins it: the stand-ins, a local folder and an archive under
/// a temporary folder, and managers built over them.
/// </summary>
internal sealed class Harness : IDisposable
{
    /// <summary>
    /// A fresh GUID per harness keeps tests apart on disk; Dispose deletes this whole folder,
    /// archive included.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "jalvomex-" + Guid.NewGuid().ToString("N"));
    public readonly SynchronizationDatabase Database = new SynchronizationDatabase();
    /// <summary>
    /// A single store for the harness's lifetime, shared by each manager built here.
    /// </summary>
    public readonly CrashRecoveryManager CrashRecovery = new CrashRecoveryManager();
    public readonly UploadTasksStatistics Statistics = new UploadTasksStatistics();
    public readonly ChronMaster ChronMaster = new ChronMaster();
    /// <summary>
    /// With AutoRestartBackups off, backups do not restart on their own.
    /// </summary>
    public readonly ProfileConfiguration Profile = new ProfileConfiguration { AutoRestartBackups = false, SynchronizationVersion = 2 };
    public readonly ArchiveServer Archive;
    /// <summary>
    /// Replaced by each CreateManager call; null until the first one.
    /// </summary>
    public SynchronizationProcessRecoveryInfoFactory RecoveryFactory;

    public Harness()
    {
        Archive = new ArchiveServer(Path.Combine(Folder, "archive"));
    }

    /// <summary>A local root folder with its database record, archived under /name.</summary>
    public IBardLocalPath AddRoot(string name, bool twoWay = false)
    {
        IBardLocalPath root = IBardLocalPath.Wrap(Path.Combine(Folder, "local", name));
        Directory.CreateDirectory(root.FullPath);
        // One-way roots get 1 as the last argument and two-way roots null; the remote side is
        // always "/" + name.
        Database.AddRoot(root, Remote(name), twoWay, twoWay ? (long?)null : 1);
        return root;
    }

    public IBardVisualRemotePath Remote(string path)
    {
        return IBardVisualRemotePath.Wrap("/" + path);
    }

    public SynchronizationManager CreateManager()
    {
        // The factory goes into the manager's constructor and is told its manager only afterwards,
        // so RecoveryFactory is ready for use only once CreateManager returns.
        RecoveryFactory = new SynchronizationProcessRecoveryInfoFactory();
        SynchronizationManager manager = new SynchronizationManager(
            new SourceAccessManager(Database), new CredentialsStore(), Database, new TransferTasksManager(),
            new TransferTasksFactory(Database, Archive, CrashRecovery), Statistics, null, null,
            CrashRecovery, RecoveryFactory, ChronMaster, Profile,
            new RemoteActionsStub(Archive.GetFileSystemHandle, Archive.GetRevisionDifferences, Archive.Delete, Archive.GetHash),
            new LoggedUserContext("tester"), null, new FileSystemInfoCache());
        // Without this back link, records made by the factory would have no manager to hand work
        // to.
        RecoveryFactory.SynchronizationManager = manager;
        return manager;
    }

    public static void Write(IBardLocalPath root, string relative, string content)
    {
        string path = Path.Combine(root.FullPath, relative);
        // Creates missing parent folders, so relative paths such as "sub/deeper/c.txt" can be
        // written in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
    }

    /// <summary>The archive's copy of a file, or null where it has none.</summary>
    public string ArchiveText(string remotePath)
    {
        // The archive maps the remote path to its storage file; "docs/a.txt" becomes remote
        // "/docs/a.txt" before the lookup.
        string path = Archive.GetStoragePath(Remote(remotePath));
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    public static void Sync(SynchronizationManager manager, IBardLocalPath root)
    {
        // Tests always sync with the interactive GUI context.
        manager.SynchronizeNow(GuiProviderContext.InteractiveGui, root);
    }

    public void Dispose()
    {
        // Recursive delete, so local roots and the archive both go; the check avoids an exception
        // when nothing was created.
        if (Directory.Exists(Folder))
            Directory.Delete(Folder, true);
    }
}

/// <summary>
/// GetField gives null for a misspelt name, so the GetValue call then throws
/// NullReferenceException, and a wrong T throws InvalidCastException on the cast.
/// </summary>
internal static class ManagerInternals
{
    /// <summary>The session that holds a root inside the manager.</summary>
    public static SynchronizationSession Session(JalvoMex.SynchronizationManager manager, IBardLocalPath root)
    {
        // Looks the root up in the manager's private resolver of sessions.
        return Field<ItemResolver<SynchronizationSession>>(manager, "localPath2SynSyncTasks").Find(root);
    }

    public static T Field<T>(JalvoMex.SynchronizationManager manager, string name)
    {
        return (T)typeof(JalvoMex.SynchronizationManager).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(manager);
    }
}
