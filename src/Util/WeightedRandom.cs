using System.Collections.Generic;
using System.Linq;

namespace ColorMatch.Util
{
    /// <summary>
    /// Picks one of a set of options at random, each with a probability in proportion to its weight.
    /// </summary>
    public class WeightedRandom<T>
    {
        private readonly System.Random random = new System.Random();

        public T Random(IEnumerable<WeightedOption<T>> options)
        {
            var list = options.ToList();
            var roll = random.NextDouble() * list.Sum(o => o.Weight);

            foreach (var option in list)
            {
                roll -= option.Weight;
                if (roll < 0)
                {
                    return option.Option;
                }
            }

            return list.Last(o => o.Weight > 0).Option;
        }
    }
}
