/*
 * Reads the "synchronization" configuration section, which exposes a single twoWayAutoBackup flag.
 */
using System;
using System.Configuration;

namespace JalvoMex.Configuration
{
    public class SynchronizationConfig : ConfigurationSection
    {
        public static SynchronizationConfig GetConfig()
        {
            // If the section is absent from configuration, a new instance is returned, so
            // TwoWayAutoBackup falls back to its default of true.
            SynchronizationConfig section = ((SynchronizationConfig) ConfigurationManager.GetSection("synchronization")) ??
                                            new SynchronizationConfig();
            return section;
        }

        [ConfigurationProperty("twoWayAutoBackup", DefaultValue = true)]
        public Boolean TwoWayAutoBackup
        {
            get
            {
                return (Boolean) this["twoWayAutoBackup"];
            }
        }
    }
}
