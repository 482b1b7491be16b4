namespace ColorMatch.Util
{
    /// <summary>
    /// An option together with its relative weight, for use with <see cref="WeightedRandom{T}"/>.
    /// </summary>
    public class WeightedOption<T>
    {
        public float Weight { get; }
        public T Option { get; }

        public WeightedOption(float weight, T option)
        {
            Weight = weight;
            Option = option;
        }
    }
}
