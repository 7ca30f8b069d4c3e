/*
 * Hands the command-line arguments and a BamlManager-based compiler to Main.Run.
 */
namespace DorleLix
{
    class Program
    {
        static void Main(string[] args)
        {
            DorleLix.Main.Run(args, new XAMLCompiler());
        }
    }
}
