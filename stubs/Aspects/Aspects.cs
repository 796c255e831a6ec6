// STAND-IN for the aspect library that user code derives its aspects from. The host compiles this
// source as a reference of the user's code. Each base class says which kind of aspect derives from it.
using System;

namespace Aspects
{
    public enum Visibility
    {
        None,
        Local,
        Global
    }

    [Flags]
    public enum MemberSelector
    {
        None = 0,
        Public = 1,
        Protected = 2,
        Internal = 4,
        Private = 8,
        Static = 16,
        Instance = 32
    }

    /// <summary>The root of every aspect; put on an assembly, it applies to all that its kind, selectors and patterns match.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public abstract class Aspect : Attribute
    {
        public int Order { get; set; }

        public Visibility Visibility { get; set; }

        public bool Remove { get; set; }

        public bool Replace { get; set; }

        public bool Exclusive { get; set; }

        public MemberSelector MemberSelector { get; set; }

        public MemberSelector TypeSelector { get; set; }

        public string MemberPattern { get; set; }

        public string TypePattern { get; set; }
    }

    public abstract class MethodAspect : Aspect
    {
    }

    public abstract class PropertyAspect : Aspect
    {
    }

    public abstract class MemberAspect : Aspect
    {
    }

    public abstract class FieldAspect : Aspect
    {
    }

    public abstract class ParameterAspect : Aspect
    {
    }

    public abstract class TypeAspect : Aspect
    {
    }

    /// <summary>Receives the list of a class's properties when the class is set up.</summary>
    public abstract class InitAspect : Aspect
    {
    }

    /// <summary>Names a field or property that a property's entry in the init list stands for.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class MemberListAttribute : Attribute
    {
        public MemberListAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>Leaves a property out of the init list.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ExcludeAttribute : Attribute
    {
    }
}
