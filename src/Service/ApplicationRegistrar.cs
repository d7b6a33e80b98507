/*
 * Registers the tool under the current user's Software\Classes key and removes it again: an
 * zalbevan link protocol, plus six file extensions that each get a type key, an icon and "open" and
 * "install" verbs. Register and Unregister do nothing and return false when not on Windows.
 * Failures are logged and added up rather than stopping the run, so one broken type does not block
 * the others. Both finish by calling NotifyShell so Explorer rereads the associations. Each
 * register helper first calls its unregister twin, so running Register again rewrites the keys
 * from a clean state.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Runtime.InteropServices;

    public static class ApplicationRegistrar
    {
        private const Registry64Hive HKEY_CURRENT_USER = Registry64Hive.CurrentUser;

        private const string ClassesRoot = @"Software\Classes";
        private const string ZalbevanProtocolName = "zalbevan";
        private const string Lplug4FileExtension = "lplug4";
        private const string Lplug5FileExtension = "lplug5";
        private const string LiconsFileExtension = "licons";
        private const string LsoundsFileExtension = "lsounds";
        private const string Lp4FileExtension = "lp4";
        private const string Lp5FileExtension = "lp5";

        /// <summary>
        /// These are handled by the loops in Register and Unregister; lplug4 is left out because
        /// its "open" verb calls a different command.
        /// </summary>
        private static readonly string[] AdditionalFileTypes =
        {
            Lplug5FileExtension,
            LiconsFileExtension,
            LsoundsFileExtension,
            Lp4FileExtension,
            Lp5FileExtension,
        };

        private class NativeMethods
        {
            /// <summary>
            /// Sent with SHCNF_IDLIST and both items zero; this tells the shell that associations
            /// changed without naming a single item.
            /// </summary>
            public const uint SHCNE_ASSOCCHANGED = 0x08000000;
            public const uint SHCNF_IDLIST = 0x0;

            [DllImport("shell32.dll", EntryPoint = "SHChangeNotify")]
            public static extern void SHChangeNotify(uint id, uint flags, nint item1, nint item2);
        }

        public static bool NotifyShell()
        {
            try
            {
                if (!IsWindows())
                {
                    return false;
                }

                NativeMethods.SHChangeNotify(NativeMethods.SHCNE_ASSOCCHANGED, NativeMethods.SHCNF_IDLIST, 0, 0);

                // SHChangeNotify returns nothing, so true only means the call did not throw.
                return true; // Considering this a success; we don't know if it actually succeeded
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, @"NotifyShell: failed");
                return false;
            }
        }

        /// <summary>
        /// The lplug4/lplug5 and lp4/lp5 pairs share a name; any other extension falls back to the
        /// generic label.
        /// </summary>
        private static string GetFileExtensionDisplayName(string fileExtension) =>
            fileExtension switch
            {
                Lplug4FileExtension or Lplug5FileExtension => "Zalbevan Plugin",
                LiconsFileExtension => "Zalbevan Icon",
                LsoundsFileExtension => "Zalbevan Sound",
                Lp4FileExtension or Lp5FileExtension => "Zalbevan Profile",
                _ => "Zalbevan File",
            };

        public static bool Register()
        {
            string exePath;

            // Builds the verb command line, e.g. key "Zalbevan.Service.InstallHelper" gives the quoted
            // exePath + " Zalbevan.Service.InstallHelper \"%1\"", where %1 is the path of the file the
            // shell opens.
            string buildVerbCommand(string key) =>
                "\"" + exePath + "\" " + key + " \"%1\"";

            try
            {
                if (!IsWindows())
                {
                    return false;
                }

                exePath = Win32Helpers.GetZalbevanServiceToolFilePath();
                Tracer.Trace($@"RegisterZalbevanServiceToolDataTypes: Owner: '{exePath}'");

                var success = true;

                // The handler command passes the clicked URL in place of %1 after a --url switch,
                // with the exe path quoted.
                if (!RegisterProtocol(ZalbevanProtocolName, $"\"{exePath}\" \"--url\" \"%1\"", exePath))
                {
                    Tracer.Error($@"RegisterZalbevanServiceToolDataTypes: Failed to register protocol");
                    success = false; // Continue execution instead of returning early
                }

                var displayName = GetFileExtensionDisplayName(Lplug4FileExtension);
                // The || chain stops at the first failure, so if the type key cannot be written,
                // neither verb is attempted for this extension.
                if (!RegisterFileExtension(Lplug4FileExtension, displayName, exePath)
                    || !RegisterFileExtensionVerb(
                        Lplug4FileExtension,
                        "open",
                        buildVerbCommand("zalbevan.serviceandservicesdk"),
                        "Open in " + displayName,
                        exePath)
                    || !RegisterFileExtensionVerb(
                        Lplug4FileExtension,
                        "install",
                        buildVerbCommand("Zalbevan.Service.InstallHelper"),
                        "Install " + displayName,
                        exePath))
                {
                    Tracer.Error($@"RegisterZalbevanServiceToolDataTypes: Failed to register lplug");
                    success = false; // Continue execution instead of returning early
                }

                // A failure on one extension only clears success; the loop still registers the
                // rest.
                foreach (var fileExtension in AdditionalFileTypes)
                {
                    displayName = GetFileExtensionDisplayName(fileExtension);
                    if (!RegisterFileExtension(fileExtension, displayName, exePath) ||
                        !RegisterFileExtensionVerb(
                            fileExtension,
                            "open",
                            buildVerbCommand("Zalbevan.Service.ContentService"),
                            "Open in " + displayName,
                            exePath) ||
                        !RegisterFileExtensionVerb(
                            fileExtension,
                            "install",
                            buildVerbCommand("Zalbevan.Service.InstallHelper"),
                            "Install " + displayName,
                            exePath))
                    {
                        Tracer.Error($@"RegisterZalbevanServiceToolDataTypes: Failed to register lplug for '{fileExtension}'");
                        success = false; // Continue with other file types
                    }
                }

                // Called even when some steps failed, so the shell picks up whatever was written.
                NotifyShell();
                Tracer.Trace($@"RegisterZalbevanServiceToolDataTypes: returning '{success}', owner '{exePath}'");
                return success;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $@"RegisterZalbevanServiceToolDataTypes: exception");
                return false;
            }
        }

        public static bool Unregister()
        {
            try
            {
                if (!IsWindows())
                {
                    return false;
                }

                var success = true;

                // Each step runs even after an earlier one fails, so as much as possible is
                // removed.
                if (!UnregisterProtocol(ZalbevanProtocolName))
                {
                    Tracer.Error($@"UnregisterZalbevanServiceToolDataTypes: exception");
                    success = false;
                }

                if (!UnregisterFileExtension(Lplug4FileExtension))
                {
                    Tracer.Error($@"UnregisterFileExtension: '{Lplug4FileExtension}'");
                    success = false;
                }

                foreach (var fileExtension in AdditionalFileTypes)
                {
                    if (!UnregisterFileExtension(fileExtension))
                    {
                        Tracer.Error($@"UnregisterFileExtension: '{fileExtension}'");
                        success = false;
                    }
                }

                NotifyShell();
                Tracer.Trace($@"UnregisterZalbevanServiceToolDataTypes: returning {success}");
                return success;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "UnregisterZalbevanServiceToolDataTypes: exception");
                return false;
            }
        }

        /// <summary>
        /// Logs the skip under the register tag, even when Unregister or NotifyShell is the caller.
        /// </summary>
        private static bool IsWindows()
        {
            if (Helpers.IsWindows())
            {
                return true;
            }

            Tracer.Error($@"RegisterZalbevanServiceToolDataTypes: ignored on non-Windows environment");
            return false;
        }

        public static bool RegisterFileExtension(string fileExtension, string fileExtensionDisplayName, string fileExtensionIconPath)
        {
            // The result is ignored: on a first install there is nothing to delete.
            UnregisterFileExtension(fileExtension);

            var verb = string.Empty;

            // For "lplug4", GetVariables gives ".lplug4" and ".lplug4.open"; the extension key is
            // created with that second name passed as its value, and DefaultIcon goes under the
            // extension key.
            GetVariables(ref fileExtension, ref verb, out var fileExtensionVerbHKEY);
            if (!Registry64.CreateSubKey(HKEY_CURRENT_USER, ClassesRoot, fileExtension, out var fileExtensionHKEY, fileExtensionVerbHKEY)
            ||  !Registry64.CreateSubKey(HKEY_CURRENT_USER, fileExtensionHKEY, "DefaultIcon", fileExtensionIconPath))
            {
                return false;
            }

            // The ".lplug4.open" type key is created under Software\Classes with the display name.
            return Registry64.CreateSubKey(HKEY_CURRENT_USER, ClassesRoot, fileExtensionVerbHKEY, out var _, fileExtensionDisplayName);
        }

        public static bool RegisterFileExtensionVerb(string fileExtension, string verb, string command, string verbDisplayName, string iconPath)
        {
            string verbKey;

            var fileExtensionHKEY = string.Empty;

            // The subkey name always ends in ".open" whatever the verb, so both "open" and
            // "install" are written under the same ".ext.open" type key, as shell\open and
            // shell\install.
            GetVariables(ref fileExtension, ref verb, out var fileExtensionVerbHKEY);
            if (!Registry64.CreateSubKey(HKEY_CURRENT_USER, ClassesRoot, fileExtensionVerbHKEY, out fileExtensionHKEY, null)
                || !Registry64.CreateSubKey(HKEY_CURRENT_USER, fileExtensionHKEY, @"shell\" + verb, out verbKey, verbDisplayName)
                || !Registry64.WriteValue(HKEY_CURRENT_USER, verbKey, "Icon", iconPath))
            {
                return false;
            }

            // The command subkey gets the full command line that the shell runs for this verb.
            return Registry64.CreateSubKey(HKEY_CURRENT_USER, verbKey, "command", command);
        }

        public static bool UnregisterFileExtension(string fileExtension)
        {
            var fileExtensionVerbHKEY = string.Empty;

            var verb = string.Empty;

            // Uses the same naming as the register helpers, so it removes exactly the keys they
            // created.
            GetVariables(ref fileExtension, ref verb, out fileExtensionVerbHKEY);
            // The type key is removed first; if that delete fails, the extension key is left in
            // place and false is returned.
            if (!Registry64.DeleteSubKey(HKEY_CURRENT_USER, ClassesRoot, fileExtensionVerbHKEY))
            {
                return false;
            }

            return Registry64.DeleteSubKey(HKEY_CURRENT_USER, ClassesRoot, fileExtension);
        }

        /// <summary>
        /// Throws on an empty extension because of the [0] index; callers always pass non-empty
        /// constants.
        /// </summary>
        private static void GetVariables(ref string fileExtension, ref string verb, out string fileExtensionVerbHKEY)
        {
            // Lets callers pass "lp4" or ".lp4" and get the same key.
            if (fileExtension[0] != '.')
            {
                fileExtension = '.' + fileExtension;
            }

            if (string.IsNullOrEmpty(verb))
            {
                verb = "open";
            }

            // The verb is normalized to "open" when empty, but it does not affect the key name
            // returned here.
            fileExtensionVerbHKEY = fileExtension + "." + "open";
        }

        public static bool RegisterProtocol(string protocolName, string protocolHandlerCommand, string iconPath)
        {
            // Clears any earlier registration so stale subkeys do not survive.
            UnregisterProtocol(protocolName);

            // Order matters: the protocol key is created first, then DefaultIcon and shell\open
            // under it, and the "URL Protocol" value goes on the protocol key; any failure stops the
            // chain and leaves the later keys unwritten.
            if (!Registry64.CreateSubKey(HKEY_CURRENT_USER, ClassesRoot, protocolName, out var protocolNameHKEY, "URL:Protocol")
                || !Registry64.WriteValue(HKEY_CURRENT_USER, protocolNameHKEY, "", "")
                || !Registry64.CreateSubKey(HKEY_CURRENT_USER, protocolNameHKEY, @"DefaultIcon", out _, iconPath)
                || !Registry64.CreateSubKey(HKEY_CURRENT_USER, protocolNameHKEY, @"shell\open", out var shellOpenKey, "") || !Registry64.WriteValue(HKEY_CURRENT_USER, protocolNameHKEY, "URL Protocol", ""))
            {
                return false;
            }

            // The command subkey under shell\open holds the handler command line.
            return Registry64.CreateSubKey(HKEY_CURRENT_USER, shellOpenKey, @"command", out var _, protocolHandlerCommand);
        }

        public static bool UnregisterProtocol(string protocolName)
        {
            return Registry64.DeleteSubKey(HKEY_CURRENT_USER, ClassesRoot, protocolName);
        }
    }
}
