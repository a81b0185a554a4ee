using System;
using System.Diagnostics;
using System.IO;

// Runs the built programs as their users do, and gives each test a temporary folder.
static class Programs
{
    public static string Data(string name)
    {
        return Path.Combine(AppContext.BaseDirectory, "data", name);
    }

    // The end-of-stream page's granule position of a test data file: the stream's length.
    public static ulong LastGranule(string name)
    {
        using (FileStream fs = File.OpenRead(Data(name)))
        {
            QOgg.Checker checker = new QOgg.Checker(fs);
            checker.ReadSetup();
            while (checker.ReadPage()) { }
            return checker.GranulePosition;
        }
    }

    public static string TempFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "qtests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Returns standard output; standard error goes to err.
    public static string Run(string program, string workDir, out string err, params string[] args)
    {
        ProcessStartInfo psi = new ProcessStartInfo("dotnet");
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
        foreach (string a in args)
            psi.ArgumentList.Add(a);
        psi.WorkingDirectory = workDir;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        using (Process p = Process.Start(psi))
        {
            System.Threading.Tasks.Task<string> e = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            err = e.Result;
            return output;
        }
    }
}
