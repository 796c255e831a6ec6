/*
 * Emits script lines that apply aspects inside generated constructors, with one plugin object
 * feeding several writers. BeforeEmit stores assembly-level aspects in the plugin's attribute map.
 * For each constructor block of an emitter that defines the aspect base type, CollectInjectors
 * reads licence metadata when the assembly changes, runs six writers, and caches their joined
 * lines under the type key plus the static flag. PropertyInjector gathers property and member
 * aspects from properties, overridden ancestors, the type's base chain and the map. TypeInjector
 * gathers type aspects from the base chain and the map; both sort by order and render through the
 * entry's templates.
 */
using Bridge.Contract;
using Bridge.Licensing;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.Semantics;
using ICSharpCode.NRefactory.TypeSystem;
using Mono.Cecil;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace App.Attributes
{
    /// <summary>
    /// Renders property and member aspects for each property of the block's type: static properties
    /// in a static block, instance ones otherwise.
    /// </summary>
    internal class PropertyInjector : AttributeTranslator
    {
        /// <summary>
        /// Passed as the setter flag to Helpers.GetPropertyRef; the shown code only sets it to
        /// false, just before a property aspect is rendered.
        /// </summary>
        private bool isSetter;
        /// <summary>
        /// Set per declaration in Generate and read in FormatPropertyTemplate, so rendering must
        /// happen in the same loop pass that set it.
        /// </summary>
        private IMember currentMember;

        private bool IsSetter()
        {
            return this.isSetter;
        }

        private void SetIsSetter(bool value)
        {
            this.isSetter = value;
        }

        private IMember GetCurrentMember()
        {
            return this.currentMember;
        }

        private void SetCurrentMember(IMember value)
        {
            this.currentMember = value;
        }

        public PropertyInjector(IConstructorBlock constructorBlock, AttributeInjectionPlugin plugin) : base(constructorBlock, plugin)
        {
        }

        public override IEnumerable<string> Generate()
        {
            IConstructorBlock block = base.GetConstructorBlock();
            var properties = block.StaticBlock ? block.TypeInfo.StaticProperties : block.TypeInfo.InstanceProperties;
            List<string> list = new List<string>();
            // Properties arrive grouped by name, each group holding one or more declarations.
            foreach (KeyValuePair<string, List<EntityDeclaration>> pair in properties)
            {
                foreach (EntityDeclaration current in pair.Value)
                {
                    List<AttributeEntry> list2 = new List<AttributeEntry>();
                    // Resolving the declaration gives the type-system member, whose attributes
                    // include the aspects written directly on the property.
                    IMember member = (this.GetEmitter().Resolver.ResolveNode(current, this.GetEmitter()) as MemberResolveResult).Member;
                    this.SetCurrentMember(member);
                    if (member.Attributes.Count > 0)
                    {
                        foreach (IAttribute current2 in member.Attributes)
                        {
                            if (AttributeHelper.IsPropertyAspect(current2.AttributeType) || AttributeHelper.IsMemberAspect(current2.AttributeType))
                            {
                                string name = current.Name;
                                AttributeEntry item = AttributeHelper.CreateEntry(current2, this.GetEmitter(), base.GetTranslator(), AttributeTargets.Property, name);
                                list2.Add(item);
                            }
                        }
                    }
                    // For overrides, aspects on the overridden property are gathered starting from
                    // the base of the current type; CollectPropertyAttributes decides where that
                    // walk stops.
                    if (current.HasModifier(Modifiers.Override))
                    {
                        this.CollectPropertyAttributes(this.GetEmitter().GetBaseTypeDefinition(), current, list2);
                    }
                    this.AddAttributes(list, list2, current);
                }
            }
            return list;
        }

        /// <summary>
        /// Output order is the declaration's own entries sorted by order, then matching class-level
        /// map entries, then aspects from the type chain, then assembly-level map entries. From the
        /// last three sources, only property and member kinds pass.
        /// </summary>
        protected virtual void AddAttributes(List<string> lines, List<AttributeEntry> entries, EntityDeclaration declaration)
        {
            AttributeIndex attributeMap = base.GetTranslator().GetAttributeMap();
            string fullName = this.GetEmitter().GetTypeDefinition().FullName;
            List<AttributeItem> list = new List<AttributeItem>();
            // Order defaults to 0, and List.Sort is not stable, so aspects with equal order may
            // come out in any relative order.
            entries.Sort((AttributeEntry x, AttributeEntry y) => x.GetOrder().CompareTo(y.GetOrder()));
            foreach (AttributeEntry current in entries)
            {
                this.TryAddAttribute(list, current, declaration);
            }
            AttributeTargets[] array = new AttributeTargets[]
			{
				AttributeTargets.Class,
				AttributeTargets.Assembly
			};
            for (int i = 0; i < array.Length; i++)
            {
                AttributeTargets attributeTargets = array[i];
                if (attributeMap.ContainsKey(attributeTargets))
                {
                    List<AttributeEntry> list2 = attributeMap[attributeTargets];
                    // Sorts the list stored in the plugin's shared map in place.
                    list2.Sort((AttributeEntry x, AttributeEntry y) => x.GetOrder().CompareTo(y.GetOrder()));
                    foreach (AttributeEntry current2 in list2)
                    {
                        // Class entries count only for the current type; assembly entries carry a
                        // null type name, so the name test is skipped for them.
                        if (attributeTargets != AttributeTargets.Class || current2.GetTypeName() == fullName)
                        {
                            if (current2.AppliesToMembers(this.GetEmitter()) || current2.AppliesToProperties(this.GetEmitter()))
                            {
                                this.TryAddAttribute(list, current2, declaration);
                            }
                        }
                    }
                }
                if (attributeTargets == AttributeTargets.Class)
                {
                    List<AttributeEntry> list3 = new List<AttributeEntry>();
                    // The walk starts at the current type, so class-level aspects written on this
                    // type apply whatever their visibility.
                    this.CollectBaseAttributes(this.GetEmitter().GetTypeDefinition(), declaration, list3);
                    foreach (AttributeEntry current3 in list3)
                    {
                        if (current3.AppliesToMembers(this.GetEmitter()) || current3.AppliesToProperties(this.GetEmitter()))
                        {
                            this.TryAddAttribute(list, current3, declaration);
                        }
                    }
                }
            }
            base.AddAttributes(lines, list, declaration);
        }

        /// <summary>
        /// Property aspects are rendered with the setter flag cleared, and all other aspects with
        /// null; items with null or empty code are dropped.
        /// </summary>
        private void TryAddAttribute(List<AttributeItem> items, AttributeEntry entry, EntityDeclaration declaration)
        {
            if (entry.AppliesToProperties(this.GetEmitter()))
            {
                this.SetIsSetter(false);
                AttributeItem item = this.CreateAttribute(entry, declaration, false);
                if (item != null)
                {
                    if (item.GetCode() != null && item.GetCode().Length > 0)
                    {
                        items.Add(item);
                    }
                }
            }
            else
            {
                AttributeItem item2 = this.CreateAttribute(entry, declaration, null);
                if (item2 != null)
                {
                    if (item2.GetCode() != null && item2.GetCode().Length > 0)
                    {
                        items.Add(item2);
                    }
                }
            }
        }

        /// <summary>
        /// Placeholders are {0} alias or full name, {1} property reference, {2} target key and {3}
        /// positional arguments. The named template then has {4} named arguments and {5} the
        /// property key; the positional template has the property key at {4}.
        /// </summary>
        protected string FormatPropertyTemplate(AttributeEntry entry, EntityDeclaration declaration, string positionalArguments, string namedArguments)
        {
            string propertyRef = Helpers.GetPropertyRef(this.GetCurrentMember(), this.GetEmitter(), this.IsSetter(), false, false, false, true);
            // Alias is null for entries built from syntax, so those fall back to the full type
            // name.
            string format = entry.GetAlias() ?? entry.GetName();
            // The named template is used only when named arguments are non-empty and the entry has
            // such a template; otherwise the positional template applies.
            return (namedArguments.Length > 0 && entry.GetArgumentsFormat() != null) ? string.Format(entry.GetArgumentsFormat(), new object[]
			{
				format,
				propertyRef,
				Metadata.AttributeKeys.TargetArgument(),
				positionalArguments,
				namedArguments,
				Metadata.AttributeKeys.PropertyArgument()
			}) : string.Format(entry.GetFormat(), new object[]
			{
				format,
				propertyRef,
				Metadata.AttributeKeys.TargetArgument(),
				positionalArguments,
				Metadata.AttributeKeys.PropertyArgument()
			});
        }

        /// <summary>
        /// Aspects other than property ones use the declaration's plain name as {1} and get no
        /// property-key argument.
        /// </summary>
        protected override string RenderAttribute(AttributeEntry entry, EntityDeclaration declaration, string positionalArguments, string namedArguments)
        {
            string result;
            if (entry.AppliesToProperties(this.GetEmitter()))
            {
                result = this.FormatPropertyTemplate(entry, declaration, positionalArguments, namedArguments);
            }
            else
            {
                string arg = entry.GetAlias() ?? entry.GetName();
                if (namedArguments.Length > 0 && entry.GetArgumentsFormat() != null)
                {
                    result = string.Format(entry.GetArgumentsFormat(), new object[]
					{
						arg,
						declaration.Name,
						Metadata.AttributeKeys.TargetArgument(),
						positionalArguments,
						namedArguments
					});
                }
                else
                {
                    result = string.Format(entry.GetFormat(), new object[]
					{
						arg,
						declaration.Name,
						Metadata.AttributeKeys.TargetArgument(),
						positionalArguments
					});
                }
            }
            return result;
        }

        /// <summary>
        /// Walks the type and each base until GetBaseTypeDefinition returns null, collecting
        /// property and member aspects placed on the types themselves.
        /// </summary>
        protected virtual void CollectBaseAttributes(TypeDefinition type, EntityDeclaration declaration, List<AttributeEntry> entries)
        {
            if (type.CustomAttributes.Count > 0)
            {
                TypeDefinition typeDefinition = this.GetEmitter().GetTypeDefinition();
                string text = declaration.Name;
                foreach (CustomAttribute current in type.CustomAttributes)
                {
                    if (AttributeHelper.IsPropertyAspect(current.AttributeType, this.GetEmitter()) || AttributeHelper.IsMemberAspect(current.AttributeType, this.GetEmitter()))
                    {
                        AttributeEntry item = AttributeHelper.CreateEntry(current, this.GetEmitter(), base.GetTranslator(), AttributeTargets.Property, text);
                        // Keeps an aspect from the current type always; from an ancestor, only if
                        // its visibility is Global, or Local when the property is an override.
                        if (typeDefinition.FullName == type.FullName || item.GetVisibility() == Visibility.Global || (item.GetVisibility() == Visibility.Local && declaration.HasModifier(Modifiers.Override)))
                        {
                            entries.Add(item);
                        }
                    }
                }
            }
            type = this.GetEmitter().GetBaseTypeDefinition(type);
            if (type != null)
            {
                this.CollectBaseAttributes(type, declaration, entries);
            }
        }

        /// <summary>
        /// Follows the property upward by name, keeping every property or member aspect whose
        /// visibility is not None.
        /// </summary>
        protected virtual void CollectPropertyAttributes(TypeDefinition type, EntityDeclaration declaration, List<AttributeEntry> entries)
        {
            // Matches by name only and takes the first such property of the type.
            PropertyDefinition propertyDefinition = type.Properties.FirstOrDefault((PropertyDefinition property) => property.Name == declaration.Name);
            if (propertyDefinition != null && propertyDefinition.CustomAttributes.Count > 0)
            {
                foreach (CustomAttribute current in propertyDefinition.CustomAttributes)
                {
                    if (AttributeHelper.IsPropertyAspect(current.AttributeType, this.GetEmitter()) || AttributeHelper.IsMemberAspect(current.AttributeType, this.GetEmitter()))
                    {
                        string text = declaration.Name;
                        AttributeEntry item = AttributeHelper.CreateEntry(current, this.GetEmitter(), base.GetTranslator(), AttributeTargets.Property, text);
                        if (item.GetVisibility() != Visibility.None)
                        {
                            entries.Add(item);
                        }
                    }
                }
            }
            MethodDefinition methodDefinition;
            if (propertyDefinition == null)
            {
                methodDefinition = null;
            }
            else
            {
                // The getter decides when present, otherwise the setter.
                methodDefinition = propertyDefinition.GetMethod ?? propertyDefinition.SetMethod;
            }
            MethodDefinition methodDefinition2 = methodDefinition;
            // Stops after a property whose accessor is virtual and new-slot, the declaration that
            // introduced it; otherwise, including when this type has no such property, the walk
            // moves to the next base. Example: A declares virtual P and B overrides it; starting
            // at B, B's P is not new-slot, so A is visited, and A's P ends the walk.
            if (!(propertyDefinition != null && methodDefinition2.IsVirtual && methodDefinition2.IsNewSlot))
            {
                type = this.GetEmitter().GetBaseTypeDefinition(type);
                if (type != null)
                {
                    this.CollectPropertyAttributes(type, declaration, entries);
                }
            }
        }
    }
    /// <summary>
    /// Renders type aspects for the block's type, taken from the type itself, its bases and
    /// assembly-level entries.
    /// </summary>
    internal class TypeInjector : AttributeTranslator
    {
        public TypeInjector(IConstructorBlock constructorBlock, AttributeInjectionPlugin plugin) : base(constructorBlock, plugin)
        {
        }

        public override IEnumerable<string> Generate()
        {
            List<string> list = new List<string>();
            // Only a non-static constructor block gets type aspects; a static block yields an
            // empty list.
            if (!this.GetConstructorBlock().StaticBlock)
            {
                this.AppendTypeInjectors(list, this.GetEmitter().GetTypeDefinition());
            }
            return list;
        }

        protected override string RenderAttribute(AttributeEntry entry, EntityDeclaration declaration, string positionalArguments, string namedArguments)
        {
            // The emitter's entity name for the type declaration fills {1}.
            string entityName = this.GetEmitter().GetEntityName(declaration);
            string arg = entry.GetAlias() ?? entry.GetName();
            return (namedArguments.Length > 0 && entry.GetArgumentsFormat() != null) ? string.Format(entry.GetArgumentsFormat(), new object[]
			{
				arg,
				entityName,
				Metadata.AttributeKeys.TargetArgument(),
				positionalArguments,
				namedArguments
			}) : string.Format(entry.GetFormat(), new object[]
			{
				arg,
				entityName,
				Metadata.AttributeKeys.TargetArgument(),
				positionalArguments
			});
        }

        protected virtual void AppendTypeInjectors(List<string> lines, TypeDefinition type)
        {
            IConstructorBlock block = this.GetConstructorBlock();
            AttributeIndex attributeMap = this.GetTranslator().GetAttributeMap();
            string fullName = type.FullName;
            List<AttributeEntry> list = new List<AttributeEntry>();
            List<AttributeItem> list2 = new List<AttributeItem>();
            // Both arguments are the emitter's current type, so collection starts there, and each
            // entry records that type's full name as its target.
            this.CollectTypeAttributes(this.GetEmitter().GetTypeDefinition(), type, list);
            list.Sort((AttributeEntry x, AttributeEntry y) => x.GetOrder().CompareTo(y.GetOrder()));
            foreach (AttributeEntry current in list)
            {
                // Every entry renders against the block's own type declaration, including entries
                // found on base types.
                AttributeItem item = this.CreateAttribute(current, block.TypeInfo.TypeDeclaration, null);
                if (item != null)
                {
                    if (item.GetCode() != null && item.GetCode().Length > 0)
                    {
                        list2.Add(item);
                    }
                }
            }
            AttributeTargets[] array = new AttributeTargets[]
			{
				AttributeTargets.Assembly
			};
            for (int i = 0; i < array.Length; i++)
            {
                AttributeTargets attributeTargets = array[i];
                if (attributeMap.ContainsKey(attributeTargets))
                {
                    List<AttributeEntry> list3 = attributeMap[attributeTargets];
                    list3.Sort((AttributeEntry x, AttributeEntry y) => x.GetOrder().CompareTo(y.GetOrder()));
                    foreach (AttributeEntry current2 in list3)
                    {
                        // Only assembly aspects of the type kind pass.
                        if (current2.AppliesToTypes(this.GetEmitter()))
                        {
                            AttributeItem item2 = this.CreateAttribute(current2, block.TypeInfo.TypeDeclaration, null);
                            if (item2 != null)
                            {
                                if (item2.GetCode() != null && item2.GetCode().Length > 0)
                                {
                                    list2.Add(item2);
                                }
                            }
                        }
                    }
                }
            }
            base.AddAttributes(lines, list2, block.TypeInfo.TypeDeclaration);
        }

        protected virtual void CollectTypeAttributes(TypeDefinition type, TypeDefinition target, List<AttributeEntry> entries)
        {
            if (type.CustomAttributes.Count > 0)
            {
                foreach (CustomAttribute current in type.CustomAttributes)
                {
                    if (AttributeHelper.IsTypeAspect(current.AttributeType, this.GetEmitter()))
                    {
                        AttributeEntry item = AttributeHelper.CreateEntry(current, this.GetEmitter(), this.GetTranslator(), AttributeTargets.Class, target.FullName);
                        // An ancestor's aspect is kept when its visibility is Global or Local,
                        // with no override condition; any other visibility limits it to the type
                        // it is written on.
                        if (type.FullName == target.FullName || item.GetVisibility() == Visibility.Global || item.GetVisibility() == Visibility.Local)
                        {
                            entries.Add(item);
                        }
                    }
                }
            }
            type = this.GetEmitter().GetBaseTypeDefinition(type);
            if (type != null)
            {
                this.CollectTypeAttributes(type, target, entries);
            }
        }
    }
    /// <summary>
    /// Exported through MEF as an IPlugin, so the host can discover it; it owns the state that
    /// every writer reads.
    /// </summary>
    [Export(typeof(IPlugin))]
    internal class AttributeInjectionPlugin : AbstractPlugin
    {
        /// <summary>
        /// Reads licence values from an assembly's own attributes into a string dictionary for
        /// LicenseProvider.
        /// </summary>
        private class AssemblyMetadataReader
        {
            private AssemblyDefinition assembly;

            public AssemblyDefinition GetAssembly()
            {
                return this.assembly;
            }

            private void SetAssembly(AssemblyDefinition value)
            {
                this.assembly = value;
            }

            public AssemblyMetadataReader(AssemblyDefinition assembly)
            {
                this.SetAssembly(assembly);
            }

            public Dictionary<string, string> ReadMetadata()
            {
                Dictionary<string, string> dictionary = new Dictionary<string, string>();
                // An assembly without custom attributes gives an empty dictionary, with no
                // assembly-name entry either.
                bool flag = !this.GetAssembly().HasCustomAttributes;
                Dictionary<string, string> result;
                if (flag)
                {
                    result = dictionary;
                }
                else
                {
                    string[] array = new string[]
                    {
                        Metadata.AttributeKeys.LicenseAttribute1(),
                        Metadata.AttributeKeys.LicenseAttribute2(),
                        Metadata.AttributeKeys.LicenseAttribute3(),
                        Metadata.AttributeKeys.LicenseAttribute4(),
                        Metadata.AttributeKeys.LicenseAttribute5(),
                        Metadata.AttributeKeys.LicenseAttribute6()
                    };
                    // Each attribute found adds its first string constructor argument under its
                    // short name, and a missing one is skipped. Two names with the same short
                    // name, or one equal to the assembly-name key, would make Add throw.
                    for (int i = 0; i < array.Length; i++)
                    {
                        string text = array[i];
                        string text2 = this.GetAttributeValue(text);
                        bool flag2 = text2 != null;
                        if (flag2)
                        {
                            dictionary.Add(this.GetShortName(text), text2);
                        }
                    }
                    dictionary.Add(Metadata.AttributeKeys.AssemblyNameKey(), this.GetAssembly().Name.Name);
                    result = dictionary;
                }
                return result;
            }

            private string GetAttributeValue(string attributeName)
            {
                // Only the first attribute with that exact full name is read.
                CustomAttribute customAttribute = this.GetAssembly().CustomAttributes.Where((CustomAttribute attribute) => attribute.AttributeType.FullName.Equals(attributeName)).FirstOrDefault<CustomAttribute>();
                bool flag = customAttribute == null || !customAttribute.HasConstructorArguments;
                string result;
                if (flag)
                {
                    result = null;
                }
                else
                {
                    CustomAttributeArgument customAttributeArgument = customAttribute.ConstructorArguments.FirstOrDefault<CustomAttributeArgument>();
                    // A first argument that is null or not typed as a string yields null, so that
                    // attribute is left out.
                    bool flag2 = customAttributeArgument.Value == null || customAttributeArgument.Type == null || customAttributeArgument.Type.FullName != Metadata.AttributeKeys.StringTypeName();
                    if (flag2)
                    {
                        result = null;
                    }
                    else
                    {
                        result = customAttributeArgument.Value.ToString();
                    }
                }
                return result;
            }

            private string GetShortName(string attributeName)
            {
                // Keeps the last dotted segment, so "A.B.C" becomes "C", and a name made only of
                // dots is kept whole. Replace then swaps every occurrence of the suffix, not only
                // a trailing one.
                string[] source = attributeName.Split(new char[]
                {
                    '.'
                }, StringSplitOptions.RemoveEmptyEntries);
                string text = source.LastOrDefault<string>();
                bool flag = text == null;
                if (flag)
                {
                    text = attributeName;
                }
                return text.Replace(Metadata.AttributeKeys.AttributeSuffix(), Metadata.AttributeKeys.SuffixReplacement());
            }
        }

        /// <summary>
        /// Lists of entries per target; BeforeEmit fills the Assembly list, and the writers read
        /// and sort these lists.
        /// </summary>
        private AttributeIndex attributeMap;
        private Dictionary<string, Dictionary<string, object>> configuration;
        /// <summary>
        /// Null until the first licence read, then replaced by an empty set each time a different
        /// assembly is read; AttributeEntry.IsUsed looks entry names up in it.
        /// </summary>
        private HashSet<string> seenAssemblies;
        /// <summary>
        /// The licence obtained from the metadata of the assembly named in assemblyFullName.
        /// </summary>
        private LicenseWallet license;
        /// <summary>
        /// A change in this name, compared with the translator's assembly, triggers a fresh licence
        /// read.
        /// </summary>
        private string assemblyFullName;
        /// <summary>
        /// Lines for the last block, valid while cachedKey matches. HasConstructorInjectors and
        /// GetConstructorInjectors both call CollectInjectors, so the second call for a block
        /// reuses the first call's result.
        /// </summary>
        private IEnumerable<string> cachedInjectors;
        private string cachedKey;

        public AttributeIndex GetAttributeMap()
        {
            return this.attributeMap;
        }

        public void SetAttributeMap(AttributeIndex value)
        {
            this.attributeMap = value;
        }

        public Dictionary<string, Dictionary<string, object>> GetConfiguration()
        {
            return this.configuration;
        }

        public void SetConfiguration(Dictionary<string, Dictionary<string, object>> value)
        {
            this.configuration = value;
        }

        internal HashSet<string> GetSeenAssemblies()
        {
            return this.seenAssemblies;
        }

        private void SetSeenAssemblies(HashSet<string> value)
        {
            this.seenAssemblies = value;
        }

        internal LicenseWallet GetLicense()
        {
            return this.license;
        }

        private void SetLicense(LicenseWallet value)
        {
            this.license = value;
        }

        internal string GetAssemblyFullName()
        {
            return this.assemblyFullName;
        }

        internal void SetAssemblyFullName(string value)
        {
            this.assemblyFullName = value;
        }


        public AttributeInjectionPlugin()
        {
            this.SetAttributeMap(new AttributeIndex());
            this.SetConfiguration(new Dictionary<string, Dictionary<string, object>>());
        }

        /// <summary>
        /// Enabled only when the aspect base type is among the emitter's own type definitions;
        /// otherwise no injectors are made and no assembly entries are stored.
        /// </summary>
        public bool IsEmitterEnabled(IEmitter emitter)
        {
            return emitter.TypeDefinitions.ContainsKey(Metadata.AttributeKeys.AspectTypeName());
        }

        protected virtual IEnumerable<string> CollectInjectors(IConstructorBlock block)
        {
            IEnumerable<string> result;
            if (!this.IsEmitterEnabled(block.Emitter))
            {
                result = new string[0];
            }
            else
            {
                // Example: type key "N.T" in an instance block gives "N.TFalse"; a different type
                // or block kind clears the cache, while the same block asked twice in a row hits
                // it.
                if (this.cachedKey != block.TypeInfo.Key + block.StaticBlock.ToString())
                {
                    this.cachedKey = block.TypeInfo.Key + block.StaticBlock.ToString();
                    this.cachedInjectors = null;
                }
                if (this.cachedInjectors != null)
                {
                    result = this.cachedInjectors;
                }
                else
                {
                    AssemblyDefinition assemblyDefinition = block.Emitter.Translator.AssemblyDefinition;
                    // The licence and the seen set are refreshed on first use or when the
                    // translator's assembly changes, so seen names never carry over between
                    // assemblies.
                    bool flag4 = this.GetAssemblyFullName() != assemblyDefinition.FullName || this.GetLicense() == null;
                    if (flag4)
                    {
                        Dictionary<string, string> dictionary = new AttributeInjectionPlugin.AssemblyMetadataReader(assemblyDefinition).ReadMetadata();
                        this.SetLicense(LicenseProvider.GetLicense(dictionary, false));
                        this.SetSeenAssemblies(new HashSet<string>());
                        this.SetAssemblyFullName(assemblyDefinition.FullName);
                    }
                    // Each Generate runs here, and the shown writers fill their lists at once.
                    // Output order follows the Concat below: MethodAttributeWriter, TypeInjector,
                    // MemberAttributeEmitter, PropertyInjector, FieldAttributeWriter, then
                    // AttributeOverloadEmitter.
                    IEnumerable<string> parameterLines = new MethodAttributeWriter(block, this).Generate();
                    IEnumerable<string> methodLines = new MemberAttributeEmitter(block, this).Generate();
                    IEnumerable<string> propertyLines = new PropertyInjector(block, this).Generate();
                    IEnumerable<string> fieldLines = new FieldAttributeWriter(block, this).Generate();
                    IEnumerable<string> typeLines = new TypeInjector(block, this).Generate();
                    IEnumerable<string> initLines = new AttributeOverloadEmitter(block, this).Generate();
                    this.cachedInjectors = parameterLines.Concat(typeLines).Concat(methodLines).Concat(propertyLines).Concat(fieldLines).Concat(initLines);
                    result = this.cachedInjectors;
                }
            }
            return result;
        }

        /// <summary>
        /// Each assembly aspect is stored with a null type name in the Assembly list, which is
        /// created on first use.
        /// </summary>
        protected virtual void CollectAssemblyAttributes(IEmitter emitter, AssemblyDefinition assembly)
        {
            if (assembly.HasCustomAttributes && this.IsEmitterEnabled(emitter))
            {
                foreach (CustomAttribute current in assembly.CustomAttributes)
                {
                    if (AttributeHelper.IsAssemblyAspect(current.AttributeType, emitter))
                    {
                        AttributeIndex index = this.GetAttributeMap();
                        List<AttributeEntry> list;
                        if (index.ContainsKey(AttributeTargets.Assembly))
                        {
                            list = index[AttributeTargets.Assembly];
                        }
                        else
                        {
                            list = new List<AttributeEntry>();
                            index.Add(AttributeTargets.Assembly, list);
                        }
                        AttributeEntry item = AttributeHelper.CreateEntry(current, emitter, this, AttributeTargets.Assembly, null);
                        list.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Fills the Assembly list of the map that the writers later read.
        /// </summary>
        public override void BeforeEmit(IEmitter emitter, ITranslator translator)
        {
            this.CollectAssemblyAttributes(emitter, translator.AssemblyDefinition);
        }

        public override IEnumerable<string> GetConstructorInjectors(IConstructorBlock constructorBlock)
        {
            return this.CollectInjectors(constructorBlock);
        }

        /// <summary>
        /// Calling this first fills the cache, which GetConstructorInjectors then reuses for the
        /// same block.
        /// </summary>
        public override bool HasConstructorInjectors(IConstructorBlock constructorBlock)
        {
            return this.CollectInjectors(constructorBlock).Any<string>();
        }

        /// <summary>
        /// Forces AutoPropertyToField off in every configuration read, whatever value it had.
        /// </summary>
        public override void OnConfigRead(IAssemblyInfo config)
        {
            config.AutoPropertyToField = false;
        }
    }
}
