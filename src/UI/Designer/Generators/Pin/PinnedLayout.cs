using ColorMatch.Util;
using System;
using System.Collections.Generic;

namespace ColorMatch.UI.Designer.Generators.Pin
{
    public abstract class PinnedLayout
    {
        protected Random random;

        public PinnedLayout()
        {
            random = new Random();
        }
        /// <summary>
        /// Points are (col, row) cells inside a width by height grid.
        /// </summary>
        public abstract IEnumerable<Util.Point> Generate(int width, int height);

        /// <summary>
        /// Whether this layout is compatible for use with the given width and height.
        /// Returns true by default.
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public virtual bool Compatible(int width, int height)
        {
            return true;
        }
    }
}
