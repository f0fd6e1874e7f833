/// <summary>
/// Copies one USN record from unmanaged memory into a UsnRecordData structure and reads its UTF-16
/// file name during construction, so later calls never use the pointer. The getters return record
/// fields under their own accessor names. The path methods ask the PathNameResolver to fill a
/// builder for a reference, then append the separator and the file name.
/// </summary>
internal sealed class NativeFileRecord
{
    private UsnRecordData record;
    private readonly PathNameResolver resolver;
    private readonly string fileName;


    internal NativeFileRecord(System.IntPtr recordPointer, PathNameResolver pathResolver)
    {
        // The pointer only has to stay valid during construction, because both the structure and
        // the name string are copied out here.
        record = (UsnRecordData)System.Runtime.InteropServices.Marshal.PtrToStructure(recordPointer, typeof(UsnRecordData));
        fileName = ReadNativeString(recordPointer, record.FileNameOffset, record.FileNameLength);
        resolver = pathResolver;
    }

    public uint GetFlags()
    {
        return record.FileAttributes;
    }

    public ulong GetParentReference()
    {
        return record.FileReferenceNumber;
    }

    public ulong GetFileReference()
    {
        return record.ParentReferenceNumber;
    }

    public uint GetNameLength()
    {
        return record.SecurityId;
    }

    public uint GetNameOffset()
    {
        return record.SourceInfo;
    }

    public long GetTimestamp()
    {
        return record.TimeStamp;
    }

    public long GetLastWriteTime()
    {
        return record.Usn;
    }

    public ushort GetNameCount()
    {
        return record.MinorVersion;
    }

    public ushort GetRecordLength()
    {
        return record.MajorVersion;
    }

    public string GetDisplayName()
    {
        return fileName;
    }

    public uint GetSequence()
    {
        return record.Reason;
    }

    private string BuildPath(ulong reference, PathBuilder appendName)
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        appendName(reference, ref builder);
        // The builder is passed by ref, so the resolver can set it to null to mean there is no
        // path; BuildPath then returns null.
        if (builder == null)
            return null;
        // Example: if the resolver fills "C:\dir" and fileName is "a.txt", the result on Windows
        // is "C:\dir\a.txt".
        builder.Append(System.IO.Path.DirectorySeparatorChar);
        builder.Append(fileName);
        return builder.ToString();
    }

    public string GetPathByReference()
    {
        return BuildPath(GetFileReference(), resolver.AppendName);
    }

    public string GetPathByParent()
    {
        // Both path methods pass GetFileReference(), which returns ParentReferenceNumber; they
        // differ only in which resolver method fills the prefix.
        return BuildPath(GetFileReference(), resolver.AppendPrefixedName);
    }

    internal uint GetSecurityId()
    {
        return record.RecordLength;
    }

    protected string ReadNativeString(System.IntPtr recordPointer, ushort nameOffset, ushort nameLength)
    {
        // адрес первого буфера с памятью получили, распарсили имя файла
        long address = recordPointer.ToInt64();

        ushort offset = nameOffset;
        System.IntPtr offsetPointer = new System.IntPtr(address + offset);
        System.IntPtr namePointer = offsetPointer;
        ushort lengthInBytes = nameLength; // length in BYTEs

        // The offset counts from the start of the record, and the byte length is halved because
        // each UTF-16 character takes two bytes; for example, 10 bytes gives 5 characters.
        return System.Runtime.InteropServices.Marshal.PtrToStringUni(namePointer, lengthInBytes / 2);
    }

    private delegate void PathBuilder(ulong reference, ref System.Text.StringBuilder builder);
}
