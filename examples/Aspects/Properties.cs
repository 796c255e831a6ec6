// A property aspect (property template, accessor reference) and a member aspect (member template).
using Aspects;

namespace App
{
    public class Observable : PropertyAspect
    {
    }

    public class Describe : MemberAspect
    {
        public Describe(string text) { }

        public int Weight { get; set; }
    }

    public class Customer
    {
        [Observable]
        public string Name { get; set; }

        [Describe("age in years", Weight = 2)]
        public int Age { get; set; }
    }
}
