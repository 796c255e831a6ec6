/*
 * Gathers aspect attributes for a type's methods, property accessors and operators and turns them
 * into output lines. Generate picks the static or instance members of the constructor block and,
 * for each member, collects attributes declared on it and, for overrides, attributes inherited up
 * the base chain. It then hands them to AddAttributes, which adds class- and assembly-level
 * entries and passes the result to the base translator. The overloaded, property, setter and
 * current-property fields are shared state that Generate sets before each AddAttributes call;
 * RenderAttribute and CollectTypeAttributes read them to build the member key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bridge.Contract;
using Mono.Cecil;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.Semantics;
using ICSharpCode.NRefactory.TypeSystem;

namespace App.Attributes {
    internal class MemberAttributeEmitter : AttributeTranslator {
        /// <summary>
        /// Read by RenderAttribute to choose between a plain entity name and an overload-qualified
        /// name as the key.
        /// </summary>
        private bool overloadedGroup;

        protected bool IsOverloadedGroup() {
            return this.overloadedGroup;
        }

        protected void SetOverloadedGroup(bool value) {
            this.overloadedGroup = value;
        }

        /// <summary>
        /// Tells RenderAttribute, AddAttributes and CollectTypeAttributes whether the accessor
        /// being processed is the setter; only meaningful while isProperty is true.
        /// </summary>
        private bool isSetter;

        private bool GetIsSetter() {
            return this.isSetter;
        }

        private void SetIsSetter(bool value) {
            this.isSetter = value;
        }

        /// <summary>
        /// Set to true for the whole property pass of Generate and back to false after it, so
        /// method and operator passes render with method keys.
        /// </summary>
        private bool isProperty;

        private bool GetIsProperty() {
            return this.isProperty;
        }

        private void SetIsProperty(bool value) {
            this.isProperty = value;
        }

        /// <summary>
        /// The resolved property whose accessor is being processed; used to build the property
        /// reference key.
        /// </summary>
        private IProperty currentProperty;

        public IProperty GetCurrentProperty() {
            return this.currentProperty;
        }

        public void SetCurrentProperty(IProperty value) {
            this.currentProperty = value;
        }

        public MemberAttributeEmitter(IConstructorBlock constructorBlock, AttributeInjectionPlugin translator)
            : base(constructorBlock, translator) {
        }

        /// <summary>
        /// Runs three passes in order (methods, properties, then operators for the static block
        /// only) and appends all rendered lines to one list.
        /// </summary>
        public override IEnumerable<string> Generate() {
            // StaticBlock chooses which half of the type's members this emitter handles, so a type
            // is normally processed once per block.
            Dictionary<string, List<MethodDeclaration>> methods = base.GetConstructorBlock().StaticBlock ? base.GetConstructorBlock().TypeInfo.StaticMethods : base.GetConstructorBlock().TypeInfo.InstanceMethods;
            List<string> list = new List<string> { };
            foreach (KeyValuePair<string, List<MethodDeclaration>> methodsByName in methods) {
                this.SetOverloadedGroup(methodsByName.Value.Count > 1);
                foreach (MethodDeclaration method in methodsByName.Value) {
                    List<AttributeEntry> attrs = new List<AttributeEntry> { };
                    OverloadsCollection overloads = OverloadsCollection.Create(this.GetEmitter(), method);
                    // The group size set just above is replaced here, so the flag RenderAttribute
                    // reads reflects the overload set of this method.
                    this.SetOverloadedGroup(overloads.HasOverloads);
                    // Prefers the original member; when neither is resolved the else branch falls
                    // back to resolving the syntax attributes one by one.
                    IMember member = overloads.OriginalMember ?? overloads.Member;
                    if (member != null) {
                        if (member.Attributes.Count > 0) {
                            foreach (IAttribute attribute in member.Attributes) {
                                if (AttributeHelper.IsAspectAttribute(attribute.AttributeType)) {
                                    // Overloaded methods get an overload-qualified name so each
                                    // overload's attributes stay apart in the output.
                                    string key = this.IsOverloadedGroup() ? overloads.GetOverloadName(false, null, false, false, false) : this.GetEmitter().GetEntityName(method);
                                    AttributeEntry attrInfo = AttributeHelper.CreateEntry(attribute, this.GetEmitter(), base.GetTranslator(), AttributeTargets.Method, key);
                                    attrs.Add(attrInfo);
                                }
                            }
                        }
                    }
                    else {
                        // Syntax fallback: each attribute node is resolved separately and skipped
                        // when it does not resolve.
                        foreach (var attributeSection in method.Attributes) {
                            foreach (var attr in attributeSection.Attributes) {
                                ResolveResult usr = this.GetEmitter().Resolver.ResolveNode(attr, this.GetEmitter());

                                if (usr != null && AttributeHelper.IsAspectAttribute(usr.Type)) {
                                    attrs.Add(AttributeHelper.CreateEntry(base.GetTranslator(), attr, usr.Type, AttributeTargets.Method, this.GetEmitter().GetEntityName(method)));
                                }
                            }
                        }
                    }

                    // For overrides, the overridden method's attributes are collected starting
                    // from the first direct base type of the declaring type.
                    if (method.HasModifier(Modifiers.Override)) {
                        MemberResolveResult brr = (this.GetEmitter().Resolver.ResolveNode(method, this.GetEmitter()) as MemberResolveResult);

                        IType type = (brr.Member as IMethod).DeclaringType.DirectBaseTypes.FirstOrDefault();
                        this.CollectInheritedMethodAttributes(type, brr.Member as IMethod, attrs);
                    }

                    // Called once per method even when attrs is empty, because AddAttributes may
                    // still add class-level or assembly-level entries.
                    this.AddAttributes(list, attrs, method);
                }
            }


            Dictionary<string, List<EntityDeclaration>> properties = base.GetConstructorBlock().StaticBlock ? base.GetConstructorBlock().TypeInfo.StaticProperties : base.GetConstructorBlock().TypeInfo.InstanceProperties;
            // Must be set before any AddAttributes call in this pass so entries are rendered with
            // property references and the setter flag.
            this.SetIsProperty(true);
            foreach (KeyValuePair<string, List<EntityDeclaration>> propertiesByName in properties) {
                foreach (EntityDeclaration property in propertiesByName.Value) {
                    List<AttributeEntry> attrs = new List<AttributeEntry> { };
                    MemberResolveResult rr = (this.GetEmitter().Resolver.ResolveNode(property, this.GetEmitter()) as MemberResolveResult);
                    IProperty p = rr.Member as IProperty;
                    // Stored before rendering because RenderAttribute reads it through the shared
                    // field rather than taking it as a parameter.
                    this.SetCurrentProperty(p);
                    // Getter and setter are handled as two separate emits, each with its own
                    // attribute set and setter flag.
                    if (p != null && p.CanGet) {
                        this.SetIsSetter(false);

                        if (p.Getter.Attributes.Count > 0) {
                            foreach (IAttribute attribute in p.Getter.Attributes) {
                                if (AttributeHelper.IsAspectAttribute(attribute.AttributeType)) {
                                    // Accessor attributes are keyed by the bare property name,
                                    // unlike methods which may use overload names.
                                    string key = property.Name;
                                    AttributeEntry attrInfo = AttributeHelper.CreateEntry(attribute, this.GetEmitter(), base.GetTranslator(), AttributeTargets.Method, key);
                                    attrs.Add(attrInfo);
                                }
                            }
                        }

                        if (property.HasModifier(Modifiers.Override)) {
                            // Starts the search at the current type's base definition, so only
                            // inherited accessor attributes are added here.
                            this.CollectPropertyAttributes(this.GetEmitter().GetBaseTypeDefinition(), property, attrs, false);
                        }

                        this.AddAttributes(list, attrs, property);
                    }

                    if (p != null && p.CanSet) {
                        this.SetIsSetter(true);
                        // The same list is reused from the getter step, so it is cleared to keep
                        // getter attributes out of the setter output.
                        attrs.Clear();

                        if (p.Setter.Attributes.Count > 0) {
                            foreach (IAttribute attribute in p.Setter.Attributes) {
                                if (AttributeHelper.IsAspectAttribute(attribute.AttributeType)) {
                                    string key = property.Name;
                                    AttributeEntry attrInfo = AttributeHelper.CreateEntry(attribute, this.GetEmitter(), base.GetTranslator(), AttributeTargets.Method, key);
                                    attrs.Add(attrInfo);
                                }
                            }
                        }

                        if (property.HasModifier(Modifiers.Override)) {
                            this.CollectPropertyAttributes(this.GetEmitter().GetBaseTypeDefinition(), property, attrs, true);
                        }

                        this.AddAttributes(list, attrs, property);
                    }
                }
            }
            this.SetIsProperty(false);

            // Operators are static, so they are only emitted from the static block and only when
            // the type declares any.
            if (base.GetConstructorBlock().StaticBlock && base.GetConstructorBlock().TypeInfo.Operators.Count > 0) {
                foreach (KeyValuePair<OperatorType, List<OperatorDeclaration>> operatorsByType in base.GetConstructorBlock().TypeInfo.Operators) {
                    // As with methods, this value is overwritten below by the operator's own
                    // overload information.
                    this.SetOverloadedGroup(operatorsByType.Value.Count > 1);
                    foreach (OperatorDeclaration operatorDecl in operatorsByType.Value) {
                        List<AttributeEntry> attrs = new List<AttributeEntry> { };
                        OverloadsCollection overloads = OverloadsCollection.Create(this.GetEmitter(), operatorDecl);
                        IMember member = overloads.OriginalMember ?? overloads.Member;
                        this.SetOverloadedGroup(overloads.HasOverloads);
                        if (member != null) {
                            if (member.Attributes.Count > 0) {
                                foreach (IAttribute attribute in member.Attributes) {
                                    if (AttributeHelper.IsAspectAttribute(attribute.AttributeType)) {
                                        string key = this.IsOverloadedGroup() ? overloads.GetOverloadName(false, null, false, false, false) : this.GetEmitter().GetEntityName(operatorDecl);
                                        AttributeEntry attrInfo = AttributeHelper.CreateEntry(attribute, this.GetEmitter(), base.GetTranslator(), AttributeTargets.Method, key);
                                        attrs.Add(attrInfo);
                                    }
                                }
                            }
                        }
                        else {
                            foreach (var attributeSection in operatorDecl.Attributes) {
                                foreach (var attr in attributeSection.Attributes) {
                                    ResolveResult usr = this.GetEmitter().Resolver.ResolveNode(attr, this.GetEmitter());

                                    if (usr != null && AttributeHelper.IsAspectAttribute(usr.Type)) {
                                        attrs.Add(AttributeHelper.CreateEntry(base.GetTranslator(), attr, usr.Type, AttributeTargets.Method, this.GetEmitter().GetEntityName(operatorDecl)));
                                    }
                                }
                            }
                        }

                        // Follows the same inherited-attribute path as methods; the resolved
                        // member is treated as an IMethod.
                        if (operatorDecl.HasModifier(Modifiers.Override)) {
                            MemberResolveResult brr = (this.GetEmitter().Resolver.ResolveNode(operatorDecl, this.GetEmitter()) as MemberResolveResult);

                            IType type = (brr.Member as IMethod).DeclaringType.DirectBaseTypes.FirstOrDefault();
                            this.CollectInheritedMethodAttributes(type, brr.Member as IMethod, attrs);
                        }

                        this.AddAttributes(list, attrs, operatorDecl);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Walks the Cecil base-type chain looking for a property with the same name and collects
        /// aspect attributes from its getter or setter, keeping only entries whose visibility is
        /// not None.
        /// </summary>
        protected virtual void CollectPropertyAttributes(TypeDefinition typeDef, EntityDeclaration property, List<AttributeEntry> attrInfos, bool isSetter) {
            // Properties are matched by name alone, so the first property with that name on each
            // level is used.
            PropertyDefinition p = typeDef.Properties.FirstOrDefault(item => item.Name == property.Name);
            if (p != null && ((isSetter && p.SetMethod != null) || (!isSetter && p.GetMethod != null))) {
                if ((isSetter ? p.SetMethod : p.GetMethod).CustomAttributes.Count > 0) {
                    foreach (CustomAttribute attr in (isSetter ? p.SetMethod : p.GetMethod).CustomAttributes) {
                        if (AttributeHelper.IsAspectAttribute(attr.AttributeType, this.GetEmitter())) {
                            string key = property.Name;
                            AttributeEntry attrInfo = AttributeHelper.CreateEntry(attr, this.GetEmitter(), base.GetTranslator(), AttributeTargets.Method, key);
                            if (attrInfo.GetVisibility() != Visibility.None) {
                                attrInfos.Add(attrInfo);
                            }
                        }
                    }
                }
            }

            // Prefers the getter and takes the setter only when the property has no getter; used
            // to detect where the override chain starts.
            var def = p?.GetMethod ?? p?.SetMethod;

            // A virtual accessor with a new slot is the declaration that introduced the property,
            // so nothing above it can pass attributes down and the walk stops here.
            if (p != null && def.IsVirtual && def.IsNewSlot) {
                return;
            }

            // When no matching property exists on this level, the search continues to the next
            // base type without stopping.
            typeDef = this.GetEmitter().GetBaseTypeDefinition(typeDef);
            if (typeDef != null) {
                this.CollectPropertyAttributes(typeDef, property, attrInfos, isSetter);
            }
        }

        /// <summary>
        /// Builds the text for one attribute by filling a format string from the entry with the
        /// attribute name, the member key, the target argument key, the arguments and the target
        /// kind.
        /// </summary>
        protected override string RenderAttribute(AttributeEntry entry, EntityDeclaration declaration, string positionalArguments, string namedArguments) {
            string key = null;
            if (this.GetIsProperty()) {
                // Property keys come from the current property and setter flag, so Generate must
                // have set both before rendering.
                key = Helpers.GetPropertyRef(this.GetCurrentProperty(), this.GetEmitter(), this.GetIsSetter(), false, false, false, true);
            }
            else {
                // For an overloaded group the key is left null here and filled in just below from
                // the overload set.
                key = this.IsOverloadedGroup() ? null : this.GetEmitter().GetEntityName(declaration);

                if (this.IsOverloadedGroup()) {
                    key = OverloadsCollection.Create(this.GetEmitter(), declaration).GetOverloadName(false, null, false, false, false);
                }
            }

            // An alias, when the entry has one, replaces the attribute's name in the output.
            string name = entry.GetAlias() ?? entry.GetName();
            string target = this.GetIsProperty() ? Metadata.AttributeKeys.PropertyArgument() : Metadata.AttributeKeys.GetMethodTarget();

            // The argument format takes six slots with named arguments at {4} and target at {5};
            // the plain format takes five, with target at {4}. A format written for one layout
            // placed in the other would shift the target and arguments.
            if (namedArguments.Length > 0 && entry.GetArgumentsFormat() != null) {
                return string.Format(entry.GetArgumentsFormat(), name, key, Metadata.AttributeKeys.TargetArgument(), positionalArguments, namedArguments, target);
            }
            else {
                return string.Format(entry.GetFormat(), name, key, Metadata.AttributeKeys.TargetArgument(), positionalArguments, target);
            }
        }

        /// <summary>
        /// Turns the collected member attributes into items, adds matching class and assembly
        /// attributes for methods and operators, and passes all items to the base implementation.
        /// </summary>
        protected virtual void AddAttributes(List<string> lines, List<AttributeEntry> attrs, EntityDeclaration declaration) {
            AttributeIndex attributeMap = base.GetTranslator().GetAttributeMap();
            List<AttributeItem> attrItems = new List<AttributeItem> { };

            // Used to keep only class-level entries that were registered for this very type.
            string typeName = this.GetEmitter().GetTypeDefinition().FullName;

            // Entries are ordered by their order value before rendering; List.Sort is not stable,
            // so entries with equal order may come out in any relative order.
            attrs.Sort((x, y) => x.GetOrder().CompareTo(y.GetOrder()));

            foreach (AttributeEntry item in attrs) {
                bool? isSetter = null;
                if (this.GetIsProperty()) {
                    isSetter = this.GetIsSetter();
                }
                AttributeItem attribute = this.CreateAttribute(item, declaration, isSetter);
                // Items that render to empty code are dropped so they produce no output line.
                if (attribute != null && attribute.GetCode()?.Length > 0) {
                    attrItems.Add(attribute);
                }
            }

            // Property accessors only get their own attributes; class and assembly attributes are
            // added to methods and operators only.
            if (!this.GetIsProperty()) {
                // The target order fixes the output order: member attributes, class map entries,
                // attributes inherited from the type chain, then assembly entries.
                foreach (AttributeTargets target in new AttributeTargets[] { AttributeTargets.Class, AttributeTargets.Assembly }) {
                    if (attributeMap.ContainsKey(target)) {
                        List<AttributeEntry> typeAttrs = attributeMap[target];

                        // Sorts the list stored in the shared attribute map in place, so the map
                        // itself stays reordered after this call.
                        typeAttrs.Sort((x, y) => x.GetOrder().CompareTo(y.GetOrder()));

                        foreach (AttributeEntry item in typeAttrs) {
                            // Class entries registered for a different type are skipped; assembly
                            // entries have no such filter.
                            if (target == AttributeTargets.Class && item.GetTypeName() != typeName) {
                                continue;
                            }

                            // Each type- or assembly-level entry also has to agree that it applies
                            // to the current emitter context.
                            if (item.AppliesTo(this.GetEmitter())) {
                                bool? isSetter = null;
                                if (this.GetIsProperty()) {
                                    isSetter = this.GetIsSetter();
                                }
                                AttributeItem attribute = this.CreateAttribute(item, declaration, isSetter);
                                if (attribute != null && attribute.GetCode()?.Length > 0) {
                                    attrItems.Add(attribute);
                                }
                            }
                        }
                    }

                    // Attributes placed on the type and its bases are added right after the class
                    // map entries and before the assembly ones.
                    if (target == AttributeTargets.Class) {
                        List<AttributeEntry> baseTypeDefinitionAttrInfos = new List<AttributeEntry>();
                        this.CollectTypeAttributes(this.GetEmitter().GetTypeDefinition(), declaration, baseTypeDefinitionAttrInfos);
                        foreach (AttributeEntry item in baseTypeDefinitionAttrInfos) {
                            if (item.AppliesTo(this.GetEmitter())) {
                                // Inside this branch the property flag is false, so isSetter stays
                                // null for these items.
                                bool? isSetter = null;
                                if (this.GetIsProperty()) {
                                    isSetter = this.GetIsSetter();
                                }
                                AttributeItem attribute = this.CreateAttribute(item, declaration, isSetter);
                                if (attribute != null && attribute.GetCode()?.Length > 0) {
                                    attrItems.Add(attribute);
                                }
                            }
                        }
                    }
                }
            }

            // The base class receives the full, ordered list and writes the lines.
            base.AddAttributes(lines, attrItems, declaration);
        }


        /// <summary>
        /// Walks from the given type up through its base types and collects aspect attributes
        /// declared on each type, keyed to the current member.
        /// </summary>
        protected virtual void CollectTypeAttributes(TypeDefinition typeDef, EntityDeclaration declaration, List<AttributeEntry> attrInfos) {
            if (typeDef.CustomAttributes.Count > 0) {
                string itemKey;

                // The current type is compared by full name with each level so its own attributes
                // are always kept.
                TypeDefinition currentTypeDef = this.GetEmitter().GetTypeDefinition();
                if (this.GetIsProperty()) {
                    itemKey = Helpers.GetPropertyRef(this.GetCurrentProperty(), this.GetEmitter(), this.GetIsSetter(), false, false, false, true);
                }
                else {
                    var method = declaration as MethodDeclaration;
                    var operatorDecl = declaration as OperatorDeclaration;

                    // The key is recomputed on each level of the recursion, from the declaration
                    // as a method or, failing that, as an operator.
                    OverloadsCollection overloads = method != null ? OverloadsCollection.Create(this.GetEmitter(), method) : OverloadsCollection.Create(this.GetEmitter(), operatorDecl);

                    if (overloads.HasOverloads) {
                        itemKey = overloads.GetOverloadName(false, null, false, false, false);
                    }
                    else {
                        itemKey = this.GetEmitter().GetEntityName(declaration);
                    }
                }

                foreach (CustomAttribute attr in typeDef.CustomAttributes) {
                    if (AttributeHelper.IsAspectAttribute(attr.AttributeType, this.GetEmitter())) {
                        AttributeEntry attrInfo = AttributeHelper.CreateEntry(attr, this.GetEmitter(), base.GetTranslator(), AttributeTargets.Method, itemKey);
                        // Base-type attributes pass only when Global, or when Local and the member
                        // is an override; e.g. a Local attribute on a base class reaches an
                        // overriding method but not a new one.
                        if (currentTypeDef.FullName == typeDef.FullName || attrInfo.GetVisibility() == Visibility.Global || (attrInfo.GetVisibility() == Visibility.Local && declaration.HasModifier(Modifiers.Override))) {
                            attrInfos.Add(attrInfo);
                        }
                    }
                }
            }

            // Recursion ends when no base type definition is returned.
            typeDef = this.GetEmitter().GetBaseTypeDefinition(typeDef);
            if (typeDef != null) {
                this.CollectTypeAttributes(typeDef, declaration, attrInfos);
            }
        }

        /// <summary>
        /// Looks on one type for a method with the member's name, parameters and return type,
        /// collects its aspect attributes, and keeps walking up the first direct base type until it
        /// reaches the original virtual declaration.
        /// </summary>
        protected virtual void CollectInheritedMethodAttributes(IType type, IMethod member, List<AttributeEntry> attrInfos) {
            // Only methods declared on this exact type are considered; inherited ones are found by
            // the recursion instead.
            var methods = type.GetMethods(m => m.Name == member.Name, GetMemberOptions.IgnoreInheritedMembers);
            IMethod overridenMethod = null;
            if (methods != null) {
                foreach (IMethod m in methods) {
                    // The first method matching both parameter list and return type is taken as
                    // the overridden one.
                    if (ParameterListComparer.Instance.Equals(m.Parameters, member.Parameters) && m.ReturnType.Equals(member.ReturnType)) {
                        overridenMethod = m;
                        break;
                    }
                }
            }

            if (overridenMethod != null && overridenMethod.Attributes.Count > 0) {
                foreach (IAttribute attribute in overridenMethod.Attributes) {
                    if (AttributeHelper.IsAspectAttribute(attribute.AttributeType)) {
                        // Inherited attributes are keyed by the overridden method's overload name,
                        // not by the overriding member's name.
                        string key = OverloadsCollection.Create(this.GetEmitter(), overridenMethod, false, false).GetOverloadName(false, null, false, false, false);
                        AttributeEntry attrInfo = AttributeHelper.CreateEntry(attribute, this.GetEmitter(), base.GetTranslator(), AttributeTargets.Method, key);
                        // Entries whose visibility is None are not passed down to overriding
                        // members.
                        if (attrInfo.GetVisibility() != Visibility.None) {
                            attrInfos.Add(attrInfo);
                        }
                    }
                }
            }

            // A virtual method that is not itself an override is where the chain starts, so
            // nothing above it is searched.
            if (overridenMethod != null && overridenMethod.IsVirtual && !overridenMethod.IsOverride) {
                return;
            }

            // When no match was found on this type, the walk still moves to the base type; it ends
            // when there is no first direct base type.
            IType baseType = type.DirectBaseTypes.FirstOrDefault();

            if (baseType != null) {
                this.CollectInheritedMethodAttributes(baseType, member, attrInfos);
            }
        }
    }
}
