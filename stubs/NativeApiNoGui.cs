/*
 * Stand-in for the host's native API without user interface (Zalbevan.NativeApiNoGuiDotNet), which
 * ships with the host installation and is not available here. IsZalbevanRunning looks for the
 * back-end process among this user's processes that share this process's temp folder (the scope of
 * the control bus); ShellExecute does the desktop shell's work: "-b <bundle identifier> [--args ...]"
 * starts that program detached, as the Mac's open does, and a URL or file goes to xdg-open.
 */
namespace Zalbevan.NativeApiNoGuiDotNet
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;

    public static class NativeApiNoGui
    {
        public static NativeMethodsNoGui NativeMethods { get; } = new NativeMethodsNoGui();
    }

    public class NativeMethodsNoGui
    {
        /// <summary>The bundle identifier of the back end, the one program "-b" can start here.</summary>
        public const String BackEndBundleIdentifier = "com.zalbevan.service";

        private const String BackEndProgramName = "Zalbevan.Service";

        public Boolean IsZalbevanRunning()
        {
            var tempPath = Path.GetTempPath();
            foreach (var processDirectory in Directory.EnumerateDirectories("/proc"))
            {
                if (!Int32.TryParse(Path.GetFileName(processDirectory), out _))
                {
                    continue;
                }

                try
                {
                    var arguments = File.ReadAllText(Path.Combine(processDirectory, "cmdline")).Split('\0');
                    var program = Path.GetFileName(arguments[0]);
                    var isBackEnd = program == BackEndProgramName || (program == "dotnet" && arguments.Length > 1 && Path.GetFileName(arguments[1]) == BackEndProgramName + ".dll");
                    if (isBackEnd && GetTempPath(processDirectory) == tempPath)
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                    // The process has ended or belongs to another user.
                }
            }

            return false;
        }

        /// <summary>Returns the exit code of the opener (0: done); error is that code, or the system error when the opener could not start.</summary>
        public Int32 ShellExecute(String command, out String output, out Int32 error)
        {
            output = String.Empty;
            var arguments = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var info = new ProcessStartInfo { UseShellExecute = false };
            if (arguments.Length >= 2 && arguments[0] == "-b")
            {
                var programPath = Path.Combine(AppContext.BaseDirectory, BackEndProgramName + ".dll");
                if (arguments[1] != BackEndBundleIdentifier || !File.Exists(programPath))
                {
                    output = $"Unable to find application {arguments[1]}";
                    error = 1;
                    return error;
                }

                // The shell starts the program in the background with no ties to this process's
                // console and returns at once.
                info.FileName = "/bin/sh";
                info.ArgumentList.Add("-c");
                info.ArgumentList.Add("dotnet \"$@\" </dev/null >/dev/null 2>&1 &");
                info.ArgumentList.Add("sh");
                info.ArgumentList.Add(programPath);
                foreach (var argument in arguments.Skip(2).SkipWhile(a => a == "--args"))
                {
                    info.ArgumentList.Add(argument);
                }
            }
            else
            {
                info.FileName = "xdg-open";
                info.ArgumentList.Add(command);
            }

            try
            {
                using var process = Process.Start(info);
                process.WaitForExit();
                error = process.ExitCode;
            }
            catch (Win32Exception ex)
            {
                output = ex.Message;
                error = ex.NativeErrorCode;
            }

            return error;
        }

        private static String GetTempPath(String processDirectory)
        {
            var temp = File.ReadAllText(Path.Combine(processDirectory, "environ")).Split('\0')
                .Where(v => v.StartsWith("TMPDIR=", StringComparison.Ordinal)).Select(v => v.Substring(7)).FirstOrDefault();
            return String.IsNullOrEmpty(temp) ? "/tmp/" : temp.EndsWith('/') ? temp : temp + "/";
        }
    }
}
