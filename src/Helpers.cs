/*
 * Process-wide helpers: the program's folders, the platform tests, background tasks and raising
 * events off the caller's thread.
 */
namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;

    public static class Helpers
    {
        public const String ApplicationDirectoryName = "Zalbevan";

        /// <summary>The program's version, from its assembly.</summary>
        public static String ZalbevanSoftwareVersion => typeof(Helpers).Assembly.GetName().Version?.ToString() ?? "0.0";

        public static Boolean IsWindows() => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        public static Boolean IsMacintosh() => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        /// <summary>The data folder: Zalbevan in the platform's local application data ($XDG_DATA_HOME or ~/.local/share here).</summary>
        public static String GetZalbevanDataDirectory() => EnsureDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), ApplicationDirectoryName));

        /// <summary>The temp folder: Zalbevan in the platform's temp path ($TMPDIR or /tmp here).</summary>
        public static String GetZalbevanTempDirectory() => EnsureDirectory(Path.Combine(Path.GetTempPath(), ApplicationDirectoryName));

        /// <summary>The folder the program's own binaries are in.</summary>
        public static String GetZalbevanBinaryDirectory() => AppContext.BaseDirectory;

        /// <summary>The value held within min and max.</summary>
        public static Int32 MinMax(Int32 value, Int32 min, Int32 max) => Math.Max(min, Math.Min(max, value));

        public static Task StartNewTask(Action action, TaskCreationOptions options = TaskCreationOptions.None) => Task.Factory.StartNew(action, CancellationToken.None, options, TaskScheduler.Default);

        /// <summary>Raises the event on a pool thread, as delegate BeginInvoke did where it was supported.</summary>
        public static void BeginInvoke<T>(this EventHandler<T> handler, Object sender, T e)
        {
            if (handler != null)
            {
                StartNewTask(() =>
                {
                    try
                    {
                        handler(sender, e);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Error(ex, "Event handler failed");
                    }
                });
            }
        }

        public static void Sleep(Int32 milliseconds) => Thread.Sleep(milliseconds);

        /// <summary>Starts the program with the argument line; false (logged) when it cannot be started.</summary>
        public static Boolean StartProcess(String filePath, String arguments, Boolean hidden)
        {
            try
            {
                using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(filePath, arguments ?? String.Empty) { UseShellExecute = false, CreateNoWindow = hidden });
                return process != null;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Cannot start '{filePath}'");
                return false;
            }
        }

        /// <summary>Decodes strict UTF-8; the text is set only on success.</summary>
        public static Boolean TryDecodeUtf8String(Byte[] bytes, ref String text)
        {
            try
            {
                text = new System.Text.UTF8Encoding(false, true).GetString(bytes);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Encodes as UTF-8 (no byte order mark); the bytes are set only on success.</summary>
        public static Boolean TryEncodeUtf8String(String text, ref Byte[] bytes)
        {
            try
            {
                bytes = new System.Text.UTF8Encoding(false, true).GetBytes(text);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static String EnsureDirectory(String path)
        {
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>The platform the program runs on; its name is WINDOWS, OSX or LINUX.</summary>
        public static OSPlatform GetOperatingSystem() => IsWindows() ? OSPlatform.Windows : IsMacintosh() ? OSPlatform.OSX : OSPlatform.Linux;

        public static Boolean IsZalbevanApplicationInstalled() => IsApplicationInstalled("zalbevan");

        public static Boolean IsOptionsPlusApplicationInstalled() => IsApplicationInstalled("optionsplus");

        /// <summary>An application counts as installed when its desktop entry (Linux) or application bundle (macOS) exists.</summary>
        private static Boolean IsApplicationInstalled(String name)
        {
            if (IsMacintosh())
            {
                return Directory.Exists(Path.Combine("/Applications", name + ".app"));
            }

            var localApplications = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "applications");
            return File.Exists(Path.Combine(localApplications, name + ".desktop")) || File.Exists(Path.Combine("/usr/share/applications", name + ".desktop"));
        }
    }
}
