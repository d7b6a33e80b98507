/*
 * Creates and removes per-user Windows shell associations under the current user's
 * Software\Classes key: one URL protocol and a set of file extensions, all pointing at the service
 * tool executable. Register resolves the executable path, calls RegisterProtocol, then
 * RegisterFileExtension followed by two RegisterFileExtensionVerb calls per extension, and finally
 * NotifyShell so Explorer reloads its association cache. Unregister runs the matching delete
 * helpers in the same order. Extension names pass through GetVariables, which yields the dotted
 * extension and the ".ext.program" ProgID name that the extension key, ProgID key and verbs share.
 * Failures are logged and reported as false rather than thrown.
 */
namespace Zalbevan.Service
{
    using System;
    using Zalbevan.Service;

    public static class ApplicationRegistrar
    {
        /// <summary>
        /// Every key is written to the current-user hive, so associations affect only the user
        /// running this code.
        /// </summary>
        private const Registry64Hive Hive = Registry64Hive.CurrentUser;
        private const string ApplicationKeyPath = @"Software\Classes";
        private const string CompanyName = "zalbevan";
        private const string ProtocolPlugin4 = "lplug4";
        private const string ProtocolPlugin5 = "lplug5";
        private const string ProtocolIcon = "licons";
        private const string ProtocolSound = "lsounds";
        private const string FileTypePlugin4 = "lp4";
        private const string FileTypePlugin5 = "lp5";

        /// <summary>
        /// Both Register and Unregister iterate this list. Each entry is handled as a file
        /// extension, so "lplug4" becomes ".lplug4". FileTypePlugin5 is handled separately before
        /// each loop, and Unregister's loop skips it.
        /// </summary>
        private static readonly String[] s_extensions = { ProtocolPlugin4, FileTypePlugin4, FileTypePlugin5, ProtocolIcon, ProtocolSound };

        /// <summary>
        /// Holds the install path in a local that the cmd local function in Register captures. The
        /// path must be assigned before cmd is first called.
        /// </summary>
        private struct InstallContext
        {
            public String InstallPath;
        }
        
        /// <summary>
        /// Returns false off Windows or when the native call throws, for example when shell32
        /// cannot be loaded.
        /// </summary>
        public static Boolean NotifyShell()
        {
            try
            {
                if (!IsWindows())
                {
                    return false;
                }

                // The SHCNE_ASSOCCHANGED event takes no items, so both item pointers are null and
                // no flags are passed.
                ShellNativeMethods.SHChangeNotify(ShellNativeMethods.AssocChangedEvent, ShellNativeMethods.NoFlags, IntPtr.Zero, IntPtr.Zero);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "ApplicationRegistrar.NotifyShell");
                return false;
            }
        }

        private static class ShellNativeMethods
        {
            /// <summary>
            /// SHCNE_ASSOCCHANGED from the Windows shell API.
            /// </summary>
            public const UInt32 AssocChangedEvent = 0x8000000;
            public const UInt32 NoFlags = 0;

            [System.Runtime.InteropServices.DllImport("shell32.dll")]
            public static extern void SHChangeNotify(UInt32 wEventId, UInt32 uFlags, IntPtr dwItem1, IntPtr dwItem2);
        }

        /// <summary>
        /// The result becomes the ProgID key's default value and is combined into verb labels, for
        /// example "Install Plugin" or "Edit Plugin". Unknown names fall back to "File".
        /// </summary>
        private static String GetFileExtensionDisplayName(String fileExtension)
        {
            return fileExtension switch
            {
                ProtocolPlugin4 => "Plugin",
                ProtocolPlugin5 => "Plugin",
                FileTypePlugin4 => "Plugin",
                FileTypePlugin5 => "Plugin",
                ProtocolIcon => "Icon",
                ProtocolSound => "Sound",
                _ => "File",
            };
        }

        /// <summary>
        /// Reigster file extensions in registry for file opening. 
        /// </summary>
        public static Boolean Register()
        {
            var filepath = new InstallContext();
            var success = false;
            try
            {
                if (!IsWindows())
                {
                    return false;
                }

                // Resolve the file path of the ServiceTool executable.
                filepath.InstallPath = Win32Helpers.GetZalbevanServiceToolFilePath();
                Tracer.Trace(String.Concat("ApplicationRegistrar.Register: LoupatPath = ", filepath.InstallPath, "\n"));
                
                // Get the paths to the program.
                if (!RegisterProtocol(ProtocolPlugin5, string.Concat("\"", filepath.InstallPath, "\" \"%1\""),filepath.InstallPath))
                {
                    Tracer.Error("ApplicationRegistrar.Register: Unable to register protocol");
                    success = false;
                }
                else
                {
                    success = true;
                }

                // The protocol step sets success, and later steps can only clear it, so true is
                // returned only if every step succeeds.
                var fileExtensionDisplayName = GetFileExtensionDisplayName(FileTypePlugin5);
                // RegisterFileExtension must run before the verbs because it first deletes the
                // ProgID key. Running it afterwards would erase the verbs. The || chain stops at
                // the first failure and skips the remaining verbs.
                if (!RegisterFileExtension(FileTypePlugin5, fileExtensionDisplayName, filepath.InstallPath)
                 || !RegisterFileExtensionVerb(FileTypePlugin5, "open", cmd("%1"), string.Concat("Install ", fileExtensionDisplayName), filepath.InstallPath)
                 || !RegisterFileExtensionVerb(FileTypePlugin5, "edit", cmd("%1"), string.Concat("Edit ", fileExtensionDisplayName), filepath.InstallPath))
                {
                    Tracer.Error("ServiceEntry.Register: Unable to register file extensions");
                    success = false;
                }

                // Within one extension, a failed step skips its remaining verbs through continue,
                // but later extensions are still attempted.
                foreach (var fileExtension in s_extensions)
                {
                    fileExtensionDisplayName = GetFileExtensionDisplayName(fileExtension);
                    if (!RegisterFileExtension(fileExtension, fileExtensionDisplayName, filepath.InstallPath))
                    {
                        Tracer.Error(String.Concat("ServiceEntry.Register: Unable to register file extension '", fileExtension, "'"));
                        success = false;
                        continue;
                    }
                    if (!RegisterFileExtensionVerb(fileExtension, "open", cmd("%1"), string.Concat("Install ", fileExtensionDisplayName), filepath.InstallPath))
                    {
                        Tracer.Error(String.Concat("ServiceEntry.Register: Unable to register file extension '", fileExtension, "'"));
                        success = false;
                        continue;
                    }
                    if (!RegisterFileExtensionVerb(fileExtension, "edit", cmd("%1"), string.Concat("Edit ", fileExtensionDisplayName),filepath.InstallPath))
                    {
                        Tracer.Error(String.Concat("ServiceEntry.Register: Unable to register file extension '", fileExtension, "'"));
                        success = false;
                        continue;
                    }
                }

                // NotifyShell's result is ignored, so the return value reflects only the registry
                // writes.
                NotifyShell();
                Tracer.Trace($"ApplicationRegistrar.Register: status {success} LoupatPath -> {filepath.InstallPath}\n");
                return success;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "ApplicationRegistrar.Register");
                return false;
            }

            // Reads filepath when called, so it sees the path set above. For install path
            // C:\T\tool.exe, cmd("%1") yields "C:\T\tool.exe" "%1"; the shell replaces %1 with the
            // opened file's path.
            String cmd(String arguments) => String.Concat("\"", filepath.InstallPath, "\" \"", arguments, "\"");
        }

        /// <summary>
        /// Unregister file extensions from registry.
        /// </summary>
        public static Boolean Unregister()
        {
            var success = false;
            try
            {
                if (!IsWindows())
                {
                    return false;
                }

                // Every delete is attempted even after one fails. A single failure makes the
                // overall result false.
                success = true;
                if (!UnregisterProtocol(ProtocolPlugin5))
                {
                    Tracer.Error("ApplicationRegistrar.Unregister: Unable to unregister protocol");
                    success = false;
                }

                if (!UnregisterFileExtension(FileTypePlugin5))
                {
                    Tracer.Error("ApplicationRegistrar.Unregister: Unable to unregister file extensions");
                    success = false;
                }

                foreach (var fileExtension in s_extensions)
                {
                    // FileTypePlugin5 was already removed above, so it is skipped here to avoid a
                    // second delete that would report failure.
                    if (fileExtension != FileTypePlugin5 && !UnregisterFileExtension(fileExtension))
                    {
                        Tracer.Error(String.Concat("ServiceEntry.Unregister: Unable to unregister file extension '", fileExtension, "'"));
                        success = false;
                    }
                }

                NotifyShell();
                Tracer.Trace($"ApplicationRegistrar.Unregister : -> {success}");
                return success;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "ApplicationRegistrar.Unregister");
                return false;
            }
        }

        /// <summary>
        /// Logs the non-Windows case so that callers only need to check the bool.
        /// </summary>
        private static Boolean IsWindows()
        {
            if (Helpers.IsWindows())
            {
                return true;
            }

            Tracer.Error("ApplicationRegistrar.IsWindows: Running on non-Windows platform");
            return false;
        }

        /// <summary>
        /// Normalizes input shared by the register and unregister helpers. For example, "lp5"
        /// becomes ".lp5" with progIDName ".lp5.program", and ".lp5" is left as is. An empty verb
        /// becomes "open". A null or empty extension throws on the index check.
        /// </summary>
        private static void GetVariables(ref String extension, ref String verb, out String progIDName)
        {
            if (extension[0] != '.')
            {
                extension = "." + extension;
            }

            if (String.IsNullOrEmpty(verb))
            {
                verb = "open";
            }

            progIDName = String.Concat(extension, ".program");
        }

        /// <summary>
        /// Builds Software\Classes\.ext with the ProgID name as its value, adds DefaultIcon under
        /// the key reported back through progID, then creates the ProgID key holding the display
        /// name. It stops at the first failed write, which can leave earlier keys in place.
        /// </summary>
        public static Boolean RegisterFileExtension(String fileExtension, String fileExtensionDisplayName, String fileExtensionIconPath)
        {
            // The result is ignored because a first-time registration has nothing to delete.
            UnregisterFileExtension(fileExtension);

            String progIDName;
            // Get the program identifier to be saved in the registry.
            String progID;
            String verb = String.Empty;
            GetVariables(ref fileExtension, ref verb, out progIDName);
            // Create a new registry key for the extension with the program identifier as a value
            if (!Registry64.CreateSubKey(Hive, ApplicationKeyPath, fileExtension, out progID, progIDName))
            {
                return false;
            }

            if (!Registry64.CreateSubKey(Hive, progID, "DefaultIcon", fileExtensionIconPath))
            {
                return false;
            }

            return Registry64.CreateSubKey(Hive, ApplicationKeyPath, progIDName, out _, fileExtensionDisplayName);
        }

        /// <summary>
        /// Adds shell\&lt;verb&gt; under the ProgID key with its label, an Icon value and a command
        /// subkey. For verb "open" on "lp5", the command lands at
        /// Software\Classes\.lp5.program\shell\open\command.
        /// </summary>
        public static Boolean RegisterFileExtensionVerb(String fileExtension, String verb, String command, String verbDisplayName, String iconPath)
        {
            // Get the A progIDName to be saved in the registry.
            String progIDName;
            // The ProgID name must match the one RegisterFileExtension wrote, or the extension key
            // would point at a ProgID without verbs.
            GetVariables(ref fileExtension, ref verb, out progIDName);

            // Get the program identifier to be saved in the registry.
            if (!Registry64.CreateSubKey(Hive, ApplicationKeyPath, progIDName, out var progID, null))
            {
                return false;
            }
            if (!Registry64.CreateSubKey(Hive, progID, String.Concat("shell\\", verb), out var verbSubkey, verbDisplayName))
            {
                return false;
            }
            if (!Registry64.WriteValue(Hive, verbSubkey, "Icon", iconPath))
            {
                return false;
            }

            return Registry64.CreateSubKey(Hive, verbSubkey, "command", command);
        }

        /// <summary>
        /// Deletes the ProgID key first. If that fails, false is returned and the extension key is
        /// left in place.
        /// </summary>
        public static Boolean UnregisterFileExtension(String fileExtension)
        {
            var verb = String.Empty;
            String progIDName;
            GetVariables(ref fileExtension, ref verb, out progIDName);

            // Get the progID and remove the registry subkey for the file extension.
            if (!Registry64.DeleteSubKey(Hive, ApplicationKeyPath, progIDName))
            {
                return false;
            }

            return Registry64.DeleteSubKey(Hive, ApplicationKeyPath, fileExtension);
        }

        /// <summary>
        /// Follows the Windows URL-scheme layout. The empty "URL Protocol" value marks the key as a
        /// scheme, and shell\open\command holds the handler. Register passes "path" "%1", so the
        /// shell replaces %1 with the full URL that was opened.
        /// </summary>
        public static Boolean RegisterProtocol(String protocolName, String protocolHandlerCommand, String iconPath)
        {
            // Unregister first to ensure no conflicts
            UnregisterProtocol(protocolName);
            
            // Create the main protocol key with the display name
            if (!Registry64.CreateSubKey(Hive, ApplicationKeyPath, protocolName, out var protocolKey, "URL Protocol"))
            {
                return false;
            }
            
            // Write an empty value
            if (!Registry64.WriteValue(Hive, protocolKey, "URL Protocol", ""))
            {
                return false;
            }
            
            // Create the DefaultIcon subkey and set it to the icon path
            if (!Registry64.CreateSubKey(Hive, protocolKey, "DefaultIcon", out var iconKey, iconPath))
            {
                return false;
            }
            
            // Create the shell\open subkey
            if (!Registry64.CreateSubKey(Hive, protocolKey, "shell\\open", out var openKey, ""))
            {
                return false;
            }

            // Stores CompanyName as FriendlyAppName on the open verb.
            if (!Registry64.WriteValue(Hive, openKey, "FriendlyAppName", CompanyName))
            {
                return false;
            }
            
            // Create the shell\open\command subkey and set it to the protocol handler command
            return Registry64.CreateSubKey(Hive, openKey, "command", out var commandKey, protocolHandlerCommand);
        }

        /// <summary>
        /// Uses the same path as ApplicationKeyPath, written as a literal. Both must stay equal so
        /// that deletion targets the key RegisterProtocol created.
        /// </summary>
        public static Boolean UnregisterProtocol(String protocolName)
        {
            return Registry64.DeleteSubKey(Hive, "Software\\Classes", protocolName);
        }
    }
}
