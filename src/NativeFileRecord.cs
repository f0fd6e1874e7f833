/// <summary>
/// Reads one change journal record from native memory into a managed UsnRecordData, copies out its
/// file name, and exposes the record's fields through getters. The two path methods ask a
/// PathNameResolver to write a directory path into a StringBuilder for a reference number, then
/// append the file name after a directory separator.
/// </summary>
internal sealed class NativeFileRecord
{
    private UsnRecordData record;
    private readonly PathNameResolver resolver;
    private readonly string fileName;


    internal NativeFileRecord(System.IntPtr recordPointer, PathNameResolver pathResolver)
    {
        record = (UsnRecordData)System.Runtime.InteropServices.Marshal.PtrToStructure(recordPointer, typeof(UsnRecordData));
        // The name lies FileNameOffset bytes from the start of the record rather than inside the
        // marshalled structure, so it is read from the raw pointer.
        fileName = ReadNativeString(recordPointer, record.FileNameOffset, record.FileNameLength);
        resolver = pathResolver;
    }

    public uint GetFileAttributes()
    {
        return record.FileAttributes;
    }

    public ulong GetFileReferenceNumber()
    {
        return record.FileReferenceNumber;
    }

    public ulong GetParentReferenceNumber()
    {
        return record.ParentReferenceNumber;
    }

    public uint GetSecurityId()
    {
        return record.SecurityId;
    }

    public uint GetSourceInfo()
    {
        return record.SourceInfo;
    }

    public long GetTimestamp()
    {
        return record.TimeStamp;
    }

    public long GetUsn()
    {
        return record.Usn;
    }

    public ushort GetMinorVersion()
    {
        return record.MinorVersion;
    }

    public ushort GetMajorVersion()
    {
        return record.MajorVersion;
    }

    public string GetFileName()
    {
        return fileName;
    }

    public uint GetReason()
    {
        return record.Reason;
    }

    private string BuildPath(ulong reference, PathBuilder appendName)
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        // The resolver receives the builder by ref and may replace it with null, which this method
        // treats as an unresolved path and answers with null.
        appendName(reference, ref builder);
        if (builder == null)
            return null;
        // If the resolver writes "C:\dir" and the name is "a.txt", the result on Windows is
        // "C:\dir\a.txt".
        builder.Append(System.IO.Path.DirectorySeparatorChar);
        builder.Append(fileName);
        return builder.ToString();
    }

    public string GetPathByReference()
    {
        return BuildPath(GetParentReferenceNumber(), resolver.AppendName);
    }

    public string GetPathByParent()
    {
        return BuildPath(GetParentReferenceNumber(), resolver.AppendPrefixedName);
    }

    internal uint GetRecordLength()
    {
        return record.RecordLength;
    }

    protected string ReadNativeString(System.IntPtr recordPointer, ushort nameOffset, ushort nameLength)
    {
        // адрес первого буфера с памятью получили, распарсили имя файла
        System.IntPtr namePointer = new System.IntPtr(recordPointer.ToInt64() + nameOffset);

        // FileNameLength counts bytes and UTF-16 uses two bytes per character, so a length of 10
        // reads 5 characters.
        return System.Runtime.InteropServices.Marshal.PtrToStringUni(namePointer, nameLength / 2);
    }

    private delegate void PathBuilder(ulong reference, ref System.Text.StringBuilder builder);
}
