/*
 * Asynchronously fetches a standard library model and its title block types, and offers a
 * parameterless Reset operation.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Services.StandardLibrary;

public interface IStandardLibraryService
{
    Task<StandardLibraryModel> GetLibraryModelAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<TitleBlockType>> GetTitleBlockTypesAsync(CancellationToken cancellationToken);

    void Reset();
}
