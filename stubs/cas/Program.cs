// Replaces the computer-algebra program cas.exe, which can't be had here: it hands the command in
// cas.txt to giac (Debian's package xcas) and writes giac's answer to Out.txt in the form that the
// plug-in reads.
using System.Diagnostics;
using System.IO;
using System.Linq;

static class Program
{
    // The plug-in passes its folder, then "2".
    static void Main(string[] args)
    {
        string dir = args[0];
        string input = Path.Combine(dir, "cas.txt");
        string command = File.ReadAllText(input);

        ProcessStartInfo info = new ProcessStartInfo("giac", "\"" + input + "\"");
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        Process giac = Process.Start(info);
        giac.StandardError.ReadToEndAsync();
        string answer = string.Concat(giac.StandardOutput.ReadToEnd().Where(c => !char.IsWhiteSpace(c)));
        giac.WaitForExit();

        // giac answers an error with a quoted message, and a list as list[a,b].
        if (answer.StartsWith("\"")) answer = "undef";
        answer = answer.Replace("list[", "[");

        // Written whole under another name first, so the plug-in never reads half of it.
        string temp = Path.Combine(dir, "Out.tmp");
        File.WriteAllText(temp, command + "\r\n" + answer + " \r\n");
        File.Move(temp, Path.Combine(dir, "Out.txt"));
    }
}
