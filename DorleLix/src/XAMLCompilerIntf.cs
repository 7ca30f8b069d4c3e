using System.IO;

namespace DorleLix
{
    /// <summary>
    /// The WPF part of the resource work. It is handed to SelleRel so that SelleRel touches no WPF
    /// type and every other job runs without WPF. Each member returns its messages.
    /// </summary>
    public interface XAMLCompilerIntf
    {
        /// <summary>
        /// Writes the localizable text of one BAML entry to an XML file.
        /// </summary>
        string ExtractBaml(Stream baml, string bamlKey, string asmName, string xmlFileName);

        /// <summary>
        /// Rebuilds a BAML entry from the parent assembly's BAML and a translated XML file.
        /// </summary>
        string LocalizeBaml(Stream baml, string bamlKey, string asmName, string xmlFileName, out MemoryStream newBaml);
    }
}
