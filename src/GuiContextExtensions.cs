/*
 * Reads the GUI context from transfer recovery info, falling back to the interactive GUI.
 */
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement.TransferTasksRestore;


static class GuiContextExtensions
{
    	public static GuiProviderContext GetGuiContext(this ITransferTaskRecoveryInfo aThis)
	{
	    // An extension method can be called on a null receiver, which maps to InteractiveGui.
	    if(aThis==null)return GuiProviderContext.InteractiveGui;
	    return aThis.GuiContext;
	}
}
