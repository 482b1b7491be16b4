/*
 * Picks and runs one pin pattern for a puzzle's layout type and size. Each layout type maps to a
 * fixed list of pattern objects with float weights, created once in the constructor and reused, so
 * every pattern keeps its own Random across calls. A request filters that list by each pattern's
 * Compatible check, hands the survivors with their weights to weightedRandom, and returns the
 * chosen pattern's points; with no survivors it logs a warning and returns no points.
 */
using ColorMatch.UI.Designer.Generators.Pin.Rect;
using ColorMatch.Util;
using Godot;
using System.Collections.Generic;
using System.Linq;

namespace ColorMatch.UI.Designer.Generators.Pin
{
    public class PinnedGenerator
    {
        /// <summary>
        /// Only Rect and Hex get entries, so any other layout value makes the dictionary indexer in
        /// GenerateRandom throw KeyNotFoundException.
        /// </summary>
        private Dictionary<PuzzleDefinition.LayoutAlgorithm, List<WeightedOption<PinnedLayout>>> availableLayouts;
        private WeightedRandom<PinnedLayout> weightedRandom;

        public PinnedGenerator()
        {
            weightedRandom = new WeightedRandom<PinnedLayout>();

            availableLayouts = new Dictionary<PuzzleDefinition.LayoutAlgorithm, List<WeightedOption<PinnedLayout>>>();

            // The rectangular weights total 20, with FrequencyLayout holding 10 of them; patterns
            // failing Compatible drop out before the pick.
            availableLayouts[PuzzleDefinition.LayoutAlgorithm.Rect] = new List<WeightedOption<PinnedLayout>>()
            {
                new WeightedOption<PinnedLayout>(3f, new EdgeBoxLayout()),
                new WeightedOption<PinnedLayout>(10f, new FrequencyLayout()),
                new WeightedOption<PinnedLayout>(2f, new InnerBoxLayout()),
                new WeightedOption<PinnedLayout>(1f, new OddSquaresLayout()),
                new WeightedOption<PinnedLayout>(2f, new OppositeEdgeLayout()),
                new WeightedOption<PinnedLayout>(2f, new PlusBoxLayout())
            };

            // Hex entries name the Hex namespace classes in full, since the Rect namespace
            // imported above declares classes with the same names.
            availableLayouts[PuzzleDefinition.LayoutAlgorithm.Hex] = new List<WeightedOption<PinnedLayout>>()
            {
                new WeightedOption<PinnedLayout>(1f, new ColorMatch.UI.Designer.Generators.Pin.Hex.EdgeBoxLayout()),
                new WeightedOption<PinnedLayout>(8f, new ColorMatch.UI.Designer.Generators.Pin.Hex.InnerBoxLayout()),
                new WeightedOption<PinnedLayout>(10f, new ColorMatch.UI.Designer.Generators.Pin.Hex.FrequencyLayout()),
                new WeightedOption<PinnedLayout>(1f, new ColorMatch.UI.Designer.Generators.Pin.Hex.OppositeEdgeLayout())
            };
        }

        public IEnumerable<Util.Point> GenerateRandom(PuzzleDefinition.LayoutAlgorithm layout, int width, int height)
        {
            // Note: Does not consider idea where pinned points take up full row / col
            List<WeightedOption<PinnedLayout>> compatibleLayouts =
                availableLayouts[layout].Where((WeightedOption<PinnedLayout> wo) =>
            {
                return wo.Option.Compatible(width, height);
            }).ToList();
            if (compatibleLayouts.Any())
            {
                var selectedLayout = weightedRandom.Random(compatibleLayouts);
                IEnumerable<Util.Point> pinnedIndexes = selectedLayout.Generate(width, height);
                return pinnedIndexes;
            }
            else
            {
                GD.PushWarning($"No compatible PinnedGenerator layouts found for layout = {layout}, size = {width}x{height}");
                return Enumerable.Empty<Util.Point>();
            }
        }
    }
}
