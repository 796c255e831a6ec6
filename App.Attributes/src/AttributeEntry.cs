/*
 * Holds one aspect found on code: its attribute type, its kind and its raw constructor and named
 * arguments. It turns those values into typed settings and output templates. The kind string,
 * chosen by AttributeHelper.GetKind, drives every kind test and both template getters. Named
 * arguments also serve as the settings store, read through GetSetting. IsUsed asks the owning
 * plugin's set of seen names, so the same entry can answer differently once the plugin fills that
 * set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bridge.Contract;
using ICSharpCode.NRefactory.TypeSystem;
using Keys = global::Metadata.AttributeKeys;

namespace App.Attributes
{
    /// <summary>An aspect found on the user's code: its type, kind, arguments and settings.</summary>
    internal class AttributeEntry
    {
        /// <summary>
        /// The owning plugin, kept only so IsUsed can read its seen-name set at the time of the
        /// call.
        /// </summary>
        private readonly AttributeInjectionPlugin plugin;
        private readonly string name;
        /// <summary>
        /// The attribute type's script name for entries built from resolved or compiled attributes;
        /// null for entries built from syntax, which makes renderers fall back to the full name.
        /// </summary>
        private readonly string alias;
        /// <summary>
        /// Full name of the aspect base the attribute derives from, or null when it derives from
        /// none of them; a null kind fails every kind test and selects the member templates.
        /// </summary>
        private readonly string kind;
        private readonly IType attributeType;
        private readonly AttributeTargets target;
        /// <summary>
        /// Name of the declaration the aspect is attached to; assembly-level entries carry null
        /// here.
        /// </summary>
        private readonly string typeName;
        private readonly List<object> constructorArguments;
        private readonly Dictionary<string, object> namedArguments;
        private readonly bool allowMultiple;
        /// <summary>
        /// Starts empty; values callers add through GetExtra are appended after the constructor
        /// arguments in GetParameters.
        /// </summary>
        private readonly Dictionary<string, string> extra = new Dictionary<string, string>();

        public AttributeEntry(AttributeInjectionPlugin plugin, IType attributeType, string alias, string kind, AttributeTargets target, string typeName, List<object> constructorArguments, Dictionary<string, object> namedArguments, bool allowMultiple)
        {
            this.plugin = plugin;
            this.name = attributeType.FullName;
            this.alias = alias;
            this.kind = kind;
            this.attributeType = attributeType;
            this.target = target;
            this.typeName = typeName;
            this.constructorArguments = constructorArguments;
            this.namedArguments = namedArguments;
            this.allowMultiple = allowMultiple;
        }

        public string GetName()
        {
            return this.name;
        }

        public string GetAlias()
        {
            return this.alias;
        }

        public AttributeTargets GetTarget()
        {
            return this.target;
        }

        public string GetTypeName()
        {
            return this.typeName;
        }

        public IType GetAttributeType()
        {
            return this.attributeType;
        }

        public List<object> GetConstructorArguments()
        {
            return this.constructorArguments;
        }

        public Dictionary<string, object> GetNamedArguments()
        {
            return this.namedArguments;
        }

        /// <summary>
        /// Builds a new list on each call, so adding to the result changes neither the constructor
        /// arguments nor extra.
        /// </summary>
        public List<object> GetParameters()
        {
            return this.constructorArguments.Concat(this.extra.Values).ToList();
        }

        public Dictionary<string, string> GetExtra()
        {
            return this.extra;
        }

        public bool GetAllowMultiple()
        {
            return this.allowMultiple;
        }

        /// <summary>
        /// An absent order setting reads as null, and Convert.ToInt32(null) gives 0, so aspects
        /// without an order sort as order 0.
        /// </summary>
        public int GetOrder()
        {
            return Convert.ToInt32(this.GetSetting(Keys.OrderSetting()));
        }

        public Visibility GetVisibility()
        {
            return (Visibility)Convert.ToInt32(this.GetSetting(Keys.VisibilitySetting()));
        }

        /// <summary>
        /// A missing flag reads as null, which Convert.ToBoolean turns into false.
        /// </summary>
        public bool GetRemove()
        {
            return Convert.ToBoolean(this.GetSetting(Keys.RemoveSetting()));
        }

        public bool GetReplace()
        {
            return Convert.ToBoolean(this.GetSetting(Keys.ReplaceSetting()));
        }

        public bool IsExclusive()
        {
            return Convert.ToBoolean(this.GetSetting(Keys.ExclusiveSetting()));
        }

        public MemberSelector GetMemberSelector()
        {
            return (MemberSelector)Convert.ToInt32(this.GetSetting(Keys.MemberSelectorSetting()));
        }

        public MemberSelector GetTypeSelector()
        {
            return (MemberSelector)Convert.ToInt32(this.GetSetting(Keys.TypeSelectorSetting()));
        }

        /// <summary>
        /// A missing pattern comes back from Convert.ToString as an empty string, which
        /// AttributeHelper.Matches treats as matching every name.
        /// </summary>
        public string GetMemberPattern()
        {
            return Convert.ToString(this.GetSetting(Keys.MemberPatternSetting()));
        }

        public string GetTypePattern()
        {
            return Convert.ToString(this.GetSetting(Keys.TypePatternSetting()));
        }

        /// <summary>Whether the plug-in has counted this aspect against the licence already.</summary>
        public bool IsUsed()
        {
            return this.plugin.GetSeenAssemblies() != null && this.plugin.GetSeenAssemblies().Contains(this.name);
        }

        /// <summary>
        /// True only when the attribute was written with no positional and no named arguments, so
        /// setting only Order already makes it false.
        /// </summary>
        public bool IsParameterless()
        {
            return this.constructorArguments.Count == 0 && this.namedArguments.Count == 0;
        }

        /// <summary>
        /// True only for the method aspect kind; no kind test reads the emitter argument, which is
        /// why GetFormat can pass null.
        /// </summary>
        public bool AppliesTo(IEmitter emitter)
        {
            return this.kind == Keys.MethodAspectTypeName();
        }

        public bool AppliesToProperties(IEmitter emitter)
        {
            return this.kind == Keys.PropertyAspectTypeName();
        }

        public bool AppliesToMembers(IEmitter emitter)
        {
            return this.kind == Keys.MemberAspectTypeName();
        }

        /// <summary>
        /// Tests for the field aspect kind.
        /// </summary>
        public bool Filter(IEmitter emitter)
        {
            return this.kind == Keys.FieldAspectTypeName();
        }

        public bool AppliesToTypes(IEmitter emitter)
        {
            return this.kind == Keys.TypeAspectTypeName();
        }

        public bool AppliesToInit(IEmitter emitter)
        {
            return this.kind == Keys.InitAspectTypeName();
        }

        /// <summary>The kind's template with positional arguments only.</summary>
        public string GetFormat()
        {
            // Method and property kinds share the method template, and parameter and init kinds
            // each have their own. Every other kind (member, field, type or null) falls through to
            // the member template.
            return this.AppliesTo(null) || this.AppliesToProperties(null) ? Keys.MethodFormat()
                : this.kind == Keys.ParameterAspectTypeName() ? Keys.ParameterFormat()
                : this.AppliesToInit(null) ? Keys.InitFormat()
                : Keys.MemberFormat();
        }

        /// <summary>The kind's template with named arguments.</summary>
        public string GetArgumentsFormat()
        {
            // Checks run in the same order as in GetFormat, so for each kind the positional and
            // named templates come from the same family.
            return this.AppliesTo(null) || this.AppliesToProperties(null) ? Keys.MethodArgumentsFormat()
                : this.kind == Keys.ParameterAspectTypeName() ? Keys.ParameterArgumentsFormat()
                : this.AppliesToInit(null) ? Keys.InitArgumentsFormat()
                : Keys.MemberArgumentsFormat();
        }

        /// <summary>
        /// Looks the setting up by its exact, case-sensitive argument name; an absent key yields
        /// null, which the Convert calls above turn into 0, false or an empty string.
        /// </summary>
        private object GetSetting(string key)
        {
            object value;
            return this.namedArguments.TryGetValue(key, out value) ? value : null;
        }
    }
}
