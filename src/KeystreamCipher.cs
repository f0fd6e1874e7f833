/// <summary>
/// Transforms data in place and returns the same array, using a keystream seeded from header bytes
/// 0–2 and the data length and mixing in the previous input byte. The header needs at least three
/// bytes.
/// </summary>
internal static class KeystreamCipher
{
    public static byte[] Transform(byte[] header, byte[] data)
    {
        byte seedByte = header[1];
        int length = data.Length;
        byte previous = (byte)(length + 11 ^ seedByte + 7);
        uint state = (header[0] | (uint)header[2] << 8) + ((uint)previous << 3);
        ushort keyWord = 0;
        for (int index = 0; index < length; index++)
        {
            // One generator step serves two bytes: the low byte of keyWord at even indexes, then
            // its high byte.
            if ((index & 1) == 0)
            {
                state = state * 214013u + 2531011u;
                keyWord = (ushort)(state >> 16);
            }
            byte keyByte = (byte)keyWord;
            keyWord >>= 8;
            byte current = data[index];
            data[index] = (byte)(current ^ seedByte ^ previous + 3 ^ keyByte);
            previous = current;
        }
        return data;
    }
}
