/*
 * Maps each Revit document to a DocumentState, built through dependency injection with the
 * document as an extra constructor argument. Each state is disposed when cleared and titled by its
 * document title, or "Unknown". The active state's project view model is exposed.
 */
namespace Zalsavex.Plugin.Revit.Managers;

// Manages the state of Revit documents in Zalsavex.
internal class DocumentStateManager :
    StreamingStateMapBase<Document, DocumentState>, INoodleProjectViewModelSource
{
    private readonly IServiceProvider serviceProvider;

    public DocumentStateManager(IServiceProvider serviceProvider, ILogger<DocumentStateManager> logger)
        : base(logger)
    {
        this.serviceProvider = serviceProvider.ThrowIfNull();
    }

    protected override string GetTitle(Document? document) => document?.Title ?? "Unknown";

    protected override DocumentState CreateState(Document document)
    {
        return ActivatorUtilities.CreateInstance<DocumentState>(this.serviceProvider, [document]);
    }

    protected override void ClearState(DocumentState state)
    {
        state.Dispose();
    }

    public NoodleProjectViewModel? ActiveProjectViewModel => this.Active?.NoodleProjectViewModel;
}
