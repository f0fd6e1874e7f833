/*
 * Base for crash-recovery records of a synchronization process. It keeps the GUI context given at
 * construction and a synchronization manager supplied later through Init. Subclasses read the
 * manager through Manager when they implement Recover.
 */
using System;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.GUI;

namespace JalvoMex.CrashRecovery
{
    [Serializable]
    internal abstract class AbstractSynchronizationProcessRecoveryInfo : ICrashRecoveryInfo, ISynchronizationProcessRecoveryInfo, IDisposable
    {
        private ISynchronizationManager m_manager;
        private GuiProviderContext m_guiContext;

        protected AbstractSynchronizationProcessRecoveryInfo(GuiProviderContext guiContext)
        {
            SetGuiContext(guiContext);
        }

        public abstract BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle handle);

        /// <summary>
        /// Holds null until Init has been called, so recovery code that uses it needs Init to run
        /// first.
        /// </summary>
        protected ISynchronizationManager Manager
        {
            get
            {
                return m_manager;
            }
        }
        protected void SetManager(ISynchronizationManager manager)
        {
            m_manager = manager;
        }
        /// <summary>
        /// The context given to the constructor.
        /// </summary>
        public GuiProviderContext GuiContext
        {
            get
            {
                return m_guiContext;
            }
        }
        private void SetGuiContext(GuiProviderContext context)
        {
            m_guiContext = context;
        }

        public void Init(ISynchronizationManager manager)
        {
            SetManager(manager);
        }

        /// <summary>
        /// Does nothing here; subclasses override it to release their own resources.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}
