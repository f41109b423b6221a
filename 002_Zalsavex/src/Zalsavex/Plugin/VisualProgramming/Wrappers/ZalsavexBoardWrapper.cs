/*
 * Wraps a board as a known object, so its id and metadata come from the base wrapper, while its
 * name is read from the typed reference kept here.
 */
using Almetia.Core.Model;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Wrappers
{
    public class ZalsavexBoardWrapper : ZalsavexKnownObjectWrapper, IZalsavexBoardWrapper
    {
        readonly Board board;
        internal Board Board => board;
        public string Name => board.Name;

        public ZalsavexBoardWrapper(Board board) : base(board)
        {
            this.board = board;
        }
    }
}
