/*
 * Defines two enum values, WidthSetsHeight as 0 and HeightSetsWidth as 1.
 */
namespace ColorMatch.Util
{
    public enum AspectScaleMode
    {
        WidthSetsHeight = 0,
        HeightSetsWidth,
    }
}
