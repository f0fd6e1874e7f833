/*
 * Opens a volume by its device path and works with its change journal through device control
 * calls: query, create, delete and read. The handle must be opened by a constructor before any
 * other call, and Dispose closes it. Reading queries the journal first, then repeatedly fills a 1
 * MiB unmanaged buffer starting at a USN. It walks the records in each buffer, applies the filter
 * and passes matching records to a callback. Win32 error codes are turned into specific exception
 * types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// Дескриптор тома для работы с журналом изменений файловой системы
/// </summary>
internal sealed class VolumeHandle : IDisposable
{
	#region Константы
	/// <summary>
	/// 1048576 = 1024 × 1024. It serves as the read buffer size in bytes and, as Megabyte, as the
	/// factor that turns journal sizes given in megabytes into bytes.
	/// </summary>
	private const int BufferSize = 1048576;
	private const ulong Megabyte = 1048576;
	private const uint FsctlReadUsnJournal = 590011;
	private const uint FsctlCreateUsnJournal = 590055;
	private const uint FsctlQueryUsnJournal = 590068;
	private const uint FsctlDeleteUsnJournal = 590072;
	#endregion

	#region Приватные поля
	private readonly string _volumeName;
	private IntPtr _handle = IntPtr.Zero;
	#endregion

	/// <summary>
	/// Обработчик очередной записи журнала
	/// </summary>
	public delegate void RecordCallback(NativeFileRecord record);

	#region Конструкторы
	public VolumeHandle(DriveInfo drive)
	{
		// Strips the trailing separator so that, for example, "C:\" becomes "C:" and the device
		// path becomes "\\.\C:".
		string volumeName = drive.RootDirectory.FullName.TrimEnd(new char[] { Path.DirectorySeparatorChar });
		string volumePath = string.Format(@"\\.\{0}", volumeName);
		_volumeName = volumeName;
		Open(volumePath);
	}

	public VolumeHandle(string volumeName)
	{
		_volumeName = volumeName;
		Open(string.Format(@"\\.\{0}", volumeName));
	}
	#endregion

	#region Открытие и закрытие тома
	private void Open(string volumePath)
	{
		_handle = NativeFiles.CreateFile(volumePath, FileAccess.ReadWrite, FileShare.ReadWrite, IntPtr.Zero, CreationDisposition.OpenExisting, 0u, IntPtr.Zero);
		// A negative handle value counts as failure; the last Win32 error picks the exception
		// type.
		if (_handle.ToInt64() < 0L)
		{
			_handle = IntPtr.Zero;
			int errorCode = Marshal.GetLastWin32Error();
			if (errorCode == 5)
				throw new VolumeAccessDeniedException(errorCode, "Не удалось открыть том");
			if (errorCode == 2 || errorCode == 3 || errorCode == 123)
				throw new VolumeNotFoundException(errorCode, "Не удалось открыть том");
			throw new SystemErrorException(errorCode, "Не удалось открыть том");
		}

		try
		{
			// Checks the journal at open; an unsupported journal closes the handle and is passed on,
			// while other synchronization errors are ignored so a volume without a journal can still
			// be opened.
			QueryJournal();
		}
		catch (JournalUnsupportedException)
		{
			// An unsupported journal closes the handle before rethrowing; other
			// SynchronizationException errors leave the volume open.
			Dispose();
			throw;
		}
		catch (SynchronizationException)
		{
		}
	}

	public void Dispose()
	{
		if (_handle != IntPtr.Zero)
			NativeFiles.CloseHandle(_handle);
	}
	#endregion

	#region Чтение журнала
	/// <summary>
	/// Collects every record delivered to the callback into a list; the first USN returned by
	/// ReadRecords is discarded.
	/// </summary>
	public IEnumerable<NativeFileRecord> GetRecords(PathExclusionFilter filter)
	{
		IList<NativeFileRecord> records = new List<NativeFileRecord>();
		ReadRecords(new RecordCallback(records.Add), filter);
		return records;
	}

	public long ReadRecords(RecordCallback callback, PathExclusionFilter filter)
	{
		// A fresh state, so the byte and record counters start from zero.
		UsnJournalState state = new UsnJournalState();
		return ReadRecordsWithBuffer(callback, filter, state);
	}

	public long ReadRecordsWithBuffer(RecordCallback callback, PathExclusionFilter filter, UsnJournalState state)
	{
		FileInfoSnapshot journal = QueryJournal();
		IntPtr buffer = Marshal.AllocHGlobal(BufferSize);
		long result;
		try
		{
			// Without a start USN in the filter, reading begins at the journal's first USN; a
			// missing record limit or reason mask means no limit and all reasons.
			long startUsn = filter.GetStartUsn().HasValue ? filter.GetStartUsn().Value : journal.GetFirstUsn();
			long processedCount = 0L;
			long maxCount = filter.GetMaxRecords().HasValue ? filter.GetMaxRecords().Value : long.MaxValue;
			uint reasonMask = filter.GetReasonMask().HasValue ? (uint)filter.GetReasonMask().Value : uint.MaxValue;
			long? firstRecordUsn = null;

			VolumeDataBuffer readData = new VolumeDataBuffer();
			readData.ReasonMask = reasonMask;
			readData.ReturnOnlyOnClose = 0u;
			readData.Timeout = 0ul;
			readData.BytesToWaitFor = 0ul;
			readData.StartUsn = startUsn;
			readData.UsnJournalId = journal.GetJournalId();

			PathNameResolver resolver = new PathNameResolver(_handle, _volumeName);
			long recordsCount = 0L;

			// Stops at the next USN captured by the query at the start of this call, so records
			// added during the read are not chased.
			while (startUsn < journal.GetNextUsn() && processedCount < maxCount)
			{
				readData.StartUsn = startUsn;
				int bytesReturned;
				int errorCode = NativeFiles.ReadUsnJournal(_handle, FsctlReadUsnJournal, readData, buffer, BufferSize, out bytesReturned);
				// Bytes are added to the state before the error check, so a failed read still
				// counts what it returned.
				state.SetBytesRead(state.GetBytesRead() + bytesReturned);
				if (errorCode != 0)
					throw new JournalReadException(errorCode, "Ошибка при работе с журналом изменений тома");

				IntPtr current = buffer;
				// Each output starts with an 8-byte USN to continue from, which becomes the next
				// start; the records follow it.
				startUsn = Marshal.ReadInt64(current);
				NativeFiles.AdvancePtr(ref current, typeof(ulong));

				// Loops while the unread bytes are at least the size of one record structure. For
				// example, an output of only 8 bytes leaves nothing after the header, so no
				// records are parsed.
				while (bytesReturned - (current.ToInt64() - buffer.ToInt64()) + 1L > Marshal.SizeOf(typeof(UsnRecordData)))
				{
					// Counts every parsed record, filtered or not; the total is stored in the
					// state and the first USN seen is returned, or long.MaxValue when none was
					// read.
					recordsCount++;
					NativeFileRecord record = new NativeFileRecord(current, resolver);
					NativeFiles.AdvancePtr(ref current, (int)record.GetRecordLength());

					if (!firstRecordUsn.HasValue)
						firstRecordUsn = record.GetUsn();

					// A record reaches the callback only when its path is included, the limit
					// isn't reached, a target USN is set and the record's USN is at most that
					// target.
					if (filter.IsPathIncluded(record) && processedCount < maxCount)
					{
						long? targetUsn = filter.GetTargetUsn();
						if (targetUsn.HasValue && record.GetUsn() <= targetUsn.Value)
						{
							callback(record);
							processedCount++;
						}
					}
				}
			}

			state.SetRecordCount(recordsCount);
			result = firstRecordUsn.HasValue ? firstRecordUsn.Value : long.MaxValue;
		}
		finally
		{
			Marshal.FreeHGlobal(buffer);
		}
		return result;
	}
	#endregion

	#region Управление журналом
	/// <summary>
	/// Zero means success; the specific codes map to unsupported, deleting and not-active journal
	/// exceptions, and any other code maps to a generic system error.
	/// </summary>
	private void ThrowOnError(int errorCode, string message)
	{
		if (errorCode == 0)
			return;
		if (errorCode == 1)
			throw new JournalUnsupportedException(errorCode, message);
		if (errorCode == 1178)
			throw new JournalDeletingException(errorCode, message);
		if (errorCode == 1179)
			throw new JournalNotActiveException(errorCode, message);
		throw new SystemErrorException(errorCode, message);
	}

	public FileInfoSnapshot CreateJournal(ulong maximumSize, ulong allocationDelta)
	{
		ExtentPair createData = new ExtentPair();
		// Sizes are given in megabytes; for example, 32 becomes 33554432 bytes.
		createData.MaximumSize = maximumSize * Megabyte;
		createData.AllocationDelta = allocationDelta * Megabyte;
		object output = null;
		int errorCode = NativeFiles.DeviceIoControl(_handle, FsctlCreateUsnJournal, createData, ref output);
		ThrowOnError(errorCode, "Ошибка при работе с журналом изменений тома");
		// Re-queries so the caller receives the state of the journal just created.
		return QueryJournal();
	}

	public void DeleteJournal(FileInfoSnapshot journal)
	{
		UsnFileKey deleteData = new UsnFileKey();
		deleteData.UsnJournalId = journal.GetJournalId();
		deleteData.DeleteFlags = 3u;
		object output = null;
		int errorCode = NativeFiles.DeviceIoControl(_handle, FsctlDeleteUsnJournal, deleteData, ref output);
		ThrowOnError(errorCode, "Ошибка при работе с журналом изменений тома");
	}

	public FileInfoSnapshot QueryJournal()
	{
		// The structure is boxed so the native wrapper can fill it through the reference; it is
		// unboxed into a snapshot after the error check.
		object journalData = default(UsnJournalData);
		int errorCode = NativeFiles.DeviceIoControl(_handle, FsctlQueryUsnJournal, null, ref journalData);
		ThrowOnError(errorCode, "Ошибка при работе с журналом изменений тома");
		return new FileInfoSnapshot((UsnJournalData)journalData);
	}
	#endregion
}
