/*
 * Starts a Python GUI script that sits next to this executable, using a windowless Python
 * interpreter found on the machine. Main checks that the script exists and asks FindPythonW for an
 * interpreter. It then builds a command line with QuoteArg and starts the process without waiting,
 * returning 1 on any failure and 0 otherwise. FindPythonW tries candidates in a fixed order,
 * filters most of them through IsValidExe, and reports through its out flag whether it fell back
 * to the pyw.exe launcher, which makes Main prepend "-3".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Launcher
{
    /// <summary>
    /// MessageBox is a Windows Forms call and expects a single-threaded apartment thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // BaseDirectory is the executable's folder, so the script and local interpreter
            // lookups do not depend on the current working directory.
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string pywPath = Path.Combine(appDir, "SA_Ped_Manager.pyw");
            if (!File.Exists(pywPath))
            {
                MessageBox.Show(
                    string.Format("Could not find SA_Ped_Manager.pyw next to SA_Ped_Manager.exe:\n{0}", pywPath),
                    "SA Ped Manager",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return 1;
            }

            bool isPyLauncher;
            string pythonw = FindPythonW(appDir, out isPyLauncher);
            if (string.IsNullOrEmpty(pythonw))
            {
                MessageBox.Show(
                    "Python 3 (pythonw.exe) could not be found.\n\nPlease install Python 3 from python.org and ensure it is on PATH.",
                    "SA Ped Manager",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return 1;
            }

            StringBuilder sb = new StringBuilder();
            // isPyLauncher is true only when FindPythonW fell through to pyw.exe in the Windows
            // folder.
            if (isPyLauncher)
            {
                sb.Append("-3 "); // Tell py.exe to use Python 3
            }
            // The script path comes first so the interpreter runs it; the launcher's own arguments
            // follow, each quoted on its own.
            sb.Append(QuoteArg(pywPath));
            if (args != null)
            {
                foreach (string a in args)
                {
                    sb.Append(' ');
                    sb.Append(QuoteArg(a));
                }
            }

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = pythonw;
            psi.Arguments = sb.ToString();
            psi.WorkingDirectory = appDir;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;

            // The started process is not awaited, so 0 only means the start succeeded, not that
            // the script ran without error.
            Process.Start(psi);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                string.Format("Failed to start SA Ped Manager:\n\n{0}", ex.Message),
                "SA Ped Manager",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Null and empty become "" so the argument still counts as one. Backslashes are literal except
    /// before a quote, so they are counted and only doubled when a quote follows. For example,
    /// C:\my dir\ becomes "C:\my dir\\" and a"b becomes "a\"b".
    /// </summary>
    private static string QuoteArg(string arg)
    {
        if (arg == null) return "\"\"";
        if (arg.Length == 0) return "\"\"";

        bool needsQuotes = false;
        foreach (char c in arg)
        {
            if (char.IsWhiteSpace(c) || c == '"')
            {
                needsQuotes = true;
                break;
            }
        }
        // Without whitespace or quotes the text is returned as is, backslashes included, because
        // they only matter before a quote.
        if (!needsQuotes) return arg;

        StringBuilder sb = new StringBuilder();
        sb.Append('"');
        int backslashes = 0;
        foreach (char c in arg)
        {
            if (c == '\\')
            {
                backslashes++;
            }
            else if (c == '"')
            {
                // n backslashes before a quote become 2n+1. For example, \" (one backslash)
                // becomes \\\", which parses back to \ and ".
                sb.Append('\\', backslashes * 2 + 1);
                sb.Append('"');
                backslashes = 0;
            }
            else
            {
                if (backslashes > 0)
                {
                    sb.Append('\\', backslashes);
                    backslashes = 0;
                }
                sb.Append(c);
            }
        }
        if (backslashes > 0)
        {
            // Trailing backslashes are doubled so that the closing quote added next is not read as
            // escaped.
            sb.Append('\\', backslashes * 2);
        }
        sb.Append('"');
        return sb.ToString();
    }

    /// <summary>
    /// Rejects null or empty paths and any path containing WindowsApps (case-insensitive);
    /// otherwise the file must exist.
    /// </summary>
    private static bool IsValidExe(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        if (path.IndexOf("WindowsApps", StringComparison.OrdinalIgnoreCase) >= 0)
            return false; // Skip Windows Store aliases
        return File.Exists(path);
    }

    /// <summary>
    /// Returns the first candidate found and stops there. It returns null if every step fails.
    /// </summary>
    private static string FindPythonW(string appDir, out bool isPyLauncher)
    {
        isPyLauncher = false;

        // 1. Local folder pythonw.exe
        string[] localPaths = new string[]
        {
            Path.Combine(appDir, "pythonw.exe"),
            Path.Combine(appDir, "python", "pythonw.exe"),
            Path.Combine(appDir, "runtime", "pythonw.exe")
        };
        foreach (string p in localPaths)
        {
            if (IsValidExe(p)) return p;
        }

        // 2. PATH environment variable
        string pathEnv = Environment.GetEnvironmentVariable("PATH") ?? "";
        // PATH is split on ';', and each entry is trimmed of whitespace and surrounding quotes
        // before use.
        foreach (string dir in pathEnv.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string trimmed = dir.Trim().Trim('"');
            if (string.IsNullOrEmpty(trimmed)) continue;

            string pythonwPath = Path.Combine(trimmed, "pythonw.exe");
            if (IsValidExe(pythonwPath)) return pythonwPath;

            string pythonPath = Path.Combine(trimmed, "python.exe");
            if (IsValidExe(pythonPath))
            {
                string dirName = Path.GetDirectoryName(pythonPath) ?? trimmed;
                string w = Path.Combine(dirName, "pythonw.exe");
                if (IsValidExe(w)) return w;
            }
        }

        // 3. Registry Software\Python\PythonCore (HKCU, then HKLM)
        RegistryKey[] roots = new[] { Registry.CurrentUser, Registry.LocalMachine };
        foreach (RegistryKey root in roots)
        {
            // Any registry error skips to the next root. HKCU is tried first, so a per-user
            // install wins over a machine-wide one.
            try
            {
                using (RegistryKey key = root.OpenSubKey(@"Software\Python\PythonCore"))
                {
                    if (key == null) continue;
                    string[] versions = key.GetSubKeyNames();
                    // Numbers in the names are zero-padded for sorting, so that 3.10 follows 3.9.
                    string[] sortKeys = Array.ConvertAll(versions, v => Regex.Replace(v, @"\d+", m => m.Value.PadLeft(10, '0')));
                    // Sorts versions in step with their padded keys. For example, 3.9 becomes
                    // 0000000003.0000000009 and 3.10 becomes 0000000003.0000000010, so 3.10 sorts
                    // after 3.9.
                    Array.Sort(sortKeys, versions, StringComparer.OrdinalIgnoreCase);
                    Array.Reverse(versions); // Newest versions first

                    foreach (string ver in versions)
                    {
                        using (RegistryKey installKey = key.OpenSubKey(ver + @"\InstallPath"))
                        {
                            if (installKey == null) continue;
                            // The WindowedExecutablePath value is tried first. The key's default
                            // value is then treated as an install directory.
                            string exePath = installKey.GetValue("WindowedExecutablePath") as string;
                            if (IsValidExe(exePath)) return exePath;

                            string installDir = installKey.GetValue(null) as string;
                            if (!string.IsNullOrEmpty(installDir))
                            {
                                string w = Path.Combine(installDir, "pythonw.exe");
                                if (IsValidExe(w)) return w;
                            }
                        }
                    }
                }
            }
            catch { }
        }

        // 4. Common Windows installation directories
        List<string> commonDirs = new List<string>();
        string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrEmpty(localApp))
            commonDirs.Add(Path.Combine(localApp, "Programs", "Python"));
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (!string.IsNullOrEmpty(programFiles))
            commonDirs.Add(programFiles);

        foreach (string baseDir in commonDirs)
        {
            // A failure while listing one base folder moves on to the next.
            try
            {
                if (!Directory.Exists(baseDir)) continue;
                // Only subfolders named Python3* are checked. They are sorted by plain name,
                // descending, without the numeric padding used for registry keys.
                string[] subDirs = Directory.GetDirectories(baseDir, "Python3*");
                Array.Sort(subDirs, StringComparer.OrdinalIgnoreCase);
                Array.Reverse(subDirs);
                foreach (string sub in subDirs)
                {
                    string p = Path.Combine(sub, "pythonw.exe");
                    if (IsValidExe(p)) return p;
                }
            }
            catch { }
        }

        // 5. Windows Python Launcher (pyw.exe)
        string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (!string.IsNullOrEmpty(winDir))
        {
            string pywExe = Path.Combine(winDir, "pyw.exe");
            // This is checked with File.Exists directly, not IsValidExe. Setting the flag makes
            // Main add "-3" to the command line.
            if (File.Exists(pywExe))
            {
                isPyLauncher = true;
                return pywExe;
            }
        }

        // A null result makes Main show the missing-Python message and return 1.
        return null;
    }
}
