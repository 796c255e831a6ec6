// STAND-IN for the host compiler's emitter (see Contract.cs). NRefactory parses and resolves the
// user's C#; Mono.Cecil reads the compiled assembly and the libraries it was compiled against.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.CSharp.Resolver;
using ICSharpCode.NRefactory.CSharp.TypeSystem;
using ICSharpCode.NRefactory.Semantics;
using ICSharpCode.NRefactory.TypeSystem;
using Mono.Cecil;
using Newtonsoft.Json;

namespace Bridge.Contract
{
    public class AssemblyInfo : IAssemblyInfo
    {
        public bool AutoPropertyToField { get; set; } = true;
    }

    public class ConstructorBlock : IConstructorBlock
    {
        public IEmitter Emitter { get; }

        public TypeInfo TypeInfo { get; }

        public bool StaticBlock { get; }

        public ConstructorBlock(IEmitter emitter, TypeInfo typeInfo, bool staticBlock)
        {
            Emitter = emitter;
            TypeInfo = typeInfo;
            StaticBlock = staticBlock;
        }
    }

    public class MemberResolver
    {
        private readonly Dictionary<SyntaxTree, CSharpAstResolver> resolvers;

        public ICompilation Compilation { get; }

        public MemberResolver(ICompilation compilation, Dictionary<SyntaxTree, CSharpUnresolvedFile> files)
        {
            Compilation = compilation;
            resolvers = files.ToDictionary(f => f.Key, f => new CSharpAstResolver(compilation, f.Key, f.Value));
        }

        public ResolveResult ResolveNode(AstNode node, IEmitter emitter)
        {
            return resolvers[node.GetParent<SyntaxTree>()].Resolve(node);
        }
    }

    /// <summary>Reads the user's sources and compiled assembly, and lists the classes to emit.</summary>
    public class Translator : ITranslator
    {
        public AssemblyDefinition AssemblyDefinition { get; }

        public Emitter Emitter { get; }

        public List<TypeInfo> Types { get; } = new List<TypeInfo>();

        public Translator(IEnumerable<string> sourceFiles, string assemblyPath, IEnumerable<string> libraries, IAssemblyInfo config)
        {
            var parser = new CSharpParser();
            var files = sourceFiles.Select(f => parser.Parse(File.ReadAllText(f), f)).ToDictionary(t => t, t => t.ToTypeSystem());
            var frameworkFolder = Path.GetDirectoryName(typeof(object).Assembly.Location);
            var references = new[] { "mscorlib.dll", "System.dll", "System.Core.dll" }.Select(f => Path.Combine(frameworkFolder, f)).Concat(libraries);
            var loader = new CecilLoader();
            var compilation = new CSharpProjectContent()
                .AddOrUpdateFiles(files.Values)
                .AddAssemblyReferences(references.Select(r => loader.LoadAssemblyFile(r)))
                .CreateCompilation();

            var resolver = new DefaultAssemblyResolver();
            foreach (var folder in libraries.Concat(new[] { assemblyPath }).Select(Path.GetDirectoryName).Distinct())
            {
                resolver.AddSearchDirectory(folder);
            }

            var readerParameters = new ReaderParameters { AssemblyResolver = resolver };
            AssemblyDefinition = AssemblyDefinition.ReadAssembly(assemblyPath, readerParameters);
            var typeDefinitions = new[] { AssemblyDefinition }.Concat(libraries.Select(l => AssemblyDefinition.ReadAssembly(l, readerParameters)))
                .SelectMany(a => a.MainModule.GetTypes().Where(t => t.Name != "<Module>"))
                .ToDictionary(t => t.FullName);
            Emitter = new Emitter(this, new MemberResolver(compilation, files), typeDefinitions);

            foreach (var declaration in files.Keys.SelectMany(t => t.Descendants.OfType<TypeDeclaration>()))
            {
                if (declaration.ClassType == ClassType.Class || declaration.ClassType == ClassType.Struct)
                {
                    Types.Add(CreateTypeInfo(declaration, config));
                }
            }
        }

        private TypeInfo CreateTypeInfo(TypeDeclaration declaration, IAssemblyInfo config)
        {
            var type = Emitter.Resolver.ResolveNode(declaration, Emitter).Type;
            var info = new TypeInfo { Key = type.ReflectionName, Type = type, TypeDeclaration = declaration };

            foreach (var member in declaration.Members)
            {
                bool isStatic = member.HasModifier(Modifiers.Static) || member.HasModifier(Modifiers.Const);
                var fields = isStatic ? info.StaticConfig.Fields : info.InstanceConfig.Fields;
                var property = member as PropertyDeclaration;

                if (member is MethodDeclaration)
                {
                    Add(isStatic ? info.StaticMethods : info.InstanceMethods, member.Name, (MethodDeclaration)member);
                }
                else if (member is OperatorDeclaration)
                {
                    Add(info.Operators, ((OperatorDeclaration)member).OperatorType, (OperatorDeclaration)member);
                }
                else if (property != null && config.AutoPropertyToField && property.Getter.Body.IsNull && property.Setter.Body.IsNull)
                {
                    fields.Add(new TypeConfigItem { Entity = member, Name = member.Name });
                }
                else if (property != null || member is IndexerDeclaration)
                {
                    Add(isStatic ? info.StaticProperties : info.InstanceProperties, member.Name, member);
                }
                else if (member is FieldDeclaration)
                {
                    fields.AddRange(((FieldDeclaration)member).Variables.Select(v => new TypeConfigItem { Entity = member, Name = v.Name }));
                }
            }

            return info;
        }

        private static void Add<TKey, TValue>(Dictionary<TKey, List<TValue>> items, TKey key, TValue value)
        {
            if (!items.ContainsKey(key))
            {
                items.Add(key, new List<TValue>());
            }

            items[key].Add(value);
        }
    }

    public class Emitter : IEmitter
    {
        public MemberResolver Resolver { get; }

        public TypeInfo TypeInfo { get; set; }

        public ITranslator Translator { get; }

        public Dictionary<string, TypeDefinition> TypeDefinitions { get; }

        public Emitter(ITranslator translator, MemberResolver resolver, Dictionary<string, TypeDefinition> typeDefinitions)
        {
            Translator = translator;
            Resolver = resolver;
            TypeDefinitions = typeDefinitions;
        }

        public TypeDefinition GetTypeDefinition()
        {
            return TypeDefinitions[TypeInfo.Type.ReflectionName.Replace('+', '/')];
        }

        public TypeDefinition GetBaseTypeDefinition()
        {
            return GetBaseTypeDefinition(GetTypeDefinition());
        }

        public TypeDefinition GetBaseTypeDefinition(TypeDefinition type)
        {
            TypeDefinition baseType = null;
            if (type.BaseType != null)
            {
                TypeDefinitions.TryGetValue(type.BaseType.GetElementType().FullName, out baseType);
            }

            return baseType;
        }

        /// <summary>
        /// Bridge's own GetEntityName also applies naming attributes and its case conventions, such
        /// as lower-casing a member's first letter; this stub does neither, so an accessor gives
        /// "get" or "set" plus its property's name and any other entity keeps its C# name.
        /// </summary>
        public string GetEntityName(IEntity entity)
        {
            var method = entity as IMethod;
            return method != null && method.IsAccessor
                ? Helpers.GetSetOrGet(method.Name.StartsWith("set_")) + method.AccessorOwner.Name
                : entity.Name;
        }

        public string GetEntityName(EntityDeclaration entity)
        {
            var resolved = Resolver.ResolveNode(entity, this);
            return resolved is MemberResolveResult ? GetEntityName(((MemberResolveResult)resolved).Member) : entity.Name;
        }

        /// <summary>This host has no naming attribute: every name comes from the plain rule.</summary>
        public string GetEntityNameFromAttr(IMember member, bool isSetter)
        {
            return null;
        }

        public string ToJavaScript(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
