namespace DorleLix
{
    /// <summary>
    /// The action chosen on the command line; Main.Run switches on it.
    /// </summary>
    enum ALNOTIXAction
    {
        None,
        Extract,
        Compile,
        PrintVersion,
        CompileResx,
        ExtractResource
    }
}
