/*
 * Command-line entry point. CommandLine turns arguments written as "name:value" or as bare flags
 * into fields. Run then registers an assembly resolver, creates any missing working and output
 * directories, and dispatches on the chosen action to SelleRel, printing the output it collected.
 * Options match case-insensitively, and an unknown option throws.
 */
using System;
using System.IO;
using System.Reflection;

namespace DorleLix
{
    class Main
    {
        sealed class CommandLine
        {
            /// <summary>
            /// An entry's position in this array is its case number in Parse, so inserting or
            /// reordering entries requires renumbering the switch. Entries that end in ':' take a
            /// value; the rest are flags.
            /// </summary>
            private string[] allcommands = new string[] { 
                "asm:", "dir:", "cul:", "list:", "key:",
                "priv", "e", "c", "q", "v:", "f:", "parent:", "clean",
                "pv", "cr", "er"
            };
            
            internal string AssemblyFileName = "";
            internal string WorkingDir = "";
            internal string Culture = "";
            internal string DelimitedFilesList = "";
            internal string PublicKeyFile = "";
            internal string ParentAssemblyFileName = "";
            internal bool PrivateResources = false;
            internal ALNOTIXAction Action = ALNOTIXAction.None;
            internal bool DetailOut = false;
            internal string AsmVersion = "";
            internal bool CleanAfter = false;

            /// <summary>
            /// Returns -1 when nothing matches, which Parse's default case turns into an exception.
            /// </summary>
            private int GetOptionIndex(string opt)
            {
                for (int i = 0; i < allcommands.Length; i++)
                {
                    if (string.Compare(opt, allcommands[i], true) == 0)
                    {
                        return i;
                    }
                }
                return -1;
            }

            /// <summary>
            /// Removes one pair of surrounding double quotes, for example "\"C:\\a b\"" becomes
            /// "C:\\a b".
            /// </summary>
            private string DequotStr(string Str)
            {
                if (Str.EndsWith("\"") && Str.StartsWith("\""))
                    return Str.Substring(1, Str.Length - 2);
                return Str;
            }
            private void Parse(string[] args)
            {
                foreach (string comand_all in args)
                {
                    string str_beginning = "";
                    int cutindex;
                    // The split is at the first colon and keeps the colon in the prefix:
                    // "asm:C:\\a.dll" gives prefix "asm:" and value "C:\\a.dll". An argument
                    // without a colon is looked up whole, so "e" works as a flag while "asm" alone
                    // is rejected as unknown.
                    cutindex = comand_all.IndexOf(':');
                    if (cutindex >= 0)
                        str_beginning = comand_all.Substring(0, ++cutindex);
                    else
                        str_beginning = comand_all;

                    switch (GetOptionIndex(str_beginning))
                    {
                        case 0:
                            // cutindex already points just past the colon, so this takes the rest
                            // of the argument.
                            AssemblyFileName = comand_all.Substring(cutindex, comand_all.Length - cutindex);
                            break;
                        case 1:
                            WorkingDir = comand_all.Substring(cutindex, comand_all.Length - cutindex);
                            break;
                        case 2:
                            Culture = comand_all.Substring(cutindex, comand_all.Length - cutindex);
                            break;
                        case 3:
                            DelimitedFilesList = comand_all.Substring(cutindex, comand_all.Length - cutindex);
                            break;
                        case 4:
                            PublicKeyFile = comand_all.Substring(cutindex, comand_all.Length - cutindex);
                            break;
                        case 5:
                            PrivateResources = true;
                            break;
                        case 6:
                            // Each action flag overwrites Action, so the last one given wins.
                            Action = ALNOTIXAction.Extract;
                            break;
                        case 7:
                            Action = ALNOTIXAction.Compile;
                            break;
                        case 8:
                            DetailOut = true;
                            break;
                        case 9:
                            AsmVersion = comand_all.Substring(cutindex, comand_all.Length - cutindex);
                            break;
                        case 10:
                            // Reads a file with one argument per line and parses those lines
                            // recursively. The return ignores any arguments after f:, and it also
                            // skips this level's dequoting, which the recursive call has already
                            // done.
                            Parse(File.ReadAllLines(DequotStr(comand_all.Substring(cutindex, comand_all.Length - cutindex))));
                            return;
                        case 11:
                            ParentAssemblyFileName = comand_all.Substring(cutindex, comand_all.Length - cutindex);
                            break;
                        case 12:
                            CleanAfter = true;
                            break;
                        case 13:
                            Action = ALNOTIXAction.PrintVersion;
                            break;
                        case 14:
                            Action = ALNOTIXAction.CompileResx;
                            break;
                        case 15:
                            Action = ALNOTIXAction.ExtractResource;
                            break;
                        default:
                            throw new Exception("Invalid parametrs");
                    }
                }

                // Dequoting runs only on these four fields; Culture, DelimitedFilesList and
                // AsmVersion keep any quotes they were given.
                AssemblyFileName = DequotStr(AssemblyFileName);
                // A directory separator is always appended, so with no dir: option the working
                // directory becomes the root.
                WorkingDir = DequotStr(WorkingDir) + Path.DirectorySeparatorChar;
                PublicKeyFile = DequotStr(PublicKeyFile);
                ParentAssemblyFileName = DequotStr(ParentAssemblyFileName);
            }

            public CommandLine(string[] args)
            {
                Parse(args);
            }
        }

        public static void Run( string[] args, XAMLCompilerIntf xamlCompiler )
        {
            SelleRel.SelleRel Interface = new SelleRel.SelleRel(xamlCompiler);
            // An unknown option throws from here and leaves Run uncaught.
            CommandLine comline = new CommandLine(args);
            Interface.SetDetailErrorMode(comline.DetailOut);

            // For an assembly the runtime fails to find, this looks for name.dll and then name.exe
            // in the target assembly's folder, then both again in its parent folder. It returns
            // null when none exists, so the load fails as usual.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler((sender, resolveArgs) =>
            {
                string path = Path.GetDirectoryName(comline.AssemblyFileName);
                string assembly_file_path = Path.Combine(path, new AssemblyName(resolveArgs.Name).Name + ".dll");
                if (!File.Exists(assembly_file_path))
                {
                    assembly_file_path = Path.Combine(path, new AssemblyName(resolveArgs.Name).Name + ".exe");
                }
                if (!File.Exists(assembly_file_path))
                {
                    assembly_file_path = Path.Combine(Path.Combine(path, ".."), new AssemblyName(resolveArgs.Name).Name + ".dll");
                }
                if (!File.Exists(assembly_file_path))
                {
                    assembly_file_path = Path.Combine(Path.Combine(path, ".."), new AssemblyName(resolveArgs.Name).Name + ".exe");
                }
                if( ! File.Exists( assembly_file_path ) )
                    return null;
                return Assembly.LoadFrom(assembly_file_path);
            });
            

            try
            {
                // A directory-creation error is printed and the run continues, leaving the action
                // to fail later if the directory is needed.
                if (!Directory.Exists(comline.WorkingDir))
                    Directory.CreateDirectory(comline.WorkingDir);
                // Only a non-empty folder part is created, so a bare file name refers to the
                // current directory.
                if (!String.IsNullOrEmpty(Path.GetDirectoryName(comline.AssemblyFileName)))
                    if (!Directory.Exists(Path.GetDirectoryName(comline.AssemblyFileName)))
                        Directory.CreateDirectory(Path.GetDirectoryName(comline.AssemblyFileName));
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }

            

            switch (comline.Action)
            {
                case ALNOTIXAction.Extract:
                    Interface.ExtractFromAssembly(comline.AssemblyFileName, comline.WorkingDir);
                    Console.WriteLine(Interface.GetOutputInfo());
                    break;
                case ALNOTIXAction.Compile:
                    Interface.CompileSatelliteAssembly(comline.AssemblyFileName, comline.WorkingDir, comline.DelimitedFilesList, comline.Culture, comline.PrivateResources, comline.PublicKeyFile, comline.AsmVersion, comline.ParentAssemblyFileName, comline.CleanAfter);
                    Console.WriteLine(Interface.GetOutputInfo());
                    break;
                case ALNOTIXAction.PrintVersion:
                    Console.WriteLine(Interface.GetNETVersion(comline.AssemblyFileName));
                    break;
                case ALNOTIXAction.CompileResx:
                    // The list is split on '/', and each item is compiled in turn, with the
                    // collected output printed once after all of them.
                    string[] items = comline.DelimitedFilesList.Split(new char[] { '/' });
                    foreach (string item in items)
                    {
                        Interface.CompileResXFile(item);
                    }
                    Console.WriteLine(Interface.GetOutputInfo());
                    break;
                case ALNOTIXAction.ExtractResource:
                    // Unlike the other actions, this one prints no collected output here.
                    Interface.ExtractFromResources(comline.AssemblyFileName, comline.WorkingDir);
                    break;
                // With no action flag given, Action stays None and nothing runs.
                default:
                    break;
            }
        }
    }
}
