/*
 * Wraps a board as a named container, reading Name from its board wrapper each time it is asked.
 */
using Zalsavex.Plugin.VisualProgramming.Interfaces;
using System.Text;

namespace Zalsavex.Plugin.VisualProgramming.Parameters
{
    public class ZalsavexBoard : ZalsavexContainer
    {
        private readonly IZalsavexBoardWrapper zalsavexBoard;

        internal IZalsavexBoardWrapper ZalsavexBoardImpl => zalsavexBoard;

        public override string Name => zalsavexBoard.Name;

        public ZalsavexBoard(
            IZalsavexBoardWrapper zalsavexBoard, ZalsavexProject project)
            : base(zalsavexBoard, project)
        {
            this.zalsavexBoard = zalsavexBoard;
        }

        public override string ToString()
        {
            // Unlike the asset labels, the quoted name is always written, so a null or empty name
            // gives Board: "" before the creator and the id.
            StringBuilder sb = new StringBuilder("Board: \"" + this.Name + "\"");
            if (this.CreatedBy != null)
            {
                sb.Append(", created by: " + this.CreatedBy);
            }

            sb.Append($" {this.ObjectId}");
            return sb.ToString();
        }
    }
}
