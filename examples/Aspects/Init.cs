// An init aspect: one line listing the class's properties; a member list names fields and properties.
using Aspects;

namespace App
{
    public class Audit : InitAspect
    {
        public Audit(int level) { }
    }

    [Audit(1)]
    public class Contact
    {
        private string first;
        private string last;

        public string Name { get; set; }

        [MemberList("first")]
        [MemberList("Name")]
        public string FullName { get; set; }

        [Exclude]
        public string Secret { get; set; }
    }
}
