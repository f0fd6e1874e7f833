/*
 * Keeps the texts of the crash-recovery records as static string fields; two of them are format
 * strings that take a group and a description.
 */
namespace JalvoMex
{
    /// <summary>
    /// Resource strings of the crash-recovery records.
    /// </summary>
    internal static class Lang
    {
        public static string parametersCannotBeNull = "Parameters cannot be null";
        public static string localNameCannotBeNull = "Local name cannot be null";
        public static string cannotHandleCrashRecovery = "Cannot handle this crash recovery record";
        public static string oneWayUpdateDesc = "Background synchronization: one-way update";
        /// <summary>
        /// {0} takes the group and {1} the description, filled in as with String.Format.
        /// </summary>
        public static string descFormat = "Background synchronization of group {0}: {1}";
        public static string twoWayUpdateDesc = "Background synchronization: two-way update of group {0}: {1}";
    }
}
