using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// USN reason flags of the NTFS change journal (and the directory attribute bit) as a mask.
/// </summary>
[Flags]
internal enum JournalAccessRight : uint
{
    USN_REASON_DATA_OVERWRITE = 0x00000001,
    USN_REASON_DATA_EXTEND = 0x00000002,
    USN_REASON_DATA_TRUNCATION = 0x00000004,
    FILE_ATTRIBUTE_DIRECTORY = 0x00000010,
    USN_REASON_FILE_CREATE = 0x00000100,
    USN_REASON_FILE_DELETE = 0x00000200,
    USN_REASON_RENAME_OLD_NAME = 0x00001000,
    USN_REASON_RENAME_NEW_NAME = 0x00002000
}

/// <summary>
/// Creation dispositions of CreateFile.
/// </summary>
internal enum CreationDisposition : uint
{
    OpenExisting = 3
}

/// <summary>
/// Native calls of the volume and journal code (Windows only: kernel32 and ntdll).
/// </summary>
internal static class NativeFiles
{
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr CreateFile(string fileName, FileAccess desiredAccess, FileShare shareMode, IntPtr securityAttributes, CreationDisposition creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
    internal static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
    private static extern bool DeviceIoControl(IntPtr device, uint controlCode, IntPtr inBuffer, int inBufferSize, IntPtr outBuffer, int outBufferSize, out int bytesReturned, IntPtr overlapped);

    [DllImport("ntdll.dll", EntryPoint = "NtCreateFile")]
    internal static extern int NtCreateFileProxy(out IntPtr fileHandle, FileAccess desiredAccess, ref NativeBufferInfo objectAttributes, ref UsnRecordHeader ioStatusBlock, ref long allocationSize, uint fileAttributes, FileShare shareAccess, uint createDisposition, uint createOptions, IntPtr eaBuffer, uint eaLength);

    [DllImport("ntdll.dll", EntryPoint = "NtQueryInformationFile")]
    internal static extern int NtQueryInformationFileProxy(IntPtr fileHandle, ref UsnRecordHeader ioStatusBlock, IntPtr fileInformation, uint length, int fileInformationClass);

    [DllImport("ntdll.dll", EntryPoint = "NtClose")]
    internal static extern int NtCloseProxy(IntPtr handle);

    /// <summary>
    /// DeviceIoControl with the read structure as input into a caller's buffer; returns 0 or the
    /// system error code.
    /// </summary>
    internal static int ReadUsnJournal(IntPtr device, uint controlCode, VolumeDataBuffer input, IntPtr outBuffer, int outBufferSize, out int bytesReturned)
    {
        return DeviceIoControl(device, controlCode, input, outBuffer, outBufferSize, out bytesReturned);
    }

    /// <summary>
    /// DeviceIoControl with an optional structure as input and an optional boxed structure as
    /// output, written back into output; returns 0 or the system error code.
    /// </summary>
    internal static int DeviceIoControl(IntPtr device, uint controlCode, object input, ref object output)
    {
        int outSize = output == null ? 0 : Marshal.SizeOf(output);
        IntPtr outBuffer = outSize == 0 ? IntPtr.Zero : Marshal.AllocHGlobal(outSize);
        try
        {
            int bytesReturned;
            int error = DeviceIoControl(device, controlCode, input, outBuffer, outSize, out bytesReturned);
            if (error == 0 && output != null)
                output = Marshal.PtrToStructure(outBuffer, output.GetType());
            return error;
        }
        finally
        {
            if (outBuffer != IntPtr.Zero)
                Marshal.FreeHGlobal(outBuffer);
        }
    }

    private static int DeviceIoControl(IntPtr device, uint controlCode, object input, IntPtr outBuffer, int outSize, out int bytesReturned)
    {
        int inSize = input == null ? 0 : Marshal.SizeOf(input);
        IntPtr inBuffer = inSize == 0 ? IntPtr.Zero : Marshal.AllocHGlobal(inSize);
        try
        {
            if (input != null)
                Marshal.StructureToPtr(input, inBuffer, false);
            return DeviceIoControl(device, controlCode, inBuffer, inSize, outBuffer, outSize, out bytesReturned, IntPtr.Zero) ? 0 : Marshal.GetLastWin32Error();
        }
        finally
        {
            if (inBuffer != IntPtr.Zero)
                Marshal.FreeHGlobal(inBuffer);
        }
    }

    /// <summary>
    /// Moves the pointer past one value of the given type.
    /// </summary>
    internal static void AdvancePtr(ref IntPtr pointer, Type type)
    {
        AdvancePtr(ref pointer, Marshal.SizeOf(type));
    }

    internal static void AdvancePtr(ref IntPtr pointer, int bytes)
    {
        pointer = new IntPtr(pointer.ToInt64() + bytes);
    }
}
