/*
 * Turns attribute entries into lines of script for one constructor block. A derived writer
 * collects entries and calls CreateAttribute for each; this filters by the entry's selectors and
 * patterns, builds positional and named argument text, and hands both to the writer's
 * RenderAttribute. AddAttributes then merges the items by target, so later groups can remove or
 * replace equivalent earlier ones. Each survivor passes through RequireAspect, which checks an
 * aspect name with the license's Demand call the first time that name appears.
 */
using Bridge.Contract;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.TypeSystem;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Attributes
{
    internal abstract class AttributeTranslator : EmitterContext
    {
        private IConstructorBlock constructorBlock;
        private AttributeInjectionPlugin translator;

        public abstract IEnumerable<string> Generate();

        /// <summary>
        /// Receives the already rendered positional and named argument text, either of which may be
        /// empty, and returns the final line for one entry.
        /// </summary>
        protected abstract string RenderAttribute(AttributeEntry context, EntityDeclaration declaration, string positionalArguments, string namedArguments);

        public AttributeTranslator(IConstructorBlock block, AttributeInjectionPlugin plugin) : base(block.Emitter)
        {
            SetConstructorBlock(block);
            SetTranslator(plugin);
        }

        public IConstructorBlock GetConstructorBlock()
        {
            return constructorBlock;
        }

        public void SetConstructorBlock(IConstructorBlock block)
        {
            constructorBlock = block;
        }

        public AttributeInjectionPlugin GetTranslator()
        {
            return translator;
        }

        public void SetTranslator(AttributeInjectionPlugin plugin)
        {
            translator = plugin;
        }

        /// <summary>
        /// Returns the code unchanged or throws. Demand runs only the first time a given aspect
        /// name passes through, because the name is then added to the translator's seen set; later
        /// uses of the same aspect, on any member, skip the check.
        /// </summary>
        protected virtual string RequireAspect(AttributeEntry context, EntityDeclaration declaration, string code)
        {
            // With no aspect license object, every rendering fails with the license's stored error
            // message.
            if (GetTranslator().GetLicense().Aspect == null)
            {
                throw new TranslationException(GetTranslator().GetLicense().Error);
            }

            if (!GetTranslator().GetSeenAssemblies().Contains(context.GetName()))
            {
                if (!GetTranslator().GetLicense().Aspect.Demand())
                {
                    string planName = GetTranslator().GetLicense().Aspect.GetPlanName();
                    int limit = GetTranslator().GetLicense().Aspect.GetLimit();
                    throw new TranslationException(string.Format(Metadata.AttributeKeys.GetLimitExceededFormat(), planName, limit, context.GetName()));
                }

                GetTranslator().GetSeenAssemblies().Add(context.GetName());
            }

            return code;
        }

        /// <summary>
        /// Returns null when the selectors or patterns reject this declaration, so callers must
        /// check for null before using the item. isSetter is null for plain members, and true or
        /// false picks a property accessor.
        /// </summary>
        protected virtual AttributeItem CreateAttribute(AttributeEntry context, EntityDeclaration declaration, bool? isSetter = default(bool?))
        {
            if (ShouldApply(context, declaration, isSetter))
            {
                AttributeItem item = new AttributeItem();
                item.SetContext(context);
                item.SetCode(RenderAttribute(context, declaration, BuildPositionalArguments(context), BuildNamedArguments(context)));

                return item;
            }

            return null;
        }

        /// <summary>
        /// Splits items into assembly, class and all other targets and merges them in that order.
        /// Each merge inserts its survivors at the front, so the final order is other, then class,
        /// then assembly entries. An entry in a later group can drop an equivalent entry from an
        /// earlier one.
        /// </summary>
        protected virtual void AddAttributes(List<string> output, List<AttributeItem> items, EntityDeclaration declaration)
        {
            List<AttributeItem> ordered = new List<AttributeItem>();
            List<AttributeItem> assemblyAttributes = items.Where(item => item.GetContext().GetTarget() == AttributeTargets.Assembly).ToList();
            List<AttributeItem> classAttributes = items.Where(item => item.GetContext().GetTarget() == AttributeTargets.Class).ToList();
            List<AttributeItem> otherAttributes = items.Where(item => item.GetContext().GetTarget() != AttributeTargets.Class && item.GetContext().GetTarget() != AttributeTargets.Assembly).ToList();

            MergeAttributes(assemblyAttributes, ordered);
            MergeAttributes(classAttributes, ordered);
            MergeAttributes(otherAttributes, ordered);

            foreach (AttributeItem item in ordered)
            {
                output.Add(RequireAspect(item.GetContext(), declaration, item.GetCode()));
            }
        }

        /// <summary>
        /// Walks source in order. A Remove entry deletes every equivalent item already kept here or
        /// in target, and is itself dropped. An entry that disallows multiples or asks to replace
        /// deletes its equivalents first and is then kept. For example, an assembly entry A and a
        /// class entry A with the same parameters, without AllowMultiple, leave only the class one,
        /// placed ahead of the rest.
        /// </summary>
        private static void MergeAttributes(List<AttributeItem> source, List<AttributeItem> target)
        {
            List<AttributeItem> merged = new List<AttributeItem>();

            foreach (AttributeItem item in source)
            {
                if (item.GetContext().GetRemove())
                {
                    merged.RemoveAll(IsEquivalentTo(item));
                    target.RemoveAll(IsEquivalentTo(item));
                }
                else
                {
                    if (!item.GetContext().GetAllowMultiple() || item.GetContext().GetReplace())
                    {
                        merged.RemoveAll(IsEquivalentTo(item));
                        target.RemoveAll(IsEquivalentTo(item));
                    }

                    merged.Add(item);
                }
            }

            target.InsertRange(0, merged);
        }

        /// <summary>
        /// Two items are equivalent when they have the same name, the same number of parameters,
        /// and no parameter of target is missing from other's.
        /// </summary>
        private static Predicate<AttributeItem> IsEquivalentTo(AttributeItem target)
        {
            return other => other.GetContext().GetName().Equals(target.GetContext().GetName()) && target.GetContext().GetParameters().Count == other.GetContext().GetParameters().Count && !target.GetContext().GetParameters().Except(other.GetContext().GetParameters()).Any();
        }

        /// <summary>
        /// All four checks must pass: the member selector against the declaration, the type
        /// selector against the current type's declaration, and the two name patterns against the
        /// member name and the full type name.
        /// </summary>
        protected virtual bool ShouldApply(AttributeEntry context, EntityDeclaration declaration, bool? isSetter)
        {
            MemberSelector memberSelector = context.GetMemberSelector();
            string memberPattern = context.GetMemberPattern();
            MemberSelector typeSelector = context.GetTypeSelector();
            string typePattern = context.GetTypePattern();
            string typeName = GetEmitter().TypeInfo.Type.FullName;
            string memberName = declaration.Name;

            // For an accessor, the pattern is matched against the name the helper builds for the
            // getter or setter, not the declared property name.
            if (isSetter.HasValue)
            {
                if (declaration is PropertyDeclaration)
                {
                    memberName = Helpers.GetPropertyRef((PropertyDeclaration)declaration, GetEmitter(), isSetter.Value, false, false, false, true);
                }
                else if (declaration is IndexerDeclaration)
                {
                    memberName = Helpers.GetPropertyRef((IndexerDeclaration)declaration, GetEmitter(), isSetter.Value, false, false);
                }
            }

            return AttributeHelper.Matches(memberSelector, declaration, GetEmitter(), isSetter) && AttributeHelper.Matches(typeSelector, GetEmitter().TypeInfo.TypeDeclaration, GetEmitter(), isSetter) && AttributeHelper.Matches(memberPattern, memberName) && AttributeHelper.Matches(typePattern, typeName);
        }

        /// <summary>
        /// Builds name: value pairs joined by a comma and space, with each value rendered by the
        /// emitter's ToJavaScript. A key that matches a property of the attribute type (checked
        /// before fields) is replaced by the emitter's name for that member. An unmatched key stays
        /// as written, so Level = 2 with no such member gives Level: 2.
        /// </summary>
        protected virtual string BuildNamedArguments(AttributeEntry context)
        {
            string result = Metadata.AttributeKeys.GetEmpty();

            if (context.GetNamedArguments().Count > 0)
            {
                IField[] fields = context.GetAttributeType().GetFields().ToArray();
                IProperty[] properties = context.GetAttributeType().GetProperties().ToArray();
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                bool comma = false;

                foreach (KeyValuePair<string, object> pair in context.GetNamedArguments())
                {
                    if (comma)
                    {
                        builder.Append(Metadata.AttributeKeys.GetSeparator());
                    }

                    string name = pair.Key;

                    if (properties.FirstOrDefault(member => member.Name == pair.Key) != null)
                    {
                        name = GetEmitter().GetEntityName(properties.FirstOrDefault(member => member.Name == pair.Key));
                    }
                    else if (fields.FirstOrDefault(member => member.Name == pair.Key) != null)
                    {
                        name = GetEmitter().GetEntityName(fields.FirstOrDefault(member => member.Name == pair.Key));
                    }

                    builder.AppendFormat(Metadata.AttributeKeys.GetNamedArgumentFormat(), name, GetEmitter().ToJavaScript(pair.Value));
                    comma = true;
                }

                result = builder.ToString();
            }

            return result;
        }

        /// <summary>
        /// Joins each constructor argument's ToJavaScript text with a comma and space, in
        /// declaration order; two arguments a and b give "a, b", and none give an empty string.
        /// </summary>
        protected virtual string BuildPositionalArguments(AttributeEntry context)
        {
            string s = Metadata.AttributeKeys.GetEmpty();

            if (context.GetConstructorArguments().Count > 0)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                bool comma = false;

                foreach (object ctorArg in context.GetConstructorArguments())
                {
                    if (comma)
                    {
                        sb.Append(Metadata.AttributeKeys.GetSeparator());
                    }

                    sb.Append(GetEmitter().ToJavaScript(ctorArg));

                    comma = true;
                }

                s = sb.ToString();
            }

            return s;
        }

        /// <summary>
        /// Reports an empty stack trace, so a translation failure shows only its message.
        /// </summary>
        private class TranslationException : Exception
        {
            public override string StackTrace
            {
                get
                {
                    return string.Empty;
                }
            }

            public TranslationException(string message) : base(message)
            {
            }
        }
    }
}
