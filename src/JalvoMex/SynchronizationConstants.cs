/*
 * Shared synchronization settings. Apart from the version constant, these are mutable static
 * fields, so they can be changed at runtime.
 */
namespace JalvoMex {
    // ReSharper disable ConvertToConstant.Global
    // ReSharper disable FieldCanBeMadeReadOnly.Global
    public static class SynchronizationConstants {
        /// <summary>
        /// As a const, this value is compiled into any referencing assembly.
        /// </summary>
        public const int SynchronizationVersion = 2;

        public static string SmartTraceName = @"BGMgmtCymeVelZlobIsDecomposedBardProcess";

        public static int TwoWayLocalSynchroIntervalSec = 5;

        public static int TwoWayBothSynchroIntervalSec = 30;

        public static int ActivelyRotChange = 50;

        public static string synchConfigSectionName = "synchronization";

        public static string synchIncludeFileExtension = ".config";

        public static string LogGroupPrefix = "[BG] ";
    }
}
