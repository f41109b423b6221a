using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.UI.Animations
{
    /// <summary>
    /// Shakes the comment editor sideways around its position, e.g. when a click outside it is
    /// refused while it holds unsent text. Each step hands the shifted position to PositionUpdater;
    /// the last step, and a cancel, hand back the rest position. Steps run on the caller's
    /// synchronization context.
    /// </summary>
    public class CommentEditorShakeAnimation
    {
        private static readonly int[] Offsets = [10, -10, 8, -8, 5, -5, 2, -2, 0];
        private static readonly TimeSpan StepDuration = TimeSpan.FromMilliseconds(30);
        private CancellationTokenSource cancellation;

        /// <summary>
        /// Receives every position of the animation.
        /// </summary>
        public Action<Point> PositionUpdater { get; set; }

        /// <summary>
        /// The rest position the shake moves around; the host keeps it current.
        /// </summary>
        public Point Position { get; set; }

        /// <summary>
        /// Starts the shake; a shake already running is cancelled first.
        /// </summary>
        public void Play()
        {
            Cancel();
            cancellation = new CancellationTokenSource();
            _ = RunAsync(cancellation.Token);
        }

        public void Cancel()
        {
            if (cancellation is null)
            {
                return;
            }

            cancellation.Cancel();
            cancellation.Dispose();
            cancellation = null;
            PositionUpdater?.Invoke(Position);
        }

        private async Task RunAsync(CancellationToken token)
        {
            foreach (var offset in Offsets)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                PositionUpdater?.Invoke(new Point(Position.X + offset, Position.Y));
                try
                {
                    await Task.Delay(StepDuration, token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    }
}
