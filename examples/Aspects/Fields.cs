// Field aspects on fields, and a parameter aspect on a method parameter.
using Aspects;

namespace App
{
    public class Tracked : FieldAspect
    {
        public Tracked(string name) { }
    }

    public class NotNull : ParameterAspect
    {
    }

    public class Order
    {
        [Tracked("count")]
        private int count;

        [Tracked("total")]
        public static decimal Total;

        public void Ship(string address, [NotNull] string receiver) { }
    }
}
