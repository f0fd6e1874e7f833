// The client's part: creates the stand-ins of stubs/, the manager, and backs one folder up.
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

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <folder> <archive-folder>");
    return 2;
}

// The folder is made absolute first, so its file name and the root that the database keeps don't
// depend on the current directory.
IBardLocalPath folder = IBardLocalPath.Wrap(Path.GetFullPath(args[0]));
ArchiveServer archive = new ArchiveServer(args[1]);
SynchronizationDatabase database = new SynchronizationDatabase();
// The remote root is "/" plus the folder's last name; for example, /home/u/docs maps to /docs.
database.AddRoot(folder, IBardVisualRemotePath.Wrap("/" + folder.GetFileName()), false, 1);
CrashRecoveryManager crashRecovery = new CrashRecoveryManager();
SynchronizationProcessRecoveryInfoFactory recoveryFactory = new SynchronizationProcessRecoveryInfoFactory();

SynchronizationManager manager = new SynchronizationManager(
    new SourceAccessManager(database), new CredentialsStore(), database, new TransferTasksManager(),
    new TransferTasksFactory(database, archive, crashRecovery), new UploadTasksStatistics(), null, null,
    crashRecovery, recoveryFactory, new ChronMaster(), new ProfileConfiguration { AutoRestartBackups = true, SynchronizationVersion = 2 },
    new RemoteActionsStub(archive.GetFileSystemHandle, archive.GetRevisionDifferences, archive.Delete, archive.GetHash),
    new LoggedUserContext(Environment.UserName), null, new FileSystemInfoCache());
// The factory and the manager each need the other, so the manager is handed to the factory right
// after it is built and before Start.
recoveryFactory.SynchronizationManager = manager;

manager.Start();
// Registers the folder as an archive root, runs one synchronization of it at once in the
// interactive GUI context, then stops the manager.
manager.AddSynchronizationRoot(folder, true, SynchronizationType.Archive);
manager.SynchronizeNow(GuiProviderContext.InteractiveGui, folder);
manager.Stop();

// Prints every file stored under the archive folder, relative to that folder, so the result of the
// backup can be seen.
string storage = Path.GetFullPath(args[1]);
foreach (string file in Directory.GetFiles(storage, "*", SearchOption.AllDirectories))
    Console.WriteLine(Path.GetRelativePath(storage, file));
return 0;
