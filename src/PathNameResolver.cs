/*
 * Resolves 64-bit file IDs to names by opening each file by ID, relative to a device handle,
 * through native NT calls. It then queries the file's name into one preallocated 512-byte buffer.
 * Results are cached per ID under a lock, which also serializes use of that shared buffer; a
 * failed lookup is cached as null so it is never retried. AppendPrefixedName writes the volume
 * name before the resolved name. Dispose frees only the name buffer, so the device handle stays
 * the caller's to close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal sealed class PathNameResolver : IDisposable
{
	public PathNameResolver (IntPtr aDeviceHandle, string volumeName)
	{
		mAttributeQueryHandle = aDeviceHandle;

		//[sysInteraction]
		mBuffer = Marshal.AllocHGlobal (nameBufferLength);

		this.volumeName = volumeName;
	}

	public void Dispose ()
	{
		//[sysInteraction]
		Marshal.FreeHGlobal (mBuffer);
	}

	/// <summary>
	/// aResult is passed by ref because a failed or cached-failed lookup replaces the caller's
	/// builder reference with null instead of appending.
	/// </summary>
	protected void ResolveName (UInt64 aFileId, ref StringBuilder aResult)
	{
		lock (pathCacheLock) {
			if (pathCache.ContainsKey (aFileId))
			{
				if (pathCache[aFileId] != null)
					aResult.Append (pathCache[aFileId]);
				else
					aResult = null;
			}
			else
			{
        			// SizeOf a UInt64 gives 8, so the ID is written into an 8-byte unmanaged
        			// buffer that p then describes by length and pointer.
        			UInt16 fileIdBufferLength = (UInt16)Marshal.SizeOf (aFileId);
				//[sysInteraction]
				IntPtr fileIdBufferPointer = Marshal.AllocHGlobal ((int)fileIdBufferLength);

				//[sysInteraction]
				Marshal.WriteInt64 (fileIdBufferPointer, (Int64)aFileId);

				var p = new JournalHeader ();
				p.Length = fileIdBufferLength;
				p.MaximumLength = fileIdBufferLength;
				p.Buffer = fileIdBufferPointer;

				//[sysInteraction]
				IntPtr pNameInfo = Marshal.AllocHGlobal (Marshal.SizeOf (p));

				//[sysInteraction]
				Marshal.StructureToPtr (p, pNameInfo, true);

				var oa = new NativeBufferInfo ();
				oa.Length = Marshal.SizeOf (oa);
				oa.RootDirectory = mAttributeQueryHandle;
				oa.Attributes = 0x40u;
				oa.ObjectName = pNameInfo;
				oa.SecurityDescriptor = IntPtr.Zero;
				oa.SecurityQualityOfService = IntPtr.Zero;

				//[sysInteraction]
				IntPtr pOa = Marshal.AllocHGlobal (Marshal.SizeOf (oa));

				//[sysInteraction]
				Marshal.StructureToPtr (oa, pOa, true);

				UsnRecordHeader ioStatusBlock = new UsnRecordHeader ();
				long AllocationSize = 0L;
				IntPtr fileHandleStd;

				int status = NativeFiles.NtCreateFileProxy (out fileHandleStd,
					FileAccess.Read,
					ref oa,
					ref ioStatusBlock,
					ref AllocationSize,
					0,
					FileShare.ReadWrite,
					1,
					(uint) (0x00002000 | 0x00004000),
					IntPtr.Zero,
					0);

				// The null cache entry makes later calls for this ID fail at the cache check
				// without reopening; only the three allocations need freeing, since no handle was
				// opened.
				if (status != 0)
				{
					pathCache.Add (aFileId, null);
					idsWithLinks.Add (aFileId, 1);
					aResult = null;
					Marshal.FreeHGlobal (fileIdBufferPointer);
					Marshal.FreeHGlobal (pNameInfo);
					Marshal.FreeHGlobal (pOa);
					return;
				}

				status = NativeFiles.NtQueryInformationFileProxy (fileHandleStd,
					ref ioStatusBlock,
					mBuffer,
					(uint) nameBufferLength,
					FileNameInformation);

				// The same as the open failure, but the handle opened above must also be closed.
				if (status != 0)
				{
					pathCache.Add (aFileId, null);
					idsWithLinks.Add (aFileId, 1);
					aResult = null;
					Marshal.FreeHGlobal (fileIdBufferPointer);
					Marshal.FreeHGlobal (pNameInfo);
					Marshal.FreeHGlobal (pOa);
					NativeFiles.NtCloseProxy (fileHandleStd);
					return;
				}

				//[sysInteraction]
				IntPtr mBuffer2 = mBuffer;
				int fileNameLength = Marshal.ReadInt32 (mBuffer2);
				NativeFiles.AdvancePtr (ref mBuffer2, 4);
				string sParentFileName = Marshal.PtrToStringUni (mBuffer2, fileNameLength / 2);

				aResult.Append (sParentFileName);
				Marshal.FreeHGlobal (fileIdBufferPointer);
				Marshal.FreeHGlobal (pNameInfo);
				Marshal.FreeHGlobal (pOa);

				NativeFiles.NtCloseProxy (fileHandleStd);

				pathCache.Add (aFileId, sParentFileName);
				idsWithLinks.Add (aFileId, 1);
			}
		}
	}

	public void AppendName (UInt64 aFileId, ref StringBuilder aResult)
	{
		ResolveName (aFileId, ref aResult);
	}

	/// <summary>
	/// If resolution fails, the volume name has already been appended to the original builder
	/// before aResult is set to null.
	/// </summary>
	public void AppendPrefixedName (UInt64 aFileId, ref StringBuilder aResult)
	{
		aResult.Append (volumeName);

		AppendName (aFileId, ref aResult);
	}

	/// <summary>
	/// After the 4-byte length field, this leaves room for 254 UTF-16 characters.
	/// </summary>
	private const int nameBufferLength = 512;
	private const int FileNameInformation = 9;

	private readonly IntPtr mAttributeQueryHandle;
	private readonly IntPtr mBuffer;
	private readonly string volumeName;
	private readonly Dictionary<UInt64, string> pathCache = new Dictionary<UInt64, string> ();
	private readonly object pathCacheLock = new object ();
	private readonly Dictionary<UInt64, Int32> idsWithLinks = new Dictionary<UInt64, Int32> ();
}
