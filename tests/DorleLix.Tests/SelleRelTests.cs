/*
 * Checks how SelleRel handles BAML and .xaml entries, with RecordingXamlCompiler in place of the
 * WPF compiler so the tests run without WPF. The recorder logs the BAML text, the key and the XML
 * path of each call. It returns fixed messages and, for a rebuild, a fixed NEW stream. Each test
 * can then assert which entries reached the compiler and what ended up in the output files. Every
 * test works in the Workspace temp folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text;
using Xunit;

namespace DorleLix.Tests
{
    /// <summary>
    /// SelleRel's BAML and .xaml rules, with a recording XAMLCompilerIntf in place of WPF.
    /// </summary>
    public class SelleRelTests : Workspace
    {
        /// <summary>
        /// Each call is logged as "content key &gt; path" for an extraction and "content key &lt;
        /// path" for a rebuild, so the direction shows in the string.
        /// </summary>
        class RecordingXamlCompiler : XAMLCompilerIntf
        {
            public List<string> Calls = new List<string>();

            public string ExtractBaml(Stream baml, string bamlKey, string asmName, string xmlFileName)
            {
                // Reading the stream to its end records which BAML bytes SelleRel passed in.
                Calls.Add(new StreamReader(baml).ReadToEnd() + " " + bamlKey + " > " + xmlFileName);
                return "extracted ";
            }

            public string LocalizeBaml(Stream baml, string bamlKey, string asmName, string xmlFileName, out MemoryStream newBaml)
            {
                Calls.Add(new StreamReader(baml).ReadToEnd() + " " + bamlKey + " < " + xmlFileName);
                // These fixed bytes let the test find, in the satellite, that the rebuilt entry
                // replaced the parent's.
                newBaml = new MemoryStream(Encoding.ASCII.GetBytes("NEW"));
                return "localized ";
            }
        }

        /// <summary>
        /// A new stream for each use, so no two writers or readers share one stream position.
        /// </summary>
        static MemoryStream Baml()
        {
            return new MemoryStream(Encoding.ASCII.GetBytes("BAML"));
        }

        [Fact]
        public void BamlEntriesGoToXmlFilesNamedAfterTheRootElement()
        {
            RecordingXamlCompiler xaml = new RecordingXamlCompiler();
            SelleRel.SelleRel tool = new SelleRel.SelleRel(xaml);
            // The same entry is saved both inside an assembly and as a loose .resources file, so
            // both extraction paths can be checked against the same kind of recorded call.
            SaveAssembly("App.exe", "App.g.resources", "views/main.baml", Baml());
            using (ResourceWriter writer = new ResourceWriter("App.g.resources"))
                writer.AddResource("views/main.baml", Baml());

            // With no other entry the .resx stays empty, which Mono's ResXResourceWriter reports as
            // an error: only the calls are checked.
            tool.ExtractFromAssembly("App.exe", "e");
            // This output folder ends with a separator, while ExtractFromAssembly got "e" without
            // one. Both expected paths still come out as Path.Combine of folder and file name.
            tool.ExtractFromResources("App.g.resources", "er" + Path.DirectorySeparatorChar);

            // The XML name is the assembly name, then the key with '/' turned into '.', then .xml:
            // App plus views/main.baml gives App.views.main.baml.xml.
            Assert.Equal(new[] {
                "BAML views/main.baml > " + Path.Combine("e", "App.views.main.baml.xml"),
                "BAML views/main.baml > " + Path.Combine("er", "App.views.main.baml.xml") }, xaml.Calls);
            Assert.Contains("extracted", tool.GetOutputInfo());
        }

        [Fact]
        public void TranslatedXmlRebuildsTheParentsBaml()
        {
            RecordingXamlCompiler xaml = new RecordingXamlCompiler();
            SelleRel.SelleRel tool = new SelleRel.SelleRel(xaml);
            SaveAssembly("Wpf.exe", "Wpf.g.resources", "views/main.baml", Baml());
            Directory.CreateDirectory("in");
            File.WriteAllText("in/Wpf.views.main.baml.xml", "<Wpf.views.main.baml/>");
            File.WriteAllText("in/Wpf.other.baml.xml", "<Wpf.other.baml/>");
            File.WriteAllText("in/page.xaml", "<Page/>");

            // The list mixes an XML for a BAML entry that the parent Wpf.exe has, an XML for one
            // it lacks, and a plain .xaml file.
            Assert.True(tool.CompileSatelliteAssembly("Wpf.resources.dll", "in/", "Wpf.views.main.baml.xml/Wpf.other.baml.xml/page.xaml",
                "ru", false, "", "1.0.0.0", "Wpf.exe", false));

            // Only the XML that matches a parent entry reaches the compiler, and it gets the full
            // path; the other XML is skipped.
            Assert.Equal(new[] { "BAML views/main.baml < " + Path.GetFullPath("in/Wpf.views.main.baml.xml") }, xaml.Calls);
            string output = tool.GetOutputInfo();
            Assert.Contains("localized", output);
            Assert.Contains("Skip resource file\"Wpf.other.baml.xml\"", output);
            Assembly satellite = Assembly.LoadFile(Path.GetFullPath("Wpf.resources.dll"));
            // The rebuilt entry goes into a resources file named after the parent's .g.resources
            // with the culture inserted. The .xaml file is stored under its own name as text.
            var resources = ReadResources(satellite.GetManifestResourceStream("Wpf.g.ru.resources"));
            Assert.Equal("NEW", resources["views/main.baml"]);
            Assert.Equal("<Page/>", resources["page.xaml"]);

            // Without a parent assembly the BAML XML is skipped, and the compiler is not called a
            // second time.
            tool.CompileSatelliteAssembly("NoParent.resources.dll", "in/", "Wpf.views.main.baml.xml", "ru", false, null, "1.0.0.0");
            Assert.Contains("Skip resource file\"Wpf.views.main.baml.xml\"", tool.GetOutputInfo());
            Assert.Single(xaml.Calls);
        }

        [Fact]
        public void XamlOutsideTheOutputDirectoryIsSkipped()
        {
            SelleRel.SelleRel tool = new SelleRel.SelleRel(new RecordingXamlCompiler());
            Directory.CreateDirectory("out");
            using (ResourceWriter writer = new ResourceWriter("App.g.resources"))
            {
                // An entry name that climbs out of the output folder.
                writer.AddResource("../evil.xaml", new MemoryStream(Encoding.UTF8.GetBytes("<Page/>")));
                writer.AddResource("title", "T");
            }

            // The job still returns true; it skips only the entry that would leave the folder.
            Assert.True(tool.ExtractFromResources("App.g.resources", "out" + Path.DirectorySeparatorChar));

            Assert.Contains("Skip resource \"../evil.xaml\"", tool.GetOutputInfo());
            // Nothing is written one level up, where ../ would lead from out.
            Assert.False(File.Exists("evil.xaml"));
        }
    }
}
