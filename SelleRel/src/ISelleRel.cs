/*
 * Declares the contract, under a fixed Guid for COM interop, for reporting an assembly's .NET
 * version, extracting resources into .resx and raw files, compiling .resx files, building
 * satellite assemblies and reading the accumulated message log.
 */
using System;
using System.Runtime.InteropServices;

namespace SelleRel
{
	[Guid("3021F220-1CFD-3FBA-9B9F-91E7737A9712")]
	public interface ISelleRel
	{
		string GetNETVersion(string fileName);
        bool GetDetailErrorMode();
        void SetDetailErrorMode(bool FullOut);

        string GetOutputInfo();
		
		bool ExtractFromAssembly(string AssemblyFileName, string outputDir);
		bool ExtractFromResources(string ResourcesFileName, string outputDir);
		bool CompileResXFile(String ResxFileName);
		bool CompileSatelliteAssembly(string FullOutFileName,string InputResxDir, string DelimitedResxFilesString,
		                              string Culture, bool Private, string PublicKey, String AsmVersion);
	}
}
