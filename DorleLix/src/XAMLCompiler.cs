using System.IO;

namespace DorleLix
{
    /// <summary>
    /// XAMLCompilerIntf on BamlManager. It needs WPF (Windows): elsewhere each call fails when
    /// BamlManager is loaded, and the caller reports it.
    /// </summary>
    class XAMLCompiler : XAMLCompilerIntf
    {
        public string ExtractBaml(Stream baml, string bamlKey, string asmName, string xmlFileName)
        {
            BamlManager manager = new BamlManager(baml, bamlKey, asmName);
            manager.SaveToFile(xmlFileName);
            return manager.GetInfo();
        }

        public string LocalizeBaml(Stream baml, string bamlKey, string asmName, string xmlFileName, out MemoryStream newBaml)
        {
            BamlManager manager = new BamlManager(baml, bamlKey, asmName);
            newBaml = manager.LocalizeFromFile(xmlFileName);
            return manager.GetInfo();
        }
    }
}
