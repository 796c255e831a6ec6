// STAND-IN for the C#-to-JavaScript compiler that loads the plug-in; it does the host's part and no
// more. It compiles the given C# files against the aspect library stand-in, loads the plug-in through
// MEF, calls OnConfigRead and BeforeEmit, then prints, for each class, the lines the plug-in injects
// into its instance and static constructor blocks. A translation error prints its message and exits 1.
using System;
using System.CodeDom.Compiler;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using Bridge.Contract;
using Microsoft.CSharp;

namespace BridgeHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: BridgeHost.exe FILE.cs [FILE.cs ...]");
                return 2;
            }

            return Run(args, Console.Out);
        }

        public static int Run(string[] sourceFiles, TextWriter output)
        {
            // Nothing here may reach another licence server than the stand-in on this machine.
            Bridge.Licensing.Core.SharedConstants.LicenseServer.Uri = Environment.GetEnvironmentVariable("LICENSE_SERVER") ?? "http://127.0.0.1:5599";
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string work = Path.Combine(Path.GetTempPath(), "bridgehost-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                string aspects = Compile(new[] { Path.Combine(folder, "Aspects.cs") }, Path.Combine(work, "Aspects.dll"));
                string assembly = Compile(sourceFiles, Path.Combine(work, "App.dll"), aspects);
                var plugins = new CompositionContainer(new AssemblyCatalog(Path.Combine(folder, "App.Attributes.dll"))).GetExportedValues<IPlugin>().ToList();

                var config = new AssemblyInfo();
                plugins.ForEach(plugin => plugin.OnConfigRead(config));
                var translator = new Translator(sourceFiles, assembly, new[] { aspects }, config);
                plugins.ForEach(plugin => plugin.BeforeEmit(translator.Emitter, translator));

                foreach (var type in translator.Types)
                {
                    translator.Emitter.TypeInfo = type;
                    foreach (bool staticBlock in new[] { false, true })
                    {
                        var block = new ConstructorBlock(translator.Emitter, type, staticBlock);
                        foreach (var plugin in plugins.Where(plugin => plugin.HasConstructorInjectors(block)))
                        {
                            output.WriteLine("// " + type.Key + (staticBlock ? ": static block" : ": instance block"));
                            foreach (string line in plugin.GetConstructorInjectors(block))
                            {
                                output.WriteLine(line);
                            }
                        }
                    }
                }

                return 0;
            }
            catch (Exception e)
            {
                output.WriteLine("error: " + e.Message);
                return 1;
            }
            finally
            {
                Directory.Delete(work, true);
            }
        }

        private static string Compile(string[] sourceFiles, string outputPath, params string[] references)
        {
            var parameters = new CompilerParameters(references.Concat(new[] { "System.dll" }).ToArray(), outputPath);
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromFile(parameters, sourceFiles);
            if (results.Errors.HasErrors)
            {
                throw new InvalidOperationException(string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>().Select(error => error.ToString())));
            }

            return outputPath;
        }
    }
}
