/*
 * Builds and loads a proxy library at runtime, then forwards calls to an object inside it. The
 * static constructor recompiles the library from a text template when the library is missing or
 * older than the template. InitializeMethods then loads it, looks up four methods by name and
 * creates one shared proxy instance. The public instance methods invoke those stored methods on
 * that shared object.
 */
using System;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using Microsoft.CSharp;

namespace Subassembly
{
    internal class Kabel_einfach_V2020
    {
        /// <summary>
        /// Runs once, before the first use of the type, so the library exists and the method
        /// handles are set before any wrapper call.
        /// </summary>
        static Kabel_einfach_V2020()
        {
            string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The library sits beside this assembly, but the template is looked up beside the host
            // executable.
            string dllFile = Path.Combine(assemblyFolder, "61e4fc6c662a47ba84822ff8f27ec54c_Proxy.dll");

            string applicationFolder = Path.GetDirectoryName(Application.ExecutablePath);
            string templateFile = Path.Combine(applicationFolder, "ProxyDllTemplate.tpl");

            bool compileProxyDll = false;
            // With no library and no template, compileProxyDll is still set, so reading the
            // template throws and type initialization fails.
            if (!File.Exists(dllFile))
                compileProxyDll = true;
            else
            {
                if (File.Exists(templateFile))
                {
                    DateTime dllUpdateTime = File.GetLastWriteTime(dllFile);
                    DateTime templateUpdateTime = File.GetLastWriteTime(templateFile);
                    // A template written after the library (say, the library at 10:00 and the
                    // template at 10:05) triggers a rebuild; with no template, the existing
                    // library is reused as it is.
                    if (dllUpdateTime < templateUpdateTime)
                        compileProxyDll = true;
                }
            }

            if (compileProxyDll)
            {
                // Read the template file into memory.
                string sourceCodesTemplate = File.ReadAllText(templateFile);

                // Generate the source codes of the proxy-class.
                string sourceCodes = sourceCodesTemplate.Replace("%SubassemblyClassName_Proxy%", "Kabel_einfach_V2020");
                // Replace substitutes every occurrence of each placeholder, not only the first.
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "61e4fc6c662a47ba84822ff8f27ec54c");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "13.0.613.0");

                string windowsFormsAssembly = "System.Windows.Forms.dll";
                string csharpAssembly = "Microsoft.CSharp.dll";
                string systemAssembly = "System.dll";
                string[] assembliesReferenced = new string[] { windowsFormsAssembly, csharpAssembly, systemAssembly };

                // If compilation then throws, the exception leaves the constructor before
                // InitializeMethods and no library is loaded.
                if (File.Exists(dllFile))
                    File.Delete(dllFile);

                CompileCodes(sourceCodes, assembliesReferenced, dllFile);
            }

            InitializeMethods(dllFile);
        }

        private static void InitializeMethods(string dllFile)
        {
            // Any load, lookup or construction failure aborts, through the static constructor, the
            // whole type, with its cause kept as the inner exception.
            try
            {
                Assembly assembly;
                assembly = Assembly.LoadFrom(dllFile);
                // Passing true makes a missing type throw, which the catch below wraps.
                Type proxyType = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Kabel_einfach_V2020", true);

                // GetMethod yields null for a name it cannot find, and that only shows up when the
                // matching wrapper is called; an ambiguous name throws here and is wrapped.
                _DrawMethod = proxyType.GetMethod("Draw");
                _GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");

                _subassemblyProxy = Activator.CreateInstance(proxyType);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Failed to load the proxy library!", ex);
            }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks for debug information; GenerateExecutable false makes the
            // output a library.
            CompilerParameters compilerParameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            compilerParameters.GenerateExecutable = false;

            using (CSharpCodeProvider compiler = new CSharpCodeProvider())
            {
                CompilerResults cr = compiler.CompileAssemblyFromSource(compilerParameters, new string[] { sourceCodes });
                if (cr.Errors.HasErrors)
                {
                    throw new ApplicationException("Failed to compile assembly from source!" + cr.Errors.ToString());
                }
            }
        }


        public void Draw() 
        {
            // Every instance forwards to the same static proxy, passing no arguments and
            // discarding any return value.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetLogicalNames() 
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetOutputParameters() 
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetInputParameters() 
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// Assigned once by the static constructor and shared by all instances.
        /// </summary>
        private static object _subassemblyProxy = null;
        private static MethodInfo _DrawMethod = null;
        private static MethodInfo _GetLogicalNamesMethod = null;
        private static MethodInfo _GetInputParametersMethod = null;
        private static MethodInfo _GetOutputParametersMethod = null;
    }
}
