/*
 * Builds the per-type initialization lines for aspect attributes during emission. Generate hands
 * the emitter's current type to CollectOverloads. CollectOverloads first tries the single aspect
 * that FindAttributes picks from that class or its nearest qualifying base. It then tries
 * assembly-level entries from the translator's attribute map, in GetOrder order. Each candidate
 * passes through TryEmitMember, which skips names already recorded, and the first one that applies
 * ends the search with one line: the writable, non-excluded members named by BuildMemberName, then
 * the text from RenderAttribute and a block closing.
 */
namespace App.Attributes {
    using System.Collections.Generic;
    using System.Linq;
    using Bridge.Contract;
    using Keys = global::Metadata.AttributeKeys;
    using ICSharpCode.NRefactory.CSharp;
    using ICSharpCode.NRefactory.TypeSystem;
    using Mono.Cecil;

    internal class AttributeOverloadEmitter : AttributeTranslator {
        public AttributeOverloadEmitter(IConstructorBlock constructorBlock, AttributeInjectionPlugin plugin) : base(constructorBlock, plugin) {
        }

        ///<inheritdoc />
        public override IEnumerable<string> Generate() {
            // Stays empty when no aspect applies, or when the aspect that applies finds no members
            // to list.
            List<string> lines = new List<string>();

            this.CollectOverloads(lines, this.GetEmitter().GetTypeDefinition());

            return lines;
        }

        /// <summary>"classInit" format.</summary>
        protected override string RenderAttribute(AttributeEntry asp, EntityDeclaration mem, string positionalArguments, string namedArguments) {
            // When both exist, the alias is used instead of the name, so an aliased aspect renders
            // under its alias.
            string classInit = asp.GetAlias() ?? asp.GetName();
            // Add extra static items?
            if (namedArguments.Length > 0 && asp.GetArgumentsFormat() != null) {
                // Only this branch passes namedArguments. With no named arguments, or no
                // ArgumentsFormat, they are dropped and the five-slot GetFormat is used;
                // positional arguments sit at index 3 in both formats.
                return string.Format(asp.GetArgumentsFormat(), classInit, Keys.FormatOpening(), Keys.FormatSeparator(), positionalArguments, namedArguments, Keys.FormatClosing());
            }
            return string.Format(asp.GetFormat(), classInit, Keys.FormatOpening(), Keys.FormatSeparator(), positionalArguments, Keys.FormatClosing());
        }

        /// <summary>"classInit" internal format for a member.</summary>
        protected virtual string BuildMemberName(AttributeEntry asp, EntityDeclaration mem, IMember member) {
            string overlStr = mem.Name;
            // EmptyInit acts as a sentinel that is compared below to choose between the bare
            // JavaScript name and a name inserted into a list.
            string classInit = Keys.EmptyInit();

            if (member.Attributes.Count > 0) {
                var declTyp = member.DeclaringType;
                var items = new List<string>();
                foreach (var attr in member.Attributes) {
                    // Each member-list attribute names one member of the declaring type through
                    // its first positional argument. Fields are searched before properties, so a
                    // field wins when both share the name.
                    if (AttributeHelper.IsAttributeType(attr.AttributeType, Keys.MemberListAttribute())) {
                        string memberName = attr.PositionalArguments[0].ConstantValue.ToString();
                        // Field?
                        var fld = declTyp.GetFields(f => f.Name == memberName).FirstOrDefault();
                        if (fld != null) {
                            // Targets must be writable: readonly or const fields and properties
                            // without a setter throw an EmitterException naming the member. A name
                            // that matches neither a field nor a property throws as well.
                            if (fld.IsReadOnly || fld.IsConst) {
                                throw new EmitterException(mem, Keys.ReadOnlyFieldError() + memberName);
                            }
                            items.Add(Keys.FieldPrefix() + Bridge.Contract.OverloadsCollection.Create(
                                this.GetEmitter(), fld).GetOverloadName() + Keys.MemberSuffix());
                            continue;
                        }
                        // Property?
                        var prp = declTyp.GetProperties(f => f.Name == memberName).FirstOrDefault();
                        if (prp != null) {
                            if (!prp.CanSet) {
                                throw new EmitterException(mem, Keys.ReadOnlyPropertyError() + memberName);
                            }
                            items.Add(Keys.PropertyPrefix() + Bridge.Contract.OverloadsCollection.Create(
                                this.GetEmitter(), prp).GetOverloadName() + Keys.MemberSuffix());
                            continue;
                        }

                        throw new EmitterException(mem, Keys.MissingMemberError() + memberName);
                    }
                }
                if (items.Count > 0) {
                    // Items are joined between ListOpening and ListClosing; for items x and y the
                    // text is ListOpening + x + ListSeparator + y + ListClosing, which ListFormat
                    // then wraps.
                    var bld = new System.Text.StringBuilder();
                    bld.Append(Keys.ListOpening());
                    for (int i = 0; i < items.Count; i++) {
                        bld.Append(items[i]);
                        if (i < items.Count - 1) {
                            bld.Append(Keys.ListSeparator());
                        }
                    }
                    bld.Append(Keys.ListClosing());
                    string specItems = bld.ToString();
                    if (classInit == Keys.EmptyInit()) {
                        classInit = string.Format(Keys.ListFormat(), specItems);
                    } else {
                        classInit = classInit.Insert(classInit.Length - 1,
                            string.Format(Keys.InsertListFormat(), specItems));
                    }
                }
            }
            // With no member list the result is just the member's JavaScript name. Otherwise
            // InsertNameFormat puts the name before the last character of classInit, ahead of its
            // closing character.
            if (classInit == Keys.EmptyInit()) {
                classInit = this.GetEmitter().ToJavaScript(overlStr);
            } else {
                classInit = classInit.Insert(classInit.Length - 1,
                    string.Format(Keys.InsertNameFormat(), this.GetEmitter().ToJavaScript(overlStr)));
            }
            return classInit;
        }

        /// <summary>Get 'classInit' string block.</summary>
        protected virtual void CollectOverloads(List<string> lines, TypeDefinition tDef) {
            // usedNames is shared by both passes, so an aspect recorded in the class pass is
            // skipped if the same name appears again at assembly level.
            var block = this.GetConstructorBlock();
            var attributeMap = this.GetTranslator().GetAttributeMap();
            var usedNames = new List<string>();
            var found = new List<AttributeEntry>();

            this.FindAttributes(this.GetEmitter().GetTypeDefinition(), tDef, found);
            // FindAttributes adds at most one entry, so this loop tries a single class-level
            // aspect. Returning on true means assembly entries are never tried once a class aspect
            // applies.
            foreach (var asp in found) {
                if (this.TryEmitMember(asp, block.TypeInfo.TypeDeclaration, usedNames, lines)) {
                    return;
                }
            }

            // Only assembly-targeted entries are read from the map here; class-level entries come
            // from FindAttributes instead.
            foreach (var key in new[] { System.AttributeTargets.Assembly }) {
                if (attributeMap.ContainsKey(key) == false) {
                    continue;
                }
                var entries = attributeMap[key];
                // Sorts the entries held in the map by GetOrder, ascending, so lower orders are
                // tried first.
                entries.Sort((e, f) => e.GetOrder().CompareTo(f.GetOrder()));
                foreach (var asp in entries) {
                    if (asp.AppliesToInit(this.GetEmitter()) == false) {
                        continue;
                    }
                    if (this.TryEmitMember(asp, block.TypeInfo.TypeDeclaration, usedNames, lines)) {
                        return;
                    }
                }
            }
        }

        protected virtual bool TryAddName(AttributeEntry asp, List<string> names) {
            // Exclusive aspects are always recorded and report true, which TryEmitMember turns
            // into "not emitted". The search moves on, while the recorded name blocks later
            // entries of the same name.
            if (asp.IsExclusive()) {
                names.Add(asp.GetName());
                return true;
            }

            bool used = asp.IsUsed();
            bool parameterless = asp.IsParameterless();

            // A non-exclusive aspect is recorded only when it is unused or parameterless;
            // otherwise it is not recorded, so an entry with the same name can still be tried
            // later.
            if (used == false || parameterless) {
                names.Add(asp.GetName());
            }
            return false;
        }

        protected virtual bool TryEmitMember(AttributeEntry asp, EntityDeclaration mem, List<string> usedNames, List<string> lines) {
            // Don't repeat same aspects:

            if (usedNames.Contains(asp.GetName())) {
                return false;
            }

            // ShouldApply receives no member, so the decision is made for the type as a whole.
            if (this.ShouldApply(asp, mem, null)) {
                if (this.TryAddName(asp, usedNames)) {
                    return false;
                }

                var block = this.GetConstructorBlock();

                // Static constructor blocks list static properties and other blocks list instance
                // properties. Every declaration in each dictionary value is resolved to its
                // member.
                Dictionary<string, System.Collections.Generic.List<EntityDeclaration>> dict = block.StaticBlock ? block.TypeInfo.StaticProperties : block.TypeInfo.InstanceProperties;
                var members = new List<System.Tuple<EntityDeclaration, IMember>>();
                foreach (var kvp in dict) {
                    foreach (var property in kvp.Value) {
                        var member = (this.GetEmitter().Resolver.ResolveNode(property, this.GetEmitter()) as ICSharpCode.NRefactory.Semantics.MemberResolveResult).Member;
                        bool excluded = false;
                        if (member.Attributes.Count > 0) {
                            foreach (var attr in member.Attributes) {
                                // A member carrying the exclude attribute is left out of the
                                // emitted list entirely.
                                if (AttributeHelper.IsAttributeType(attr.AttributeType, Keys.ExcludeAttribute())) {
                                    excluded = true;
                                    break;
                                }
                            }
                        }
                        if (excluded == false) {
                            members.Add(new System.Tuple<EntityDeclaration, IMember>(property, member));
                        }
                    }
                }

                // With members a and b the line is MembersOpening + name(a) + ListSeparator +
                // name(b) + MembersClosing + rendered attribute + BlockClosing.
                if (members.Count > 0) {
                    var buPrefix = new System.Text.StringBuilder();

                    buPrefix.Append(Keys.MembersOpening());
                    for (int i = 0; i < members.Count; i++) {
                        buPrefix.Append(this.BuildMemberName(asp, members[i].Item1, members[i].Item2));
                        if (i < members.Count - 1) {
                            buPrefix.Append(Keys.ListSeparator());
                        }
                    }

                    buPrefix.Append(Keys.MembersClosing());

                    buPrefix.Append(this.RenderAttribute(asp, null, this.BuildPositionalArguments(asp), this.BuildNamedArguments(asp)));
                    buPrefix.Append(Keys.BlockClosing());

                    lines.Add(buPrefix.ToString());
                    // RequireAspect runs only when a line was actually emitted.
                    this.RequireAspect(asp, null, null);
                }
                // True is returned even when no member survived filtering, so an applying aspect
                // ends CollectOverloads without emitting anything.
                return true;
            }
            return false;
        }

        /// <summary>Collect aspects from the class and its base classes.</summary>
        protected virtual void FindAttributes(TypeDefinition self, TypeDefinition initial, List<AttributeEntry> aspects) {
            // Class level:
            if (self.CustomAttributes.Count > 0) {
                foreach (var cusAttr in self.CustomAttributes) {
                    if (AttributeHelper.IsAspectType(cusAttr.AttributeType, this.GetEmitter())) {
                        // The entry is built with the starting type's full name, even when the
                        // attribute sits on a base class.
                        var asp = AttributeHelper.CreateEntry(cusAttr, this.GetEmitter(), this.GetTranslator(), System.AttributeTargets.Class, initial.FullName);
                        // Attributes on the starting class are always kept; inherited ones are
                        // kept only with Global or Local visibility. The first kept entry ends the
                        // search, including the walk up the hierarchy.
                        if (self.FullName == initial.FullName || asp.GetVisibility() == Visibility.Global || asp.GetVisibility() == Visibility.Local) {
                            aspects.Add(asp);
                            return;
                        }
                    }
                }
            }

            // Check superclass:
            self = this.GetEmitter().GetBaseTypeDefinition(self);
            // The walk stops when GetBaseTypeDefinition returns null at the top of the hierarchy,
            // or earlier, as soon as an entry is kept.
            if (self != null) {
                this.FindAttributes(self, initial, aspects);
            }
        }
    }
}
