// Namespaces that the files import but that supply nothing here.
namespace IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.Impl { }
