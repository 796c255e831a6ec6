/*
 * Emits aspect calls for the fields of one constructor block, choosing the static or instance
 * field list by the block's kind. For each field it gathers, in order: the aspects declared on the
 * field itself, class-level entries for the current type, field aspects declared on the current
 * type and its base types, and assembly-level entries. The base class then filters, renders,
 * merges and license-checks them. The field being processed is kept in a member so that
 * RenderAttribute, called back from the base class, can name it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using ICSharpCode.NRefactory.Semantics;
using ICSharpCode.NRefactory.TypeSystem;
using Bridge.Contract;
using ICSharpCode.NRefactory.CSharp;

namespace App.Attributes
{
    internal class FieldAttributeWriter : AttributeTranslator
    {
        /// <summary>
        /// Set by AddExpression just before each CreateAttribute call and read by RenderAttribute,
        /// so the two must stay in that order.
        /// </summary>
        private TypeConfigItem currentItem;

        public FieldAttributeWriter(IConstructorBlock constructorBlock, AttributeInjectionPlugin plugin)
            : base(constructorBlock, plugin)
        {
        }

        public override IEnumerable<string> Generate()
        {
            var constructorBlock = this.GetConstructorBlock();
            var fields = constructorBlock.StaticBlock ? constructorBlock.TypeInfo.StaticConfig.Fields : constructorBlock.TypeInfo.InstanceConfig.Fields;
            var expressions = new List<string>();

            foreach (var field in fields)
            {
                var attrList = new List<AttributeEntry>();
                IMember fd = null;
                // A field declaration can list several variables, but only the first one is
                // resolved; any other entity is resolved directly.
                var f = field.Entity as FieldDeclaration;
                if (f != null)
                {
                    fd = (this.GetEmitter().Resolver.ResolveNode(f.Variables.First(), this.GetEmitter()) as MemberResolveResult)
                        .Member;
                }
                else
                {
                    fd = (this.GetEmitter().Resolver.ResolveNode(field.Entity, this.GetEmitter()) as MemberResolveResult)
                        .Member;
                }

                if (fd.Attributes.Count > 0)
                {
                    foreach (var attribute in fd.Attributes)
                    {
                        if (AttributeHelper.IsFieldAttribute(attribute.AttributeType))
                        {
                            var name = fd.Name;
                            var ai = AttributeHelper.CreateEntry(attribute, this.GetEmitter(), this.GetTranslator(), AttributeTargets.Field, name);
                            attrList.Add(ai);
                        }
                    }
                }

                // Called even when the field has no attributes of its own, since class, base-type
                // and assembly entries may still apply to it.
                this.AppendFieldAttributes(expressions, attrList, field);
            }

            return expressions;
        }

        protected virtual void AppendFieldAttributes(List<string> target,
            List<AttributeEntry> attrList, TypeConfigItem node)
        {
            var attributeMap = this.GetTranslator().GetAttributeMap();

            var typeName = this.GetEmitter().GetTypeDefinition().FullName;

            var exprs = new List<AttributeItem>();
            
            // Lower order values are rendered first and keep that relative order through the
            // merge.
            attrList.Sort((a, b) => a.GetOrder().CompareTo(b.GetOrder()));

            foreach (var ai in attrList)
            {
                this.AddExpression(exprs, ai, node);
            }

            AttributeTargets[] targets = new AttributeTargets[] { AttributeTargets.Class, AttributeTargets.Assembly };

            foreach (var targetKind in targets)
            {
                if (attributeMap.ContainsKey(targetKind))
                {
                    var entries = attributeMap[targetKind];
                    // Sorts the translator's shared list in place, so the map keeps this order for
                    // later fields.
                    entries.Sort((a, b) => a.GetOrder().CompareTo(b.GetOrder()));

                    foreach (var ai in entries)
                    {
                        // Class-level entries belong to one type, so entries recorded for another
                        // type are skipped.
                        if (targetKind == AttributeTargets.Class && ai.GetTypeName() != typeName)
                        {
                            continue;
                        }
                        if (ai.Filter(this.GetEmitter()))
                        {
                            this.AddExpression(exprs, ai, node);
                        }
                    }
                }

                // Base-type attributes are collected right after the class entries and before the
                // assembly entries; they carry the Field target, so the merge groups them with the
                // field's own attributes.
                if (targetKind == AttributeTargets.Class)
                {
                    var baseAttributes = new List<AttributeEntry>();
                    this.CollectBaseFieldAttributes(this.GetEmitter().GetTypeDefinition(), node, baseAttributes);

                    foreach (var ai in baseAttributes)
                    {
                        if (ai.Filter(this.GetEmitter()))
                        {
                            this.AddExpression(exprs, ai, node);
                        }
                    }
                }
            }

            this.AddAttributes(target, exprs, node.Entity);
        }

        private void AddExpression(List<AttributeItem> exprs, AttributeEntry ai, TypeConfigItem node)
        {
            this.currentItem = node;
            var expr = this.CreateAttribute(ai, node.Entity, null);
            // Skips items that CreateAttribute rejected by returning null, and any that rendered
            // to empty text.
            if (expr?.GetCode()?.Length > 0)
            {
                exprs.Add(expr);
            }
        }

        protected override string RenderAttribute(AttributeEntry ai, EntityDeclaration an, string positionalArguments, string namedArguments)
        {
            string attrTypeName = ai.GetAlias() ?? ai.GetName();
            string name = this.currentItem.GetName(this.GetEmitter(), false);

            // The arguments format is used only when named arguments exist and the entry supplies
            // that format; it receives the named text as slot 4. Otherwise the plain format gets
            // four slots: for example, Log, count, this and 1 fill MemberFormat as new
            // Log(1).init(this, "count");
            if (namedArguments.Length > 0 && ai.GetArgumentsFormat() != null)
            {
                return string.Format(ai.GetArgumentsFormat(), attrTypeName, name, Metadata.AttributeKeys.TargetArgument(), positionalArguments, namedArguments);
            }

            return string.Format(ai.GetFormat(), attrTypeName, name, Metadata.AttributeKeys.TargetArgument(), positionalArguments);
        }

        /// <summary>
        /// Starts at the current type, whose field-aspect attributes are always taken, and recurses
        /// up the base chain until GetBaseTypeDefinition returns null. An attribute from a base
        /// type is taken only if its entry has Global visibility. Every entry is named after the
        /// field, not the type.
        /// </summary>
        protected virtual void CollectBaseFieldAttributes(TypeDefinition typeDf, TypeConfigItem node,
            List<AttributeEntry> attrList)
        {
            if (typeDf.CustomAttributes.Count > 0)
            {
                var definition = this.GetEmitter().GetTypeDefinition();
                var name = node.Name;
                foreach (var attribute in typeDf.CustomAttributes)
                {
                    if (AttributeHelper.IsFieldAttribute(attribute.AttributeType, this.GetEmitter()))
                    {
                        AttributeEntry ai = AttributeHelper.CreateEntry(attribute, this.GetEmitter(), this.GetTranslator(), AttributeTargets.Field, name);
                        if (definition.FullName == typeDf.FullName || ai.GetVisibility() == Visibility.Global)
                        {
                            attrList.Add(ai);
                        }
                    }
                }
            }

            typeDf = this.GetEmitter().GetBaseTypeDefinition(typeDf);
            if (typeDf != null)
            {
                this.CollectBaseFieldAttributes(typeDf, node, attrList);
            }
        }
    } // Class FieldAttributeWriter
} // Namespace
