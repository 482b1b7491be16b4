/*
 * Builds a puzzle definition for a given id, layout and size by pairing a color set with a random
 * pin pattern, using one color generator and one pin generator kept for the object's lifetime.
 */
using ColorMatch.UI.Designer.Generators.Color;
using ColorMatch.UI.Designer.Generators.Pin;
using ColorMatch.UI.Designer.Generators.Pin.Hex;
using ColorMatch.UI.Designer.Generators.Pin.Rect;
using ColorMatch.Util;
using System.Collections;
using System.Collections.Generic;

namespace ColorMatch.UI.Designer.Generators
{
    public class DefinitionGenerator
    {
        private PinnedGenerator pinnedGenerator;
        private ColorGenerator colorGenerator;

        public DefinitionGenerator()
        {
            pinnedGenerator = new PinnedGenerator();
            colorGenerator = new ColorGenerator();
        }

        public PuzzleDefinition GenerateRandom(int id, PuzzleDefinition.LayoutAlgorithm layout, int width, int height,
            IList<Godot.Color> colors = null)
        {
            // Colors supplied by the caller are kept as given; new ones are made only when none
            // are passed, while pins are regenerated on every call.
            if (colors == null)
            {
                colors = colorGenerator.GenerateRandom(layout, width, height);
            }
            var pinnedIndexes = pinnedGenerator.GenerateRandom(layout, width, height);
            return new PuzzleDefinition(
                id, layout, width, height, colors, pinnedIndexes);
        }
    }
}
