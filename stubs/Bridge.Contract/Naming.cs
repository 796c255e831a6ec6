// STAND-IN for the host compiler's naming helpers (see Contract.cs): plain names only.
using System.Linq;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.Semantics;
using ICSharpCode.NRefactory.TypeSystem;

namespace Bridge.Contract
{
    public class OverloadsCollection
    {
        private readonly bool? isSetter;

        public IMember Member { get; }

        public IMember OriginalMember { get; }

        public bool HasOverloads { get; }

        private OverloadsCollection(IMember member, bool? isSetter)
        {
            this.isSetter = isSetter;
            Member = member;
            OriginalMember = member?.MemberDefinition;
            HasOverloads = member != null && GetNamesakes(member).Count() > 1;
        }

        /// <summary>The overloads of a declared member; with isSetter, of its getter or setter.</summary>
        public static OverloadsCollection Create(IEmitter emitter, EntityDeclaration declaration, bool? isSetter = null)
        {
            var resolved = emitter.Resolver.ResolveNode(declaration, emitter) as MemberResolveResult;
            return new OverloadsCollection(resolved?.Member, isSetter);
        }

        /// <summary>The overloads of a member; the flags change nothing under plain names.</summary>
        public static OverloadsCollection Create(IEmitter emitter, IMember member, bool isSetter = false, bool includeInline = false)
        {
            return new OverloadsCollection(member, null);
        }

        public static bool ExcludeTypeParameterForDefinition(MemberResolveResult resolveResult)
        {
            return false;
        }

        public string GetOverloadName(bool skipInterfaceName = false, string prefix = null, bool withoutTypeParams = false, bool isObjectLiteral = false, bool skipFullName = false)
        {
            string name = isSetter.HasValue ? (prefix ?? Helpers.GetSetOrGet(isSetter.Value)) + Member.Name : Member.Name;
            int index = GetNamesakes(Member).ToList().IndexOf(Member.MemberDefinition);
            return index > 0 ? name + "$" + index : name;
        }

        private static System.Collections.Generic.IEnumerable<IMember> GetNamesakes(IMember member)
        {
            return member.DeclaringTypeDefinition.Members.Where(m => m.Name == member.Name && m.SymbolKind == member.SymbolKind);
        }
    }

    public static class Helpers
    {
        public static string GetSetOrGet(bool isSetter)
        {
            return isSetter ? "set" : "get";
        }

        public static string GetPropertyRef(IMember property, IEmitter emitter, bool isSetter = false, bool noOverload = false, bool ignoreInterface = false, bool withoutTypeParams = false, bool isField = false)
        {
            // This ignores the emitter and every flag, so it adds no overload suffix and applies
            // no naming attribute, unlike Bridge's GetPropertyRef.
            return GetSetOrGet(isSetter) + property.Name;
        }

        public static string GetPropertyRef(EntityDeclaration property, IEmitter emitter, bool isSetter = false, bool noOverload = false, bool ignoreInterface = false, bool withoutTypeParams = false, bool isField = false)
        {
            return GetSetOrGet(isSetter) + property.Name;
        }
    }

    public static class BridgeTypes
    {
        public static string ToJsName(AstType astType, IEmitter emitter)
        {
            return ToJsName(emitter.Resolver.ResolveNode(astType, emitter).Type, emitter);
        }

        public static string ToJsName(IType type, IEmitter emitter, bool asDefinition = false, bool excludeNamespace = false, bool isAlias = false, bool skipMethodTypeParam = false, bool removeScope = true, bool noModule = false, bool ignoreLiteralName = true)
        {
            // This gives NRefactory's FullName, which is namespace and name with no type
            // arguments, and ignores every flag; Bridge's ToJsName also honours naming attributes
            // and writes generic arguments into the name.
            return type.FullName;
        }
    }
}
