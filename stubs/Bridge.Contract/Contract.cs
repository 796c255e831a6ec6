// STAND-IN for the host compiler's contract (namespace Bridge.Contract), which can't be had here.
// It holds only the members the plug-in calls. Names follow one plain rule: a member's own name,
// "get"/"set" + name for accessors, "$" + an index where a name repeats in a type, and the type's
// full name for a JavaScript type.
using System;
using System.Collections.Generic;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.TypeSystem;
using Mono.Cecil;

namespace Bridge.Contract
{
    public interface IPlugin
    {
        void OnConfigRead(IAssemblyInfo config);

        void BeforeEmit(IEmitter emitter, ITranslator translator);

        IEnumerable<string> GetConstructorInjectors(IConstructorBlock constructorBlock);

        bool HasConstructorInjectors(IConstructorBlock constructorBlock);
    }

    public abstract class AbstractPlugin : IPlugin
    {
        public virtual void OnConfigRead(IAssemblyInfo config)
        {
        }

        public virtual void BeforeEmit(IEmitter emitter, ITranslator translator)
        {
        }

        public virtual IEnumerable<string> GetConstructorInjectors(IConstructorBlock constructorBlock)
        {
            return new string[0];
        }

        public virtual bool HasConstructorInjectors(IConstructorBlock constructorBlock)
        {
            return false;
        }
    }

    public interface IAssemblyInfo
    {
        bool AutoPropertyToField { get; set; }
    }

    public interface ITranslator
    {
        AssemblyDefinition AssemblyDefinition { get; }
    }

    public interface IConstructorBlock
    {
        IEmitter Emitter { get; }

        TypeInfo TypeInfo { get; }

        bool StaticBlock { get; }
    }

    public interface IEmitter
    {
        MemberResolver Resolver { get; }

        TypeInfo TypeInfo { get; set; }

        ITranslator Translator { get; }

        Dictionary<string, TypeDefinition> TypeDefinitions { get; }

        TypeDefinition GetTypeDefinition();

        TypeDefinition GetBaseTypeDefinition();

        TypeDefinition GetBaseTypeDefinition(TypeDefinition type);

        string GetEntityName(IEntity entity);

        string GetEntityName(EntityDeclaration entity);

        string GetEntityNameFromAttr(IMember member, bool isSetter);

        string ToJavaScript(object value);
    }

    /// <summary>What the host knows of one class of the user's code.</summary>
    public class TypeInfo
    {
        public string Key { get; set; }

        public IType Type { get; set; }

        public TypeDeclaration TypeDeclaration { get; set; }

        public Dictionary<string, List<MethodDeclaration>> StaticMethods { get; } = new Dictionary<string, List<MethodDeclaration>>();

        public Dictionary<string, List<MethodDeclaration>> InstanceMethods { get; } = new Dictionary<string, List<MethodDeclaration>>();

        public Dictionary<string, List<EntityDeclaration>> StaticProperties { get; } = new Dictionary<string, List<EntityDeclaration>>();

        public Dictionary<string, List<EntityDeclaration>> InstanceProperties { get; } = new Dictionary<string, List<EntityDeclaration>>();

        public Dictionary<OperatorType, List<OperatorDeclaration>> Operators { get; } = new Dictionary<OperatorType, List<OperatorDeclaration>>();

        public TypeConfigInfo StaticConfig { get; } = new TypeConfigInfo();

        public TypeConfigInfo InstanceConfig { get; } = new TypeConfigInfo();
    }

    public class TypeConfigInfo
    {
        public List<TypeConfigItem> Fields { get; } = new List<TypeConfigItem>();
    }

    /// <summary>A field (or a property emitted as a field) of a class.</summary>
    public class TypeConfigItem
    {
        public EntityDeclaration Entity { get; set; }

        public string Name { get; set; }

        public string GetName(IEmitter emitter, bool withoutTypeParams)
        {
            return Name;
        }
    }

    public class EmitterException : Exception
    {
        public AstNode Node { get; }

        public EmitterException(AstNode node, string message) : base(message)
        {
            Node = node;
        }
    }
}
