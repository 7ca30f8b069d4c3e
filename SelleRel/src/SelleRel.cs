using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Resources;
using System.Reflection;
using System.Reflection.Emit;
using System.Globalization;
using System.Collections;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using DorleLix;


namespace SelleRel
{
    [Guid("4CEF4F1B-AE9B-3C12-BB26-915C3570421E")]
    public class SelleRel : ISelleRel
    {
        /// <summary>
        /// Log shared by every method; text is only appended until GetOutputInfo hands it out and
        /// clears it. It starts as null, so a read before any message returns null.
        /// </summary>
        private string error;
        /// <summary>
        /// When true, many skip and failure messages carry the full exception text; some catch
        /// blocks log it regardless of this flag.
        /// </summary>
        private bool FDetailErrorMode = true;
        private string endl = Environment.NewLine;
        /// <summary>
        /// Left null by the parameterless constructor, in which case .baml entries are kept in the
        /// .resx like any other entry.
        /// </summary>
        private XAMLCompilerIntf xamlCompiler;




        public SelleRel()
        {
        }

        public SelleRel(XAMLCompilerIntf xamlCompiler)
        {
            this.xamlCompiler = xamlCompiler;
        }

        /// <summary>
        /// The name of the XML file that holds the text of a BAML entry: BamlManager's root
        /// element name, so "App.g" and "views/main.baml" give "App.views.main.baml.xml".
        /// </summary>
        private static string BamlXmlName(string resourcesName, string bamlKey)
        {
            // CompileSatelliteAssembly calls this with the same "<parent>.g" form, so the name of
            // an extracted XML file leads back to its BAML key.
            return Path.GetFileNameWithoutExtension(resourcesName) + "." + bamlKey.Replace('/', '.') + ".xml";
        }

        public bool GetDetailErrorMode()
        {
            return FDetailErrorMode;
        }

        private static bool IsInsideDirectory(string baseDir, string path)
        {
            // A null or empty base means the current directory.
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // The trailing separator stops a sibling with a longer name from matching: with base
            // "C:\out", "C:\outer\a.xaml" is rejected because "C:\out\" is not its prefix.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            // Both paths are fully resolved, so ".." segments in a resource name collapse before
            // the case-insensitive prefix test.
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        public void SetDetailErrorMode(bool FullOut)
        {
            this.FDetailErrorMode = FullOut;
        }

        public string GetOutputInfo()
        {
            // Returns the log and resets it, so each message is handed out once.
            string output = error;
            error = "";
            return output;
        }

        public string GetNETVersion(string fileName)
        {
            try
            {
                // A reflection-only load reads metadata and manifest resources without running the
                // assembly's code.
                Assembly assembly = Assembly.ReflectionOnlyLoadFrom(fileName);

                foreach (string name in assembly.GetManifestResourceNames())
                {
                    // Any resource name ending in ".g.resources", the form this class writes for
                    // XAML content, makes the method report "v3.0" instead of the image runtime
                    // version.
                    if (Regex.Match(name, "\\.g\\.resources$").Success)
                    {
                        return "v3.0";
                    }
                }
                return assembly.ImageRuntimeVersion;
            }
            catch (Exception ex)
            {
                error += endl + ex.ToString() + endl;
                // Failure yields an empty string, and the exception text is logged whatever the
                // detail mode.
                return "";
            }
        }



        /// <summary>
        /// Извлечение из файла ресурсов (.resources) содержимаго в файл (.resx)
        /// </summary>
        /// <param name="ResourcesFileName">Имя файла ресурсов (.resources)</param>
        /// <param name="outputDir">Каталог для сохранения</param>
        /// <returns>Используется для последующей интеграции в сборку ресурсов</returns>	
        public bool ExtractFromResources(string ResourcesFileName, string outputDir)
        {
            try
            {
                // outputDir is joined by plain concatenation, so it must end with a separator:
                // "out\" + "Strings" + ".resx".
                FileStream fileIn = new FileStream(ResourcesFileName, FileMode.Open);

                if (DecompileBinaryResource(fileIn,
                    outputDir + Path.GetFileNameWithoutExtension(ResourcesFileName) + ".resx"))
                {
                    fileIn.Close();
                    return true;
                }
                else
                {
                    error = error + "Error! Can`t extract resources from \"" + ResourcesFileName + "\" " + endl;
                    fileIn.Close();
                }
            }
            catch (Exception ex)
            {
                error = error + "Error! Can`t read file \"" + ResourcesFileName + "\" " +
                     (FDetailErrorMode == true ? ex.ToString() : "") + endl;
            }
            return false;
        }

        /// <summary>
        ///  Извлечение ресурсов в бинарном виде из потока Resource в файл ResX (внутренний метод)
        /// </summary>
        /// <param name="Resource">Поток с ресурсами</param>
        /// <param name="OutResxName">Имя Ресурсного файла (.resx)</param>
        /// <returns></returns>
        private bool DecompileBinaryResource(Stream Resource, string OutResxName)
        {
            // The rewind is needed because ExtractFromAssembly has already read the first four
            // bytes of the same stream to test its header, and ResourceReader must start at the
            // beginning.
            Resource.Seek(0, SeekOrigin.Begin);
            try
            {
                ResourceReader resourceReader = new ResourceReader(Resource);
                System.Collections.IDictionaryEnumerator idict = resourceReader.GetEnumerator();

                ResXResourceWriter myResXResourceWriter = new ResXResourceWriter(OutResxName);

                while (idict.MoveNext())
                {
                    try
                    {
                        // Each entry takes one of three routes, chosen by key suffix, ignoring
                        // case.
                        if (Regex.Match(idict.Key.ToString(), ".xaml$", RegexOptions.IgnoreCase).Success)
                        {
                            string xamlDir = Path.GetDirectoryName(OutResxName);
                            // The key is used as a relative path, so "page1.xaml" lands beside the
                            // .resx file.
                            string xamlPath = Path.Combine(xamlDir, idict.Key.ToString());

                            // A key that resolves outside throws; the catch below turns that into
                            // a skip of this entry only.
                            if (!IsInsideDirectory(xamlDir, xamlPath))
                            {
                                throw new IOException("Resource name \"" + idict.Key.ToString() +
                                    "\" points outside the output directory");
                            }

                            FileStream xamlFile = new FileStream(xamlPath, FileMode.Create);

                            // The whole value is read in one call into a buffer sized from the
                            // stream's Length; a value that is not a Stream fails the cast and the
                            // entry is skipped.
                            byte[] byteBuffer = new byte[((Stream)idict.Value).Length];

                            ((Stream)idict.Value).Read(byteBuffer, 0, byteBuffer.Length);
                            xamlFile.Write(byteBuffer, 0, byteBuffer.Length);

                            xamlFile.Close();
                        }
                        else if (xamlCompiler != null && Regex.Match(idict.Key.ToString(), ".baml$", RegexOptions.IgnoreCase).Success)
                        {
                            // For an output of "App.g.resx" this gives "App.g".
                            string resourcesName = Path.GetFileNameWithoutExtension(OutResxName);
                            // ExtractBaml's returned text is appended to the log, and its XML
                            // output goes beside the .resx under the BamlXmlName file name.
                            error += xamlCompiler.ExtractBaml((Stream)idict.Value, idict.Key.ToString(), resourcesName,
                                Path.Combine(Path.GetDirectoryName(OutResxName), BamlXmlName(resourcesName, idict.Key.ToString())));
                        }
                        else
                        {
                            // Every other entry, including .baml when no compiler was given, keeps
                            // its original key and value in the .resx.
                            myResXResourceWriter.AddResource(idict.Key.ToString(), idict.Value);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A per-entry failure is logged and the loop moves on to the next entry.
                        error = error + "Skip resource \"" + idict.Key.ToString() + "\" " +
                            (FDetailErrorMode == true ? ex.ToString() : "") + endl;
                    }
                }
                // Generate writes the collected entries; an exception here or in creating the
                // reader or writer returns false.
                myResXResourceWriter.Generate();
                myResXResourceWriter.Close();
            }

            catch (Exception ex)
            {
                // When detail mode is off nothing is logged here; both callers add their own skip
                // message on a false result.
                error += FDetailErrorMode == true ? ex.ToString() + endl : "";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Извлечение ресурсов в бинарном виде из сборки в файлы Resx
        /// </summary>
        /// <param name="AssemblyFileName">Имя сборки из которой производим извлечение </param>
        /// <param name="outputDir">Каталог для сохранения</param>
        /// <returns></returns>
        public bool ExtractFromAssembly(string AssemblyFileName, string outputDir)
        {
            try
            {

                Assembly assembly = Assembly.ReflectionOnlyLoadFrom(AssemblyFileName);

                // An empty outputDir means the assembly's own folder; paths here use Path.Combine,
                // so no trailing separator is needed, unlike ExtractFromResources.
                if (outputDir == "")
                {
                    outputDir = Path.GetDirectoryName(AssemblyFileName);
                }

                if (!Directory.Exists(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }

                foreach (string resName in assembly.GetManifestResourceNames())
                {
                    Stream resStream = assembly.GetManifestResourceStream(resName);
                    BinaryReader reader = new BinaryReader(resStream);

                    // A stream shorter than four bytes gets 0, which never matches, so it is
                    // ignored like any embedded file with a different first word.
                    UInt32 ResourceVersion = resStream.Length < 4 ? 0 : reader.ReadUInt32();

                    if (ResourceVersion == 0xBEEFCACE)
                    {
                        // Only the extension changes, e.g. "App.Strings.resources" becomes
                        // "App.Strings.resx".
                        string resxPath = Path.Combine(outputDir, Path.ChangeExtension(resName, ".resx"));

                        if (!IsInsideDirectory(outputDir, resxPath) ||
                            !(DecompileBinaryResource(resStream, resxPath)))
                        {
                            error = error + "Skip assembly resource \"" + resName + "\"";
                        }
                    }
                }
                // The result is true even if some resources were skipped; only a load or directory
                // failure returns false.
                error = error + endl + "Extract resource from assembly is done";
                return (true);

            }

            catch (Exception ex)
            {
                error = error + ex.ToString() + endl;
                return false;
            }
        }



        public bool CompileSatelliteAssembly(string FullOutFileName, string InputResxDir, string DelimitedResxFilesString, string Culture,
            bool Private, string PublicKey, String AsmVersion)
        {
            // Without a parent assembly, an .xml input finds no BAML entry and is skipped with an
            // error; the inputs are kept afterwards.
            return CompileSatelliteAssembly(FullOutFileName, InputResxDir, DelimitedResxFilesString, Culture,
                Private, PublicKey, AsmVersion, null, false);
        }

        public bool CompileSatelliteAssembly(string FullOutFileName, string InputResxDir, string DelimitedResxFilesString, string Culture,
            bool Private, string PublicKey, String AsmVersion, string ParentAssemblyFileName, bool CleanAfter)
        {
            try
            {
                // "a.resx/b.xaml/" splits into three parts, the last one empty and ignored below.
                string[] ArryResxFiles = DelimitedResxFilesString.Split('/');

                AssemblyName assemblyName = new AssemblyName();
                assemblyName.Name = Path.GetFileNameWithoutExtension(FullOutFileName);
                // Culture must be a valid culture name and AsmVersion a parseable version;
                // otherwise the outer catch returns false before anything is built.
                assemblyName.CultureInfo = new CultureInfo(Culture);
                assemblyName.Version = new Version(AsmVersion);

                if (!string.IsNullOrEmpty(PublicKey))
                {
                    FileInfo fiKey = new FileInfo(PublicKey);

                    // A missing key file is only logged; the assembly is then built without a key
                    // pair, and the result can still be true.
                    if (fiKey.Exists)
                    {
                        FileStream f = File.Open(PublicKey, FileMode.Open, FileAccess.Read, FileShare.Read);
                        assemblyName.Flags = AssemblyNameFlags.PublicKey;
                        assemblyName.KeyPair = new StrongNameKeyPair(f);
                        f.Close();
                    }
                    else
                    {
                        error = error + endl + "Key file \"" + PublicKey + "\" not found";
                    }
                }

                // The assembly is saved into FullOutFileName's folder, and the module's file name
                // equals the assembly file name, so Save writes a single file.
                AssemblyBuilder assemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(
                    assemblyName, AssemblyBuilderAccess.RunAndSave,
                    Path.GetDirectoryName(FullOutFileName));

                ModuleBuilder moduleBuilder = assemblyBuilder.DefineDynamicModule(
                    Path.GetFileName(FullOutFileName), Path.GetFileName(FullOutFileName));

                try
                {
                    // Captured so that every input resolves from the same start and the caller's
                    // directory can be restored afterwards.
                    string CurPath = Directory.GetCurrentDirectory();

                    // Created on the first .xaml or .xml input and shared by all later ones.
                    IResourceWriter xamlRW = null;
                    String resourceFileName;
                    ArrayList inputFiles = new ArrayList();

                    foreach (string ResxName in ArryResxFiles)
                    {
                        if (ResxName != "")
                        {
                            try
                            {
                                // Each file is found from the starting directory, then its own
                                // directory becomes the current one.
                                Directory.SetCurrentDirectory(CurPath);
                                // InputResxDir is prefixed by plain concatenation, so it needs a
                                // trailing separator.
                                string resxPath = Path.GetFullPath(InputResxDir + ResxName);
                                if (!string.IsNullOrEmpty(Path.GetDirectoryName(ResxName)))
                                {
                                    Directory.SetCurrentDirectory(
                                        Path.GetDirectoryName(resxPath));
                                }
                                // The path is recorded before parsing, so CleanAfter also deletes
                                // files that failed to compile.
                                inputFiles.Add(resxPath);

                                if (string.Compare(Path.GetExtension(ResxName), ".resx", true) == 0)
                                {
                                    ResXResourceReader resXResourceReader =
                                                       new ResXResourceReader(resxPath);

                                    IDictionaryEnumerator idict = resXResourceReader.GetEnumerator();
                                    // Two extensions are stripped, so with Culture "ru" both
                                    // "Strings.ru.resx" and "Strings.resx" give
                                    // "Strings.ru.resources".
                                    resourceFileName =
                                           Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(ResxName))
                                           + "." + Culture + ".resources";

                                    // Each .resx becomes its own resource in the module, with
                                    // visibility set by Private.
                                    IResourceWriter myResourceWriter = moduleBuilder.DefineResource(resourceFileName, "",
                                          Private == true ? ResourceAttributes.Private : ResourceAttributes.Public);

                                    while (idict.MoveNext())
                                    {

                                        try
                                        {
                                            myResourceWriter.AddResource(idict.Key.ToString(), idict.Value);
                                        }

                                        catch (Exception ex)
                                        {
                                            // A bad item is skipped and the rest of the file is
                                            // still written.
                                            error = error + "Error! Skip resource item" +
                                                  "\"" + idict.Key.ToString() + "\" " +
                                                  (FDetailErrorMode == true ? ex.ToString() : "") + endl;
                                        }
                                    }
                                }
                                else if (string.Compare(Path.GetExtension(ResxName), ".xaml", true) == 0 ||
                                         string.Compare(Path.GetExtension(ResxName), ".xml", true) == 0)
                                {
                                    string bamlKey = null;
                                    MemoryStream newBaml = null;
                                    if (string.Compare(Path.GetExtension(ResxName), ".xml", true) == 0)
                                    {
                                        // The BAML is rebuilt from the parent's entry of the same name.
                                        string parentName = Path.GetFileNameWithoutExtension(ParentAssemblyFileName) + ".g";
                                        // The parent path is taken from the starting directory,
                                        // because the current directory may have moved; its
                                        // "<name>.g.resources" stream holds the original BAML.
                                        Stream parentResources = string.IsNullOrEmpty(ParentAssemblyFileName) ? null :
                                            Assembly.ReflectionOnlyLoadFrom(Path.Combine(CurPath, ParentAssemblyFileName)).GetManifestResourceStream(parentName + ".resources");
                                        IDictionaryEnumerator bamlDict = parentResources == null ? null :
                                            new ResourceReader(parentResources).GetEnumerator();
                                        // The loop stops at the first match, so bamlDict.Value
                                        // still belongs to the matched entry when it is passed on
                                        // below.
                                        while (bamlKey == null && bamlDict != null && bamlDict.MoveNext())
                                        {
                                            if (string.Compare(BamlXmlName(parentName, bamlDict.Key.ToString()), Path.GetFileName(ResxName), true) == 0)
                                                bamlKey = bamlDict.Key.ToString();
                                        }
                                        if (bamlKey == null)
                                            throw new FileNotFoundException("No BAML entry of the parent assembly matches it");

                                        // LocalizeBaml takes the original BAML and the XML file
                                        // path, outputs the new BAML and returns text for the log.
                                        error += xamlCompiler.LocalizeBaml((Stream)bamlDict.Value, bamlKey, parentName,
                                            resxPath, out newBaml);
                                    }

                                    if (xamlRW == null)
                                    {
                                        // With "out\App.resources.dll" and Culture "ru", stripping
                                        // twice gives "App" and the name "App.g.ru.resources".
                                        resourceFileName =
                                        Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(FullOutFileName))
                                        + ".g." + Culture + ".resources";

                                        xamlRW = moduleBuilder.DefineResource(resourceFileName, "",
                                             Private == true ? ResourceAttributes.Private : ResourceAttributes.Public);
                                    }

                                    if (newBaml != null)
                                    {
                                        // The rebuilt BAML keeps the parent's original key, e.g.
                                        // "views/main.baml", not the XML file name.
                                        xamlRW.AddResource(bamlKey, newBaml);
                                    }
                                    else
                                    {
                                        // .xaml files, and .xml files for which no BAML came back,
                                        // are stored as raw bytes under their bare file name.
                                        MemoryStream readMS =
                                            new MemoryStream(File.ReadAllBytes(resxPath));

                                        xamlRW.AddResource(Path.GetFileName(ResxName), readMS);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // The whole input file is skipped and the remaining files are
                                // still processed.
                                error = error + "Error! Skip resource file" +
                                     "\"" + ResxName + "\" " +
                                     (FDetailErrorMode == true ? ex.ToString() : "") + endl;
                            }
                        }
                    }

                    // Resetting back to the previous current directory
                    Directory.SetCurrentDirectory(CurPath);

                    // The relative name is saved into the folder given to DefineDynamicAssembly.
                    assemblyBuilder.Save(Path.GetFileName(FullOutFileName));
                    error = error + endl + "Build satellite assembly done";

                    // Deletion runs only after a successful save; any build or save exception
                    // returns false first and keeps the inputs.
                    if (CleanAfter)
                    {
                        foreach (string inputFile in inputFiles)
                            File.Delete(inputFile);
                    }
                }
                catch (Exception ex)
                {
                    // Failures while building or saving the assembly are logged here.
                    error = error + endl + ex.ToString();
                    return false;
                }
            }
            catch (Exception ex)
            {
                error = error + ex.ToString() + endl;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Компиляция Resx файла в бинарный (резервный метод резервирования ресурсов в сборке)
        /// </summary>
        /// <param name="ResxFileName"></param>
        /// <returns></returns>
        public bool CompileResXFile(String ResxFileName)
        {
            try
            {
                // The output keeps the folder and swaps the extension, e.g. "Strings.ru.resx"
                // becomes "Strings.ru.resources".
                ResXResourceReader reader = new ResXResourceReader(ResxFileName);

                IDictionaryEnumerator idict = reader.GetEnumerator();
                ResourceWriter resWriter = new ResourceWriter(Path.ChangeExtension(ResxFileName, ".resources"));

                while (idict.MoveNext())
                {
                    try
                    {
                        resWriter.AddResource(idict.Key.ToString(), idict.Value);
                    }
                    catch (Exception ex)
                    {
                        error = error + endl +
                            "Error! Skip resource item \"" +
                            idict.Key.ToString() + "\"" +
                            (FDetailErrorMode == true ? ex.ToString() : "") + endl;
                    }
                }

                // Items that failed are left out, and the method still reports success once the
                // file is written.
                resWriter.Generate();
                resWriter.Close();
                error = error + endl + "Convert resx to binary resource is done";
                return true;
            }
            catch (Exception ex)
            {
                error = error + ex.ToString() + endl;
                return false;
            }
        }
    }
}
