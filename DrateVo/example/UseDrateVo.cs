// An example of a calling program: it runs each job of DrateVo on a small .resx that it makes.
// Run it with Mono's csharp shell, as the README shows.
using System.IO;
using System.Resources;

string dir = Path.Combine(Path.GetTempPath(), "dratevo-example") + Path.DirectorySeparatorChar;
DirectoryInfo outDir = Directory.CreateDirectory(dir + "out");
using (ResXResourceWriter writer = new ResXResourceWriter(dir + "Strings.ru.resx"))
    writer.AddResource("Hello", "Привет");

DrateVo.IDrateVo tool = new DrateVo.DrateVo();
tool.SetDetailErrorMode(false);

Console.WriteLine("CompileResXFile: " + tool.CompileResXFile(dir + "Strings.ru.resx") + tool.GetOutputInfo());
Console.WriteLine("ExtractFromResources: " + tool.ExtractFromResources(dir + "Strings.ru.resources", outDir.FullName + Path.DirectorySeparatorChar) + tool.GetOutputInfo());
Console.WriteLine("CompileSatelliteAssembly: " + tool.CompileSatelliteAssembly(dir + "ru/App.resources.dll", dir, "Strings.ru.resx", "ru", false, null, "1.0.0.0") + tool.GetOutputInfo());
Console.WriteLine("ExtractFromAssembly: " + tool.ExtractFromAssembly(dir + "ru/App.resources.dll", dir + "back" + Path.DirectorySeparatorChar) + tool.GetOutputInfo());
Console.WriteLine("GetNETVersion: " + tool.GetNETVersion(dir + "ru/App.resources.dll") + tool.GetOutputInfo());
