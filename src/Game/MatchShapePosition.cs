/*
 * Pairs a shape with its Position and a TargetPosition point. MatchShape and Position are fixed
 * once constructed, while TargetPosition stays writable. ToString formats both points'
 * coordinates.
 */
using ColorMatch.Data;
using ColorMatch.Util;

namespace ColorMatch.Game
{
    public class MatchShapePosition
    {
        public readonly MatchShapeBase MatchShape;
        public readonly Point Position;
        public Point TargetPosition;

        public MatchShapePosition(MatchShapeBase matchShape, Point position, Point targetPosition)
        {
            this.MatchShape = matchShape;
            this.Position = position;
            this.TargetPosition = targetPosition;
        }

        public override string ToString()
        {
            return $"{nameof(MatchShapePosition)} (Position: ({Position.x},{Position.y}), Target ({TargetPosition.x},{TargetPosition.y}))";
        }
    }
}
