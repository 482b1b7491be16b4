using Godot;
using ColorMatch.Data;

namespace ColorMatch.Game
{
    /// <summary>
    /// A lightweight match area for rendering as background
    /// </summary>
    public class MatchAreaLite : MatchAreaBase
    {
        /// <summary>
        /// Adds nothing of its own and passes all three arguments straight to the base constructor.
        /// </summary>
        public MatchAreaLite(PuzzleDefinition puzzleDefinition, MatchAreaProgressState previousState, NodePool<MatchShapeBase> shapePool) : base(puzzleDefinition, previousState, shapePool)
        {
        }
    }
}
