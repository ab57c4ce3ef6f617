/// <summary>
/// Entry point that returns the exit code of WgcHelperMain.Run.
/// </summary>
internal class Program
{
    private static int Main(string[] args)
    {
        return WgcHelperMain.Run(args);
    }
}
