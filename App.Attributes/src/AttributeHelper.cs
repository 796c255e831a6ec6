/*
 * Classifies attribute types by the aspect base they derive from, builds AttributeEntry objects
 * from three sources of attributes, and tests selectors and name patterns. Resolved type-system
 * attributes, compiled Cecil attributes and raw syntax attributes each have a CreateEntry
 * overload. Every overload reads the kind and AllowMultiple from the resolved type, so all three
 * give entries of the same shape. The TypeReference checks walk base types through the emitter's
 * own definitions, while the IType checks use the type system's full base list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Bridge.Contract;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.TypeSystem;
using Mono.Cecil;
using Keys = global::Metadata.AttributeKeys;

namespace App.Attributes
{
    /// <summary>Tells aspects apart by kind, makes entries of them and matches their selectors and patterns.</summary>
    internal static class AttributeHelper
    {
        /// <summary>
        /// Order matters: GetKind returns the first name here that appears in the type's base
        /// chain, so a type whose chain holds two of these bases gets the earlier one.
        /// </summary>
        private static readonly Func<string>[] Kinds =
        {
            Keys.MethodAspectTypeName, Keys.PropertyAspectTypeName, Keys.MemberAspectTypeName, Keys.FieldAspectTypeName,
            Keys.ParameterAspectTypeName, Keys.TypeAspectTypeName, Keys.InitAspectTypeName
        };

        /// <summary>
        /// The access bits of MemberSelector; Matches treats every other bit of a selector as a
        /// scope bit.
        /// </summary>
        private const MemberSelector AccessSelectors = MemberSelector.Public | MemberSelector.Protected | MemberSelector.Internal | MemberSelector.Private;

        public static bool IsAttributeType(IType type, string fullName)
        {
            // The base definition list includes the type itself, so an aspect base type counts as
            // its own kind.
            return type.GetAllBaseTypeDefinitions().Any(definition => definition.FullName == fullName);
        }

        public static bool IsAttributeType(TypeReference type, IEmitter emitter, string fullName)
        {
            // Climbs the chain by full name through emitter.TypeDefinitions, and stops with false
            // once a base is missing from that dictionary, even if further ancestors would match.
            // Example: for MyAspect : LibAspect with LibAspect not in the dictionary, MyAspect and
            // then LibAspect are compared, and the walk ends.
            while (type != null)
            {
                if (type.FullName == fullName)
                {
                    return true;
                }

                TypeDefinition definition;
                type = emitter.TypeDefinitions.TryGetValue(type.FullName, out definition) ? definition.BaseType : null;
            }

            return false;
        }

        /// <summary>
        /// Tests against AspectTypeName, the same name IsEmitterEnabled looks for among the
        /// emitter's definitions.
        /// </summary>
        public static bool IsAssemblyAspect(TypeReference type, IEmitter emitter)
        {
            return IsAttributeType(type, emitter, Keys.AspectTypeName());
        }

        /// <summary>
        /// Tests for the method aspect base.
        /// </summary>
        public static bool IsAspectAttribute(IType type)
        {
            return IsAttributeType(type, Keys.MethodAspectTypeName());
        }

        public static bool IsAspectAttribute(TypeReference type, IEmitter emitter)
        {
            return IsAttributeType(type, emitter, Keys.MethodAspectTypeName());
        }

        public static bool IsPropertyAspect(IType type)
        {
            return IsAttributeType(type, Keys.PropertyAspectTypeName());
        }

        public static bool IsPropertyAspect(TypeReference type, IEmitter emitter)
        {
            return IsAttributeType(type, emitter, Keys.PropertyAspectTypeName());
        }

        public static bool IsMemberAspect(IType type)
        {
            return IsAttributeType(type, Keys.MemberAspectTypeName());
        }

        public static bool IsMemberAspect(TypeReference type, IEmitter emitter)
        {
            return IsAttributeType(type, emitter, Keys.MemberAspectTypeName());
        }

        public static bool IsFieldAttribute(IType type)
        {
            return IsAttributeType(type, Keys.FieldAspectTypeName());
        }

        public static bool IsFieldAttribute(TypeReference type, IEmitter emitter)
        {
            return IsAttributeType(type, emitter, Keys.FieldAspectTypeName());
        }

        public static bool IsParameterAttribute(IType type)
        {
            return IsAttributeType(type, Keys.ParameterAspectTypeName());
        }

        public static bool IsParameterAttributeReference(TypeReference type, IEmitter emitter)
        {
            return IsAttributeType(type, emitter, Keys.ParameterAspectTypeName());
        }

        public static bool IsTypeAspect(TypeReference type, IEmitter emitter)
        {
            return IsAttributeType(type, emitter, Keys.TypeAspectTypeName());
        }

        /// <summary>
        /// Tests for the init aspect base.
        /// </summary>
        public static bool IsAspectType(TypeReference type, IEmitter emitter)
        {
            return IsAttributeType(type, emitter, Keys.InitAspectTypeName());
        }

        /// <summary>
        /// Entries built from resolved attributes keep each argument's ConstantValue and take the
        /// type's script name as alias; a repeated named-argument name would make ToDictionary
        /// throw.
        /// </summary>
        public static AttributeEntry CreateEntry(IAttribute attribute, IEmitter emitter, AttributeInjectionPlugin plugin, AttributeTargets target, string typeName)
        {
            IType type = attribute.AttributeType;
            return new AttributeEntry(plugin, type, BridgeTypes.ToJsName(type, emitter), GetKind(type), target, typeName,
                attribute.PositionalArguments.Select(argument => argument.ConstantValue).ToList(),
                attribute.NamedArguments.ToDictionary(argument => argument.Key.Name, argument => argument.Value.ConstantValue),
                GetAllowMultiple(type));
        }

        public static AttributeEntry CreateEntry(CustomAttribute attribute, IEmitter emitter, AttributeInjectionPlugin plugin, AttributeTargets target, string typeName)
        {
            // Cecil writes nested types as Outer/Inner, while the type system's full name expects
            // Outer+Inner, hence the replace before FindType.
            IType type = emitter.Resolver.Compilation.FindType(new FullTypeName(attribute.AttributeType.FullName.Replace('/', '+')));
            // Properties and fields go into one dictionary, so a property and a field set under
            // the same name throw ArgumentException.
            return new AttributeEntry(plugin, type, BridgeTypes.ToJsName(type, emitter), GetKind(type), target, typeName,
                attribute.ConstructorArguments.Select(argument => argument.Value).ToList(),
                attribute.Properties.Concat(attribute.Fields).ToDictionary(argument => argument.Name, argument => argument.Argument.Value),
                GetAllowMultiple(type));
        }

        /// <summary>
        /// Entries built from syntax get no alias; arguments written as Name = value become named,
        /// and all others stay positional in their written order.
        /// </summary>
        public static AttributeEntry CreateEntry(AttributeInjectionPlugin plugin, ICSharpCode.NRefactory.CSharp.Attribute attribute, IType type, AttributeTargets target, string typeName)
        {
            return new AttributeEntry(plugin, type, null, GetKind(type), target, typeName,
                attribute.Arguments.Where(argument => !(argument is NamedExpression)).Select(GetValue).ToList(),
                attribute.Arguments.OfType<NamedExpression>().ToDictionary(argument => argument.Name, argument => GetValue(argument.Expression)),
                GetAllowMultiple(type));
        }

        /// <summary>Whether a member or type declaration is one the selector names; None names every one.</summary>
        public static bool Matches(MemberSelector selector, EntityDeclaration declaration, IEmitter emitter, bool? isSetter)
        {
            Modifiers modifiers = declaration.Modifiers;
            // With isSetter null, Accessor.Null is used, and the declaration's own visibility
            // stays. Otherwise the chosen accessor's visibility, if it has one, replaces only the
            // visibility bits. Example: for public int P { get; private set; } with isSetter true,
            // the access is Private.
            Accessor accessor = isSetter.HasValue ? (isSetter.Value ? declaration.GetChildByRole(PropertyDeclaration.SetterRole) : declaration.GetChildByRole(PropertyDeclaration.GetterRole)) : Accessor.Null;
            if ((accessor.Modifiers & Modifiers.VisibilityMask) != 0)
            {
                modifiers = accessor.Modifiers | (modifiers & ~Modifiers.VisibilityMask);
            }

            // protected internal sets both Protected and Internal, so it matches a selector naming
            // either of them.
            MemberSelector access = (modifiers.HasFlag(Modifiers.Public) ? MemberSelector.Public : 0)
                | (modifiers.HasFlag(Modifiers.Protected) ? MemberSelector.Protected : 0)
                | (modifiers.HasFlag(Modifiers.Internal) ? MemberSelector.Internal : 0)
                | (modifiers.HasFlag(Modifiers.Private) ? MemberSelector.Private : 0);
            // No written access modifier means the C# default: internal for types, private for
            // members.
            if (access == 0)
            {
                access = declaration is TypeDeclaration ? MemberSelector.Internal : MemberSelector.Private;
            }

            // const counts as static, since constants belong to the type.
            MemberSelector scope = modifiers.HasFlag(Modifiers.Static) || modifiers.HasFlag(Modifiers.Const) ? MemberSelector.Static : MemberSelector.Instance;

            // Each half passes when the selector has no bits of that group. Example: selector
            // Public|Static fails a private static field on the access half, while selector Static
            // alone passes any static member of any access.
            return ((selector & AccessSelectors) == 0 || (selector & access) != 0)
                && ((selector & ~AccessSelectors) == 0 || (selector & scope) != 0);
        }

        /// <summary>Whether a name matches a pattern (a regular expression); an empty pattern matches all.</summary>
        public static bool Matches(string pattern, string name)
        {
            // Regex.IsMatch is unanchored, so the pattern "Get" also matches "ForGetter"; a null
            // name is tested as an empty string.
            return string.IsNullOrEmpty(pattern) || Regex.IsMatch(name ?? string.Empty, pattern);
        }

        private static string GetKind(IType type)
        {
            // Evaluates the kind names in Kinds order and yields null when none is in the type's
            // base chain.
            return Kinds.Select(kind => kind()).FirstOrDefault(kind => IsAttributeType(type, kind));
        }

        private static bool GetAllowMultiple(IType type)
        {
            // Base definitions come base-first, so Reverse lets the most derived AttributeUsage
            // win. AllowMultiple counts only when it is explicitly set to true; in every other
            // case the result is false.
            IAttribute usage = type.GetAllBaseTypeDefinitions().Reverse().SelectMany(definition => definition.Attributes)
                .FirstOrDefault(attribute => attribute.AttributeType.FullName == Keys.AttributeUsageTypeName());
            return usage != null && usage.NamedArguments.Any(argument => argument.Key.Name == Keys.AllowMultipleSetting() && true.Equals(argument.Value.ConstantValue));
        }

        private static object GetValue(Expression expression)
        {
            PrimitiveExpression primitive = expression as PrimitiveExpression;
            // Literals keep their value; anything else, such as typeof(T) or an enum member, is
            // kept as its source text.
            return primitive != null ? primitive.Value : expression.ToString();
        }
    }
}
