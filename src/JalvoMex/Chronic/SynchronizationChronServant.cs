/*
 * Runs on a fixed period to start a local-to-local synchronization of everything through the
 * shared manager, with the first run one local interval after construction. A run counter picks
 * the priority: one run in every skip-ratio runs is high priority and the rest are low priority.
 * Runs that come late are ignored rather than caught up.
 */
using System;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using Utils.Chronic;

namespace JalvoMex.Chronic
{
    public class SynchronizationChronServant : ChronServant
    {
        private readonly SynchronizationManager m_synchronizationManager;
        private readonly int m_skipRatio;
        private long m_serveCount;

        public SynchronizationChronServant(SynchronizationManager synchronizationManager) :
            base(
                DateTime.UtcNow + TimeSpan.FromSeconds(SynchronizationConstants.TwoWayLocalSynchroIntervalSec), 
                TimeSpan.FromSeconds(SynchronizationConstants.TwoWayLocalSynchroIntervalSec),
                ChronType.Periodic,
                ServantRestDelayStrategy.IgnoreIfLate,
                "Local-local synchronization chron servant")
        {
            m_synchronizationManager = synchronizationManager;
            // Integer division, so for example a 300-second combined interval over a 60-second
            // local interval gives 5, and runs 0, 5, 10 and so on are high priority. The combined
            // interval must be at least the local one, or the ratio is 0 and the modulo below
            // divides by zero.
            m_skipRatio = SynchronizationConstants.TwoWayBothSynchroIntervalSec/
                          SynchronizationConstants.TwoWayLocalSynchroIntervalSec;
        }

        public override void Serve()
        {
            // The count read before the increment decides the mode, so the very first run (count
            // 0) is high priority.
            long servicesCount = m_serveCount;
            System.Threading.Interlocked.Increment(ref m_serveCount);

            if (servicesCount%m_skipRatio == 0)
                m_synchronizationManager.SynchronizeAllNow(GuiProviderContext.InteractiveGui,
                                                           SynchronizationType.LocalToLocal,
                                                           SyncNowMode.HighPriority);
            else
                m_synchronizationManager.SynchronizeAllNow(GuiProviderContext.InteractiveGui,
                                                           SynchronizationType.LocalToLocal, SyncNowMode.LowPriority);
        }
    }
}
