/*
 * Runs DrateVo's jobs through its IDrateVo interface inside the Workspace temp folder. One test
 * compiles a .resx and extracts it back. The other builds a satellite assembly from several .resx
 * files and extracts it again. Within each test the calls must run in order, because each
 * extraction reads the file that the compile before it wrote.
 */
using System.IO;
using Xunit;

namespace DorleLix.Tests
{
    /// <summary>
    /// DrateVo's jobs as a calling program runs them.
    /// </summary>
    public class DrateVoTests : Workspace
    {
        /// <summary>
        /// One instance serves each test, so GetOutputInfo holds the messages of the calls made on
        /// it.
        /// </summary>
        readonly DrateVo.IDrateVo tool = new DrateVo.DrateVo();

        [Fact]
        public void CompileResxAndExtractFromResources()
        {
            WriteResx("Strings.resx", "Hello", "Привет");
            Directory.CreateDirectory("out");

            Assert.True(tool.CompileResXFile("Strings.resx"));
            Assert.True(tool.ExtractFromResources("Strings.resources", "out" + Path.DirectorySeparatorChar));
            Assert.Equal("Привет", ReadResx("out/Strings.resx")["Hello"]);

            // A missing input makes the call return false instead of throwing, and the reason is
            // put into GetOutputInfo.
            Assert.False(tool.ExtractFromResources("missing.resources", "out" + Path.DirectorySeparatorChar));
            Assert.Contains("Can`t read file \"missing.resources\"", tool.GetOutputInfo());
        }

        [Fact]
        public void SatelliteKeepsResourceNamesAndExtractsBack()
        {
            Directory.CreateDirectory("in/sub");
            WriteResx("in/Strings.de.resx", "Hello", "Hallo");
            WriteResx("in/sub/A.de.resx", "A", "a");
            WriteResx("in/sub/B.de.resx", "B", "b");
            string satellite = Path.GetFullPath("out/de/Lib.resources.dll");

            // The list is one string split on '/', and an entry may name a subfolder with a
            // backslash. After extraction, B.de.resx is found under its bare file name, so the
            // subfolder does not become part of the resource name.
            Assert.True(tool.CompileSatelliteAssembly(satellite, "in/", "Strings.de.resx/sub\\A.de.resx/sub\\B.de.resx", "de", false, null, "2.0.0.0"));
            Assert.True(tool.ExtractFromAssembly(satellite, Path.GetFullPath("back") + Path.DirectorySeparatorChar));
            Assert.Equal("Hallo", ReadResx("back/Strings.de.resx")["Hello"]);
            Assert.Equal("b", ReadResx("back/B.de.resx")["B"]);
            Assert.Equal("v4.0.30319", tool.GetNETVersion(satellite));
            // A relative output path with no culture folder is accepted too.
            Assert.True(tool.CompileSatelliteAssembly("Bare.resources.dll", "in/", "Strings.de.resx", "de", false, null, "2.0.0.0"));
        }
    }
}
