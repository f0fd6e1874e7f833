/*
 * Coordinates background synchronization of local folder roots by keeping one session per root in
 * a path-keyed resolver and feeding user requests, file-system events and crash-recovery records
 * into those sessions as tasks. The constructor builds the options, the process factory and a
 * chain of processing nodes headed by rootNode. Start then starts the queues, resets the nodes,
 * registers the roots stored in the database and replays any recovery records that arrived
 * earlier. After that it either cancels or restarts recovered processes. SynchronizeNow runs up to
 * three passes over one session's processes using a transfer group and an upload token, and Stop
 * tears the chain and queues down.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using JalvoMex.Chronic;
using JalvoMex.Configuration;
using JalvoMex.CrashRecovery;
using IBardCommon;
using IBardCommon.Paths;
using IBardCoreStructure;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.DataElements;
using IBardCoreStructure.FunctionalSubsystems.CredentialsStore;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement.TransferTasksRestore;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using Utils;
using Utils.Chronic;

namespace JalvoMex
{
	/// <summary>
	/// Класс менеджера фоновой синхронизации. Содержит объекты обработки синхронизации,
	/// предоставляет методы управления задачами синхронизации.
	/// </summary>
	public sealed class SynchronizationManager : MarshalByRefObject, IBackgroundSynchronizationPerformer, ISynchronizationManager
	{
		#region fields
        /// <summary>
        /// Synchronization database shared with every node; initAutoRestartFilters reads the stored
        /// roots and deferred syncs from it, and GetAllTasks reads the roots from it.
        /// </summary>
        readonly ISynchronizationDatabase backupDatabase;
		readonly ITransferTasksManager tasksManager;
		readonly ITransferTasksFactory tasksFactory;
		readonly IUploadTasksStatistics statistics;
		readonly ISynchronizationDatabaseHandlesManager synchronizationHandlesManager;
		readonly ICrashRecoveryManager crashRecoveryManager;
        readonly SynchronizationProcessRecoveryInfoFactory crashRecoveryFactory;
		readonly SyncOptions options;
		readonly ICallbackRegistry callbackRegistry;
        readonly IBardCoreStructure.Configuration.ProfileConfiguration profileConfiguration;
		/// <summary>
		/// Writes go through Modify and multi-step reads lock GetSyncRoot. Find can return null for
		/// an unknown path, which several callers below check for.
		/// </summary>
		readonly ItemResolver<SynchronizationSession> localPath2SynSyncTasks; // словарь сессий синхронизации по корневым путям
		readonly ProcessFactory processFactory;
        readonly IBardCoreStructure.FunctionalSubsystems.WorkingCopies.ISourceAccessManager sourceManager;
		readonly ICredentialsStore credentialsStore;
		readonly RemoteActionsStub actionsStub;
        readonly SmartTraceSource traceSource;
        readonly IStreamDecoratorProviderFactory decoratorFactory;
		/// <summary>
		/// Processing nodes; initNodesChain links them behind rootNode in a fixed order, and the
		/// Start, Stop and SynchronizeNow loops walk that chain.
		/// </summary>
		readonly SynchronizationProcess synchronizationProcess;
		readonly SyncRunner syncRunner;
		readonly LocalSyncManager localSyncManager;
		readonly FileSystemWatchManager fileSystemWatchManager;
		readonly ILoggedUserContext currentUser;
		readonly ChronMaster _chronMaster;
        /// <summary>
        /// Not readonly because it is created in Start, and only when TwoWayAutoBackup is set in
        /// the synchronization config.
        /// </summary>
        SynchronizationChronServant _synchronizationServant;
        readonly SynchronizationConfig synchronizationConfig;
		/// <summary>
		/// Written only through setStarted by Start and Stop; TryRecover reads it under
		/// recoveryLock to decide between buffering a record and acting on it.
		/// </summary>
		private bool started;
		/// <summary>
		/// Recovery records with their handles that TryRecover received before Start; Start replays
		/// and clears them.
		/// </summary>
		readonly List<KeyValuePair<ICrashRecoveryInfo, ICrashRecoveryInfoHandle>> recoveryInfos = new List<KeyValuePair<ICrashRecoveryInfo, ICrashRecoveryInfoHandle>>();
		/// <summary>
		/// Start sets the started flag before it takes this lock to drain recoveryInfos. A record
		/// that saw the flag unset while holding the lock was therefore added before the drain and
		/// is replayed.
		/// </summary>
		readonly object recoveryLock = new object();
		/// <summary>
		/// Per-instance identifier passed to every trace context and printed by ToString.
		/// </summary>
		readonly Guid handle = Guid.NewGuid();
		/// <summary>
		/// Fixed head of the node chain. attachRootHandle repoints its parent, so handlers are
		/// inserted right behind it while every chain walk still starts here.
		/// </summary>
		readonly SyncNodeBase rootNode = new NullWatchFilter();
		#endregion

		#region constructor
		/// <summary>
		/// Конструктор объекта менеджера фоновой синхронизации
		/// </summary>
		public SynchronizationManager(
			IBardCoreStructure.FunctionalSubsystems.WorkingCopies.ISourceAccessManager sourceManager, ICredentialsStore credentialsStore,
			ISynchronizationDatabase synchronizationDatabase, ITransferTasksManager tasksManager, ITransferTasksFactory tasksFactory,
			IUploadTasksStatistics statistics, ISynchronizationDatabaseHandlesManager synchronizationHandlesManager, IGuiDispatcher guiProvider,
			ICrashRecoveryManager crashRecoveryManager, SynchronizationProcessRecoveryInfoFactory crashRecoveryFactory,
			ChronMaster chronMaster, IBardCoreStructure.Configuration.ProfileConfiguration profileConfiguration,
			RemoteActionsStub remoteActionsStub, ILoggedUserContext loggedUserContext, IStreamDecoratorProviderFactory cryptingDecorator, IFileSystemInfoCache fileSystemInfoCache)
		{
			currentUser = loggedUserContext;
			this.credentialsStore = credentialsStore;
			backupDatabase = synchronizationDatabase;
			this.tasksManager = tasksManager;
			this.tasksFactory = tasksFactory;
			this.statistics = statistics;
			this.synchronizationHandlesManager = synchronizationHandlesManager;
			this.crashRecoveryManager = crashRecoveryManager;
			this.crashRecoveryFactory = crashRecoveryFactory;
			this.profileConfiguration = profileConfiguration;
			localPath2SynSyncTasks = new ItemResolver<SynchronizationSession>();
			this.sourceManager = sourceManager;
			_chronMaster = chronMaster;
			actionsStub=remoteActionsStub;
            decoratorFactory = cryptingDecorator;
			// Must be set before the error handler below is registered, because that handler
			// writes to this trace source.
			traceSource=Logger.GetTraceSource(SynchronizationConstants.SmartTraceName, currentUser);

			callbackRegistry = new EventDispatcher(currentUser);
			// получить конфигурацию синхронизации
			var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = this.GetType().Assembly.Location + SynchronizationConstants.synchIncludeFileExtension }, ConfigurationUserLevel.None);
			// The config file path is the assembly location plus a fixed extension. Because of the
			// as cast, a missing section and a section of another type both give null and fall
			// back to the default below.
			synchronizationConfig = config.GetSection(SynchronizationConstants.synchConfigSectionName) as SynchronizationConfig;
			// если конфигурации нет - используем конфигурацию по умолчанию
			if (synchronizationConfig == null) synchronizationConfig = new SynchronizationConfig();

			// протоколирование сообщений об ошибках обработки элементов
			var errorHandler = new ElementHandler<Message>(message =>
			{
				Exception ex1;
				// A FailedProcessBase message carries a failure, which is wrapped as the inner
				// exception so the trace keeps the cause; other messages are traced with their
				// text only.
				var ex = message as FailedProcessBase;
				// если есть информация о причине ошибки
				if (ex != null)
				{
					ex1 = new Exception(message.GetText(), ex.GetFailure());
				}
				else // в противном случае
				{
					ex1 = new Exception(message.GetText());
				}
				traceSource.TraceException(ex1);
			});
			// Delegate.Combine appends the error handler to whatever handler the registry already
			// holds, so existing handlers keep running; if there was none, Combine returns the
			// error handler alone.
			callbackRegistry.SetElementHandler((ElementHandler<Message>)Delegate.Combine(callbackRegistry.GetElementHandler(), errorHandler));

			// The factory is created before the options exist and receives them afterwards
			// through SetOptions, because the options themselves take the factory.
			processFactory = new ProcessFactory(crashRecoveryFactory, crashRecoveryManager, options, statistics, backupDatabase, localPath2SynSyncTasks, currentUser);
			// The options receive the factory and the resolver, so processes created through them
			// can be found by session path.
			options = new SyncOptions(backupDatabase, tasksManager, tasksFactory, synchronizationHandlesManager, localPath2SynSyncTasks, statistics, callbackRegistry, processFactory, actionsStub, currentUser, decoratorFactory);
			processFactory.SetOptions(options);
			// Every process the options announce is attached to its session by OnProcessCreated.
			options.ProcessCreated += OnProcessCreated;
			synchronizationProcess = new SynchronizationProcess(synchronizationDatabase, callbackRegistry, options, processFactory, localPath2SynSyncTasks, sourceManager, credentialsStore, currentUser);
			// The synchronization process is handed to the factory as its recovery context once
			// the process exists.
			processFactory.SetRecoveryContext(synchronizationProcess);
			// The local sync manager, the file-system watch manager and the sync runner share the
			// same database, registry, options and factory.
			localSyncManager = new LocalSyncManager(synchronizationDatabase, callbackRegistry, options, tasksManager, processFactory, loggedUserContext, fileSystemInfoCache);
			fileSystemWatchManager = new FileSystemWatchManager(synchronizationDatabase, callbackRegistry, options, processFactory);
			syncRunner = new SyncRunner(synchronizationDatabase, callbackRegistry, options, processFactory, actionsStub, localPath2SynSyncTasks, sourceManager, currentUser);
			// Has to run last, because it links the nodes created just above.
			initNodesChain();
		}

        /// <summary>
        /// Accessor pair for the started flag; TryRecover calls the getter under recoveryLock.
        /// </summary>
        bool isStarted(){ return this.started; }
        void setStarted(bool value) { started = value; }

        /// <summary>
        /// построение цепочки узлов обработки синхронизации
        /// </summary>
        void initNodesChain()
        {
            // Trace: the first two calls give root→synchronizationProcess→syncRunner. Each
            // attachRootHandle then inserts right after the root, first localSyncManager and then
            // fileSystemWatchManager, so the final order is
            // root→fileSystemWatchManager→localSyncManager→synchronizationProcess→syncRunner.
            rootNode.SetParent(synchronizationProcess);
            synchronizationProcess.SetParent(syncRunner);
            attachRootHandle(localSyncManager);
            attachRootHandle(fileSystemWatchManager);
        }

        /// <summary>
        /// включение обработчика корней в цепочку узлов и подписка на его события
        /// </summary>
        void attachRootHandle(SyncRootHandle rootHandle)
        {
            // Inserts the handle between rootNode and its current parent: the handle takes over
            // the old parent and the root then points at the handle.
            rootHandle.SetParent(rootNode.GetParent());
            rootNode.SetParent(rootHandle);
            // When a handle reports a changed local path, a recovery process for that path is
            // queued on the session found for it, with the interactive GUI.
            rootHandle.LocalPathChanged += (sender, e) =>
            {
                var session = localPath2SynSyncTasks.Find(e.GetLocalPath());
                session.AddTask(processFactory.CreateRecoveryProcess(e.GetLocalPath(), GuiProviderContext.InteractiveGui));
            };
            // Releasing a root moves its session from the handle back to synchronizationProcess
            // (see OnRootReleased).
            rootHandle.RootReleased += OnRootReleased;
            // Capturing is the reverse move: the handle adds the session and
            // synchronizationProcess drops it with ChangeMode.Moved.
            rootHandle.RootCaptured += (sender, e) =>
            {
                var owner = sender as SyncRootHandle;
                // Events raised by a sender that is not a SyncRootHandle are ignored.
                if (owner == null) return;
                owner.AddItem(e.GetSession(), false);
                synchronizationProcess.RemoveItem(e.GetSession().GetLocalPath(), ChangeMode.Moved);
            };
        }

		#endregion

		#region события
		// ==============================================================================
		// события

		/// <summary>
		/// событие начала выполнения задания (или всех заданий) фоновой синхронизации
		/// по запросу пользователя
		/// </summary>
		public event EventHandler<SynchronizeNowChangedEventArgs> SynchronizeNowStarted
		{
			add
			{
				onSynchronizationStarted.AddHandler(value);
			}
			remove
			{
				onSynchronizationStarted.RemoveHandler(value);
			}
		}
		/// <summary>
		/// Backing store for SynchronizeNowStarted; FireSynchronizationNowStarted raises it.
		/// </summary>
		readonly ThreadSafeEventWrapper<SynchronizeNowChangedEventArgs> onSynchronizationStarted = new ThreadSafeEventWrapper<SynchronizeNowChangedEventArgs>();

		/// <summary>
		/// событие окончания выполнения заданий фоновой синхронизации по запросу пользователя
		/// </summary>
		public event EventHandler<SynchronizeNowChangedEventArgs> SynchronizeNowEnded
		{
			add
			{
				onSynchronizationEnded.AddHandler(value);
			}
			remove
			{
				onSynchronizationEnded.RemoveHandler(value);
			}
		}

		/// <summary>
		/// Backing store for SynchronizeNowEnded; FireSynchronizationNowEnded raises it.
		/// </summary>
		readonly ThreadSafeEventWrapper<SynchronizeNowChangedEventArgs> onSynchronizationEnded = new ThreadSafeEventWrapper<SynchronizeNowChangedEventArgs>();
		#endregion

		#region методы доступа
		// ==============================================================================
		// методы доступа

		/// <summary>
		/// запуск нового задания фоновой синхронизации
		/// </summary>
		/// <param name="localPathToElement">полный локальный путь к копии объекта синхронизации</param>
		/// <param name="synchronizationType">тип синхронизации</param>
		public void AddSynchronizationRoot (IBardLocalPath localPathToElement, bool userNewRoot, SynchronizationType synchronizationType)
		{
			// The trace context records the call arguments for the duration of the method.
			using (var trace = traceSource.CreateTraceContext (this, handle, "AddSynchronizationRoot", null, localPathToElement, userNewRoot, synchronizationType))
			{
				// создается сессия синхронизации по указанному типу синхронизации
				var newSyncTask = processFactory.CreateSession (localPathToElement, synchronizationType);
				// запомнить новое задание фоновой синхронизации во внутренних списках
				localPath2SynSyncTasks.Modify (roots =>
				{
					// For a path that is already registered, the old session is first removed from
					// the node chain with ChangeMode.Removed so that no node keeps it, and then it
					// is replaced under the same key.
					if (roots.ContainsKey (localPathToElement))
					{
						rootNode.RemoveItem (localPathToElement, ChangeMode.Removed);
						roots[localPathToElement] = newSyncTask;
					}
					else
						roots.Add (localPathToElement, newSyncTask);
				});
				// The new session enters the chain after the resolver update, so nodes reacting to
				// it can already find it through the resolver.
				rootNode.AddItem (newSyncTask, userNewRoot);
				newSyncTask.TryRefreshRoot ();

				// если флаг создания новой корневой папки задания данной синхронизации установлен
				if (userNewRoot)
				{
					// Only a root the user has just created gets an immediate recovery process.
					// initAutoRestartFilters passes false, so stored roots get no task here.
					newSyncTask.AddTask (processFactory.CreateRecoveryProcess (localPathToElement, GuiProviderContext.InteractiveGui));
				}
			}
			
		}

		/// <summary>
		/// удаление задания фоновой синхронизации
		/// </summary>
		/// <param name="localPathToElement">полный локальный путь к копии объекта синхронизации</param>
		public void RemoveSynchronizationRoot (IBardLocalPath localPathToElement, bool onlyFromThisObserver = false)
		{
			// onlyFromThisObserver is passed to the trace context and has no other effect in this
			// method.
			using (var trace = traceSource.CreateTraceContext (this, handle, "RemoveSynchronizationRoot", null, localPathToElement, onlyFromThisObserver))
			{
				// The resolver entry is removed first and the chain is notified afterwards;
				// removing a path that is not registered has no effect on the dictionary.
				localPath2SynSyncTasks.Modify (roots => roots.Remove (localPathToElement));
				rootNode.RemoveItem (localPathToElement, ChangeMode.Removed);
			}
		}
		#endregion

		#region запуск DorviFen

		/// <summary>
		/// Runs one pass over the session's processes whose exact runtime type is listed in types.
		/// Subclasses are not matched, because the check compares GetType. The pass classifies
		/// processes under the session lock, runs CreateTransfer outside the lock, and finally
		/// disposes and removes the finished processes.
		/// </summary>
		private void RecoverSynchronizationProcess(IBardLocalPath localPath, SynchronizationSession session, ITransferGroup transferGroup, ITransferToken transferToken, Type[] types, SmartTraceHandle trace)
		{
			// Using a set means a process collected more than once is disposed and removed only
			// once.
			var finishedProcesses = new HashSet<ISynchronizationTask>();

			var startedProcesses = new HashSet<ISynchronizationTask>();

			// The session lock is held only while the process list is classified, not while the
			// transfers run.
			lock (session.GetLockObject())
			{
				trace.TraceVerbose("(RemoveRoot) Cancel all spawned events, tree: {0}, subnodes count: {1}", localPath.FullPath, session.GetProcesses().Count);

				foreach (var p in session.GetProcesses())
				{
					if (!types.Contains(p.GetType())) continue;

					// With a group, an unbound process is attached to it under a new preparing
					// handle and scheduled. Without a group, unbound processes are left unchanged
					// by this pass.
					if (transferGroup != null && p.GetState() == RecoveryState.Unbinded)
					{
						trace.TraceVerbose("(RemoveRoot) Spawned process, type: {0}, tree: {1}. Skipped because PState.ReadyProcessStarting and transferGroup != null. Neccesssary to cancel AFTER the end of transfer",
							p.GetType().Name, localPath.FullPath);
						p.AttachGroup(transferGroup, transferGroup.CreatePreparingHandle());
						startedProcesses.Add(p);
						continue;
					}
					// завершенные процессы удаляются
					if (p.GetState() == RecoveryState.Completed || p.GetState() == RecoveryState.Disposed)
					{
						trace.TraceVerbose("(RemoveRoot) Spawned process, type: {0}, tree: {1}. Skipped because already completed or disposed", p.GetType().Name, localPath.FullPath);
						finishedProcesses.Add(p);
						continue;
					}
					// восстановленным процессам назначается соединение с источником
					if (p.GetState() == RecoveryState.BindedNewlyRecovered)
					{
                        Credentials credentials = session.GetSynchronizationRoot().CredentialsId != null ? credentialsStore.TryFindCredentials(session.GetSynchronizationRoot().CredentialsId.Value) : null;
						var connection = transferGroup != null ? transferGroup.SourceConnection : sourceManager.CreateConnection(localPath, credentials);

						// The connection is set on the process's own transfer group, not on the
						// transferGroup argument.
						p.GetTransferGroup().SourceConnection = connection;

						trace.TraceVerbose("(RemoveRoot) Finalize spawned process, we are not id of the current token holder, type: {0}, this task: {1}", p.GetType().Name, localPath.FullPath);
						startedProcesses.Add(p);
					}
				}
			}

			// Only a TransferResult.Completed result finishes a process. Any other result leaves
			// it in the session for a later pass. A throwing process is traced and completed, but
			// it is not added to the finished set, so it stays in the session.
			foreach(var p in startedProcesses)
			{
				try
				{
					if (p.CreateTransfer(transferToken) == TransferResult.Completed)
					{
						trace.TraceInformation("(RemoveRoot) Finalized process, type: {0}, tree: {1}, transferGroup: {2}"
							, p.GetType().Name, localPath.FullPath, p.GetTransferGroup() != null ? p.GetTransferGroup().TransferGroupId : Guid.Empty);
						finishedProcesses.Add(p);
					}
					else
					{
						trace.TraceInformation("(RemoveRoot) Cancelling process, type: {0}, tree: {1}, transferGroup {2}"
							, p.GetType().Name, localPath.FullPath, p.GetTransferGroup() != null ? p.GetTransferGroup().TransferGroupId : Guid.Empty);
					}
				}
				catch (Exception e)
				{
					traceSource.TraceException(e);
					p.Complete();
				}
			}

			// Dispose comes before RemoveTask for each finished process.
			foreach(var p in finishedProcesses)
			{
				p.Dispose();
				session.RemoveTask(p);
			}
		}

        /// <summary>
        /// выполняет проходы синхронизации для сессии по указанному пути с использованием transferGroup
        /// </summary>
        /// <param name="guiCtx"></param>
        /// <param name="localPath"></param>
        /// <param name="transferGroup"></param>
        /// <param name="mode"></param>
        void BaseSynchronizationNow(GuiProviderContext guiCtx, IBardLocalPath localPath, ITransferGroup transferGroup, SyncNowMode mode)
        {
                // Declared outside the try blocks so the finally below can release it even when a
                // pass throws.
                ITransferGroupPreparingHandle preparingHandle = null;
                using (var trace = traceSource.CreateTraceContext(this, handle, "SynchronizeNow", null, localPath, transferGroup == null ? Guid.Empty : transferGroup.TransferGroupId))
                {
                    try
                    {
                        // The null check sits inside the try, so the finally still runs for the
                        // group that the caller passed.
                        if (localPath == null) throw new ArgumentNullException("localPath"); 
                        
                        // One upload token serves all passes of this run and is disposed after the
                        // last of them.
                        var transferToken = tasksManager.GetUploadToken();
                        using (transferToken)
                        {
                            if (transferGroup != null)
                            {
                                // регистрация задачи синхронизации, как стоящей в очереди на выполнение
                                transferGroup.OnReportSSNActConfirmed();

                                // The preparing handle keeps the group in its preparing state
                                // while the passes run; the finally below releases it.
                                preparingHandle = transferGroup.CreatePreparingHandle();
                            }
                            // All passes of this run execute while the resolver's sync root is
                            // locked.
                            lock (localPath2SynSyncTasks.GetSyncRoot())
                            {
                                var session = localPath2SynSyncTasks.Find(localPath);
                                // A root flagged ForceHashsum is first synchronized with
                                // credentials.
                                if (session.GetSynchronizationRoot().ForceHashsum)
                                    synchronizationProcess.SyncWithCredentials(localPath, trace, guiCtx);

                                // Archive roots first get their failed elements reprocessed,
                                // always with the interactive GUI rather than guiCtx.
                                if (session.GetSynchronizationType() == SynchronizationType.Archive)
                                    synchronizationProcess.ProcessFailedElements(localPath, trace, GuiProviderContext.InteractiveGui);

                                // первый проход синхронизации
                                RecoverSynchronizationProcess(localPath, session, transferGroup, transferToken, new[] { typeof(RecoveryProcess) }, trace);

                                // The node chain is walked only when a group exists. With
                                // SkipArchivesProcessing, GetTransferGroup returns null, so no
                                // node receives SyncNow.
                                if (transferGroup != null)
                                {
                                    for (var node = rootNode; node != null; node = node.GetParent())
                                    {
                                        node.SyncNow(localPath, mode, guiCtx);
                                    }
                                }

                                // When AdvanceRotation reports a restart, a recovery process is
                                // queued after the first pass has already run.
                                if (session.AdvanceRotation())
                                {
                                    trace.TraceInformation ("FS/Subfile re-synchronization started due to Restart flag setting");
                                    session.AddTask(processFactory.CreateRecoveryProcess(session.GetLocalPath(), guiCtx));
                                }

                                // второй проход синхронизации
                                RecoverSynchronizationProcess(localPath, session, transferGroup, transferToken, new[] { typeof(InitialSyncProcess), typeof(UploadRecoveryTask), typeof(SyncProcessRecovery), typeof(RecoveredSyncProcess) }, trace);

                                // третий проход в случае TWOWAY
                                if (transferGroup != null && session.GetSynchronizationType() == SynchronizationType.TwoWay)
                                {
                                    // Before the two-way pass, the session is refreshed and a
                                    // remote tree is built from the root's target remote path and
                                    // the session's element cache. The options then synchronize
                                    // that tree using the same group and token.
                                    session.TryRefresh(true);
                                    options.SynchronizeRemoteTree(new RemoteFSTreeNode(session.GetSynchronizationRoot().TargetRemotePath, session.GetElementsCache()), localPath, session, transferGroup, transferToken);
                                }
                            }
                        }
                    }
                    finally
                    {
                        // On success and on failure alike, the preparing handle is released and
                        // then the group checks whether it is obsolete; an exception still
                        // propagates to the caller.
                        if (transferGroup != null)
                        {
                            if (preparingHandle != null)
                                preparingHandle.ReleaseHandle();
                            transferGroup.CheckGroupObsoletion();
                        }
                    }
                }
        }

        /// <summary>
        /// Gets the transfer group.
        /// </summary>
        /// <param name="guiContextProvider">The gui context provider.</param>
        /// <param name="archiveId">The archive id.</param>
        /// <param name="synchType">Type of the synch.</param>
        /// <param name="sourceConnection">The source connection.</param>
        /// <param name="preparingHandle">The preparing handle.</param>
        /// <param name="mode">The synchronization mode.</param>
        /// <returns></returns>
		ITransferGroup GetTransferGroup(GuiProviderContext guiContextProvider, long? archiveId, SynchronizationType synchType, ISourceConnection sourceConnection, out ITransferGroupPreparingHandle preparingHandle, SyncNowMode mode)
		{
			// Cases: SkipArchivesProcessing gives null and no group. A null archiveId or a two-way
			// root gets a new general group. Otherwise an existing files group for the archive is
			// reused, with preparingHandle set by FindFileTransferGroup. For example, archive 42
			// with no files group yet gets CreateFilesTransferGroup(42, …).
			preparingHandle = null;
			if (mode == SyncNowMode.SkipArchivesProcessing) return null;
			if (archiveId == null || synchType == SynchronizationType.TwoWay)
				return statistics.CreateTransferGroup(sourceConnection, guiContextProvider);
			var ret=statistics.FindFileTransferGroup((long)archiveId, out preparingHandle);
			if (ret == null)
				return statistics.CreateFilesTransferGroup((long)archiveId, sourceConnection, guiContextProvider);
			return ret;
		}

        /// <summary>
        /// Refreshes the root, opens a source connection, selects a transfer group and runs
        /// BaseSynchronizationNow. The started and ended events bracket this work for roots that
        /// are not two-way.
        /// </summary>
        public void SynchronizeNow(GuiProviderContext guiCtx, IBardLocalPath localPath, SyncNowMode mode = SyncNowMode.Normal)
        {
            // Local flag, separate from the manager's started field, that records whether the
            // start event was raised, so the end event is raised only in that case.
            bool started = false;
            try
            {
                using (var trace = traceSource.CreateTraceContext(this, handle, "SynchronizeNow", null, localPath, mode))
                {
                    traceSource.TraceInformation(SynchronizationConstants.LogGroupPrefix + "Begin user\'s IU NOW synchronizations ({0})...", localPath.FullPath, mode);

                    var root = localPath2SynSyncTasks.Find(localPath);
                    // Two-way roots raise neither SynchronizeNowStarted nor SynchronizeNowEnded.
                    if (root.GetSynchronizationType() != SynchronizationType.TwoWay)
                    {
                        FireSynchronizationNowStarted();
                        started = true;
                    }
                    // If the refresh fails, the error is logged and the method returns; the outer
                    // finally still raises the end event when the start event was raised.
                    if (!root.TryRefresh(true))
                    {
                        trace.TraceEvent(TraceEventType.Error, "(SynchonizeNow) Invalid SRC set for the root: {0}", localPath.FullPath);
                        return;
                    }

                    var credentials = root.GetSynchronizationRoot().CredentialsId != null ? credentialsStore.TryFindCredentials(root.GetSynchronizationRoot().CredentialsId.Value) : null;

                    // A new connection is opened on every call; the inner finally decides whether
                    // it is kept.
                    var guiReadySourceConnection = sourceManager.CreateConnection(localPath, credentials);

                    ITransferGroupPreparingHandle guiPrepHandle;
                    // The preparing handle obtained for a reused files group is released in the
                    // finally below.
                    var guiReadyTransferGroup = GetTransferGroup(guiCtx, root.GetSynchronizationRoot().DatabaseID, root.GetSynchronizationType(), guiReadySourceConnection, out guiPrepHandle, mode);
                    try
                    {
                        BaseSynchronizationNow(guiCtx, localPath, guiReadyTransferGroup, mode);
                    }
                    finally
                    {
                        // Released after the passes so a reused files group stays prepared for the
                        // whole run; a connection that no group took is closed.
                        if (guiPrepHandle != null)
                            guiPrepHandle.ReleaseHandle();
                        // The connection is disposed when there is no group or when the group uses
                        // another connection. A reused group keeps its own connection, so the new
                        // one is closed; a new group built on this connection keeps it.
                        if (guiReadyTransferGroup == null || guiReadyTransferGroup.SourceConnection != guiReadySourceConnection)
                            guiReadySourceConnection.Dispose();
                    }

                    // Flushes the trace only on the success path; an early return or an exception
                    // skips it.
                    traceSource.Flush();
                }
            }
            finally
            {
                if (started)
                    FireSynchronizationNowEnded();
            }
        }

        public void SynchronizeAllNow(GuiProviderContext guiCtx, SynchronizationType taskType, SyncNowMode mode = SyncNowMode.Normal)
        {
            traceSource.TraceInformation("(SynchronizeAllNow) Mode/taskType = {0}/{1}", mode, taskType);
            // The work runs on the options' resolving queue, not on the caller's thread, so this
            // method returns before any root is synchronized.
            options.RunOnResolvingQueue(() => 
                {
                    // SynchronizeNow is called synchronously for each matching root from inside
                    // Modify.
                    localPath2SynSyncTasks.Modify(roots =>
                    {
                        foreach (var t in roots.Values)
                        {
                            // A session matches when its type is contained in the requested flags.
                            // For example, TwoWay|Archive matches both kinds, while Archive alone
                            // skips two-way sessions.
                            if ((taskType & t.GetSynchronizationType()) != t.GetSynchronizationType()) //подходит только задача синхронззации одного запрошенного вида или мет типа
                                continue;
                            this.SynchronizeNow(guiCtx, t.GetLocalPath(), mode);
                        }
                    });
                });
        }

        /// <summary>
        /// Делает попытку восстановить процессы синхронизации по записи журнала восстановления
        /// </summary>
        /// <param name="crashInfo">Запись журнала восстановления</param>
        /// <returns>True - запись прочитана</returns>
        private bool BeginRecoveringTree(ISynchronizationSnapshot crashInfo, ICrashRecoveryInfoHandle h)
        {
            // With more than one attempt request, the snapshot is split by session. For example,
            // three requests whose tree nodes fall under roots A and B give two new snapshots, one
            // for each root.
            if (crashInfo.GetAttemptRequests().Count > 1)
            {
				// Only the first request is read, to get the base root path that resolves the
				// tree's relative node paths.
				var e = crashInfo.GetAttemptRequests().GetEnumerator();
                e.MoveNext();
				// в группе может быть только элементы одной задачи, => достаточно посмотреть путь к корню ОДНОГО элемента
				string baseRootPath = e.Current.LocalPath.GetRoot().FullPath;
				// формирование набора новых корней задач СИ
				var newRoots = new Dictionary<IBardLocalPath, ISynchronizationSnapshot>();
				// Each tree node is resolved to its session, and nodes outside every session are
				// skipped. The first node of a session creates a snapshot with an empty Guid, an
				// empty tree, the original timestamp and the original GUI context. Every node is
				// then added to its session's tree as an IndirectOpening path.
				crashInfo.GetFileTree().BreadthFirstSearch((node) => 
				{
					IBardLocalPath path = IBardLocalPath.Wrap(node.GetFullPath(baseRootPath));

					var synchronizationTask = localPath2SynSyncTasks.Find(path);
					if (synchronizationTask == null)
						return true;
					if (!newRoots.ContainsKey(synchronizationTask.GetLocalPath()))
						newRoots.Add(synchronizationTask.GetLocalPath(),
									 crashRecoveryFactory.CreateChangesTreeRecoveryInfo(
										 synchronizationTask.GetLocalPath(), Guid.Empty, new UsnJorunalReader.Exceptions.QuickFSTree(),
										 crashInfo.GetTimestamp(), crashInfo.GuiContext));
					newRoots[synchronizationTask.GetLocalPath()].GetFileTree().AddUnrootedPath(node.GetFullPath(null), QuickTreeAction.IndirectOpening, null);
					return true;
				});
				// Each new snapshot is registered with the crash-recovery manager, and the
				// returned handle is passed to TryRecover.
				foreach (var localPath in newRoots.Keys)
					TryRecover(newRoots[localPath], crashRecoveryManager.Register(newRoots[localPath]));
				// новые записи восстановления сформированы, исходная запись удаляется
				h.Remove();
				return true;
            }
            else
            {
				// A snapshot with at most one request is resolved through the path information
				// that GetPathInformation extracts from it.
				IBardLocalPath localPath;
				Guid processId;
				SyncOptions.GetPathInformation(crashInfo, out localPath, out processId);
                SynchronizationSession sTask = localPath2SynSyncTasks.Find(localPath);
               	// With no session for the path, the record is removed, and true is still returned.
               	if (sTask == null)
               	{
               		h.Remove();
               		return true;
               	}
               	// The tree-recovery process takes the handle with it.
               	sTask.AddTask(processFactory.CreateRecoveryTreeProcess(crashInfo, h));
               	return true;
            }

        }

        /// <summary>
        /// The record is either turned into a revision-recovery task on its root's session or
        /// removed when there is no session; true is returned in both cases.
        /// </summary>
        private bool BeginRecoveringRevision(IRevisionRecoveryInfo revisionInfo, ICrashRecoveryInfoHandle h)
        {
            SynchronizationSession sTask = localPath2SynSyncTasks.Find(revisionInfo.GetRootPath());
            if (sTask != null)
                sTask.AddTask(processFactory.CreateRevisionRecoveryProcess(revisionInfo, h));
            else
                h.Remove();
            return true;
        }

        /// <summary>
        /// Same pattern as the revision case, keyed by the element path of the process record.
        /// </summary>
        private bool BeginRecoveringProcess(SynchronizationProcessRecoveryInfo processInfo, ICrashRecoveryInfoHandle h)
        {
            SynchronizationSession sTask = localPath2SynSyncTasks.Find(processInfo.GetElementPath());
            if (sTask != null)
                sTask.AddTask(processFactory.CreateRecoveryProcessFromInfo(processInfo, h));
            else
                h.Remove();
            return true;
        }

		/// <summary>
		/// With no session the record is removed and false is returned. Otherwise an
		/// upload-recovery task is queued with the local and remote paths, the record, its handle
		/// and the session's root path.
		/// </summary>
		private bool BeginRecoveringSynchronization(IUploadTransferTaskRecoveryInfo transmissionInfo, ICrashRecoveryInfoHandle h)
		{
			SynchronizationSession sTask = localPath2SynSyncTasks.Find(transmissionInfo.LocalPath);
			if (sTask == null)
			{
				h.Remove();
				return false;
			}

			sTask.AddTask(processFactory.CreateUploadRecovery(transmissionInfo.LocalPath, transmissionInfo.RemotePath, transmissionInfo, h, sTask.GetLocalPath()));
			return true;

		}

        /// <summary>
        /// До запуска менеджера откладывает запись журнала восстановления, после запуска - пытается восстановить
        /// соответствующие процессы синхронизации
        /// </summary>
        /// <param name="crashRecovery">Запись журнала восстановления</param>
        public bool TryRecover(ICrashRecoveryInfo crashRecovery, ICrashRecoveryInfoHandle handle)
        {
            // The handle parameter hides the field of the same name, so the trace context uses
            // this.handle.
            using (var trace = traceSource.CreateTraceContext(this, this.handle, "TryRecover", null))
            {
				// Before Start, only record kinds accepted by CanTryRecover are buffered, with
				// true as the result; other kinds get false and are not kept.
				lock (recoveryLock)
				{
					if (!isStarted())
					{
						if (CanTryRecover(crashRecovery))
						{
							recoveryInfos.Add(new KeyValuePair<ICrashRecoveryInfo, ICrashRecoveryInfoHandle>(crashRecovery, handle));
							return true;
						}
						return false;
					}
				}

                // After Start, the record is dispatched by type in a fixed order: revision,
                // upload, snapshot, then process. A record that implements several of these is
                // handled by the first match. Upload records are not filtered through
                // CanTryRecover on this path.
                IRevisionRecoveryInfo rinfo = crashRecovery as IRevisionRecoveryInfo;
                if (rinfo != null)
                {
                    return BeginRecoveringRevision(rinfo, handle);
                }

				IUploadTransferTaskRecoveryInfo transferData = crashRecovery as IUploadTransferTaskRecoveryInfo;
				if (transferData != null)
				{
					return BeginRecoveringSynchronization(transferData, handle);
				}

                ISynchronizationSnapshot deferredData = crashRecovery as ISynchronizationSnapshot;
                if (deferredData != null)
                {
                    return BeginRecoveringTree(deferredData, handle);
                }

				SynchronizationProcessRecoveryInfo processData = crashRecovery as SynchronizationProcessRecoveryInfo;
				if (processData != null)
				{
					return BeginRecoveringProcess(processData, handle);
				}
                // Record kinds outside these four give false.
                return false;
            }
        }

		public bool CanTryRecover(ICrashRecoveryInfo info)
		{
			// Accepts revision, snapshot and process records, and accepts upload-task records only
			// when their action is Upload.
			if (info is IRevisionRecoveryInfo)
				return true;
			if (info is ISynchronizationSnapshot || info is SynchronizationProcessRecoveryInfo)
				return true;
			if (info is IUploadTransferTaskRecoveryInfo)
			{
				var tInfo = (IUploadTransferTaskRecoveryInfo)info;
				return tInfo.Action == TransferAction.Upload; //для двухпути нет десериализатора группы - нечего и восстанавливать
			}
			return false;
		}

        /// <summary>
        /// отмена восстановленных процессов при отключенном автоматическом перезапуске
        /// </summary>
        private void cancelRecoveredProcesses()
        {
            // Runs CancelBindedProcesses over all sessions inside the resolver's Modify.
            localPath2SynSyncTasks.Modify(CancelBindedProcesses);
        }

        /// <summary>
        /// запуск менеджера и восстановление сервиса
        /// </summary>
		public void Start()
		{
			// The trace context is opened only to mark the start and is closed right away.
			using (SmartTraceHandle trace = traceSource.CreateTraceContext(this, handle, "Start", null))
			{
				trace.StartContext();
			}

			// запуск всех потоков фоновой синхронизации
			options.StartQueuesProcessing();

			// Only enabled nodes are reset, walking from rootNode to the end of the chain.
			for (var node = rootNode; node != null; node = node.GetParent())
			{
				if (node.IsEnabled())
					node.OnReset();
			}

			// Stored roots are registered before the buffered recovery records are replayed, so
			// those records can find their sessions.
			initAutoRestartFilters();

			// установка признака запуска
			setStarted(true);

            // TryRecover is called while this lock is held. Monitor locks are re-entrant, and the
            // flag is already set, so each record takes the direct path.
            lock (recoveryLock)
			{
				foreach (var recovPair in recoveryInfos)
				{
					TryRecover(recovPair.Key, recovPair.Value);
				}
				recoveryInfos.Clear();
			}
            // When auto-restart is off, freshly recovered, bound processes are cancelled. When it
            // is on, all two-way and archive roots are synchronized on a pool thread in
            // SkipArchivesProcessing mode, which gives them no transfer group.
            if (!profileConfiguration.AutoRestartBackups)
            {
                cancelRecoveredProcesses();
            }
            else
            {
            	ThreadPool.QueueUserWorkItem(t => SynchronizeAllNow(GuiProviderContext.InteractiveGui, SynchronizationType.TwoWay|SynchronizationType.Archive, SyncNowMode.SkipArchivesProcessing));
            }
            // запуск хронимого контекста DorviFen для резервных коппий
            if (synchronizationConfig.TwoWayAutoBackup)
            {
                // The servant is created and registered only when TwoWayAutoBackup is configured.
                _synchronizationServant = new SynchronizationChronServant(this);
                _chronMaster.RegisterServant(_synchronizationServant);
            }
		}

        /// <summary>
        /// Every root stored in the database is registered as two-way or archive. After that,
        /// deferred syncs whose element is no longer in the database are deleted under a write
        /// lock; the others get a recovery process if their session is present.
        /// </summary>
        private void initAutoRestartFilters()
        {
            // Инициализация синхронизации задач каталогов (AS-227)
            var localSynchronizationRoots = backupDatabase.GetRootElements();
            // Each stored root is registered with userNewRoot false, as two-way or archive
            // according to its TwoWaySync flag.
            foreach (var synchronizationRoot in localSynchronizationRoots)
            {
                AddSynchronizationRoot(synchronizationRoot.LocalPath, false, synchronizationRoot.TwoWaySync ? SynchronizationType.TwoWay : SynchronizationType.Archive);            
            }
            var deferredSyncs = backupDatabase.GetAllDeferredSynchronizations();
            foreach (DeferredSynchronizationData deferredSync in deferredSyncs)
            {
                ISynchronizedElement object4Synch;
                // A deferred sync whose element is missing from the database is deleted under a
                // write lock, and the lock is disposed even if the delete throws.
                if (!backupDatabase.TryGetElementData(deferredSync.RemotePath, out object4Synch))
                {
                    IDatabaseLock databaseLock = backupDatabase.GetDatabaseWriteLock(true);
                    try
                    {
                        backupDatabase.DeleteDeferredSynchronization(deferredSync, databaseLock);
                    }
                    finally
                    {
                        if (databaseLock != null)
                            databaseLock.Dispose();
                    }
                    continue;
                }
                // The stored roots are registered above; a deferred sync whose root is not one of
                // them is skipped and not deleted.
                var session = localPath2SynSyncTasks.Find(object4Synch.LocalPath);
                if (session == null)
                {
                    continue;
                }
                // The recovery process for a deferred sync uses the element's local path with the
                // interactive GUI.
                session.AddTask(processFactory.CreateRecoveryProcess(object4Synch.LocalPath, GuiProviderContext.InteractiveGui));
            }
            // The version migration runs once: nodes are notified with the old version, then the
            // stored version is set to the current one, so later starts skip this block.
            if (profileConfiguration.SynchronizationVersion != SynchronizationConstants.SynchronizationVersion)
            {
                // отказываемся от VSS ShadowCopy для старых версий на системах не выше Windows XP (AS-988)
                if (profileConfiguration.SynchronizationVersion < SynchronizationConstants.SynchronizationVersion && !WindowsVersioning.IsSystemHigherThanWindowsXP())
                {
                    // Only when the stored version is older than the current one and the system is
                    // not newer than Windows XP is ForceVSSByDefault cleared.
                    profileConfiguration.ForceVSSByDefault = false;
                }
                // The nodes receive the stored version before it is overwritten, so they still see
                // the old value.
                rootNode.NotifyUp(profileConfiguration.SynchronizationVersion);
                profileConfiguration.SynchronizationVersion = SynchronizationConstants.SynchronizationVersion;
            }
        }
		/// <summary>
		/// Stop reverses Start: it unregisters the servant, notifies every node, stops the queues
		/// and clears the flag, so records arriving afterwards are buffered again.
		/// </summary>
		public void Stop()
		{
			using (SmartTraceHandle trace = traceSource.CreateTraceContext(this, handle, "Stop", null))
			{
				trace.StopContext();
			}

			// прекращение работы менеджера заданий фоновой синхронизации
            if (synchronizationConfig.TwoWayAutoBackup)
            {
                _chronMaster.UnregisterServant(_synchronizationServant);
            }
			// Unlike Start, Stop notifies every node in the chain, whether it is enabled or not.
			for (var node = rootNode; node != null; node = node.GetParent())
			{
				node.OnRefreshed();
			}
			// остановка всех потоков фоновой синхронизации
			options.Stop();
		    setStarted(false);
		}
		#region обработка созданных процессов
        /// <summary>
        /// Handler for options.ProcessCreated; each new process is added to the session that
        /// matches its local path.
        /// </summary>
        void OnProcessCreated(object sender, ProcessEventArgs e)
        {
            SynchronizationSession session = localPath2SynSyncTasks.Find(e.GetProcess().GetLocalPath());
            session.AddTask(e.GetProcess());
        }

        /// <summary>
        /// Mirror of the RootCaptured handler: the session goes back to synchronizationProcess and
        /// leaves the handle with ChangeMode.Moved.
        /// </summary>
        void OnRootReleased(object sender, RootEventArgs e)
        {
            var owner = sender as SyncRootHandle;
            if (owner == null) return;
            synchronizationProcess.AddItem(e.GetSession(), false);
            owner.RemoveItem(e.GetSession().GetLocalPath(), ChangeMode.Moved);
        }

        /// <summary>
        /// Collects the freshly recovered, bound processes of all sessions. It logs one
        /// UserCancelledTransfer warning for each distinct transfer group and then completes each
        /// process. For example, three such processes in two groups give two log entries and three
        /// Complete calls.
        /// </summary>
        static void CancelBindedProcesses(Dictionary<IBardLocalPath, SynchronizationSession> roots)
        {
            var processes = new List<ISynchronizationTask>();
            var groups = new HashSet<ITransferGroup>();
            foreach (var session in roots.Values)
            {
                foreach (var process in session.GetProcesses())
                {
                    if (process.GetState() == RecoveryState.BindedNewlyRecovered)
                    {
                        processes.Add(process);
                        if (!groups.Contains(process.GetTransferGroup()))
                            groups.Add(process.GetTransferGroup());
                    }
                }
            }
            foreach (var group in groups)
            {
                group.Log.Log(LogEventType.Warning, TransferEventIds.UserCancelledTransfer, 0);
            }
            foreach (var process in processes)
            {
                process.Complete();
            }
            processes.Clear();
            groups.Clear();
        }
		#endregion

		#region работа с GUI
		// ==============================================================================
		// работа с GUI

		/// <summary>
		/// метод вызова события начала выполнения задания (или всех заданий) фоновой синхронизации
		/// по запросу пользователя
		/// </summary>
		void FireSynchronizationNowStarted()
		{
			// Each raise gets a new SynchronizeNowChangedEventArgs.
			onSynchronizationStarted.Raise(this, new SynchronizeNowChangedEventArgs());
		}

		/// <summary>
		/// метод вызова события окончания выполнения задания (или всех заданий) фоновой синхронизации
		/// по запросу пользователя
		/// </summary>
		void FireSynchronizationNowEnded()
		{
			onSynchronizationEnded.Raise(this, new SynchronizeNowChangedEventArgs());
		}
		#endregion

		#region IBackgroundSynchronizationManager Members

		// ==============================================================================
		// запуск методов IBackgroundSynchronizationManager

		/// <summary>
		/// возвращает корневые элементы синхронизации из базы данных
		/// </summary>
		public ISynchronizationRoot[] GetAllTasks()
		{
			// Reads the roots from the database, not from the registered sessions, and returns
			// them as an array.
			return backupDatabase.GetRootElements().ToArray();
		}
        /// <summary>
        /// Временно приостанавливает трансфер по курсору
        /// </summary>
        /// <param name="localPath">Локальный путь</param>
		public void StartIgnoringFile(IBardLocalPath localPath)
		{
			// The resolver lock is taken before the session lock, in the same order as in
			// StopIgnoringFile.
			using (var trace = traceSource.CreateTraceContext(this, handle, "StartIgnoringFile", null, localPath))
			{
				lock (localPath2SynSyncTasks.GetSyncRoot())
				{
					var task = localPath2SynSyncTasks.Find(localPath);
					// A path that belongs to no session is ignored.
					if (task == null)
						return;
					// The path is marked in the session tree as an IndirectCancellationRoot.
					lock (task.GetLockObject())
						task.GetTree().AddRootedPath(localPath, QuickTreeAction.IndirectCancellationRoot, null);
				}
			}
		}
		/// <summary>
		/// Восстанавливает ранее приостановленный трансфер по курсору
		/// </summary>
		/// <param name="localPath">Локальный путь</param>
		public void StopIgnoringFile(IBardLocalPath localPath)
		{
			using (var trace = traceSource.CreateTraceContext(this, handle, "StopIgnoringFile", null, localPath))
			{
				lock(localPath2SynSyncTasks.GetSyncRoot())
				{
					var task = localPath2SynSyncTasks.Find(localPath);
					if (task== null)
						return;
					lock (task.GetLockObject())
					{
						// Undoes StartIgnoringFile by setting the node's action to NoAction; the
						// node stays in the tree, and a path with no node is a no-op.
						IQuickFSTree element = task.GetTree().Find(localPath);
						if (element == null)
							return;
						element.QuickAction = QuickTreeAction.NoAction;
					}
				}
			}
		}
		/// <summary>
		/// возвращает информацию о менеджере синхронизации
		/// </summary>
		/// <returns>строку информации о менеджере синхронизации</returns>
		public override string ToString()
		{
			// Formats the instance handle together with the statistics Id.
			return String.Format("ISyncronizationManager {0}; {1}"
				, handle.ToString()
				, statistics.Id.ToString());
		}
		/// <summary>
		/// инициализирует фоновую синхронизацию для переданного пути
		/// </summary>
		/// <param name="localPathToElement">Полный локальный путь к задаче синхронизации</param>
		public void SynchronizeNowActively(IBardLocalPath localPathToElement)
		{
			// A recovery process is queued before the run, so the passes of the SynchronizeNow
			// call below can pick it up.
			traceSource.TraceInformation("SynchronizationManager.SynchronizeNowActively({0}) - запуск инициализации синхронизации", localPathToElement.FullPath);
			var task = localPath2SynSyncTasks.Find(localPathToElement);
			task.AddTask(processFactory.CreateRecoveryProcess(localPathToElement, GuiProviderContext.InteractiveGui));
			SynchronizeNow(GuiProviderContext.InteractiveGui, localPathToElement, SyncNowMode.Normal);
		}


		#endregion
		#endregion
	}
}
