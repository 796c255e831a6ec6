using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using Bridge.Contract;
using Xunit;

namespace Plugin.Tests
{
    public class PluginTests
    {
        /// <summary>Runs the host stand-in on one source file; returns its exit code and output lines.</summary>
        private static Tuple<int, string[]> Host(string source, string assemblyAttributes = "")
        {
            // A GUID in the name keeps temp files from clashing. The finally block deletes the
            // file whatever Run returns.
            string file = Path.Combine(Path.GetTempPath(), "plugin-test-" + Guid.NewGuid().ToString("N") + ".cs");
            // Assembly attributes go after the using directives and before the namespace, the only
            // place C# allows them.
            File.WriteAllText(file, "using System; using Aspects; " + assemblyAttributes + " namespace App { " + source + " }");
            try
            {
                var output = new StringWriter();
                int code = BridgeHost.Program.Run(new[] { file }, output);
                // RemoveEmptyEntries drops blank lines, so the arrays compare only printed
                // content.
                return Tuple.Create(code, output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
            }
            finally
            {
                File.Delete(file);
            }
        }

        private static string[] Lines(string source, string assemblyAttributes = "")
        {
            var result = Host(source, assemblyAttributes);
            // On a nonzero exit, the host's output, including its error line, becomes the
            // assertion message.
            Assert.True(result.Item1 == 0, string.Join("\n", result.Item2));
            return result.Item2;
        }

        [Fact]
        public void MethodAspectsOnMethodsAccessorsAndOperators()
        {
            // Named attribute properties become an object literal, and constructor arguments go to
            // new. The second Add overload is the second namesake, so it gets "$1". Accessors are
            // named get/set plus the property name. Operators are static, so they land in the
            // static block. Visibility.Global prints as 2. Square repeats only the Global aspect
            // of the method it overrides (Area), not Side.
            var lines = Lines(@"public class Log : MethodAspect { public Log() { } public Log(string level) { } public string Category { get; set; } }
                public class Money {
                    [Log(""info"", Category = ""money"")] public void Add(int amount) { }
                    [Log] public void Add(Money other) { }
                    public int Amount { [Log(""debug"")] get { return 0; } [Log] set { } }
                    [Log] public static Money operator +(Money a, Money b) { return a; }
                    [Log] public static Money operator +(Money a, int b) { return a; } }
                public class Shape { [Log(""side"", Visibility = Visibility.Global)] public virtual void Side(int unit) { } [Log(""area"", Visibility = Visibility.Global)] public virtual void Area(int unit) { } }
                public class Square : Shape { public override void Area(int unit) { } }");

            Assert.Equal(new[]
            {
                "// App.Money: instance block",
                "new App.Log(\"info\").init(this, \"Add\", \"method\", { Category: \"money\" });",
                "new App.Log().init(this, \"Add$1\", \"method\");",
                "new App.Log(\"debug\").init(this, \"getAmount\", \"property\");",
                "new App.Log().init(this, \"setAmount\", \"property\");",
                "// App.Money: static block",
                "new App.Log().init(this, \"op_Addition\", \"method\");",
                "new App.Log().init(this, \"op_Addition$1\", \"method\");",
                "// App.Shape: instance block",
                "new App.Log(\"side\").init(this, \"Side\", \"method\", { Visibility: 2 });",
                "new App.Log(\"area\").init(this, \"Area\", \"method\", { Visibility: 2 });",
                "// App.Square: instance block",
                "new App.Log(\"area\").init(this, \"Area\", \"method\", { Visibility: 2 });"
            }, lines);
        }

        [Fact]
        public void PropertyAndMemberAspectsOnProperties()
        {
            // OnConfigRead turns AutoPropertyToField off, so these auto-properties stay
            // properties. A PropertyAspect names the getter and the kind "property". A
            // MemberAspect gets the plain name "Age" and no kind.
            var lines = Lines(@"public class Observable : PropertyAspect { }
                public class Describe : MemberAspect { public Describe(string text) { } public int Weight { get; set; } }
                public class Customer { [Observable] public string Name { get; set; } [Describe(""age"", Weight = 2)] public int Age { get; set; } }");

            Assert.Equal(new[]
            {
                "// App.Customer: instance block",
                "new App.Observable().init(this, \"getName\", \"property\");",
                "new App.Describe(\"age\").init(this, \"Age\", { Weight: 2 });"
            }, lines);
        }

        [Fact]
        public void FieldAspectsOnFields()
        {
            // The static field's aspect goes to the static block. The field name keeps its case
            // ("count"). The unmarked field plain gives no line.
            var lines = Lines(@"public class Tracked : FieldAspect { public Tracked(string name) { } }
                public class Order { [Tracked(""count"")] private int count; [Tracked(""total"")] public static decimal Total; private int plain; }");

            Assert.Equal(new[]
            {
                "// App.Order: instance block",
                "new App.Tracked(\"count\").init(this, \"count\");",
                "// App.Order: static block",
                "new App.Tracked(\"total\").init(this, \"Total\");"
            }, lines);
        }

        [Fact]
        public void ParameterAspectsOnParametersSetterValueAndIndexer()
        {
            // Each line gives the parameter name, its index and its type's full name. A
            // method-level aspect covers every parameter of Ship. On a property it covers only the
            // setter's value. On the indexer it covers key in both getItem and setItem. Static
            // Find(int) and instance Find(string) are namesakes, so the instance one is Find$1.
            // Method lines come before property and indexer lines whatever the source order.
            var lines = Lines(@"public class NotNull : ParameterAspect { }
                public class Range : ParameterAspect { public Range(int min, int max) { } }
                public class Inventory {
                    public void Put([NotNull] string name, [Range(1, 99)] int count) { }
                    [NotNull] public void Ship(string street, string city) { }
                    [NotNull] public string Owner { get; set; }
                    public int this[[NotNull] string key] { get { return 0; } set { } }
                    public static void Find(int id) { } public void Find([NotNull] string name) { } }");

            Assert.Equal(new[]
            {
                "// App.Inventory: instance block",
                "new App.NotNull().init(this, \"Put\", \"name\", 0, System.String);",
                "new App.Range(1, 99).init(this, \"Put\", \"count\", 1, System.Int32);",
                "new App.NotNull().init(this, \"Ship\", \"street\", 0, System.String);",
                "new App.NotNull().init(this, \"Ship\", \"city\", 1, System.String);",
                "new App.NotNull().init(this, \"Find$1\", \"name\", 0, System.String);",
                "new App.NotNull().init(this, \"setOwner\", \"value\", 0, System.String);",
                "new App.NotNull().init(this, \"getItem\", \"key\", 0, System.String);",
                "new App.NotNull().init(this, \"setItem\", \"key\", 0, System.String);"
            }, lines);
        }

        [Fact]
        public void TypeAspectsAreInheritedAsTheirVisibilitySays()
        {
            // The Replace adds AttributeUsage with AllowMultiple so that three Entity attributes
            // compile on one class. Person gets all three. Employee inherits only the Local (1)
            // and Global (2) ones. SkipWhile drops Person's lines, and sorting by length makes the
            // check independent of emission order: header, then "local", then the longer "global".
            var lines = Lines(@"public class Entity : TypeAspect { public Entity(string table) { } }
                [Entity(""none"")] [Entity(""local"", Visibility = Visibility.Local)] [Entity(""global"", Visibility = Visibility.Global)]
                public class Person { }
                public class Employee : Person { }".Replace("public class Entity", "[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public class Entity"));

            Assert.Equal(3, lines.Count(line => line.Contains("\"Person\"")));
            Assert.Equal(new[]
            {
                "// App.Employee: instance block",
                "new App.Entity(\"local\").init(this, \"Employee\", { Visibility: 1 });",
                "new App.Entity(\"global\").init(this, \"Employee\", { Visibility: 2 });"
            }, lines.SkipWhile(line => !line.Contains("Employee")).OrderBy(line => line.Length).ToArray());
        }

        /// <summary>
        /// The class is left open so that each test can append members and the closing brace.
        /// </summary>
        private const string InitClass = @"public class Audit : InitAspect { public Audit(int level) { } }
            [Audit(1)] public class Contact { private string first; private readonly string id; public string Name { get; set; } public string Short { get { return null; } }
                [MemberList(""first"")] [MemberList(""Name"")] public string FullName { get; set; } [Exclude] public string Secret { get; set; } ";

        [Fact]
        public void InitAspectListsTheClassPropertiesWithTheirMemberLists()
        {
            // One $init call lists the properties: Name, Short, and FullName with its member list
            // ("field:first", "property:Name"), then passes the aspect instance. Secret is left
            // out by [Exclude], and the fields first and id are not listed as properties.
            var lines = Lines(InitClass + "}");

            Assert.Equal(new[]
            {
                "// App.Contact: instance block",
                "this.$init([\"Name\", \"Short\", {members: [\"field:first\", \"property:Name\"], name: \"FullName\"}], new App.Audit(1));"
            }, lines);
        }

        [Fact]
        public void MemberListNamingReadOnlyOrMissingMembersEndsInError()
        {
            // Each case adds a property whose member list names the read-only field id, the
            // getter-only Short or a member that does not exist. Each must end the run with exit
            // code 1 and that error as the last line.
            foreach (var pair in new[] { Tuple.Create("id", "read-only field: id"), Tuple.Create("Short", "property without a setter: Short"), Tuple.Create("nothing", "missing member: nothing") })
            {
                var result = Host(InitClass + "[MemberList(\"" + pair.Item1 + "\")] public string Other { get; set; } }");

                Assert.Equal(1, result.Item1);
                Assert.Equal("error: A member list names a " + pair.Item2, result.Item2.Last());
            }
        }

        [Fact]
        public void AssemblyAspectsApplyWhereSelectorsAndPatternsMatchInOrder()
        {
            // "first" matches every method of a type ending in Repository, including private Save.
            // "second" matches only public methods starting with Get in any type, so it covers
            // GetAll and GetStatus but not private GetSecret. On GetAll, Order 1 comes before
            // Order 2. Only the named properties that were set appear in the literal, and
            // MemberSelector.Public prints as 1.
            var lines = Lines(@"[AttributeUsage(AttributeTargets.All, AllowMultiple = true)] public class Trace : MethodAspect { public Trace(string name) { } }
                public class CustomerRepository { public void GetAll() { } void Save() { } }
                public class Service { public void GetStatus() { } private void GetSecret() { } }",
                @"[assembly: App.Trace(""second"", Order = 2, MemberSelector = MemberSelector.Public, MemberPattern = ""^Get"")]
                [assembly: App.Trace(""first"", Order = 1, TypePattern = ""Repository$"")]");

            Assert.Equal(new[]
            {
                "// App.CustomerRepository: instance block",
                "new App.Trace(\"first\").init(this, \"GetAll\", \"method\", { Order: 1, TypePattern: \"Repository$\" });",
                "new App.Trace(\"second\").init(this, \"GetAll\", \"method\", { Order: 2, MemberSelector: 1, MemberPattern: \"^Get\" });",
                "new App.Trace(\"first\").init(this, \"Save\", \"method\", { Order: 1, TypePattern: \"Repository$\" });",
                "// App.Service: instance block",
                "new App.Trace(\"second\").init(this, \"GetStatus\", \"method\", { Order: 2, MemberSelector: 1, MemberPattern: \"^Get\" });"
            }, lines);
        }

        [Fact]
        public void SelectorsCombineAccessAndScope()
        {
            // Private|Static picks static private methods: Implicit (no modifier, so private) and
            // Explicit. Instance is not static and Open is public. TypeSelector Public skips
            // internal Hidden. Trace has no constructor arguments, so the first quoted text in
            // each line is the member name.
            var lines = Lines(@"public class Trace : MethodAspect { }
                public class Shown { static void Implicit() { } private static void Explicit() { } private void Instance() { } public static void Open() { } }
                internal class Hidden { private static void Skipped() { } }",
                "[assembly: App.Trace(MemberSelector = MemberSelector.Private | MemberSelector.Static, TypeSelector = MemberSelector.Public)]");

            Assert.Equal(new[] { "Implicit", "Explicit" }, lines.Where(line => line.StartsWith("new")).Select(line => line.Split('"')[1]).ToArray());
        }

        [Fact]
        public void MergeKeepsMultiplesAndHonoursReplaceAndRemove()
        {
            var lines = Lines(@"[AttributeUsage(AttributeTargets.All, AllowMultiple = true)] public class Trace : MethodAspect { public Trace(string name) { } }
                public class Log : MethodAspect { }
                public class Worker { [Trace(""a"")] [Log] public void Keep() { } [Trace(""b"", Replace = true)] public void Swap() { } [Trace(""b"", Remove = true)] public void Drop() { } }",
                @"[assembly: App.Trace(""a"")] [assembly: App.Trace(""b"")] [assembly: App.Log]");

            // Counts the lines for one method that contain the given text, such as a constructor
            // argument or the aspect class name.
            Func<string, string, int> count = (method, text) => lines.Count(line => line.Contains("\"" + method + "\"") && line.Contains(text));
            // Keep holds its own Trace("a") plus the assembly one, since Trace allows multiples.
            // The assembly Trace("b") adds one. Log does not allow multiples, so its local and
            // assembly uses give a single line.
            Assert.Equal(new[] { 2, 1, 1 }, new[] { count("Keep", "(\"a\")"), count("Keep", "(\"b\")"), count("Keep", "App.Log") });
            // Without Replace, Swap would show two "b" lines, as Keep shows two "a" lines. With
            // Replace it shows one.
            Assert.Equal(new[] { 1, 1 }, new[] { count("Swap", "(\"a\")"), count("Swap", "(\"b\")") });
            // Remove takes the "b" trace off Drop entirely and leaves the assembly "a".
            Assert.Equal(new[] { 1, 0 }, new[] { count("Drop", "(\"a\")"), count("Drop", "(\"b\")") });
        }

        [Fact]
        public void CommunityLicenceAllowsTwoDistinctAspectsAndRefusesTheThird()
        {
            // Two is left unclosed. C reuses First, so there are only two distinct aspects: one
            // header plus three lines, 4 in all.
            const string Two = @"public class First : MethodAspect { } public class Second : MethodAspect { }
                public class Worker { [First] public void A() { } [Second] public void B() { } [First] public void C() { } ";

            Assert.Equal(4, Lines(Two + "}").Length);

            // A third distinct aspect goes over the Community limit of 2, so the run fails with
            // exit code 1.
            var refused = Host("public class Third : MethodAspect { } " + Two + "[Third] public void D() { } }");
            Assert.Equal(1, refused.Item1);
            Assert.Equal("error: The Community plan allows 2 distinct aspects per assembly; aspect App.Third is refused.", refused.Item2.Last());
        }

        [Fact]
        public void OnConfigReadTurnsAutoPropertyToFieldOff()
        {
            // Single also asserts that the plug-in assembly exports exactly one IPlugin.
            var plugin = new CompositionContainer(new AssemblyCatalog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App.Attributes.dll"))).GetExportedValues<IPlugin>().Single();
            var config = new AssemblyInfo();

            plugin.OnConfigRead(config);

            // AssemblyInfo starts with AutoPropertyToField true, so false here shows that the
            // plug-in set it.
            Assert.False(config.AutoPropertyToField);
        }
    }
}
