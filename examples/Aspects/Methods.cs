// Method aspects on methods (one overloaded), on property accessors and on overloaded operators.
using Aspects;

namespace App
{
    /// <summary>
    /// Has a parameterless constructor, a string constructor and a named Category, so the uses
    /// below cover both constructors and a named argument.
    /// </summary>
    public class Log : MethodAspect
    {
        public Log() { }

        public Log(string level) { }

        public string Category { get; set; }
    }

    public class Money
    {
        /// <summary>
        /// Add is overloaded, so Log is attached to two methods that share one name.
        /// </summary>
        [Log("info", Category = "money")]
        public void Add(int amount) { }

        [Log]
        public void Add(Money other) { }

        [Log]
        public void Clear() { }

        public int Amount
        {
            [Log("debug")] get { return 0; }
            [Log] set { }
        }

        /// <summary>
        /// Two overloads of the same operator each carry Log under one operator name.
        /// </summary>
        [Log]
        public static Money operator +(Money left, Money right) { return left; }

        [Log]
        public static Money operator +(Money left, int right) { return left; }
    }
}
