/*
 * Runs the example host against the subassembly in a fresh temporary folder per test and checks
 * what the host prints, to show when the proxy DLL is built from the template and when an existing
 * one is reused. Tests steer rebuilding by rewriting the template and back-dating file write
 * times, and Dispose removes the folder afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Subassembly.Tests
{
    /// <summary>
    /// The static constructor runs once per process and reads the template beside the started
    /// program, so each test starts the example host as a child process in a folder of its own.
    /// </summary>
    public class ProxyTests : IDisposable
    {
        /// <summary>
        /// Text each call prints after its method name, with a leading space; every expected line
        /// is the method name, this value and a newline.
        /// </summary>
        private const string Values = " Kabel_einfach_V2020 61e4fc6c662a47ba84822ff8f27ec54c 13.0.613.0";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProxyTests()
        {
            Directory.CreateDirectory(_folder);
            foreach (string file in new string[] { "Host.exe", "Kabel_einfach_V2020.dll", "ProxyDllTemplate.tpl" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(_folder, file));
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private string TemplateFile => Path.Combine(_folder, "ProxyDllTemplate.tpl");

        /// <summary>
        /// The proxy the first start is expected to write; its name uses the same token as the
        /// second word of Values.
        /// </summary>
        private string DllFile => Path.Combine(_folder, "61e4fc6c662a47ba84822ff8f27ec54c_Proxy.dll");

        private string Start(params string[] methodNames)
        {
            // The host invokes the names in argument order, so an empty list only creates the
            // subassembly.
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(_folder, "Host.exe"), string.Join(" ", methodNames));
            startInfo.WorkingDirectory = _folder;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            using (Process process = Process.Start(startInfo))
            {
                string error = process.StandardError.ReadToEndAsync().Result;
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Standard error follows standard output, so a compile failure message can be
                // found with Contains.
                return output + error;
            }
        }

        [Fact]
        public void FirstStartCompilesTheProxyAndEachCallReachesIt()
        {
            string output = Start("GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw");

            Assert.True(File.Exists(DllFile));
            Assert.Equal("GetLogicalNames" + Values + "\nGetInputParameters" + Values + "\nGetOutputParameters" + Values + "\nDraw" + Values + "\n", output);
        }

        [Fact]
        public void OnlyATemplateWrittenLaterThanTheProxyIsCompiledAnew()
        {
            // A start with no calls is enough to build the proxy before the template is changed.
            Start();
            string template = File.ReadAllText(TemplateFile);

            // Prefixing "new " marks output from a rebuilt proxy, and the back-dated DLL makes the
            // template the newer file.
            File.WriteAllText(TemplateFile, template.Replace("methodName + \" ", "\"new \" + methodName + \" "));
            File.SetLastWriteTime(DllFile, new DateTime(2020, 1, 1));
            Assert.Equal("new Draw" + Values + "\n", Start("Draw"));

            File.WriteAllText(TemplateFile, template);
            // Template and DLL now share a write time, so nothing is rebuilt and the proxy with
            // the "new " prefix still answers.
            File.SetLastWriteTime(TemplateFile, new DateTime(2020, 1, 1));
            File.SetLastWriteTime(DllFile, new DateTime(2020, 1, 1));
            Assert.Equal("new Draw" + Values + "\n", Start("Draw"));
        }

        [Fact]
        public void WithoutTheTemplateTheExistingProxyIsUsed()
        {
            Start();
            // The start without a template still runs the unprefixed proxy built earlier.
            File.Delete(TemplateFile);

            Assert.Equal("Draw" + Values + "\n", Start("Draw"));
        }

        [Fact]
        public void ATemplateThatDoesNotCompileLeavesNoProxy()
        {
            Start();
            File.WriteAllText(TemplateFile, "not C#");
            // Back-dating makes the broken template newer; after the failure the old DLL is gone
            // as well.
            File.SetLastWriteTime(DllFile, new DateTime(2020, 1, 1));

            Assert.Contains("Failed to compile assembly from source!", Start("Draw"));
            Assert.False(File.Exists(DllFile));
        }
    }
}
