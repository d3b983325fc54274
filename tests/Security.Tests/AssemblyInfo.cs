using Xunit;

// The jobs share static state (GlobalInfo, LnEngine.caType, TokenLoader's DLL path, settings in the
// environment) and Windows Forms dialogs, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
