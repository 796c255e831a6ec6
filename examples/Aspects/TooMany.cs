// Three distinct aspects in one assembly: the Community plan allows two, so the third is refused.
using Aspects;

namespace App
{
    public class First : MethodAspect
    {
    }

    public class Second : MethodAspect
    {
    }

    public class Third : MethodAspect
    {
    }

    public class Worker
    {
        [First]
        public void A() { }

        [Second]
        public void B() { }

        [Third]
        public void C() { }
    }
}
