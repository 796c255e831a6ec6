/*
 * Builds rendered strings for the parameter-level attributes of a type's methods, properties and
 * indexers, for either the static or the instance members of one constructor block. Generate walks
 * methods grouped by name and then properties, filling a fresh AttributeEntry list per member
 * whose extra dictionary holds the target name, argument name, position and JS type name.
 * AddAttributes sorts each list by order and renders it, and RenderAttribute feeds those extras
 * into the entry's format string. For override members, CollectParameterAttributes and
 * CollectPropertyAttributes climb the base types and add attributes declared there. The overloaded
 * flag is set for each method while the methods are walked and cleared before the properties.
 */
using Bridge.Contract;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.Semantics;
using ICSharpCode.NRefactory.TypeSystem;
using Mono.Cecil;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace App.Attributes
{
    /// <summary>
    /// Overrides Generate and RenderAttribute of AttributeTranslator. The base class supplies the
    /// constructor block, emitter, translator, CreateAttribute and the AddAttributes overload that
    /// takes rendered items.
    /// </summary>
    internal class MethodAttributeWriter : AttributeTranslator
    {
        /// <summary>
        /// Read through IsOverloaded to choose a method's emitted name. Only Generate writes it.
        /// </summary>
        private bool overloaded;

        public MethodAttributeWriter(IConstructorBlock constructorBlock, AttributeInjectionPlugin plugin)
            : base(constructorBlock, plugin)
        {
        }

        protected bool IsOverloaded()
        {
            return this.overloaded;
        }

        protected void SetOverloaded(bool value)
        {
            this.overloaded = value;
        }

        /// <summary>
        /// Returns all method strings first, then all property and indexer strings. Each member is
        /// handled in the order the name dictionaries enumerate.
        /// </summary>
        public override IEnumerable<string> Generate()
        {
            var constructorBlock = base.GetConstructorBlock();
            // StaticBlock selects the static or the instance member maps, so one block only ever
            // emits its own members' attributes.
            var methods = constructorBlock.StaticBlock ? constructorBlock.TypeInfo.StaticMethods : constructorBlock.TypeInfo.InstanceMethods;
            var properties = constructorBlock.StaticBlock ? constructorBlock.TypeInfo.StaticProperties : constructorBlock.TypeInfo.InstanceProperties;
            var expressions = new List<string>();

            // Cecil definition of the current type, used below to find a property's custom
            // attributes by name.
            var typeDefinition = this.GetEmitter().GetTypeDefinition();

            foreach (var methodByName in methods)
            {
                // Provisional value: true when several declarations share this name. The overload
                // collection's answer replaces it before it is read.
                this.SetOverloaded(methodByName.Value.Count > 1);

                foreach (var methodDeclaration in methodByName.Value)
                {
                    var attrList = new List<AttributeEntry>();
                    var overloads = OverloadsCollection.Create(this.GetEmitter(), methodDeclaration);
                    this.SetOverloaded(overloads.HasOverloads);

                    // Prefers the collection's original member and falls back to the resolved
                    // member.
                    var member = overloads.OriginalMember ?? overloads.Member;

                    // With no resolved member there are no parameters to inspect, so AddAttributes
                    // receives an empty entry list.
                    if (member == null)
                    {
                        this.AddAttributes(expressions, attrList, methodDeclaration);
                        continue;
                    }

                    // An overloaded method uses its overload-qualified name, so each entry targets
                    // the right emitted function. Otherwise the plain entity name is used.
                    var name = this.IsOverloaded() ? overloads.GetOverloadName(false) :
                        this.GetEmitter().GetEntityName(methodDeclaration);
                    var isOverride = methodDeclaration.HasModifier(Modifiers.Override);

                    // Precondition: member must be an IMethod here, because the result of the cast
                    // is used without a null check.
                    var parameters = (member as IMethod).Parameters;

                    // A parameter attribute placed on the method itself is copied to every
                    // parameter. For a method with two parameters, one such attribute yields two
                    // entries, at positions 0 and 1.
                    if (member.Attributes.Count > 0 && parameters.Count > 0)
                    {
                        foreach (var attribute in member.Attributes)
                        {
                            if (AttributeHelper.IsParameterAttribute(attribute.AttributeType))
                            {
                                for (int i = 0; i < parameters.Count; i++)
                                {
                                    IParameter parameter = parameters[i];

                                    var ai = AttributeHelper.CreateEntry(attribute, this.GetEmitter(), this.GetTranslator(), AttributeTargets.Parameter, name);
                                    ai.GetExtra()[Metadata.AttributeKeys.PositionKey()] = i.ToString();
                                    ai.GetExtra()[Metadata.AttributeKeys.ArgumentNameKey()] = parameter.Name;
                                    // The JS type name is taken from the syntax parameter at the
                                    // same index, so the declared and resolved parameter lists
                                    // must line up one to one.
                                    ai.GetExtra()[Metadata.AttributeKeys.FieldTypeKey()] = BridgeTypes.ToJsName(methodDeclaration.Parameters.ElementAt(i).Type, this.GetEmitter());
                                    ai.GetExtra()[Metadata.AttributeKeys.TargetNameKey()] = name;
                                    attrList.Add(ai);
                                }
                            }
                        }
                    }

                    // Attributes declared on each parameter follow, and j keeps the position equal
                    // to the argument's place in the call.
                    for (int j = 0; j < parameters.Count; j++)
                    {
                        IParameter p = parameters[j];

                        if (p.Attributes.Count > 0)
                        {
                            foreach (var attribute in p.Attributes)
                            {
                                if (AttributeHelper.IsParameterAttribute(attribute.AttributeType))
                                {
                                    var ai = AttributeHelper.CreateEntry(attribute, this.GetEmitter(), this.GetTranslator(), AttributeTargets.Parameter, name);
                                    ai.GetExtra()[Metadata.AttributeKeys.PositionKey()] = j.ToString();
                                    ai.GetExtra()[Metadata.AttributeKeys.ArgumentNameKey()] = p.Name;
                                    ai.GetExtra()[Metadata.AttributeKeys.FieldTypeKey()] = BridgeTypes.ToJsName(methodDeclaration.Parameters.ElementAt(j).Type, this.GetEmitter());
                                    ai.GetExtra()[Metadata.AttributeKeys.TargetNameKey()] = name;
                                    attrList.Add(ai);
                                }
                            }
                        }

                        // For an override, the base chain is searched for the same parameter
                        // index. This runs once per parameter, so the walk repeats for each j.
                        if (isOverride)
                        {
                            var baseType = member.DeclaringType.DirectBaseTypes.FirstOrDefault();
                            this.CollectParameterAttributes(baseType, member as IMethod, attrList, j);
                        }
                    }

                    this.AddAttributes(expressions, attrList, methodDeclaration);
                }
            } //foreach methodByName

            // Clearing the flag here means a later IsOverloaded call does not report the last
            // method's state.
            this.SetOverloaded(false);

            foreach (var propertyByName in properties)
            {
                foreach (EntityDeclaration property in propertyByName.Value)
                {
                    var propDeclaration = property as PropertyDeclaration;
                    var indexDeclaration = property as IndexerDeclaration;

                    var isIndexer = indexDeclaration != null;

                    // Only property and indexer declarations are accepted here; any other kind
                    // throws.
                    if (propDeclaration == null && indexDeclaration == null)
                    {
                        throw new InvalidOperationException(Metadata.AttributeKeys.PropertyExpectedMessage());
                    }

                    var attrList = new List<AttributeEntry>();

                    // Value attributes apply only when a setter exists, so the setter syntax is
                    // checked both for null and for the null node.
                    var accessor = isIndexer ? indexDeclaration.Setter : propDeclaration.Setter;
                    // The property is matched by name only, so the first Cecil property with that
                    // name is used.
                    var pd = typeDefinition.Properties.FirstOrDefault(p => p.Name == property.Name);

                    if (pd != null)
                    {
                        if (accessor != null && !accessor.IsNull && pd.CustomAttributes.Count > 0)
                        {
                            foreach (var attribute in pd.CustomAttributes)
                            {
                                // A parameter attribute on the property itself becomes an entry on
                                // the setter's value argument.
                                if (AttributeHelper.IsParameterAttributeReference(attribute.AttributeType, this.GetEmitter()))
                                {
                                    var ai = AttributeHelper.CreateEntry(attribute, this.GetEmitter(), this.GetTranslator(),
                                        AttributeTargets.Parameter, Metadata.AttributeKeys.ValueKey());
                                    // GetterPosition is the default position. For an indexer, the
                                    // value parameter's real index overwrites it below.
                                    ai.GetExtra()[Metadata.AttributeKeys.PositionKey()] = Metadata.AttributeKeys.GetterPosition();
                                    ai.GetExtra()[Metadata.AttributeKeys.ArgumentNameKey()] = Metadata.AttributeKeys.ValueKey();
                                    ai.GetExtra()[Metadata.AttributeKeys.FieldTypeKey()] = isIndexer ?
                                        BridgeTypes.ToJsName(indexDeclaration.ReturnType, this.GetEmitter()) :
                                        BridgeTypes.ToJsName(propDeclaration.ReturnType, this.GetEmitter());
                                    string targetName = null;

                                    if (isIndexer)
                                    {
                                        // Resolves the indexer in order to find the setter
                                        // parameter named by ValueKey. First throws if no such
                                        // parameter exists. If that parameter comes after one
                                        // index parameter, the position becomes 1.
                                        var rr = this.GetEmitter().Resolver.ResolveNode(indexDeclaration, this.GetEmitter()) as MemberResolveResult;
                                        var parameters = (rr.Member as IProperty).Setter.Parameters;
                                        var valueParameter = parameters.First(p => p.Name == Metadata.AttributeKeys.ValueKey());
                                        ai.GetExtra()[Metadata.AttributeKeys.PositionKey()] = parameters.IndexOf(valueParameter).ToString();

                                        // GetIndexerName returns the getter name as Item1 and the
                                        // setter name as Item2, so this entry targets the setter.
                                        targetName = this.GetIndexerName(indexDeclaration, rr).Item2;
                                    }
                                    else
                                    {
                                        targetName = OverloadsCollection.Create(this.GetEmitter(), propDeclaration, true).GetOverloadName(false);
                                    }

                                    ai.GetExtra()[Metadata.AttributeKeys.TargetNameKey()] = targetName;
                                    attrList.Add(ai);
                                }
                            }
                        }

                        // Attributes on the indexer's own parameters produce one entry for each
                        // accessor that exists, and both entries carry the parameter's index.
                        if (isIndexer)
                        {
                            var rr = this.GetEmitter().Resolver.ResolveNode(indexDeclaration, this.GetEmitter()) as MemberResolveResult;
                            var parameters = (rr.Member as IProperty).Parameters;
                            var indexerName = this.GetIndexerName(indexDeclaration, rr);

                            foreach (var p in parameters)
                            {
                                var index = parameters.IndexOf(p);

                                if (p.Attributes.Count > 0)
                                {
                                    foreach (var attribute in p.Attributes)
                                    {
                                        if (AttributeHelper.IsParameterAttribute(attribute.AttributeType))
                                        {
                                            // aiSetter is built from Item1, the getter name, and
                                            // aiGetter from Item2, the setter name. When the
                                            // indexer lacks an accessor, that name is null and its
                                            // entry is skipped.
                                            var aiSetter = indexerName.Item1 != null ? AttributeHelper.CreateEntry(attribute, this.GetEmitter(), this.GetTranslator(),
                                                AttributeTargets.Parameter, indexerName.Item1) : null;
                                            var aiGetter = indexerName.Item2 != null ? AttributeHelper.CreateEntry(attribute, this.GetEmitter(), this.GetTranslator(),
                                                AttributeTargets.Parameter, indexerName.Item2) : null;

                                            if (aiSetter != null)
                                            {
                                                aiSetter.GetExtra()[Metadata.AttributeKeys.PositionKey()] = index.ToString();
                                                aiSetter.GetExtra()[Metadata.AttributeKeys.ArgumentNameKey()] = p.Name;
                                                aiSetter.GetExtra()[Metadata.AttributeKeys.FieldTypeKey()] = BridgeTypes.ToJsName(p.Type, this.GetEmitter(), false, false, false, false, true, false, true);
                                                aiSetter.GetExtra()[Metadata.AttributeKeys.TargetNameKey()] = indexerName.Item1;
                                                attrList.Add(aiSetter);
                                            }
                                            if (aiGetter != null)
                                            {
                                                aiGetter.GetExtra()[Metadata.AttributeKeys.PositionKey()] = index.ToString();
                                                aiGetter.GetExtra()[Metadata.AttributeKeys.ArgumentNameKey()] = p.Name;
                                                aiGetter.GetExtra()[Metadata.AttributeKeys.FieldTypeKey()] = BridgeTypes.ToJsName(p.Type, this.GetEmitter(), false, false, false, false, true, false, true);
                                                aiGetter.GetExtra()[Metadata.AttributeKeys.TargetNameKey()] = indexerName.Item2;
                                                attrList.Add(aiGetter);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // An override also collects value attributes from the base type definitions,
                    // starting at the emitter's base type definition.
                    if (property.HasModifier(Modifiers.Override))
                    {
                        this.CollectPropertyAttributes(this.GetEmitter().GetBaseTypeDefinition(), property, attrList);
                    }

                    this.AddAttributes(expressions, attrList, property);
                }
            }

            return expressions;
        }

        /// <summary>
        /// Returns a tuple of getter name and setter name. Each name comes from
        /// GetEntityNameFromAttr when that gives a non-empty name, otherwise from the overload
        /// collection for that accessor. A name is null when its accessor does not exist.
        /// </summary>
        private Tuple<string, string> GetIndexerName(IndexerDeclaration indexDeclaration, MemberResolveResult mrr)
        {
            var prop = mrr.Member as IProperty;
            string set = null;
            if (prop.CanSet)
            {
                set = this.GetEmitter().GetEntityNameFromAttr(mrr.Member, true);
                if (string.IsNullOrEmpty(set))
                {
                    set = OverloadsCollection.Create(this.GetEmitter(), indexDeclaration, true).GetOverloadName(false, Helpers.GetSetOrGet(true), OverloadsCollection.ExcludeTypeParameterForDefinition(mrr));
                }
            }
            string get = null;
            if (prop.CanGet)
            {
                get = this.GetEmitter().GetEntityNameFromAttr(mrr.Member, false);
                if (string.IsNullOrEmpty(get))
                {
                    get = OverloadsCollection.Create(this.GetEmitter(), indexDeclaration, false).GetOverloadName(false, Helpers.GetSetOrGet(false), OverloadsCollection.ExcludeTypeParameterForDefinition(mrr));
                }
            }

            return new Tuple<string, string>(get, set);
        }

        /// <summary>
        /// Format slots: 0 is the type name, 1 the target name, 2 TargetArgument, 3 the positional
        /// arguments. The argument name, position and JS type fill 4 to 6, or 5 to 7 when the
        /// arguments format is used, which puts the named arguments at 4.
        /// </summary>
        protected override string RenderAttribute(AttributeEntry ai, EntityDeclaration node, string positionalArguments, string namedArguments)
        {
            var name = ai.GetExtra()[Metadata.AttributeKeys.TargetNameKey()];
            var arg = ai.GetExtra()[Metadata.AttributeKeys.ArgumentNameKey()];
            var position = ai.GetExtra()[Metadata.AttributeKeys.PositionKey()];
            var fieldTypeJsName = ai.GetExtra()[Metadata.AttributeKeys.FieldTypeKey()];

            // An alias, when set, takes precedence over the attribute's name.
            string attrTypeName = ai.GetAlias() ?? ai.GetName();

            // When named arguments exist but the entry has no arguments format, the plain format
            // is used and the named arguments are left out.
            if (namedArguments.Length > 0 && ai.GetArgumentsFormat() != null)
            {
                return string.Format(ai.GetArgumentsFormat(), attrTypeName, name, Metadata.AttributeKeys.TargetArgument(), positionalArguments, namedArguments, arg, position, fieldTypeJsName);
            }

            return string.Format(ai.GetFormat(), attrTypeName, name, Metadata.AttributeKeys.TargetArgument(), positionalArguments, arg, position, fieldTypeJsName);
        }

        /// <summary>
        /// Sorts the entries, renders each through CreateAttribute and passes the non-empty results
        /// to the inherited overload for rendered items.
        /// </summary>
        protected virtual void AddAttributes(List<string> target,
            List<AttributeEntry> attrList, EntityDeclaration node)
        {
            var exprs = new List<AttributeItem>();

            // List.Sort is not stable, so entries with equal order may swap relative to their
            // collection order.
            attrList.Sort((a, b) => a.GetOrder().CompareTo(b.GetOrder()));

            foreach (var ai in attrList)
            {
                AttributeItem expr = this.CreateAttribute(ai, node, null);
                // A null item, null code or empty code is dropped, because the lifted comparison
                // is false when the left side is null.
                if (expr?.GetCode()?.Length > 0)
                {
                    exprs.Add(expr);
                }
            }

            this.AddAttributes(target, exprs, node);
        }

        /// <summary>
        /// Searches baseType for a method with the same name, parameter list and return type, and
        /// adds the parameter attributes of its parameter i. It then moves to the next base type
        /// until it finds a virtual method that is not itself an override.
        /// </summary>
        protected virtual void CollectParameterAttributes(IType baseType, IMethod method,
            List<AttributeEntry> attrList, int i)
        {
            // Inherited members are ignored because the recursion visits each ancestor type in
            // turn.
            var methods = baseType.GetMethods(m => m.Name == method.Name, GetMemberOptions.IgnoreInheritedMembers);
            IMethod baseMethod = null;
            if (methods != null)
            {
                foreach (var item in methods)
                {
                    if (ParameterListComparer.Instance.Equals(item.Parameters, method.Parameters) &&
                        item.ReturnType.Equals(method.ReturnType))
                    {
                        baseMethod = item;
                        break;
                    }
                }
            }

            // The count check skips a matched base method that has no parameter at index i.
            if (baseMethod != null && baseMethod.Parameters.Count > i)
            {
                var p = baseMethod.Parameters.ElementAt(i);
                foreach (var attribute in p.Attributes)
                {
                    if (AttributeHelper.IsParameterAttribute(attribute.AttributeType))
                    {
                        var ai = AttributeHelper.CreateEntry(attribute, this.GetEmitter(), this.GetTranslator(), AttributeTargets.Parameter, p.Name);
                        ai.GetExtra()[Metadata.AttributeKeys.PositionKey()] = i.ToString();
                        ai.GetExtra()[Metadata.AttributeKeys.ArgumentNameKey()] = p.Name;
                        ai.GetExtra()[Metadata.AttributeKeys.FieldTypeKey()] = BridgeTypes.ToJsName(p.Type, this.GetEmitter(), false, false, false, false, true, false, true);
                        // The target is the base method's overload name, not the overriding
                        // method's name.
                        ai.GetExtra()[Metadata.AttributeKeys.TargetNameKey()] = OverloadsCollection.Create(this.GetEmitter(), baseMethod).GetOverloadName(false);

                        // Entries whose visibility is the enum's default value are not inherited
                        // from base methods.
                        if (ai.GetVisibility() != default(Visibility))
                        {
                            attrList.Add(ai);
                        }
                    }
                }
            }

            // A virtual method that is not an override is the first declaration, so the walk stops
            // there.
            if (baseMethod?.IsVirtual == true && !baseMethod.IsOverride)
            {
                return;
            }

            baseType = baseType.DirectBaseTypes.FirstOrDefault();
            if (baseType != null)
            {
                // If this type has no match, the search continues with the same method. Otherwise
                // it continues with the base method, so each ancestor is compared with the nearest
                // declaration found.
                this.CollectParameterAttributes(baseType, baseMethod ?? method, attrList, i);
            }
        }

        /// <summary>
        /// Property counterpart of CollectParameterAttributes. It adds the value attributes of a
        /// property with the same name in typeDf, then recurses through the base type definitions.
        /// </summary>
        protected virtual void CollectPropertyAttributes(TypeDefinition typeDf, EntityDeclaration node, List<AttributeEntry> attrList)
        {
            var propDeclaration = node as PropertyDeclaration;
            var indexDeclaration = node as IndexerDeclaration;

            var isIndexer = indexDeclaration != null;

            if (propDeclaration == null && indexDeclaration == null)
            {
                throw new InvalidOperationException(Metadata.AttributeKeys.PropertyExpectedMessage());
            }

            // A property with no Cecil match here adds nothing, and the search moves on to the
            // next base type.
            var pd = typeDf.Properties.FirstOrDefault(p => p.Name == node.Name);
            MethodDefinition md;

            if (pd != null && pd.CustomAttributes.Count > 0)
            {
                foreach (var attribute in pd.CustomAttributes)
                {
                    if (AttributeHelper.IsParameterAttributeReference(attribute.AttributeType, this.GetEmitter()))
                    {
                        var ai = AttributeHelper.CreateEntry(attribute, this.GetEmitter(), this.GetTranslator(),
                            AttributeTargets.Parameter, Metadata.AttributeKeys.ValueKey());
                        ai.GetExtra()[Metadata.AttributeKeys.PositionKey()] = Metadata.AttributeKeys.GetterPosition();
                        ai.GetExtra()[Metadata.AttributeKeys.ArgumentNameKey()] = Metadata.AttributeKeys.ValueKey();
                        ai.GetExtra()[Metadata.AttributeKeys.FieldTypeKey()] = isIndexer ?
                            BridgeTypes.ToJsName(indexDeclaration.ReturnType, this.GetEmitter()) :
                            BridgeTypes.ToJsName(propDeclaration.ReturnType, this.GetEmitter());

                        string targetName = null;

                        if (isIndexer)
                        {
                            var rr = this.GetEmitter().Resolver.ResolveNode(indexDeclaration, this.GetEmitter()) as MemberResolveResult;
                            var parameters = (rr.Member as IProperty).Setter.Parameters;
                            var valueParameter = parameters.First(p => p.Name == Metadata.AttributeKeys.ValueKey());
                            ai.GetExtra()[Metadata.AttributeKeys.PositionKey()] = parameters.IndexOf(valueParameter).ToString();
                            // The setter's name from a name attribute is preferred. The setter
                            // overload name is used when that name is null or empty.
                            targetName = this.GetEmitter().GetEntityNameFromAttr(rr.Member, true);
                            if (string.IsNullOrEmpty(targetName))
                            {
                                targetName = OverloadsCollection.Create(this.GetEmitter(), indexDeclaration, true).GetOverloadName(false, Helpers.GetSetOrGet(true), OverloadsCollection.ExcludeTypeParameterForDefinition(rr));
                            }
                        }
                        else
                        {
                            targetName = OverloadsCollection.Create(this.GetEmitter(), propDeclaration, true).GetOverloadName(false);
                        }

                        ai.GetExtra()[Metadata.AttributeKeys.TargetNameKey()] = targetName;

                        // As with methods, entries with the default visibility are not inherited.
                        if (ai.GetVisibility() != default(Visibility))
                        {
                            attrList.Add(ai);
                        }
                    }
                }
            }

            // Uses the getter, or the setter when there is no getter, to decide whether this is
            // the first declaration.
            md = pd?.GetMethod ?? pd?.SetMethod;
            // A virtual new-slot accessor marks the original declaration, so the walk stops. When
            // there is no Cecil property, it continues upward.
            if (pd != null && md.IsVirtual && md.IsNewSlot)
            {
                return;
            }

            // A null base type definition ends the recursion.
            typeDf = this.GetEmitter().GetBaseTypeDefinition(typeDf);
            if (typeDf != null)
            {
                this.CollectPropertyAttributes(typeDf, node, attrList);
            }
        }
    } // Class MethodAttributeWriter
} // Namespace
