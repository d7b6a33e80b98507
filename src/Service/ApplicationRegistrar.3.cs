/*
 * Registers and removes per-user Windows shell integration for the service tool: a URL scheme,
 * plus file extensions that each point at a ProgID whose verbs launch the tool with the clicked
 * path or URL. Register and Unregister are the entry points. They stop early off Windows, then
 * call the lower-level register and unregister helpers for each name, keep going after a failure
 * but record it in their result, and finish by telling the shell that associations changed. All
 * keys live under Software\Classes of the current-user hive, and GetVariables derives every ProgID
 * from its dotted extension, so both sides address the same keys.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Runtime.InteropServices;

    public static class ApplicationRegistrar
    {

        /// <summary>
        /// Current-user hive, so only the signed-in user's class associations are written or
        /// removed.
        /// </summary>
        private const Registry64Hive Hive = Registry64Hive.CurrentUser;

        private const string ClassesKeyPath = "Software\\Classes";

        private const String ApplicationScheme = "zalbevan";

        private const String Plugin4Name = "lplug4";

        private const String Plugin5Name = "lplug5";

        private const String IconsName = "licons";

        private const String SoundsName = "lsounds";

        private const String Profile4Extension = "lp4";

        private const String Profile5Extension = "lp5";

        /// <summary>
        /// Extensions handled by the shared loops in Register and Unregister. Null slots are
        /// skipped, and GetVariables adds a dot to undotted entries, so "lp4" and ".lp4" address
        /// the same keys.
        /// </summary>
        private static readonly String[] FileExtensions = new String[] { ".lp4", Profile4Extension, null, null, ".lplug4", null, null, null, ".ltslides", ".lctemplate", null, null, null };

        public static Boolean NotifyShell()
        {
            try
            {
                if (IsWindows() == false)
                {
                    return false;
                }

                // Broadcasts that file associations changed so the shell refreshes icons and
                // verbs; no item is named, hence the two zero pointers.
                NativeMethods.SHChangeNotify(NativeMethods.SHCNE_ASSOCCHANGED, NativeMethods.SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
                return true;
            }
            catch (System.Exception exception)
            {
                // Failures are only logged, and the caller gets false instead of an exception.
                Tracer.Error(exception, "ApplicationRegistrar.NotifyShell exception");
            }

            return false;
        }

        /// <summary>
        /// Matches only dotted forms, so a bare "lp4" falls through to the generic "Zalbevan File"
        /// name.
        /// </summary>
        private static String GetFileExtensionDisplayName(String fileExtension)
        {
            switch (fileExtension)
            {
                case ".lp4":
                case ".lp5":
                    return "Zalbevan Profile";
                case ".licons":
                    return "Zalbevan Icons/Sounds";
                case ".lsounds":
                    return "Zalbevan Icons/Sounds";
                case ".lplug4":
                case ".lplug5":
                    return "Zalbevan Plugin/Package";
            }
            return "Zalbevan File";
        }

        public static Boolean Register()
        {
            try
            {
                if (IsWindows() == false)
                {
                    return false;
                }

                var toolFilePath = Win32Helpers.GetZalbevanServiceToolFilePath();
                Tracer.Trace("ApplicationRegistrar.Register using tool '" + toolFilePath + "'");

                // Stays true unless a step fails; later steps still run after a failure, so one
                // bad key does not stop the rest.
                Boolean success = true;

                // The scheme handler receives the whole URL as one quoted argument after the
                // quoted tool path, and the tool path doubles as the icon.
                if (RegisterProtocol("lplugreg", $"\"{toolFilePath}\" \"%1\"", toolFilePath) == false)
                {
                    Tracer.Error("ApplicationRegistrar.Register failed registering protocol");
                    success = false;
                }

                String displayName = GetFileExtensionDisplayName(".lplug5");
                // The || chain short-circuits: if the extension keys cannot be written, neither
                // verb is attempted, and a failed open verb skips install.
                if (!RegisterFileExtension(".lplug5", displayName, toolFilePath) || !RegisterFileExtensionVerb(".lplug5", "open", GetCommand(ApplicationScheme), $"Install {displayName}", toolFilePath) || !RegisterFileExtensionVerb(".lplug5", "install", GetCommand(SoundsName), $"Install {displayName}", toolFilePath))
                {
                    Tracer.Error("ApplicationRegistrar.Register failed registering extension .lplug5");
                    success = false;
                }

                String[] fileExtensions = FileExtensions;
                for (Int32 index = 0; index < fileExtensions.Length; index++)
                {
                    String fileExtension = fileExtensions[index];
                    if (fileExtension == null)
                    {
                        continue;
                    }

                    displayName = GetFileExtensionDisplayName(fileExtension);
                    // Every listed extension gets the same two verbs: open passes the path
                    // prefixed with the Plugin5Name value, install with the Plugin4Name value.
                    if (!RegisterFileExtension(fileExtension, displayName, toolFilePath) || !RegisterFileExtensionVerb(fileExtension, "open", GetCommand(Plugin5Name), $"Install {displayName}", toolFilePath) || !RegisterFileExtensionVerb(fileExtension, "install", GetCommand(Plugin4Name), $"Install {displayName}", toolFilePath))
                    {
                        Tracer.Error($"ApplicationRegistrar.Register failed registering extension \"{fileExtension}\"");
                        success = false;
                    }
                }

                // Runs even after partial failure so whatever was written becomes visible; an
                // exception above skips it.
                NotifyShell();

                Tracer.Trace($"ApplicationRegistrar.Register finished with result {success} for tool '{toolFilePath}'");
                return success;

                // Builds commands such as tool "prefix%1". The prefix and the file path end up in
                // one quoted argument, and the tool path itself is quoted separately.
                String GetCommand(String argument)
                {
                    // With toolFilePath C:\T\tool.exe and argument lplug5 this yields
                    // "C:\T\tool.exe" "lplug5%1", and the shell replaces %1 with the clicked path.
                    return "\"" + toolFilePath + "\" \"" + argument + "%1\"";
                }
            }
            catch (System.Exception exception)
            {
                // Any exception aborts the remaining registrations and the shell notification, and
                // the result is false.
                Tracer.Error(exception, "ApplicationRegistrar.Register exception");
                return false;
            }
        }

        public static Boolean Unregister()
        {
            try
            {
                if (IsWindows() == false)
                {
                    return false;
                }

                Boolean success = true;

                if (UnregisterProtocol("lplugreg") == false)
                {
                    Tracer.Error("ApplicationRegistrar.Unregister failed unregistering protocol");
                    success = false;
                }

                // Profile4Extension has no dot; GetVariables turns it into .lp4 before deleting.
                if (UnregisterFileExtension(Profile4Extension) == false)
                {
                    Tracer.Error($"ApplicationRegistrar.Unregister failed unregistering extension \"{Profile4Extension}\"");
                    success = false;
                }

                if (UnregisterFileExtension(".lplug5") == false)
                {
                    Tracer.Error("ApplicationRegistrar.Unregister failed unregistering extension .lplug5");
                    success = false;
                }

                String[] fileExtensions = FileExtensions;
                for (Int32 index = 0; index < fileExtensions.Length; index++)
                {
                    String fileExtension = fileExtensions[index];
                    if (fileExtension == null)
                    {
                        continue;
                    }

                    if (UnregisterFileExtension(fileExtension) == false)
                    {
                        Tracer.Error($"ApplicationRegistrar.Unregister failed unregistering extension \"{fileExtension}\"");
                        success = false;
                    }
                }

                // Notifies even after partial failure so removed associations disappear from the
                // shell.
                NotifyShell();

                Tracer.Trace($"ApplicationRegistrar.Unregister finished with result {success}");
                return success;
            }
            catch (System.Exception exception)
            {
                Tracer.Error(exception, "ApplicationRegistrar.Unregister exception");
                return false;
            }
        }

        /// <summary>
        /// Guard used by NotifyShell, Register and Unregister; the public lower-level register and
        /// unregister helpers do not call it.
        /// </summary>
        private static Boolean IsWindows()
        {
            if (Helpers.IsWindows() == true)
            {
                return true;
            }

            Tracer.Error("ApplicationRegistrar.IsWindows called on non Windows OS - ignoring");
            return false;
        }

        /// <summary>
        /// Replaces any earlier registration. First the old keys are deleted, then the extension
        /// key is written with the ProgID as its value and given a DefaultIcon subkey, and finally
        /// the ProgID key is written with the display name. For example, "lp4" becomes key .lp4
        /// pointing at ProgID .lp4_. Verbs are added by RegisterFileExtensionVerb, which must run
        /// afterwards because this call deletes the ProgID key that holds them.
        /// </summary>
        public static Boolean RegisterFileExtension(String fileExtension, String fileExtensionDisplayName, String fileExtensionIconPath)
        {
            // Result ignored so that a failed delete does not block the new registration.
            UnregisterFileExtension(fileExtension);

            String verb = "";
            GetVariables(ref fileExtension, ref verb, out var progId);
            if (Registry64.CreateSubKey(Hive, ClassesKeyPath, fileExtension, out var extensionKeyPath, progId) == false)
            {
                return false;
            }

            if (Registry64.CreateSubKey(Hive, extensionKeyPath, "DefaultIcon", fileExtensionIconPath) == false)
            {
                return false;
            }

            return Registry64.CreateSubKey(Hive, ClassesKeyPath, progId, out _, fileExtensionDisplayName);
        }

        /// <summary>
        /// Writes ProgID\shell\&lt;verb&gt; with the display name, an Icon value and a command
        /// subkey holding the command line. The ProgID key is created with no value, so this works
        /// whether or not the extension was registered first. An empty verb becomes open.
        /// </summary>
        public static Boolean RegisterFileExtensionVerb(String fileExtension, String verb, String command, String verbDisplayName, String iconPath)
        {
            GetVariables(ref fileExtension, ref verb, out var progId);
            if (Registry64.CreateSubKey(Hive, ClassesKeyPath, progId, out var progIdKeyPath, (String)null) == false)
            {
                return false;
            }

            if (Registry64.CreateSubKey(Hive, progIdKeyPath, "shell\\" + verb, out var verbKeyPath, verbDisplayName) == false)
            {
                return false;
            }

            if (Registry64.WriteValue(Hive, verbKeyPath, "Icon", iconPath) == false)
            {
                return false;
            }

            return Registry64.CreateSubKey(Hive, verbKeyPath, "command", command);
        }

        /// <summary>
        /// Deletes the ProgID key before the extension key; if the first delete fails, the
        /// extension key is left in place and false is returned.
        /// </summary>
        public static Boolean UnregisterFileExtension(String fileExtension)
        {
            String verb = "";
            GetVariables(ref fileExtension, ref verb, out var progId);
            if (Registry64.DeleteSubKey(Hive, ClassesKeyPath, progId) == false)
            {
                return false;
            }

            return Registry64.DeleteSubKey(Hive, ClassesKeyPath, fileExtension);
        }

        /// <summary>
        /// Normalizes arguments shared by the register and unregister paths: a missing leading dot
        /// is added, a null or empty verb becomes open, and the ProgID is the dotted extension plus
        /// an underscore, e.g. licons gives .licons and .licons_. fileExtension must be non-null
        /// and non-empty, because index 0 is read directly and would throw.
        /// </summary>
        private static void GetVariables(ref String fileExtension, ref String verb, out String progId)
        {
            // Check args
            if (fileExtension[0] != '.')
            {
                fileExtension = "." + fileExtension;
            }

            if (String.IsNullOrEmpty(verb))
            {
                verb = "open";
            }

            progId = fileExtension + "_";
        }

        /// <summary>
        /// Builds the standard URL-scheme layout: the scheme key with value URL:&lt;name&gt;, an
        /// empty URL Protocol value marking it as a scheme, a DefaultIcon, a shell key whose
        /// default value makes open the default verb, and open\command holding the handler. A
        /// failing step returns false at once and leaves the keys written so far in place.
        /// </summary>
        public static Boolean RegisterProtocol(String protocolName, String protocolHandlerCommand, String iconPath)
        {
            // Clears a previous registration first; the result is ignored so a failed delete does
            // not block registration.
            UnregisterProtocol(protocolName);

            if (Registry64.CreateSubKey(Hive, ClassesKeyPath, protocolName, out var protocolKeyPath, "URL:" + protocolName) == false)
            {
                return false;
            }

            if (Registry64.WriteValue(Hive, protocolKeyPath, "URL Protocol", "") == false)
            {
                return false;
            }

            if (Registry64.CreateSubKey(Hive, protocolKeyPath, "DefaultIcon", out _, iconPath) == false)
            {
                return false;
            }

            if (Registry64.CreateSubKey(Hive, protocolKeyPath, "shell", out var shellKeyPath, "") == false)
            {
                return false;
            }

            if (Registry64.WriteValue(Hive, shellKeyPath, "", "open") == false)
            {
                return false;
            }

            return Registry64.CreateSubKey(Hive, shellKeyPath, "open\\command", out _, protocolHandlerCommand);
        }

        public static Boolean UnregisterProtocol(String protocolName)
        {
            return Registry64.DeleteSubKey(Hive, ClassesKeyPath, protocolName);
        }

        /// <summary>
        /// Win32 shell32 import used by NotifyShell; the constants are the Win32 values for an
        /// association-change event and ID-list item flags.
        /// </summary>
        private class NativeMethods
        {

            public const UInt32 SHCNE_ASSOCCHANGED = 0x08000000;

            public const UInt32 SHCNF_IDLIST = 0x00000000;

            [DllImport("shell32.dll", EntryPoint = "SHChangeNotify")]
            public static extern void SHChangeNotify(UInt32 wEventId, UInt32 uFlags, IntPtr dwItem1, IntPtr dwItem2);

        }

    }
}
