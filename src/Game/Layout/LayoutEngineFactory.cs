using Godot;
using System;

namespace ColorMatch.Game.Layout
{
    /// <summary>
    /// Creates the LayoutEngine that supports the layout algorithm of a puzzle definition.
    /// </summary>
    public static class LayoutEngineFactory
    {
        /// <summary>
        /// Creates the layout engine for the given definition, laying shapes out into the container.
        /// The pool may be null, in which case new shapes are created.
        /// </summary>
        public static LayoutEngine CreateLayoutEngine(PuzzleDefinition def, Node2D container, NodePool<MatchShapeBase> pool)
        {
            switch (def.Layout)
            {
                case PuzzleDefinition.LayoutAlgorithm.Rect:
                    return new RectLayoutEngine(def, container, pool);
                case PuzzleDefinition.LayoutAlgorithm.Hex:
                    return new HexLayoutEngine(def, container, pool);
                default:
                    // Only the layout values with a case here have an engine. Any other value
                    // fails when the match area is built, and the message names the definition's
                    // id.
                    throw new NotSupportedException($"No {nameof(LayoutEngine)} supports layout {def.Layout} (definition id: {def.Id})");
            }
        }
    }
}
