// Assembly-level aspects: each applies to every member its kind, selectors and patterns match; Order orders them.
using Aspects;

[assembly: App.Trace("second", Order = 2, MemberSelector = MemberSelector.Public, MemberPattern = "^Get")]
[assembly: App.Trace("first", Order = 1, TypePattern = "Repository$")]

namespace App
{
    [System.AttributeUsage(System.AttributeTargets.All, AllowMultiple = true)]
    public class Trace : MethodAspect
    {
        public Trace(string name) { }
    }

    public class CustomerRepository
    {
        public void GetAll() { }

        private void GetSecret() { }

        public void Save() { }
    }

    public class Service
    {
        public void GetStatus() { }

        public static void GetVersion() { }
    }
}
