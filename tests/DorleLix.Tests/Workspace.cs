using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Resources;
using Xunit;

// The program changes the current directory and the console, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorleLix.Tests
{
    /// <summary>
    /// Each test works in a new temporary folder, which is its current directory.
    /// </summary>
    public abstract class Workspace : IDisposable
    {
        readonly string previousDir = Directory.GetCurrentDirectory();
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "dorlelix-" + Guid.NewGuid().ToString("N"));

        protected Workspace()
        {
            Directory.CreateDirectory(Dir);
            Directory.SetCurrentDirectory(Dir);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousDir);
            Directory.Delete(Dir, true);
        }

        /// <summary>
        /// Runs the program through its start and returns what it printed.
        /// </summary>
        protected static string Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                typeof(Main).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        protected static void WriteResx(string path, string key, string value)
        {
            using (ResXResourceWriter writer = new ResXResourceWriter(path))
                writer.AddResource(key, value);
        }

        protected static Hashtable ReadResx(string path)
        {
            Hashtable items = new Hashtable();
            using (ResXResourceReader reader = new ResXResourceReader(path))
                foreach (DictionaryEntry item in reader)
                    items[item.Key] = item.Value;
            return items;
        }

        protected static Hashtable ReadResources(Stream stream)
        {
            Hashtable items = new Hashtable();
            using (ResourceReader reader = new ResourceReader(stream))
                foreach (DictionaryEntry item in reader)
                    items[item.Key] = item.Value is Stream ? new StreamReader((Stream)item.Value).ReadToEnd() : item.Value;
            return items;
        }

        /// <summary>
        /// Saves an assembly, in the current directory, that holds one resources file of one entry.
        /// </summary>
        protected static void SaveAssembly(string fileName, string resourcesName, string key, object value)
        {
            AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(
                new AssemblyName(Path.GetFileNameWithoutExtension(fileName)), AssemblyBuilderAccess.Save, Directory.GetCurrentDirectory());
            assembly.DefineDynamicModule(fileName, fileName).DefineResource(resourcesName, "").AddResource(key, value);
            assembly.Save(fileName);
        }
    }
}
