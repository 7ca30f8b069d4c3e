/*
 *  Инструмент для работы с ресурсами и их сборками для .Net
*/
using System;
using System.Collections;
using System.IO;
using System.Resources;
using System.Windows.Forms;
using System.Reflection;
using System.Reflection.Emit;
using System.Globalization;
using System.Runtime.InteropServices;

namespace DrateVo
{

    #region Interface

    /// <summary>
    /// Выходной интерфейс
    /// </summary>
    [GuidAttribute("62B4E561-D3C6-369C-9AC4-6D22A2A634F5")]
    public interface IDrateVo
    {
        /// <summary>
        /// Returns "v3.0" when any manifest resource name ends in ".g.resources", otherwise the
        /// runtime version string stored in the assembly image; an empty string means loading
        /// failed and details are in the output buffer.
        /// </summary>
        string GetNETVersion(string fileName);

        /// <summary>
        /// Detail mode controls whether most catch blocks append the full exception text or only a
        /// short message.
        /// </summary>
        bool GetDetailErrorMode();
        void SetDetailErrorMode(bool FullOut);
        
        /// <summary>
        /// Drains the shared message buffer: each operation below appends to it, and reading it
        /// resets it.
        /// </summary>
        string GetOutputInfo();
        /// <summary>
        /// A null outputDir means the assembly's own folder; a non-null one must end with a
        /// directory separator.
        /// </summary>
        bool ExtractFromAssembly(string AssemblyFileName, string outputDir);
        bool ExtractFromResources(string ResourcesFileName, string outputDir);
        bool CompileResXFile(string ResxFileName);
        /// <summary>
        /// Files are separated by '/', and InputResxDir is prepended to each name as plain text.
        /// </summary>
        bool CompileSatelliteAssembly(string FullOutFileName, string InputResxDir, string DelimitedResxFilesString, string Culture, bool Private, string PublicKey, string AsmVersion);
    }

    #endregion

    #region Class

    /// <summary>
    /// Класс инструментария
    /// </summary>
    [GuidAttribute("52906DDB-282F-3CC9-BA5D-579EF5A371B4")]
    public class DrateVo : IDrateVo
    {
        /// <summary>
        /// Public as well as exposed through the getter and setter, so both routes change the same
        /// flag.
        /// </summary>
        public bool FDetailErrorMode = true;
        /// <summary>
        /// Accumulates messages across calls until GetOutputInfo reads it; before the first append
        /// it is null, and after a read it is an empty string.
        /// </summary>
        private String error = null;
        String endl = Environment.NewLine;

        public DrateVo()
        {
        }

        public bool GetDetailErrorMode()
        {
            return FDetailErrorMode;
        }

        public void SetDetailErrorMode(bool FullOut)
        {
            FDetailErrorMode = FullOut;
        }

        public String GetOutputInfo()
        {
            // String concatenation treats the initial null as empty, so later appends work either
            // way.
            String res = error;
            error = "";
            return res;
        }

        public String GetNETVersion(String fileName)
        {
            try
            {
                // LoadFile loads the assembly into the current domain, so the file must be a valid
                // managed assembly or the catch below runs.
                Assembly asm = System.Reflection.Assembly.LoadFile(fileName);
                foreach (string resourceName in asm.GetManifestResourceNames())
                {
                    // A single matching name is enough to end the scan; the image runtime version
                    // is not consulted then.
                    if (System.Text.RegularExpressions.Regex.Match(resourceName, "\\.g\\.resources$").Success)
                        return "v3.0";
                }
                return asm.ImageRuntimeVersion;
            }
            catch (Exception ex)
            {
                // This catch appends the full exception text whatever the detail mode is.
                error += endl + ex.ToString() + endl;
                return "";
            }
        }

        /// <summary>
        /// извлечь ресурсы из файла ресурсов
        /// </summary>
        /// <param name="ResourcesFileName">файл ресурсов</param>
        /// <param name="outputDir">каталог вывода</param>
        public bool ExtractFromResources(string ResourcesFileName, string outputDir)
        {
            try
            {
                FileStream res = new FileStream(ResourcesFileName, FileMode.Open);
                // The output path is built by plain concatenation, e.g. outputDir "C:\out\" with
                // "Strings.resources" gives "C:\out\Strings.resx", so outputDir needs a trailing
                // separator.
                if (DecompileBinaryResource(res, outputDir + Path.GetFileNameWithoutExtension(ResourcesFileName) + ".resx"))
                {
                    res.Close();
                    return true;
                }
                error += "Error! Can`t extract resources from \"" + ResourcesFileName + "\" " + endl;
                res.Close();
            }
            catch (Exception ex)
            {
                error += "Error! Can`t read file \"" + ResourcesFileName + "\" " + (FDetailErrorMode ? ex.ToString() : "") + endl;
            }
            return false;
        }

        /// <summary>
        /// декомпиляция ресурса
        /// </summary>
        /// <param name="Resource">разбираемый ресурс</param>
        /// <param name="OutResxName">результирующий файл</param>
        private bool DecompileBinaryResource(Stream Resource, string OutResxName)
        {
            // Rewinds because ExtractFromAssembly has already read four bytes from the same stream
            // to check the header, so the stream must support seeking.
            Resource.Seek(0, SeekOrigin.Begin);
            try
            {
                ResourceReader resReader = new ResourceReader(Resource);
                IDictionaryEnumerator resEnum = resReader.GetEnumerator();
                ResXResourceWriter resWriter = new ResXResourceWriter(OutResxName);

                while (resEnum.MoveNext())
                {
                    try
                    {
                        // Each entry is copied on its own, so one value that cannot be written is
                        // logged and skipped without losing the others.
                        resWriter.AddResource(resEnum.Key.ToString(), resEnum.Value);
                    }
                    catch (Exception ex)
                    {
                        error += "Skip resource \"" + resEnum.Key.ToString() + "\" " + (FDetailErrorMode ? ex.ToString() : "") + endl;
                    }
                }
                // Nothing is written to the .resx file until Generate runs, so an exception before
                // this line leaves no usable output and returns false.
                resWriter.Generate();
                resWriter.Close();
            }
            catch (Exception ex)
            {
                error = error + (FDetailErrorMode ? ex.ToString() + endl : "");
                return false;
            }
            return true;
        }

        /// <summary>
        /// извлечь ресурсы из сборки
        /// </summary>
        /// <param name="AssemblyFileName">исходная сборка</param>
        /// <param name="outputDir">каталог вывода</param>
        public bool ExtractFromAssembly(string AssemblyFileName, string outputDir)
        {
            try
            {
                Assembly inpAsm = Assembly.LoadFile(AssemblyFileName);
                // With a null directory the path gets a trailing separator, matching the
                // concatenation used for the output names below.
                if (outputDir == null) outputDir = Path.GetDirectoryName(AssemblyFileName) + Path.DirectorySeparatorChar;
                if (!Directory.Exists(outputDir)) Directory.CreateDirectory(outputDir);
                foreach (string resourceName in inpAsm.GetManifestResourceNames())
                {
                    Stream resource = inpAsm.GetManifestResourceStream(resourceName);
                    BinaryReader binReader = new BinaryReader(resource);
                    // A resource shorter than four bytes gets 0, so it can never match the header
                    // value and is left alone; ReadUInt32 reads little-endian.
                    long magic = resource.Length < 4 ? 0 : binReader.ReadUInt32();

                    // Only resources whose first four bytes match this value are converted, e.g.
                    // "App.Strings.resources" becomes "App.Strings.resx"; any other embedded
                    // resource is skipped without a message.
                    if (magic == 0xbeefcace &&
                        !DecompileBinaryResource(resource, outputDir + Path.ChangeExtension(resourceName, ".resx")))
                        error = error + "Skip assembly resource \"" + resourceName + "\"";
                }
                // Reports success even when some resources were skipped; false comes only from an
                // exception such as a failed load.
                error = error + endl + "Extract resource from assembly is done";
                return true;
            }
            catch (Exception ex)
            {
                error = error + ex.ToString() + endl;
                return false;
            }
        }

        /// <summary>
        /// Компиляция ресурсной сборки
        /// </summary>
        /// <param name="FullOutFileName">исходящий ресурсный файл сборки</param>
        /// <param name="InputResxDir">каталог исходящего ресурса файла (общий формат слэша)</param>
        /// <param name="DelimitedResxFilesString">разделенный слэшами список файлов</param>
        /// <param name="Culture">группа культуры (ru)</param>
        /// <param name="Private">приватность</param>
        /// <param name="PublicKey">ключ (PublicKey)</param>
        public bool CompileSatelliteAssembly(string FullOutFileName, string InputResxDir, string DelimitedResxFilesString, string Culture, bool Private, string PublicKey, string AsmVersion)
        {
            try
            {
                // Creates the output folder up front, because DefineDynamicAssembly below saves
                // into it.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FullOutFileName)));

                //Имея список входных файлов, переходим к получению списка каждого файла, имен входных файлов
                //для последующего создания каждого файла
                string[] DelimitedResxFiles = DelimitedResxFilesString.Split('/');

                //определяем имя сборки
                AssemblyName asmName = new AssemblyName();
                // The assembly takes the output file's base name, e.g. "MyApp.resources.dll" gives
                // "MyApp.resources".
                asmName.Name = Path.GetFileNameWithoutExtension(FullOutFileName);
                // An unknown culture name or a malformed version string throws, which ends the
                // build with false through the outer catch.
                asmName.CultureInfo = new CultureInfo(Culture);
                asmName.Version = new Version(AsmVersion);
                //определяем цифровую подпись по ключу из файла *.snk
                if (PublicKey != null)
                {
                    // A missing key file is only logged, and the assembly is then built without a
                    // key pair.
                    FileInfo keyFile = new FileInfo(PublicKey);
                    if (keyFile.Exists)
                    {
                        FileStream fs = File.Open(PublicKey, FileMode.Open, FileAccess.Read, FileShare.Read);
                        asmName.Flags = AssemblyNameFlags.PublicKey;
                        asmName.KeyPair = new StrongNameKeyPair(fs);
                        fs.Close();
                    }
                    else error += endl + "Key file \"" + PublicKey + "\" not found";
                }

                //определяем динамическую сборку для выполнения и сохранения в каталоге выходного файла
                AssemblyBuilder asmBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(asmName, AssemblyBuilderAccess.RunAndSave, Path.GetDirectoryName(FullOutFileName));

                //определяем модуль, в который будут помещены ресурсы
                ModuleBuilder modBuilder =
                    asmBuilder.DefineDynamicModule(Path.GetFileName(FullOutFileName),
                    Path.GetFileName(FullOutFileName));

                try
                {
                    // Remembers the starting current directory so that each file name resolves
                    // from it and it can be restored afterwards.
                    string TempDirName = Directory.GetCurrentDirectory();
                    foreach (String inFileName in DelimitedResxFiles)
                    {
                        // Skips empty entries such as the one left by a trailing '/', e.g.
                        // "a.resx/b.resx/" yields "a.resx", "b.resx" and "".
                        if (inFileName == "") continue;
                        try
                        {
                            //каждый файл ищем от исходного текущего каталога
                            Directory.SetCurrentDirectory(TempDirName);
                            // Resolved against the remembered directory; for example, InputResxDir
                            // "res\" with "Sub\Form1.ru.resx" becomes
                            // "<start>\res\Sub\Form1.ru.resx".
                            string resxPath = Path.GetFullPath(InputResxDir + inFileName);
                            //если имя содержит каталог, делаем каталог файла текущим
                            if (Path.GetDirectoryName(inFileName) != "") Directory.SetCurrentDirectory(Path.GetDirectoryName(resxPath));

                            //в asmbuilder определяем входной ресурсный файл
                            ResXResourceReader resXReader =
                                new ResXResourceReader(resxPath);
                            IDictionaryEnumerator resEnum = resXReader.GetEnumerator();
                            // The embedded resource is named after the file alone, e.g.
                            // "Sub\Form1.ru.resx" gives "Form1.ru.resources".
                            string OutResFile = Path.GetFileNameWithoutExtension(inFileName) + ".resources";

                            //определяем выходной файл ресурсов
                            IResourceWriter resWriter = modBuilder.DefineResource(
                                OutResFile, "", (Private ? ResourceAttributes.Private : ResourceAttributes.Public));
                            while (resEnum.MoveNext())
                            {
                                try
                                {
                                    resWriter.AddResource(resEnum.Key.ToString(), resEnum.Value);
                                }
                                catch (Exception ex)
                                {
                                    // A bad item is logged and the loop moves on, so the file
                                    // still contributes its other entries.
                                    error += "Error! Skip resource item\"" + resEnum.Key.ToString() + "\" " + (FDetailErrorMode ? ex.ToString() : "") + endl;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A file that cannot be read or defined is logged and skipped, and the
                            // remaining files are still processed.
                            error += "Error! Skip resource file\"" + inFileName + "\" " + (FDetailErrorMode ? ex.ToString() : "") + endl;
                        }
                    }
                    // Puts the process back in its starting directory before saving, since the
                    // loop may have left it in a resource file's folder.
                    Directory.SetCurrentDirectory(TempDirName);
                    // Save takes only the file name; the directory was fixed when the dynamic
                    // assembly was defined.
                    asmBuilder.Save(Path.GetFileName(FullOutFileName));
                    error = error + endl + "Build satellite assembly done";
                }
                catch (Exception ex)
                {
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
        /// Компиляция RESX файла в RESOURCES
        /// </summary>
        /// <param name="ResxFileName">(полное имя) rexs-файла</param>
        public bool CompileResXFile(string ResxFileName)
        {
            try
            {
                // Enumeration starts here, so a missing or malformed .resx file throws before any
                // output file is created.
                ResXResourceReader resXReader = new ResXResourceReader(ResxFileName);
                IDictionaryEnumerator resEnum = resXReader.GetEnumerator();
                // The output sits beside the input with its extension changed, e.g.
                // "C:\r\Form1.ru.resx" becomes "C:\r\Form1.ru.resources".
                ResourceWriter resWriter = new ResourceWriter(Path.ChangeExtension(ResxFileName, ".resources"));
                while (resEnum.MoveNext())
                {
                    try
                    {
                        resWriter.AddResource(resEnum.Key.ToString(), resEnum.Value);
                    }
                    catch (Exception ex)
                    {
                        error += endl + "Error! Skip resource item \"" + resEnum.Key.ToString() + "\"" + (FDetailErrorMode ? ex.ToString() : "") + endl;
                    }
                }
                // The binary file is written by Generate; items skipped above are simply absent
                // from it.
                resWriter.Generate();
                resWriter.Close();
                error += endl + "Convert resx to binary resource is done";
                return true;
            }
            catch (Exception ex)
            {
                error += ex.ToString() + endl;
                return false;
            }
        }
    }
    #endregion
}
