/*
 * Builds a puzzle grid of pooled shapes and records, in positionMap, each shape's fixed slot and
 * target slot. The constructor creates the shape container and fills the map through the virtual
 * CreateChildren, which hands placement to a layout engine. It then applies a saved state if one
 * is supplied. GeneratePositionsForStateExport writes the same slot-to-target grid that
 * RestorePreviousState reads. QueueRecycleFree returns every shape to the pool before freeing the
 * node.
 */
using ColorMatch.Game.Layout;
using ColorMatch.Util;
using ColorMatch.Data;
using Godot;
using System;
using System.Linq;


namespace ColorMatch.Game
{

    public class MatchAreaBase : Node2D
    {
        protected NodePool<MatchShapeBase> pool;

        /// <summary>
        /// The new size is passed to the layout engine only when the value actually changes.
        /// </summary>
        public Godot.Vector2 Size {
            get { return this.size; }
            set {
                if (this.size != value)
                {
                    this.size = value;
                    this.layoutEngine.ResizeLayout(this.size.x, this.size.y);
                }
            }
        }

        private LayoutEngine layoutEngine;
        protected Node2D shapeContainer;

        /// <summary>
        /// Keyed by shape. Each value's Position is the shape's fixed grid slot, and its
        /// TargetPosition is the slot it must reach.
        /// </summary>
        protected System.Collections.Generic.Dictionary<MatchShapeBase, MatchShapePosition> positionMap;

        public PuzzleDefinition PuzzleDefinition { get; }

        protected Vector2 size = LayoutEngine.SourceDimensions;

        protected uint moves;

        public MatchAreaBase(PuzzleDefinition puzzleDefinition, MatchAreaProgressState previousState, NodePool<MatchShapeBase> shapePool)
        {
            this.PuzzleDefinition = puzzleDefinition;

            shapeContainer = new Node2D();
            this.AddChild(shapeContainer);

            // CreateChildren is virtual and runs here, before any subclass constructor body.
            positionMap = CreateChildren(puzzleDefinition, shapePool);
            
            if (previousState != null)
                RestorePreviousState(puzzleDefinition, previousState);

        }

        protected virtual System.Collections.Generic.Dictionary<MatchShapeBase, MatchShapePosition> CreateChildren(PuzzleDefinition definition, NodePool<MatchShapeBase> shapePool)
        {
            this.pool = shapePool;
            this.layoutEngine = LayoutEngineFactory.CreateLayoutEngine(definition, shapeContainer, shapePool);
            return layoutEngine.CreateShapesAndPosition().ToDictionary(msp => msp.MatchShape);
        }

        /// <summary>
        /// Applies only when the puzzle hash matches; otherwise it warns and returns. A saved entry
        /// at slot (x,y) holding target t gives the shape in (x,y) the starting color of slot t.
        /// Example: entry (0,0)→(3,1) colors slot (0,0) with the color (3,1) started with. Null
        /// entries leave their slot unchanged.
        /// </summary>
        private void RestorePreviousState(PuzzleDefinition puzzleDefinition, MatchAreaProgressState previousState)
        {
            if (puzzleDefinition.Hash != previousState.PuzzleHash)
            {
                GD.PushWarning($"Previous state for puzzle {puzzleDefinition.Id} has a hash missmatch (Expected '{puzzleDefinition.Hash}', got '{previousState.PuzzleHash}')");
                return;
            }

            var shapeMap = new MatchShapeBase[puzzleDefinition.Width, puzzleDefinition.Height];
            foreach (var msp in positionMap.Values)
                shapeMap[msp.Position.x, msp.Position.y] = msp.MatchShape;

            var colorMap = new Color[puzzleDefinition.Width, puzzleDefinition.Height];
            foreach (var msp in positionMap.Values)
                colorMap[msp.Position.x, msp.Position.y] = msp.MatchShape.Color;

            for (int y = 0; y < previousState.Positions.GetLength(1); y++)
            {
                for (int x = 0; x < previousState.Positions.GetLength(0); x++)
                {
                    if (previousState.Positions[x, y] != null)
                    {
                        var shape = shapeMap[x, y];
                        shape.Color = colorMap[previousState.Positions[x, y].Value.x, previousState.Positions[x, y].Value.y];
                        this.positionMap[shape] = new MatchShapePosition(shape, new Point(x, y), previousState.Positions[x, y].Value);
                    }
                }
            }

            this.moves = previousState.Moves;
        }

        /// <summary>
        /// Builds a grid indexed by slot that holds each slot's target; a slot filled twice throws.
        /// </summary>
        public Point?[,] GeneratePositionsForStateExport()
        {
            var serializedPositionMap = new Point?[PuzzleDefinition.Width, PuzzleDefinition.Height];
            foreach (var kvp in positionMap)
            {
                if (serializedPositionMap[kvp.Value.Position.x, kvp.Value.Position.y] != null)
                    throw new ArgumentException($"Position ({kvp.Value.Position.x},{kvp.Value.Position.y}) is occupied more than once!");
                serializedPositionMap[kvp.Value.Position.x, kvp.Value.Position.y] = kvp.Value.TargetPosition;
            }

            return serializedPositionMap;
        }

        /// <summary>
        /// Setting pool to null makes a second call skip returning shapes and only queue the free.
        /// </summary>
        public void QueueRecycleFree()
        {
            if (pool != null){
                foreach(var msp in positionMap.Values)
                {
                    shapeContainer.RemoveChild(msp.MatchShape);
                    pool.ReturnToPool(msp.MatchShape);
                }
                pool = null;
            }
            base.QueueFree();
        }

        /// <summary>
        /// This hides Node.QueueFree only for calls made through MatchAreaBase or a derived type,
        /// and those calls throw.
        /// </summary>
        public new void QueueFree()
        {
            throw new InvalidOperationException("Use QueueRecycleFree instead of QueueFree so that shapes can be returned to the pool");
        }
    }
}
