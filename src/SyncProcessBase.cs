using System;
using System.Diagnostics;
using JalvoMex;
using JalvoMex.CrashRecovery;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCommon.Paths;
using Utils;

/// <summary>
/// Класс обеспечивает синхронизацию в фоне.
/// Будет создаваться в главном потоке, вызываться - из любого; в зависимости от того, как был создан - восстановленным, или нет -
/// будет вести себя несколько по разному
/// </summary>
internal abstract class SyncProcessBase<T> : ISynchronizationTask, IDisposable
	where T : class, ICrashRecoveryInfo
{
	#region Приватные поля
	/// <summary>
	/// Информация для чека восстановления синхр. процесса
	/// </summary>
	protected T recoveryInfo;

	/// <summary>
	/// Фабрика для создания чека восстановления синхр. процесса
	/// </summary>
	protected SynchronizationProcessRecoveryInfoFactory recoveryInfoFactory;

	/// <summary>
	/// Дескриптор подготовки группы загрузки
	/// </summary>
	protected ITransferGroupPreparingHandle preparingHandle;

	/// <summary>
	/// Сессии синхронизации по корневым путям
	/// </summary>
	protected ItemResolver<SynchronizationSession> sessions;

	/// <summary>
	/// Трассировщик процесса
	/// </summary>
	protected SmartTraceSource traceSource;

	/// <summary>
	/// Идентификатор контекста трассировки
	/// </summary>
	protected Guid contextId;

	/// <summary>
	/// Дескриптор чека восстановления синхр. процесса
	/// </summary>
	protected ICrashRecoveryInfoHandle recoveryInfoHandle;

	/// <summary>
	/// Менеджер фоновой синхронизации
	/// </summary>
	protected SyncOptions bgManager;
	#endregion

	#region Неизменные свойства
	/// <summary>
	/// Объект регистрации специальной задачи для восстановления работы синхронизации
	/// </summary>
	private readonly ICrashRecoveryManager _CrashRecoveryManager;
	#endregion

	#region Приватные свойства
	/// <summary>
	/// Объект синронизируемой директории
	/// </summary>
	private readonly IBardLocalPath _localPath;

	/// <summary>
	/// Группа загрузки файлов для данного процесса
	/// </summary>
	private ITransferGroup _TransferGroup;

	/// <summary>
	/// Текущее состояние процесса
	/// </summary>
	private RecoveryState m_state;

	/// <summary>
	/// Дерево файл-системы для оптимизированной работы процесса синхронизации
	/// </summary>
	protected IQuickFSTree quickFSTree;

	/// <summary>
	/// Количество запусков передачи
	/// </summary>
	private int _passesCount;

	/// <summary>
	/// Объект контекст для формирования GUI
	/// </summary>
	private readonly GuiProviderContext _GuiProviderContext;
	#endregion

	#region Абстрактные методы и специфичные для наследников методы
	/// <summary>
	/// Создаёт информацию для восстановления после сбоя
	/// </summary>
	protected abstract T CreateRecoveryInfo();

	public abstract TransferResult StartNewTransferTask(ITransferToken token);
	#endregion

	#region Конструкторы
	/// <summary>
	/// Shared by both public constructors; null recovery manager, factory or database fail here,
	/// while the trace handle and bgManager are used without a null check.
	/// </summary>
	private SyncProcessBase(ItemResolver<SynchronizationSession> sessions, ICrashRecoveryManager CrashRecoveryManager,
		SynchronizationProcessRecoveryInfoFactory SynchronizationProcessRecoveryInfoFactory,
		SyncOptions bgManager, GuiProviderContext GuiProviderContext, SmartTraceHandle smartTraceHandle)
	{
		if (CrashRecoveryManager == null)
			throw new ArgumentNullException("CrashRecoveryManager");
		if (SynchronizationProcessRecoveryInfoFactory == null)
			throw new ArgumentNullException("SynchronizationProcessRecoveryInfoFactory");
		if (sessions == null)
			throw new ArgumentNullException("sessions");

		_CrashRecoveryManager = CrashRecoveryManager;
		recoveryInfoFactory = SynchronizationProcessRecoveryInfoFactory;
		this.sessions = sessions;
		_GuiProviderContext = GuiProviderContext;
		this.bgManager = bgManager;
		contextId = smartTraceHandle.ContextId;
		traceSource = Utils.Logger.GetTraceSource(SynchronizationConstants.SmartTraceName, this.bgManager.GetUserContext());
		// The trace context is started only after every field is assigned, so a failed argument
		// check never starts it.
		smartTraceHandle.StartContext();
	}

	/// <summary>
	/// Конструктор для создания условий для НОВОГО процесса синхронизации
	/// </summary>
	/// <param name="sourceItemLocalPath">Путь к корневой папке синхронизируемого элемента</param>
	/// <param name="sessions">Сессии синхронизации по корневым путям</param>
	/// <param name="CrashRecoveryManager">Менеджер recoveryable операций</param>
	/// <param name="SynchronizationProcessRecoveryInfoFactory">Фабрика для создания чека восстановления</param>
	/// <param name="GuiProviderContext">Объект контекст для формирования GUI</param>
	/// <param name="bgManager">Менеджер фоновой синхронизации</param>
	/// <param name="smartTraceHandle">Трассировщик</param>
	protected SyncProcessBase(IBardLocalPath sourceItemLocalPath, ItemResolver<SynchronizationSession> sessions,
		ICrashRecoveryManager CrashRecoveryManager, SynchronizationProcessRecoveryInfoFactory SynchronizationProcessRecoveryInfoFactory,
		GuiProviderContext GuiProviderContext, SyncOptions bgManager, SmartTraceHandle smartTraceHandle)
		: this(sessions, CrashRecoveryManager, SynchronizationProcessRecoveryInfoFactory, bgManager, GuiProviderContext, smartTraceHandle)
	{
		smartTraceHandle.TraceInformation("Создается новый процесс синхронизации");
		// A new process has no recovery record and no group; Start and AttachGroup supply them
		// later.
		m_state = RecoveryState.Unbinded;
		_localPath = sourceItemLocalPath;
	}

	/// <summary>
	/// Конструктор для создания условий для ВОССТАНОВЛЕННОГО процесса синхронизации
	/// </summary>
	/// <param name="sessions">Сессии синхронизации по корневым путям</param>
	/// <param name="SynchronizationProcessRecoveryInfo">Восстановленная информация о процессе</param>
	/// <param name="SynchronizationProcessRecoveryInfoHandle">Дескриптор восстановленной информации</param>
	/// <param name="CrashRecoveryManager">Менеджер recoveryable операций</param>
	/// <param name="SynchronizationProcessRecoveryInfoFactory">Фабрика для создания чека восстановления</param>
	/// <param name="uploadedTasksStatistics">Объект для создания групп загрузки</param>
	/// <param name="GuiProviderContext">Объект контекст для формирования GUI</param>
	/// <param name="bgManager">Менеджер фоновой синхронизации</param>
	/// <param name="smartTraceHandle">Трассировщик</param>
	protected SyncProcessBase(ItemResolver<SynchronizationSession> sessions, T SynchronizationProcessRecoveryInfo,
		ICrashRecoveryInfoHandle SynchronizationProcessRecoveryInfoHandle,
		ICrashRecoveryManager CrashRecoveryManager, SynchronizationProcessRecoveryInfoFactory SynchronizationProcessRecoveryInfoFactory,
		IUploadTasksStatistics uploadedTasksStatistics, GuiProviderContext GuiProviderContext,
		SyncOptions bgManager, SmartTraceHandle smartTraceHandle)
		: this(sessions, CrashRecoveryManager, SynchronizationProcessRecoveryInfoFactory, bgManager, GuiProviderContext, smartTraceHandle)
	{
		if (SynchronizationProcessRecoveryInfo == null)
			throw new ArgumentNullException("SynchronizationInfo");
		if (SynchronizationProcessRecoveryInfoHandle == null)
			throw new ArgumentNullException("SynchronizationInfoHandle");

		recoveryInfo = SynchronizationProcessRecoveryInfo;
		recoveryInfoHandle = SynchronizationProcessRecoveryInfoHandle;

		smartTraceHandle.TraceInformation("Создается процесс синхронизации, восстановленный из CrashRecovery");

		Guid _id;
		// Path and group id come out of the saved record; an empty id means the process was saved
		// before it was bound to a group.
		SyncOptions.GetPathInformation(recoveryInfo, out _localPath, out _id);

		smartTraceHandle.TraceVerbose("Установлен следующий пусть {0} {1}", _id, _localPath);

		try
		{
			// If the session for the path no longer exists, the lookup throws
			// ElementNotFoundException and the process stays unbound instead of failing
			// construction.
			long? DBID = this.sessions.Resolve(GetLocalPath()).GetSynchronizationRoot().DatabaseID;

			if (_id != Guid.Empty)
			{
				// With a database id the group is created as a files group; without one a plain
				// group is created under the same saved id.
				if (DBID.HasValue)
					SetTransferGroup(uploadedTasksStatistics.CreateFilesTransferGroup(_id, DBID.Value, (ISourceConnection)null, GuiProviderContext));
				else
					SetTransferGroup(uploadedTasksStatistics.CreateTransferGroup(_id, (ISourceConnection)null, GuiProviderContext));

				preparingHandle = GetTransferGroup().CreatePreparingHandle();

				_TransferGroup.GroupObsoleted += OnGroupObsoleted;
				// Marks a group rebuilt from a checkpoint, so the first CreateTransfer skips the
				// forced start and asks IsIncomplete instead.
				m_state = RecoveryState.BindedNewlyRecovered;
			}
			else
			{
				m_state = RecoveryState.Unbinded;
			}
		}
		catch (ElementNotFoundException)
		{
			m_state = RecoveryState.Unbinded;
		}
	}
	#endregion

	#region Состояние процесса
	public RecoveryState GetState()
	{
		return m_state;
	}

	/// <summary>
	/// Устанавливает состояние процесса. При завершении процесс освобождается
	/// </summary>
	protected void SetState(RecoveryState newState)
	{
		using (SmartTraceHandle TraceSorce = traceSource.CreateTraceContext(this, contextId, "Метод SetState(RecoveryState newState)", "Смена состояния с {0} на {1}", m_state, newState))
		{
			// Completed is never stored: the process disposes itself and its state becomes
			// Disposed.
			if (newState == RecoveryState.Completed)
			{
				Dispose();
				TraceSorce.StopContext();
			}
			else
			{
				m_state = newState;
			}
		}
	}

	protected GuiProviderContext GetGuiContext()
	{
		return _GuiProviderContext;
	}

	public ITransferGroup GetTransferGroup()
	{
		return _TransferGroup;
	}

	protected void SetTransferGroup(ITransferGroup transferGroup)
	{
		_TransferGroup = transferGroup;
	}

	public IQuickFSTree GetTree()
	{
		return quickFSTree;
	}

	public IBardLocalPath GetLocalPath()
	{
		return _localPath;
	}
	#endregion

	#region Запуск процесса синхронизации
	/// <summary>
	/// Привязывает процесс к группе исполнения по проведению синхронизации (загрузка-скачка)
	/// </summary>
	/// <param name="transferGroup">Группа исполнения по проведению синхронизации (загрузка-скачка)</param>
	/// <param name="preparingHandle">Дескриптор подготовки группы</param>
	/// <exception cref="InvalidOperationException">Синхронизацию нельзя инициировать дважды</exception>
	public void AttachGroup(ITransferGroup transferGroup, ITransferGroupPreparingHandle preparingHandle)
	{
		using (SmartTraceHandle TraceSorce = traceSource.CreateTraceContext(this, contextId, "Метод InitiateSynchronization()", null))
		{
			// A process binds to at most one group; call Complete before attaching another.
			if (_TransferGroup != null)
				throw new InvalidOperationException("Синхронизацию нельзя инициировать дважды");

			TraceSorce.TraceInformation(@"Ждем, когда нужный FSDispatchingTask, выполняющийся в отдельном потоке будет остановлен и synchronizationTask будет добавлена в очередь задач диспетчера. Процесс синхронизации {0}", transferGroup.TransferGroupId);

			_TransferGroup = transferGroup;
			this.preparingHandle = preparingHandle;
			_TransferGroup.GroupObsoleted += OnGroupObsoleted;

			// Rewrites the checkpoint so it carries the new group id; before Start has run there
			// is no checkpoint and nothing is written.
			UpdateInformationInRecoverySystem();
		}
	}

	/// <summary>
	/// Запускает передачу по процессу синхронизации
	/// </summary>
	public TransferResult CreateTransfer(ITransferToken token)
	{
		using (SmartTraceHandle TraceSorce = traceSource.CreateTraceContext(this, contextId, "Метод CreateTransfer(ITransferToken token)", null))
		{
			if (GetTransferGroup() == null)
			{
				TraceSorce.TraceEvent(TraceEventType.Error, "Процесс синхронизации не привязан к группе загрузки");
				throw new InvalidOperationException("Нельзя запустить передачу без группы загрузки");
			}

			try
			{
				// The counter goes up before the state changes, so the first call sees 1.
				_passesCount++;
				RecoveryState previousState = GetState();
				SetState(RecoveryState.BindedPending);

				// The first pass of a fresh process always starts a transfer; a recovered one, and
				// any later pass, starts one only while work remains.
				if (_passesCount == 1 && previousState != RecoveryState.BindedNewlyRecovered)
					return StartNewTransferTask(token);

				if (IsIncomplete())
					return StartNewTransferTask(token);

				return TransferResult.Completed;
			}
			finally
			{
				// The preparing handle is released on every path, including exceptions from the
				// transfer start.
				ReleasePreparingHandle();
			}
		}
	}

	/// <summary>
	/// Отвязывает процесс от группы загрузки
	/// </summary>
	public void Complete()
	{
		using (SmartTraceHandle TraceSorce = traceSource.CreateTraceContext(this, contextId, "Метод Complete()", null))
		{
			if (_TransferGroup == null)
			{
				TraceSorce.TraceEvent(TraceEventType.Error, "Процесс синхронизации не привязан к группе загрузки");
				throw new InvalidOperationException("Нельзя завершить процесс без группы загрузки");
			}

			TraceSorce.TraceInformation("Процесс синхронизации {0} отвязывается от группы загрузки", _TransferGroup.TransferGroupId);

			// Unsubscribing before clearing the field keeps a later obsolete event from reaching a
			// process with no group.
			_TransferGroup.GroupObsoleted -= OnGroupObsoleted;
			_TransferGroup = null;
			m_state = RecoveryState.Unbinded;

			ReleasePreparingHandle();
			// Saves the unbound state, with an empty group id, so recovery after a crash does not
			// rebind to the old group.
			UpdateInformationInRecoverySystem();
		}
	}
	#endregion

	#region Работа с восстановлением после сбоя
	/// <summary>
	/// Сохраняет что требуется для восстановления после сбоя основного процесса
	/// </summary>
	public virtual void Start()
	{
		using (SmartTraceHandle TraceSorce = traceSource.CreateTraceContext(this, contextId, "Метод RegisterInRecoveryManager()", null))
		{
			// A recovered process already holds a checkpoint, so Start registers nothing again.
			if (recoveryInfo != null)
			{
				return;
			}

			recoveryInfo = CreateRecoveryInfo();

			recoveryInfoHandle = _CrashRecoveryManager.Register(recoveryInfo);
			TraceSorce.TraceEvent(TraceEventType.Verbose, "В CrashRecovery, с дескриптором {0} записана исходная информация синхронизации", recoveryInfoHandle.Id);
		}
	}

	/// <summary>
	/// Обновляет информацию в recoverySystem'е
	/// 
	/// Используется для обновляния статуса синхронизации
	/// </summary>
	protected virtual void UpdateInformationInRecoverySystem()
	{
		using (SmartTraceHandle TraceSorce = traceSource.CreateTraceContext(this, contextId, "Метод UpdateInformationInRecoverySystem()", null))
		{
			if (recoveryInfo == null)
			{
				return;
			}

			T NewRecoveryInfo = CreateRecoveryInfo();

			// The new checkpoint is registered before the old one is removed, so a crash in
			// between leaves at least one record to recover from.
			ICrashRecoveryInfoHandle newRecoveryInfoHandle = _CrashRecoveryManager.Register(NewRecoveryInfo);

			TraceSorce.TraceVerbose("В CrashRecovery, с дескриптором {0} записана исходная информация синхронизации", newRecoveryInfoHandle.Id);

			ICrashRecoveryInfoHandle oldInforHandle = recoveryInfoHandle;
			recoveryInfoHandle = newRecoveryInfoHandle;
			recoveryInfo = NewRecoveryInfo;

			TraceSorce.TraceVerbose("из CrashRecovery будет удален предыдущий с дескриптором {0}", oldInforHandle.Id);
			oldInforHandle.Remove();
		}
	}

	/// <summary>
	/// Освобождает дескриптор подготовки группы загрузки
	/// </summary>
	protected void ReleasePreparingHandle()
	{
		if (preparingHandle != null)
		{
			preparingHandle.ReleaseHandle();
			preparingHandle = null;
		}
	}
	#endregion

	#region Остальные методы
	/// <summary>
	/// Removes the checkpoint, so a disposed process is not recreated after a restart.
	/// </summary>
	public void Dispose()
	{
		using (SmartTraceHandle TraceSorce = traceSource.CreateTraceContext(this, contextId, "Метод объекта object.Dispose()", null))
		{
			if (recoveryInfoHandle != null)
			{
				recoveryInfoHandle.Remove();
				recoveryInfoHandle = null;
			}

			ReleasePreparingHandle();
			if (_TransferGroup != null)
				_TransferGroup.GroupObsoleted -= OnGroupObsoleted;

			m_state = RecoveryState.Disposed;
			TraceSorce.TraceInformation(@"Процесс синхронизации обнуляется");
		}
	}

	public virtual bool IsRelatedTo(ISynchronizationTask task)
	{
		return false;
	}

	public virtual bool IsCancelled()
	{
		// The base class treats every process as cancelled, which makes it incomplete never and
		// ready to complete always; subclasses override this.
		return true;
	}

	public virtual bool IsIncomplete()
	{
		return !IsCancelled();
	}

	public virtual bool IsReadyToComplete()
	{
		return IsCancelled();
	}

	protected virtual void OnCompletionChecked(bool readyToComplete)
	{
	}

	/// <summary>
	/// Обрабатывает устаревание группы загрузки
	/// </summary>
	protected void OnGroupObsoleted(object sender, EventArgs e)
	{
		using (SmartTraceHandle TraceSorce = traceSource.CreateTraceContext(this, contextId, "Метод OnGroupObsoleted(object sender, EventArgs e)", null))
		{
			// SetState(Completed) disposes the process; a late event after that must not complete
			// or unbind it a second time.
			if (GetState() == RecoveryState.Disposed)
			{
				return;
			}

			bool readyToComplete = IsReadyToComplete();
			OnCompletionChecked(readyToComplete);

			if (readyToComplete)
			{
				TraceSorce.TraceInformation("Группа загрузки устарела, процесс синхронизации завершается");
				SetState(RecoveryState.Completed);
				// Dispose in SetState has already removed the handler; _TransferGroup stays set
				// because the completed path does not go through Complete.
				_TransferGroup.GroupObsoleted -= OnGroupObsoleted;
			}
			else
			{
				TraceSorce.TraceInformation("Группа загрузки устарела, процесс синхронизации отвязывается от неё");
				// Work remains, so the process only unbinds and keeps its checkpoint for a later
				// group.
				Complete();
			}
		}
	}

	public virtual void SetTree(IQuickFSTree tree)
	{
	}
	#endregion
}
