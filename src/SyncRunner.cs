/*
 * Compares the folders that the synchronization database records under a working-copy subtree with
 * their current remote state, and queues one revision process that describes the differences.
 * SyncNow resolves the session and a source connection for the subtree, collects folder ids and
 * revisions from the database, and sends them to the remote stub. For each entry the stub returns,
 * it lists the remote folder and marks files and subfolders in a QuickFSTree as Push, Update or
 * Delete. It decides each mark by comparing the listing with the session's element cache, the
 * database and the local element status. The remaining overrides accept only working-copy sessions
 * and otherwise do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IBardCoreStructure.FunctionalSubsystems;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using System.Diagnostics;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.FunctionalSubsystems.Exceptions;
using UsnJorunalReader.Exceptions;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using Utils;
using IBardCoreStructure.RemoteCommunication.Exceptions;
using IBardCoreStructure.HighLevelLogic.GUI;
using JalvoMex;


/// <summary>
/// Synchronizer responsible for synchronization of datastream (WC and folders on remote stream). 
/// </summary>
internal sealed class SyncRunner : SyncNodeBase
{
    /// <summary>
    /// Identifies this runner in every trace context it opens; it is fixed for the object's
    /// lifetime.
    /// </summary>
    Guid instanceGuid = Guid.NewGuid();


   JalvoMex.RemoteActionsStub remoteActionsStub;

    ItemResolver<SynchronizationSession> sessionResolver;

    ProcessFactory processFactory;
    SmartTraceSource traceSource;
    ISourceAccessManager sourceAccessManager;


    /// <summary>
    /// Only stores collaborators, and the trace source is obtained for the given user context. The
    /// wcAccessManager argument becomes sourceAccessManager, which SyncNow uses to open
    /// connections.
    /// </summary>
    public SyncRunner(ISynchronizationDatabase database, ICallbackRegistry callbackRegistry,
                                 SyncOptions options, ProcessFactory processFactory,
                                 JalvoMex.RemoteActionsStub remoteActionsStub,
                                 ItemResolver<SynchronizationSession> sessionResolver, ISourceAccessManager wcAccessManager, ILoggedUserContext userContext)
        : base(database, callbackRegistry, options)
    {
        this.processFactory = processFactory;
        this.sessionResolver = sessionResolver;
        this.remoteActionsStub = remoteActionsStub;
        this.traceSource = Utils.Logger.GetTraceSource(SynchronizationConstants.SmartTraceName, userContext);
        this.sourceAccessManager = wcAccessManager;
        // The context is opened and disposed at once, so construction leaves a single trace entry
        // tagged with the instance guid.
        using (SmartTraceHandle tc = traceSource.CreateTraceContext(this, this.instanceGuid, "DatastreamSynchronizer.cctor", null))
        {
            tc.StartContext();
        }
    }

    #region SyncNodeBase overrides (DOPASOWANIE INTERFEJSU: Z SYNCHRONIZEREM STRUMIENIOWYM)
    /// <summary>
    /// WAŻNIE! 
    /// uwzględnione typy synchronizacji:
    /// - WORKIN COPY
    /// </summary>
    protected override bool AcceptsItem(SynchronizationSession session)
    {
        // Any synchronization type other than WorkingCopy is rejected here.
        return (session.GetSynchronizationType() == SynchronizationType.WorkingCopy);
    }
    
    protected override ChangeMode OnItemAdded(IBardLocalPath elementPath, bool deep)
    {
        // Local additions are reported as no change, so adding an item starts no work in this
        // class.
        return ChangeMode.None;
    }

    #endregion

    public override bool IsEnabled()
    {
        return true;
    }

    public override void OnReset()
    {
        // Fields are assigned only in the constructor, so there is no per-run state to clear.
        return;
    }

    public override void OnRefreshed()
    {
        return;
    }

    /// <summary>
    /// Builds the change tree for subtreeToSync and adds at most one task to the session. Remote
    /// failures other than a missing folder end the call without queuing anything.
    /// </summary>
    public override void SyncNow(IBardLocalPath subtreeToSync, SyncNowMode mode, GuiProviderContext context)
    {
        //sprawdź czy mode wymaga wykonania synchronizacji dla workingcopy
        if (mode == SyncNowMode.AlwaysTakeVersion)
        {
            // In this mode the working copy is not synchronized at all, and no trace context is
            // opened.
            return;
        }

        using (SmartTraceHandle th = traceSource.CreateTraceContext(this, 
                               instanceGuid, 
                              "DatastreamSynchronizer.EnforceSingleSynchronization", "for path: {0}", subtreeToSync))
        {
            SynchronizationSession session = this.sessionResolver.Resolve(subtreeToSync);
            // The connection is created before the type check because the file loop later uses it
            // to read each file's local status.
            ISourceConnection connection = this.sourceAccessManager.CreateConnection(subtreeToSync);
            // SyncNow can be called for a path whose session was never filtered by AcceptsItem, so
            // the type is checked again here.
            if (session.GetSynchronizationType() != SynchronizationType.WorkingCopy)
            {
                return;
            }

            QuickFSTree quickTree = new QuickFSTree();

            // Translates the subtree's local path into the remote path under the synchronization
            // root's target, because the database is queried by remote path.
            IBardVisualRemotePath rootRemotePath = PathUtils.TransformDescendants(session.GetSynchronizationRoot().TargetRemotePath,
                                                session.GetLocalPath(), subtreeToSync);

            // Only folder elements that carry a DatabaseId are used below; files and folders
            // without an id are ignored.
            ICollection<ISynchronizedElement> elements = this.GetDatabase().GetAllElementBelow(rootRemotePath);
            // Both maps are keyed by the same folder id. The first is sent to the remote side, and
            // the second turns the ids it returns back into local paths. Dictionary.Add throws if
            // two folders share an id.
            IDictionary<long, IFileRevision> changesProviderMap = new Dictionary<long, IFileRevision>();
            var idPathMap = new Dictionary<int, IBardLocalPath>();

            traceSource.TraceVerbose("Foldery znalezione pod zadanym keyem:");
            foreach (ISynchronizedElement element in elements)
            {                    
                if (element is ISynchronizedFolder)
                {
                    ISynchronizedFolder folder = (ISynchronizedFolder)element;

                    if (folder.DatabaseId.HasValue)
                    {
                        // The folder's last known revision is sent so that the remote side can
                        // compare it with its own.
                        changesProviderMap.Add(folder.DatabaseId.Value,
                                          new FileRevision(folder.DatabaseId, (int)folder.Revision));
                        idPathMap.Add((int)folder.DatabaseId.Value, folder.LocalPath);
                        th.TraceVerbose("   - LocalPath: {0} id:{1} revision#:{2}", element.LocalPath, folder.DatabaseId.Value, folder.Revision);
                    }
                }
            }

            th.TraceVerbose("Czy można podać changeProviderowi pozycje takiego syncType? To sprawdzimy potem :)");

            IDictionary<long, FileRevision> filesChanged;
            try
            {
                th.TraceVerbose("Wysyłam listę revision dla folderów, które chcę sprawdzić.");
                // Each entry returned is treated as a changed folder.
                filesChanged = remoteActionsStub.BuildRevisionDictionary(changesProviderMap);
            }
            catch (RemoteException)
            {
                th.TraceEvent(TraceEventType.Error, "Clasue of RE");
                // A failed revision query queues nothing for the whole subtree.
                return;
            }

            foreach (FileRevision fileRevision in filesChanged.Values)
            {
                th.TraceVerbose("Zmianę zaobserwowano dla pliku id:{0}, rewizja:{1} ",
                    fileRevision.FileId.Value,
                    fileRevision.Revision.HasValue ? fileRevision.Revision.Value : -1);
                // A null revision means the folder is no longer available remotely (unmounted);
                // that folder is then queued for deletion.
                if (fileRevision.Revision == null)
                {
                    //Odmontowano, usuń z drzewa do przetworzenia.

                    quickTree.AddRootedPath(idPathMap[(int)fileRevision.FileId.Value], QuickTreeAction.Delete, null);
                    // The folder no longer exists remotely, so its contents are not listed.
                    continue;
                }

                IBardLocalPath folderPath = idPathMap[(int)fileRevision.FileId.Value];

                //Sprawdź, czy dla tego katalogu, nie ma w bazie pliku, ktorego nie ma na remote.
                //Jeśli jest taki plik to trzeba go usunąć.

                IBardVisualRemotePath remoteFolderPath = PathUtils.TransformDescendants(session.GetSynchronizationRoot().TargetRemotePath,
                                                session.GetLocalPath(), folderPath);

                // The folder itself is marked before its children are examined. As a result, any
                // changed folder makes the tree non-empty and causes a task to be queued, even
                // when none of its children differ.
                quickTree.AddRootedPath(folderPath, QuickTreeAction.Update, null);

                
                    try
                    {
                        // The handle is disposed as soon as the listing and the database
                        // comparisons below finish.
                        using (IFileSystemHandle folderHandle = remoteActionsStub.GetFileSystemHandle(remoteFolderPath))
                        {
                            IDirectory directory = folderHandle.GetContents(RefreshPriority.LocalOrRemote);
                            foreach (IFile file in directory.Files)
                            {
                                IBardLocalPath filePath = folderPath.Combine(file.Name);

                                if (file.IsDamaged)
                                {
                                    // A damaged file is neither pushed nor updated. Because it
                                    // still appears in directory.Files, the delete pass below does
                                    // not remove it either.
                                    continue;
                                }

                                ISynchronizedElement elementData;
                                // A file that the remote side lists but the session cache lacks is
                                // queued as Push.
                                if (!session.GetElementsCache().TryGetElementData(filePath, out elementData))
                                {
                                    //plik nie znaleziony w lokalnym wc - wypchnij do lokalnego wc
                                    quickTree.AddRootedPath(filePath,
                                        QuickTreeAction.Push, null);
                                    traceSource.TraceVerbose("!!! ---- plik: {0} jest na stronie jest nowszy od wc, wypychamy", filePath);
                                    continue;
                                }

                                // An Update is queued only when the revisions differ and the local
                                // copy is Synchronized. A file in any other local status is left
                                // out even when its revision changed.
                                if ((elementData.Revision != ((IFileSystemElement)file).Revision) &&
                                    connection.GetStatus(filePath) ==
                                              LocalElementStatus.Synchronized)
                                {
                                    //przetwórz zmianę - usuń lub zmień plik zgodnie z informacja ze strony
                                    quickTree.AddRootedPath(filePath, QuickTreeAction.Update, null);
                                    traceSource.TraceVerbose("!!! ---- plik wykryty do zmiany w WC: {0} od zmiany zaobserwowano modyfikacje WC, wypychamy zmianę", filePath);
                                }
                            }

                            foreach (IDirectory dir in directory.Subdirectories)
                            {
                                IBardLocalPath dirPath = folderPath.Combine(dir.Name);
                                ISynchronizedElement elementData;

                                // Subfolders are checked only for presence in the cache. A
                                // subfolder that is already known is not compared by revision
                                // here.
                                if (!session.GetElementsCache().TryGetElementData(dirPath, out elementData))
                                {
                                    //też trzeba wypchnąć
                                    //Folder nie istnieje w lokalnym wc, ale jego rodzic istnieje - wypychamy.
                                    quickTree.AddRootedPath(dirPath,
                                        QuickTreeAction.Push, null);
                                    th.TraceVerbose("!!! ---- folder: {0} jest na stronie jest ale nie istnieje w WC, wypychamy", dirPath);
                                }
                            }

                            // Delete pass for files. For example, if the database holds a.txt and
                            // b.txt and the remote listing has only a.txt, b.txt is queued for
                            // Delete. Names are compared exactly, one by one.
                            ICollection<ISynchronizedFile> filesData = this.GetDatabase().GetAllFilesData(folderPath);
                            foreach (ISynchronizedFile fileData in filesData)
                            {
                                IBardLocalPath filePath = folderPath.Combine(fileData.Name);

                                if (directory.Files.All((IFile f) => f.Name != fileData.Name))
                                {
                                    //Plik bazodanowy, którego nie ma na remote, usuwamy.
                                    quickTree.AddRootedPath(filePath, QuickTreeAction.Delete, null);
                                    traceSource.TraceVerbose("!!! ---- plik: {0} istnieje w lokalnej bazie, ale nie ma go na remote, wypychamy", filePath); 
                                }

                            }

                            // The same pass runs for subfolders recorded in the database but
                            // missing from the remote listing.
                            ICollection<ISynchronizedFolder> foldersData = this.GetDatabase().GetAllFoldersData(folderPath);
                            foreach (ISynchronizedFolder folderData in foldersData)
                            {
                                IBardLocalPath subfolderPath = folderPath.Combine(folderData.Name);

                                if (directory.Subdirectories.All((IDirectory dir) => dir.Name != folderData.Name))
                                {
                                    //folder bazodanowy, którego nie ma na remote, usuwamy.
                                    quickTree.AddRootedPath(subfolderPath, QuickTreeAction.Delete, null);
                                    th.TraceVerbose(
                                        "!!! ---- folder: {0} istnieje w lokalnej bazie, ale nie ma go na remote, wypychamy",
                                        subfolderPath); 
                                }
                            }

                            
                        }
                    }
                    catch (FileSystemElementNotFoundException fsnfe)
                    {
                        // The remote folder vanished between the revision query and the listing.
                        // The whole folder is queued for Delete, and the loop goes on with the
                        // next changed folder.
                        traceSource.TraceException(fsnfe);
                        quickTree.AddRootedPath(folderPath, QuickTreeAction.Delete, null);
                    }
                    catch (RemoteException exc)
                    {
                        traceSource.TraceException(exc);
                        // Paths already gathered in quickTree are dropped, because the method
                        // returns before any task is added.
                        return;
                    }
                    catch (Exception exc)
                    {
                        // Any other failure also ends the whole run, with the same result.
                        traceSource.TraceException(exc);
                        return;
                    }
                
            }


            // Passing filesChanged and the current time lets the process see the remote revisions
            // the tree was built from.
            if (quickTree.HasAtLeast(1))
            {
                session.AddTask(
                                processFactory.CreateRevisionProcess(subtreeToSync, quickTree,
                                                                                DateTime.Now, filesChanged, context));
            }
        }
    }

    
}
