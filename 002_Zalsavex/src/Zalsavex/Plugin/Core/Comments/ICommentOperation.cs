/*
 * A unit of comment work with a begin step, an async execute step and an operation that reverses
 * it.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Comments
{
    public interface ICommentOperation
    {
        ICommentOperation RevertOperation { get; }
        void Begin();
        Task Execute(CancellationToken cancellationToken);
    }
}
