/*
 * Tests run the built SA_Ped_Manager.exe under Mono, one test case at a time, and check its exit
 * code and what the program it starts prints. The constructor lays out a temporary root holding a
 * home folder and an app folder, and copies the exe into the app folder. Each test then adds the
 * files it needs through AddStub, WritePython and WriteInstallPath, and calls Run. Dispose removes
 * the whole root afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using Xunit;

/// <summary>
/// Runs the built SA_Ped_Manager.exe under Mono, each case in a fresh folder laid out like an
/// install, with HOME pointed at an empty folder so that no user's registry or data leaks in.
/// </summary>
[SupportedOSPlatform("linux")]
public class LauncherTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own root and cannot see
    /// another test's files.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("launcher").FullName;
    private readonly string home;
    private readonly string app;

    public LauncherTests()
    {
        home = Directory.CreateDirectory(Path.Combine(root, "home")).FullName;
        app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
        AddStub("SA_Ped_Manager.exe");
    }

    public void Dispose()
    {
        // The recursive delete also removes the Mono registry tree written under home.
        Directory.Delete(root, true);
    }

    [Fact]
    public void LaunchStartsTheScriptInTheExeFolderWithTheArguments()
    {
        AddStub("SA_Ped_Manager.pyw");
        AddStub("pythonw.exe");
        // The arguments hold spaces, embedded quotes, an empty string and a trailing backslash, so
        // each must reach the started program unchanged through the exe's own argument handling.
        string[] args = new string[] { "two words", "say \"hi\"", "", "dir with trailing\\" };

        (int code, string output) = Run(null, false, args);

        Assert.Equal(0, code);
        using (JsonDocument line = JsonDocument.Parse(output))
        {
            // The started program must run in the app folder, not in the test's working directory.
            Assert.Equal(app, line.RootElement.GetProperty("cwd").GetString());
            Assert.Equal(args, line.RootElement.GetProperty("args").EnumerateArray().Select(a => a.GetString()));
        }
    }

    [Fact]
    public void MissingScriptShowsABoxAndStartsNothing()
    {
        WritePython(app, "pythonw.exe");

        // Only the Python file exists, so the launcher is expected to show a box, exit with 1 and
        // print nothing.
        Assert.Equal((1, ""), Run(null, true));
    }

    [Fact]
    public void MissingPythonShowsABoxAndStartsNothing()
    {
        AddStub("SA_Ped_Manager.pyw");

        Assert.Equal((1, ""), Run(null, true));
    }

    [Fact]
    public void PythonThatFailsToStartShowsABox()
    {
        AddStub("SA_Ped_Manager.pyw");
        // Without the execute bit, starting this file fails, which is the failure path under test.
        File.SetUnixFileMode(WritePython(app, "pythonw.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite);

        Assert.Equal((1, ""), Run(null, true));
    }

    [Fact]
    public void PythonIsFoundInSearchOrder()
    {
        AddStub("SA_Ped_Manager.pyw");
        string localApp = Path.Combine(home, ".local", "share", "Programs", "Python");
        string onPath = Path.Combine(root, "on path");
        // The entries are listed in the order the launcher is expected to prefer them, so 3.10
        // comes before 3.9, and Python39 comes before Python310.
        string[] places = new string[]
        {
            WritePython(app, "pythonw.exe"),
            WritePython(Path.Combine(app, "python"), "pythonw.exe"),
            WritePython(Path.Combine(app, "runtime"), "pythonw.exe"),
            WritePython(onPath, "pythonw.exe"),
            WritePython(Path.Combine(root, "3.10"), "pythonw.exe"),
            WritePython(Path.Combine(root, "windowed"), "pythonw.exe"),
            WritePython(Path.Combine(root, "3.9"), "pythonw.exe"),
            WritePython(Path.Combine(localApp, "Python39"), "pythonw.exe"),
            WritePython(Path.Combine(localApp, "Python310"), "pythonw.exe")
        };
        // Passed over: a Windows Store alias, and a python.exe with no pythonw.exe beside it.
        string store = Path.GetDirectoryName(WritePython(Path.Combine(root, "WindowsApps"), "pythonw.exe"));
        string bare = Path.GetDirectoryName(WritePython(Path.Combine(root, "bare"), "python.exe"));
        // The entries are separated by semicolons and include an empty entry, spaces and quotes.
        // For example, "on path" must still be found after the spaces and quotes are trimmed away.
        string path = string.Format("{0};;{1}; \"{2}\" ", store, bare, onPath);
        // The 3.9 key names the windowed folder as its windowed path, so that file ranks just
        // ahead of 3.9's own pythonw.exe. The 3.10 key gives an empty windowed path, so its
        // install folder is used.
        WriteInstallPath("3.9", Path.Combine(root, "3.9"), places[5]);
        WriteInstallPath("3.10", Path.Combine(root, "3.10"), "");

        foreach (string place in places)
        {
            // Deleting each file after it is found makes the next run fall through to the next
            // place in the list.
            Assert.Equal((0, place), Run(path, false));
            File.Delete(place);
        }
    }

    private void AddStub(string name)
    {
        // File.Copy throws if the name already exists in the app folder, so a test may add each
        // name only once.
        File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(app, name));
    }

    /// <summary>
    /// Writes a Python stand-in that prints only the path it was started by, and returns that path.
    /// </summary>
    private static string WritePython(string folder, string file)
    {
        string path = Path.Combine(Directory.CreateDirectory(folder).FullName, file);
        File.WriteAllText(path, "#!/bin/sh\necho \"$0\"\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    /// <summary>
    /// Writes HKCU\Software\Python\PythonCore\{version}\InstallPath where Mono keeps it.
    /// </summary>
    private void WriteInstallPath(string version, string installDir, string windowed)
    {
        string key = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "python", "pythoncore", version, "installpath");
        // The value with an empty name is the key's default value, and it holds the install
        // folder.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(key).FullName, "values.xml"), string.Format(
            "<values><value name=\"\" type=\"string\">{0}</value><value name=\"WindowedExecutablePath\" type=\"string\">{1}</value></values>",
            installDir, windowed));
    }

    /// <summary>
    /// Runs the exe with PATH set when path is given, closes its message box when one is expected,
    /// and returns its exit code with what it and the program it started printed.
    /// </summary>
    private (int, string) Run(string path, bool box, params string[] args)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono");
        psi.ArgumentList.Add(Path.Combine(app, "SA_Ped_Manager.exe"));
        foreach (string a in args)
        {
            psi.ArgumentList.Add(a);
        }
        psi.Environment["HOME"] = home;
        // With XDG_DATA_HOME removed, the .local/share folder under home is where the test expects
        // per-user Python to be looked for.
        psi.Environment.Remove("XDG_DATA_HOME");
        if (path != null)
        {
            psi.Environment["PATH"] = path;
        }
        psi.RedirectStandardOutput = true;
        using (Process launcher = Process.Start(psi))
        {
            if (box)
            {
                // With --sync, xdotool waits until a window titled SA Ped Manager appears and then
                // sends Return to the first match.
                using (Process ok = Process.Start("xdotool", "search --sync --name \"SA Ped Manager\" key --window %1 Return"))
                {
                    bool shown = ok.WaitForExit(20000);
                    if (!shown)
                    {
                        // Killing xdotool on timeout keeps it from waiting on after the test
                        // fails.
                        ok.Kill();
                    }
                    Assert.True(shown, "No message box titled SA Ped Manager was shown.");
                }
            }
            if (!launcher.WaitForExit(20000))
            {
                // Kill(true) also ends any process the launcher started.
                launcher.Kill(true);
                Assert.Fail("The launcher did not exit.");
            }
            // Trim strips the newline that echo adds, so the output compares equal to a bare path.
            return (launcher.ExitCode, launcher.StandardOutput.ReadToEnd().Trim());
        }
    }
}
