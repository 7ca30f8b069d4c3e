/*
 * Runs the program's start through Workspace.Run with real command-line arguments, then checks
 * what it printed and which files it left in the temp folder. A short command word picks the job:
 * pv prints a version, cr compiles .resx files, er extracts a .resources file, c builds a
 * satellite assembly and e extracts one. The f: option reads the arguments from a text file
 * instead. Options take the form name:value, lists join names with '/', and flags such as priv,
 * clean and q stand alone. The missing inputs used here are reported in the output, while the
 * unknown option in WrongOption throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Resources;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace DorleLix.Tests
{
    /// <summary>
    /// Each job of the program, run through its start.
    /// </summary>
    public class ProgramTests : Workspace
    {
        [Fact]
        public void PrintVersion()
        {
            // An assembly with a .g.resources entry prints a different version from one with a
            // plain .resources entry, as the asserts below show.
            SaveAssembly("Gui.exe", "Gui.g.resources", "title", "T");

            Assert.Equal("v4.0.30319", Run("pv", "asm:" + typeof(Main).Assembly.Location).Trim());
            Assert.Equal("v3.0", Run("pv", "asm:Gui.exe").Trim());
            SaveAssembly("Forms.dll", "Forms.Dialog.resources", "title", "T");
            Assert.Equal("v4.0.30319", Run("pv", "asm:Forms.dll").Trim());
            // An assembly that cannot be read prints nothing and does not throw.
            Assert.Equal("", Run("pv", "asm:missing.dll").Trim());
        }

        [Fact]
        public void CompileResx()
        {
            WriteResx("A.resx", "Hello", "Привет");
            WriteResx("B.resx", "Bye", "Пока");

            // The missing file in the list does not stop the others from compiling; it is named in
            // the output.
            string output = Run("cr", "list:A.resx/B.resx/missing.resx");

            Assert.Equal("Привет", ReadResources(File.OpenRead("A.resources"))["Hello"]);
            Assert.Equal("Пока", ReadResources(File.OpenRead("B.resources"))["Bye"]);
            Assert.Contains("missing.resx", output);
        }

        [Fact]
        public void ExtractResource()
        {
            using (ResourceWriter writer = new ResourceWriter("App.g.resources"))
            {
                writer.AddResource("title", "T");
                writer.AddResource("page.xaml", new MemoryStream(Encoding.UTF8.GetBytes("<Page/>")));
            }

            // Plain entries go into a .resx named after the .resources file, while the stream
            // entry with a .xaml name is written as its own file. On success nothing is printed.
            Assert.Equal("", Run("er", "asm:App.g.resources", "dir:out"));
            Assert.Equal("T", ReadResx("out/App.g.resx")["title"]);
            Assert.Equal("<Page/>", File.ReadAllText("out/page.xaml"));
            // A missing input also prints nothing, so an empty output alone does not tell success
            // from failure.
            Assert.Equal("", Run("er", "asm:missing.resources", "dir:out"));
        }

        [Fact]
        public void Extract()
        {
            Directory.CreateDirectory("in");
            WriteResx("in/Strings.resx", "Hello", "Привет");
            // Builds the satellite under a culture folder. On extraction the culture is added to
            // the .resx name, so Strings.resx comes back as Strings.ru.resx.
            Run("c", "asm:out/ru/Ext.resources.dll", "dir:in", "list:Strings.resx", "cul:ru", "v:1.0.0.0");

            Assert.Contains("Extract resource from assembly is done", Run("e", "asm:out/ru/Ext.resources.dll", "dir:back"));
            Assert.Equal("Привет", ReadResx("back/Strings.ru.resx")["Hello"]);
        }

        [Fact]
        public void CompileSignedPrivateAndClean()
        {
            Directory.CreateDirectory("in/sub");
            WriteResx("in/Strings.resx", "Hello", "Привет");
            WriteResx("in/sub/A.resx", "A", "А");
            WriteResx("in/sub/B.resx", "B", "Б");
            // A new 1024-bit RSA key pair, exported as a CSP blob, serves as the .snk strong-name
            // key file.
            File.WriteAllBytes("key.snk", new RSACryptoServiceProvider(1024).ExportCspBlob(true));

            // priv should mark every manifest resource private and clean should delete the source
            // .resx files; both are checked below.
            string output = Run("c", "asm:out/ru/App.resources.dll", "dir:in", "list:Strings.resx/sub\\A.resx/sub\\B.resx", "cul:ru",
                "v:1.2.3.4", "key:key.snk", "priv", "clean");

            Assert.Contains("Build satellite assembly done", output);
            AssemblyName name = AssemblyName.GetAssemblyName("out/ru/App.resources.dll");
            Assert.Equal("ru", name.CultureInfo.Name);
            Assert.Equal(new Version(1, 2, 3, 4), name.Version);
            Assert.NotEmpty(name.GetPublicKeyToken());
            Assembly satellite = Assembly.LoadFile(Path.GetFullPath("out/ru/App.resources.dll"));
            Assert.Equal("Привет", ReadResources(satellite.GetManifestResourceStream("Strings.ru.resources"))["Hello"]);
            // An entry in a backslash subfolder becomes a resource name without the folder, with
            // the culture put before .resources: sub\B.resx gives B.ru.resources.
            Assert.Equal("Б", ReadResources(satellite.GetManifestResourceStream("B.ru.resources"))["B"]);
            using (PEReader pe = new PEReader(File.OpenRead("out/ru/App.resources.dll")))
            {
                MetadataReader metadata = pe.GetMetadataReader();
                // Every manifest resource is checked, not just the first one.
                foreach (ManifestResourceHandle resource in metadata.ManifestResources)
                    Assert.Equal(ManifestResourceAttributes.Private, metadata.GetManifestResource(resource).Attributes);
            }
            Assert.False(File.Exists("in/Strings.resx"));
            Assert.False(File.Exists("in/sub/A.resx"));
        }

        [Fact]
        public void CompileWithoutKeyOrWithMissingKey()
        {
            Directory.CreateDirectory("in");
            WriteResx("in/Strings.resx", "Hello", "Привет");

            Assert.Contains("Build satellite assembly done", Run("c", "asm:out/ru/NoKey.resources.dll", "dir:in",
                "list:Strings.resx", "cul:ru", "v:1.0.0.0"));
            // A key file that does not exist is reported in the output. After that run the
            // assembly still has no public key token, and without clean the source .resx stays in
            // place.
            Assert.Contains("Key file \"none.snk\" not found", Run("c", "asm:out/ru/NoKey.resources.dll", "dir:in",
                "list:Strings.resx", "cul:ru", "v:1.0.0.0", "key:none.snk"));
            Assert.Empty(AssemblyName.GetAssemblyName("out/ru/NoKey.resources.dll").GetPublicKeyToken());
            Assert.True(File.Exists("in/Strings.resx"));
        }

        [Fact]
        public void DetailedErrors()
        {
            // Both runs use the same arguments. Adding the q flag turns on detailed errors, which
            // put the exception type into the output.
            string[] args = { "c", "asm:out/ru/Q.resources.dll", "dir:in", "list:missing.resx", "cul:ru", "v:1.0.0.0" };

            string plain = Run(args);
            string detailed = Run(args.Concat(new[] { "q" }).ToArray());

            Assert.Contains("Skip resource file\"missing.resx\"", plain);
            Assert.DoesNotContain("FileNotFoundException", plain);
            Assert.Contains("FileNotFoundException", detailed);
        }

        [Fact]
        public void OptionsFromFile()
        {
            // Each line of the file is one argument. The command word may be upper case, and a
            // value may be wrapped in quotes.
            File.WriteAllLines("options.txt", new[] { "PV", "asm:\"" + typeof(Main).Assembly.Location + "\"" });

            Assert.Equal("v4.0.30319", Run("f:options.txt").Trim());

            // The parent holds a .g.resources entry whose key, joined to the assembly name with
            // dots, gives the translated XML name: Wpf plus views/main.baml gives
            // Wpf.views.main.baml.xml.
            SaveAssembly("Wpf.exe", "Wpf.g.resources", "views/main.baml", new MemoryStream(Encoding.ASCII.GetBytes("BAML")));
            Directory.CreateDirectory("in");
            File.WriteAllText("in/Wpf.views.main.baml.xml", "<Wpf.views.main.baml/>");
            // parent: names the assembly whose BAML is rebuilt. q is needed so that the detailed
            // error text, which names BamlManager, reaches the output.
            File.WriteAllLines("compile.txt", new[] { "c", "asm:Wpf.resources.dll", "dir:in", "list:Wpf.views.main.baml.xml",
                "cul:ru", "v:1.0.0.0", "parent:\"Wpf.exe\"", "q" });
            // The parent is found, so the run reaches the BAML step.
            Assert.Contains("BamlManager", Run("f:compile.txt"));
        }

        [Fact]
        public void WrongOption()
        {
            // An unknown argument throws from the start itself. Run rethrows the inner exception,
            // so its message can be compared here.
            Assert.Equal("Invalid parametrs", Assert.Throws<Exception>(() => Run("pv", "bogus")).Message);
        }
    }
}
