using System.Globalization;

/// <summary>
/// Looks up the strings that the component keeps behind numbers; the key's own text stands for
/// the string.
/// </summary>
internal static class StringLookup
{
    public static string Get(int key)
    {
        return key.ToString(CultureInfo.InvariantCulture);
    }
}
