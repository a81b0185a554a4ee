/*
 * Entry point that initializes Module and runs a Tool. It sets exit code 0 on success, or prints
 * any exception to stderr and sets -1.
 */
using System;

using QVorbis;
using QOgg;

internal static class MainApp
{
    private static void Main()
    {
        try
        {
            Module.Initialize();
            Run();
            Environment.ExitCode = 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("Error: " + e);
            Environment.ExitCode = -1;
        }
    }

    private static void Run()
    {
        using (Tool t = new Tool())
        {
            t.Run();
        }
    }
}
