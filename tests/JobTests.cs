using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// Each job of ../shared/JOBS.md, run as users run it: mono Program.exe ARGS, on a copy of the
// Program.exe that the build makes. What a job wrote is read back with FileVersionInfo, which Mono
// reads from the file itself, or with Resources below.
public class JobTests : IDisposable
{
    private static readonly string Build = AppDomain.CurrentDomain.BaseDirectory;
    private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly string target;

    public JobTests()
    {
        Directory.CreateDirectory(folder);
        target = Path.Combine(folder, "target.exe");
        File.Copy(Path.Combine(Build, "Program.exe"), target);
    }

    public void Dispose() => Directory.Delete(folder, true);

    // Runs the program without an X display, so that a message box can't be shown.
    private static (int Code, string Output, string Error) Mono(params string[] args)
    {
        // Each argument is quoted, so paths with spaces stay one argument.
        var start = new ProcessStartInfo("mono", string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.EnvironmentVariables.Remove("DISPLAY");
        using (Process process = Process.Start(start))
        {
            // Both streams are read to their end before waiting for the exit.
            string output = process.StandardOutput.ReadToEnd(), error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, error);
        }
    }

    private static (int Code, string Output, string Error) Run(params string[] args) => Mono(new[] { Path.Combine(Build, "Program.exe") }.Concat(args).ToArray());

    private string Settings(params string[] lines)
    {
        string path = Path.Combine(folder, "settings.txt");
        // The settings file starts with the target's path, then the given lines.
        File.WriteAllLines(path, new[] { target }.Concat(lines));
        return path;
    }

    // Every resource of the PE32 file, by "type/name/language"; numeric ids only.
    private static Dictionary<string, byte[]> Resources(string path)
    {
        byte[] f = File.ReadAllBytes(path);
        Func<int, int> at = o => BitConverter.ToInt32(f, o);
        int pe = at(0x3c), sections = pe + 24 + BitConverter.ToUInt16(f, pe + 20);
        Func<int, int> offset = rva => Enumerable.Range(0, BitConverter.ToUInt16(f, pe + 6)).Select(i => sections + 40 * i)
            .Where(s => rva >= at(s + 12) && rva < at(s + 12) + at(s + 16)).Select(s => rva - at(s + 12) + at(s + 20)).First();
        // Offset 96 is the data directories of a PE32 optional header, and entry 2 (+16) is the
        // resource table. A PE32+ file would be read wrongly.
        int root = offset(at(pe + 24 + 96 + 16));
        var result = new Dictionary<string, byte[]>();
        Action<int, string> walk = null;
        walk = (directory, key) =>
        {
            int count = BitConverter.ToUInt16(f, root + directory + 12) + BitConverter.ToUInt16(f, root + directory + 14);
            for (int e = root + directory + 16; e < root + directory + 16 + 8 * count; e += 8)
            {
                // A string name would appear here as the offset of its text, not the text.
                string name = key + "/" + (at(e) & 0x7fffffff);
                // A set high bit marks a subdirectory. Otherwise the entry points to a data entry:
                // address, then size.
                if (at(e + 4) < 0)
                    walk(at(e + 4) & 0x7fffffff, name);
                else
                    result[name.Substring(1)] = f.Skip(offset(at(root + at(e + 4)))).Take(at(root + at(e + 4) + 4)).ToArray();
            }
        };
        walk(0, "");
        return result;
    }

    // The 16 strings of an RT_STRING block: each a UTF-16 count, then its characters.
    private static List<string> Strings(byte[] block)
    {
        var strings = new List<string>();
        // Always reads exactly 16 strings. A shorter block throws.
        for (int at = 0; strings.Count < 16; at += 2 + 2 * BitConverter.ToUInt16(block, at))
            strings.Add(Encoding.Unicode.GetString(block, at + 2, 2 * BitConverter.ToUInt16(block, at)));
        return strings;
    }

    [Fact]
    public void NoArgumentsPrintsTheNotice()
    {
        var run = Run();
        Assert.Equal(0, run.Code);
        Assert.Contains("not intended to be run standalone", run.Output);
    }

    [Fact]
    public void RebuildWritesANewVersionResourceAndTheExeStillStarts()
    {
        // The job ends with exit code 1. Only the first '=' separates key from value, as Comments
        // shows.
        Assert.Equal(1, Run(Settings("1", "1033", "1200", "2.5.0.7", "CompanyName=Example Ltd", "Comments=a=b")).Code);
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(target);
        Assert.Equal("2.5.0.7", info.FileVersion);
        Assert.Equal("2.5.0.7", info.ProductVersion);
        Assert.Equal(new[] { 2, 5, 0, 7 }, new[] { info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart });
        Assert.Equal(new[] { 2, 5, 0, 7 }, new[] { info.ProductMajorPart, info.ProductMinorPart, info.ProductBuildPart, info.ProductPrivatePart });
        Assert.Equal("Example Ltd", info.CompanyName);
        Assert.Equal("a=b", info.Comments);
        // Language 1033 reads back as English (United States).
        Assert.Equal("English (United States)", info.Language);
        // The rebuild drops strings that are not given.
        Assert.Equal("", info.ProductName);
        // The rewritten exe needs the library beside it to start from the temporary folder.
        File.Copy(Path.Combine(Build, "Vestris.ResourceLib.dll"), Path.Combine(folder, "Vestris.ResourceLib.dll"));
        var run = Mono(target);
        Assert.Equal(0, run.Code);
        Assert.Contains("not intended to be run standalone", run.Output);
    }

    [Fact]
    public void RebuildWithAStarSavesUnderTheLanguage()
    {
        Assert.Equal(1, Run(Settings("1", "1033*", "1200", "2.5.0.7")).Code);
        // The star still saves under type 16, name 1 and language 1033.
        Assert.Contains("16/1/1033", Resources(target).Keys);
    }

    [Fact]
    public void EditKeepsTheOtherStringsAndAnEmptyVersion()
    {
        Assert.Equal(1, Run(Settings("0", "1033", "1200", "", "CompanyName=Other")).Code);
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(target);
        Assert.Equal("Other", info.CompanyName);
        Assert.Equal("Program", info.ProductName);
        // An empty version leaves the existing one as it was.
        Assert.Equal("1.0.0.0", info.FileVersion);
    }

    [Fact]
    public void NoneSetsTheVersionAlone()
    {
        Assert.Equal(1, Run("NONE", target, "3.1.4.1").Code);
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(target);
        Assert.Equal("3.1.4.1", info.FileVersion);
        Assert.Equal("3.1.4.1", info.ProductVersion);
        Assert.Equal(new[] { 3, 1, 4, 1 }, new[] { info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart });
        Assert.Equal(new[] { 3, 1, 4, 1 }, new[] { info.ProductMajorPart, info.ProductMinorPart, info.ProductBuildPart, info.ProductPrivatePart });
        Assert.Equal("Program", info.ProductName);
    }

    // Outside ADDSTR a failure goes to the catch block's message box; with no display to show it
    // on, the box itself throws, which shows that the failure reached it. The target stays as it was.
    [Theory]
    [InlineData("missing file")]
    [InlineData("language no number")]
    [InlineData("no version resource")]
    public void AFailureReachesTheMessageBox(string failure)
    {
        if (failure == "no version resource")
        {
            byte[] file = File.ReadAllBytes(target);
            // Clears the resource directory's address and size, so the file appears to have no
            // resources at all.
            Array.Clear(file, BitConverter.ToInt32(file, 0x3c) + 24 + 96 + 16, 8);
            File.WriteAllBytes(target, file);
        }
        byte[] before = File.ReadAllBytes(target);
        var run = failure == "missing file" ? Run(Path.Combine(folder, "missing.txt"))
            : failure == "language no number" ? Run(Settings("1", "English", "1200", "2.5.0.7"))
            : Run("NONE", target, "3.1.4.1");
        Assert.Contains("Interaction.MsgBox", run.Error);
        // A failure must leave the target byte for byte unchanged.
        Assert.Equal(before, File.ReadAllBytes(target));
    }

    [Fact]
    public void AddStrWritesTheLanguageFileIntoTheStringTable()
    {
        string language = Path.Combine(folder, "english.lng");
        File.WriteAllLines(language, new[] { "[GENERAL SETTINGS]", "LangName: English", "LangID: 9", "SubLangID: 1", "FontName: Tahoma",
            "FontSizeLevel: 2", "FontCharset: 0", "[TRANSLATIONS]", "// a comment line", "1=Next", "3=Back // a comment", "12=Finish" });
        Assert.Equal(1, Run("ADDSTR", target, language, "5000").Code);
        Dictionary<string, byte[]> resources = Resources(target);
        List<string> block313 = Enumerable.Repeat("", 16).ToList(), block314 = Enumerable.Repeat("", 16).ToList();
        block313[8] = "English;9;1;Tahoma;2;0;5000";
        block313[9] = "Next";
        // A trailing "//" comment is cut from the value.
        block313[11] = "Back";
        block314[4] = "Finish";
        Assert.Equal(block313, Strings(resources["6/313/0"]));
        Assert.Equal(block314, Strings(resources["6/314/0"]));
        Assert.Equal("Program", FileVersionInfo.GetVersionInfo(target).ProductName);
    }

    [Fact]
    public void AddStrFailsWithoutABox()
    {
        var run = Run("ADDSTR", target, Path.Combine(folder, "missing.lng"), "5000");
        // An ADDSTR failure ends with code 0 and writes nothing to standard error.
        Assert.Equal(0, run.Code);
        Assert.Equal("", run.Error);
    }
}
