namespace App.Attributes {
    using System.Collections.Generic;
    using System.Linq;
    using Bridge.Contract;
    using Keys = global::Metadata.AttributeKeys;
    using ICSharpCode.NRefactory.CSharp;
    using ICSharpCode.NRefactory.TypeSystem;
    using Mono.Cecil;

    internal class AttributeOverloadEmitter : AttributeTranslator {
        public AttributeOverloadEmitter(IConstructorBlock cb, AttributeInjectionPlugin tic) : base(cb, tic) {
        }

        ///<inheritdoc />
        public override IEnumerable<string> Generate() {
            List<string> junk = new List<string>();

            this.CollectOverloads(junk, this.GetEmitter().GetTypeDefinition());

            return junk;
        }

        /// <summary>"classInit" format.</summary>
        protected override string RenderAttribute(AttributeEntry asp, EntityDeclaration mem, string refJs, string classStatement) {
            string classInit = asp.GetAlias() ?? asp.GetName();
            // Add extra static items?
            if (classStatement.Length > 0 && asp.GetArgumentsFormat() != null) {
                return string.Format(asp.GetArgumentsFormat(), classInit, Keys.FormatOpening(), Keys.FormatSeparator(), refJs, classStatement, Keys.FormatClosing());
            }
            return string.Format(asp.GetFormat(), classInit, Keys.FormatOpening(), Keys.FormatSeparator(), refJs, Keys.FormatClosing());
        }

        /// <summary>"classInit" internal format for a member.</summary>
        protected virtual string BuildMemberName(AttributeEntry asp, EntityDeclaration mem, IMember near) {
            string overlStr = mem.Name;
            string classInit = Keys.EmptyInit();

            if (near.Attributes.Count > 0) {
                var declTyp = near.DeclaringType;
                var items = new List<string>();
                foreach (var attr in near.Attributes) {
                    if (AttributeHelper.IsAttributeType(attr.AttributeType, Keys.MemberListAttribute())) {
                        string junkName = attr.PositionalArguments[0].ConstantValue.ToString();
                        // Field?
                        var fld = declTyp.GetFields(f => f.Name == junkName).FirstOrDefault();
                        if (fld != null) {
                            if (fld.IsReadOnly || fld.IsConst) {
                                throw new EmitterException((AstNode)mem, Keys.ReadOnlyFieldError() + junkName);
                            }
                            items.Add(Keys.FieldPrefix() + Bridge.Contract.OverloadsCollection.Create(
                                this.GetEmitter(), fld).GetOverloadName() + Keys.MemberSuffix());
                            continue;
                        }
                        // Property?
                        var prp = declTyp.GetProperties(f => f.Name == junkName).FirstOrDefault();
                        if (prp != null) {
                            if (!prp.CanSet) {
                                throw new EmitterException((AstNode)mem, Keys.ReadOnlyPropertyError() + junkName);
                            }
                            items.Add(Keys.PropertyPrefix() + Bridge.Contract.OverloadsCollection.Create(
                                this.GetEmitter(), prp).GetOverloadName() + Keys.MemberSuffix());
                            continue;
                        }

                        throw new EmitterException((AstNode)mem, Keys.MissingMemberError() + junkName);
                    }
                }
                if (items.Count > 0) {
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
            if (classInit == Keys.EmptyInit()) {
                classInit = this.GetEmitter().ToJavaScript(overlStr);
            } else {
                classInit = classInit.Insert(classInit.Length - 1,
                    string.Format(Keys.InsertNameFormat(), this.GetEmitter().ToJavaScript(overlStr)));
            }
            return classInit;
        }

        /// <summary>Get 'classInit' string block.</summary>
        protected virtual void CollectOverloads(List<string> jun, TypeDefinition tDef) {
            var bloc = this.GetConstructorBlock();
            var aspects = this.GetTranslator().GetAttributeMap();
            var usedNames = new List<string>();
            var found = new List<AttributeEntry>();

            this.FindAttributes(this.GetEmitter().GetTypeDefinition(), tDef, found);
            foreach (var asp in found) {
                if (this.TryEmitMember(asp, bloc.TypeInfo.TypeDeclaration, usedNames, jun)) {
                    return;
                }
            }

            foreach (var key in new[] { System.AttributeTargets.Assembly }) {
                if (aspects.ContainsKey(key) == false) {
                    continue;
                }
                var ifs = aspects[key];
                ifs.Sort((e, f) => e.GetOrder().CompareTo(f.GetOrder()));
                foreach (var asp in ifs) {
                    if (asp.AppliesToInit(this.GetEmitter()) == false) {
                        continue;
                    }
                    if (this.TryEmitMember(asp, bloc.TypeInfo.TypeDeclaration, usedNames, jun)) {
                        return;
                    }
                }
            }
        }

        protected virtual bool TryAddName(AttributeEntry asp, List<string> jun) {
            if (asp.IsExclusive()) {
                jun.Add(asp.GetName());
                return true;
            }

            bool bused = asp.IsUsed();
            bool bgnopar = asp.IsParameterless();

            if (bused == false || bgnopar) {
                jun.Add(asp.GetName());
            }
            return false;
        }

        protected virtual bool TryEmitMember(AttributeEntry asp, EntityDeclaration mem, List<string> usedNames, List<string> junk) {
            // Don't repeat same aspects:

            if (usedNames.Contains(asp.GetName())) {
                return false;
            }

            if (this.ShouldApply(asp, mem, null)) {
                if (this.TryAddName(asp, usedNames)) {
                    return false;
                }

                var blocc = this.GetConstructorBlock();

                Dictionary<string, System.Collections.Generic.List<EntityDeclaration>> dict = blocc.StaticBlock ? blocc.TypeInfo.StaticProperties : blocc.TypeInfo.InstanceProperties;
                var iFaceMembers = new List<System.Tuple<EntityDeclaration, IMember>>();
                foreach (var kvp in dict) {
                    foreach (var ifacePro in kvp.Value) {
                        var iMemb = (this.GetEmitter().Resolver.ResolveNode(ifacePro, this.GetEmitter()) as ICSharpCode.NRefactory.Semantics.MemberResolveResult).Member;
                        bool bData = false;
                        if (iMemb.Attributes.Count > 0) {
                            foreach (var attr in iMemb.Attributes) {
                                if (AttributeHelper.IsAttributeType(attr.AttributeType, Keys.ExcludeAttribute())) {
                                    bData = true;
                                    break;
                                }
                            }
                        }
                        if (bData == false) {
                            iFaceMembers.Add(new System.Tuple<EntityDeclaration, IMember>(ifacePro, iMemb));
                        }
                    }
                }

                if (iFaceMembers.Count > 0) {
                    var buPrefix = new System.Text.StringBuilder();

                    buPrefix.Append(Keys.MembersOpening());
                    for (int i = 0; i < iFaceMembers.Count; i++) {
                        buPrefix.Append(this.BuildMemberName(asp, iFaceMembers[i].Item1, iFaceMembers[i].Item2));
                        if (i < iFaceMembers.Count - 1) {
                            buPrefix.Append(Keys.ListSeparator());
                        }
                    }

                    buPrefix.Append(Keys.MembersClosing());

                    buPrefix.Append(this.RenderAttribute(asp, null, this.BuildPositionalArguments(asp), this.BuildNamedArguments(asp)));
                    buPrefix.Append(Keys.BlockClosing());

                    junk.Add(buPrefix.ToString());
                    this.RequireAspect(asp, null, null);
                }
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
                        var asp = AttributeHelper.CreateEntry(cusAttr, this.GetEmitter(), this.GetTranslator(), System.AttributeTargets.Class, initial.FullName);
                        if (self.FullName == initial.FullName || asp.GetVisibility() == Visibility.Global || asp.GetVisibility() == Visibility.Local) {
                            aspects.Add(asp);
                            return;
                        }
                    }
                }
            }

            // Check superclass:
            self = this.GetEmitter().GetBaseTypeDefinition(self);
            if (self != null) {
                this.FindAttributes(self, initial, aspects);
            }
        }
    }
}
