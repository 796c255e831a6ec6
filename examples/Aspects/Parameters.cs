// Parameter aspects on method parameters, on a property setter's value and on indexer parameters.
using Aspects;

namespace App
{
    public class NotNull : ParameterAspect
    {
    }

    public class Range : ParameterAspect
    {
        public Range(int min, int max) { }
    }

    public class Inventory
    {
        public void Put([NotNull] string name, [Range(1, 99)] int count) { }

        [NotNull]
        public string Owner { get; set; }

        public int this[[NotNull] string name]
        {
            get { return 0; }
            set { }
        }
    }
}
