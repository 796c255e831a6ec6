// Type aspects on classes, inherited by derived classes as their Visibility says.
using Aspects;

namespace App
{
    public class Entity : TypeAspect
    {
        public Entity(string table) { }
    }

    public class Audited : TypeAspect
    {
    }

    [Entity("people", Visibility = Visibility.Global)]
    [Audited]
    public class Person
    {
    }

    public class Employee : Person
    {
    }
}
