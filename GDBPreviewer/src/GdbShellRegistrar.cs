/*
 * Writes per-user registry entries so Explorer offers an open command on folders named *.gdb and
 * opens .gdb, .shp and .mdb items with GDBPreviewer.exe from the chosen install directory, and
 * removes them on uninstall. Install builds the executable path once and passes it to each
 * register method, and each one writes a quoted command of the form "exe" "%1". Install then
 * records the install directory and tells the shell that associations changed. Uninstall mirrors
 * this: each delete method first checks that an entry still belongs to the tool, either by a
 * GDBPreviewerOwner marker of "1" or by a command naming GDBPreviewer.exe, before it removes
 * anything. Both paths finish with the same shell refresh.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace GdbSchemaParser;

/// <summary>
/// Explorer file-action entry for the current user only:
/// right-click a folder such as *.gdb and launch schema preview with that path.
/// </summary>
public static class GdbShellRegistrar
{
    /// <summary>
    /// Stamped into the verb key, each ProgId key and the install metadata key. Nothing in this
    /// class reads it back, so changing it only alters the values written.
    /// </summary>
    private const string Version = "0.0.5-security-unblocked";
    /// <summary>
    /// Registered under Directory\shell, so it is offered on folders rather than files. The
    /// AppliesTo filter narrows it to folders whose names end in .gdb.
    /// </summary>
    private const string VerbKey = @"Software\Classes\Directory\shell\GdbPreviewer";

    /// <summary>
    /// The default value of this extension key names ProgId, and that is how Explorer finds the
    /// open command under ProgIdKey.
    /// </summary>
    private const string FileTypeKey = @"Software\Classes\.gdb";
    /// <summary>
    /// ProgIdKey must end in this same name, because the extension key refers to the ProgId by name
    /// and the command lives under ProgIdKey.
    /// </summary>
    private const string ProgId = "GDBPreviewer.FileGeodatabase";
    private const string ProgIdKey = @"Software\Classes\GDBPreviewer.FileGeodatabase";

    // Show the verb only when the selected container ends in .gdb.
    private const string AqsFilter = "System.FileName:\"*.gdb\"";

    // Also preview .shp files when the user explicitly opens them from Explorer.
    private const string ShpFileTypeKey = @"Software\Classes\.shp";
    /// <summary>
    /// The same pairing rule applies here: ShpProgIdKey must end in this exact name.
    /// </summary>
    private const string ShpProgId = "GDBPreviewer.Shapefile";
    private const string ShpProgIdKey = @"Software\Classes\GDBPreviewer.Shapefile";

    /// <summary>
    /// Handled like .gdb and .shp, except that no AlwaysShowExt value is written.
    /// </summary>
    private const string MdbFileTypeKey = @"Software\Classes\.mdb";
    private const string MdbProgId = "GDBPreviewer.PersonalGeodatabase";
    private const string MdbProgIdKey = @"Software\Classes\GDBPreviewer.PersonalGeodatabase";

    // SHChangeNotify constant.
    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    /// <summary>
    /// With SHCNE_ASSOCCHANGED both item arguments are passed as zero, so this item format flag has
    /// nothing to describe.
    /// </summary>
    private const uint SHCNF_IDLIST = 0x0000;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int wEventId, uint uFlags,
        nint dwItem1, nint dwItem2);

    /// <summary>Register directly against the chosen install directory.</summary>
    public static void Install(string installPath)
    {
        // Every registered command embeds this full path. If the executable moves after install,
        // the shell entries point at the old location until Install runs again.
        string exePath = Path.Combine(installPath, "GDBPreviewer.exe");
        // CreateSubKey opens a key that already exists, so running Install again overwrites values
        // in place instead of failing.
        RegisterFileType(exePath);
        RegisterShapefileType(exePath);
        RegisterPersonalGeodatabaseType(exePath);
        RegisterDirectoryVerb(exePath);
        RegisterInstallPath(installPath);
        // The refresh runs last so Explorer sees the complete set of keys in one notification.
        RefreshShell();
    }

    /// <summary>Remove user-level keys created by this app.</summary>
    public static void Uninstall()
    {
        // Each entry is removed only while it still looks owned, so entries that another program
        // has since taken over are left alone.
        DeleteDirectoryVerbIfOwned();
        DeleteProgIdIfOwned();
        DeleteFileTypeValuesIfOwned();
        DeleteShapefileProgIdIfOwned();
        DeleteShapefileFileTypeValuesIfOwned();
        DeletePersonalGeodatabaseProgIdIfOwned();
        DeletePersonalGeodatabaseFileTypeValuesIfOwned();
        // This metadata key has no owner check and is removed as a whole tree. A missing key is
        // not an error.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\GDB Previewer", throwOnMissingSubKey: false);
        RefreshShell();
    }

    /// <summary>
    /// The menu text goes into both the default value and MUIVerb. MultiSelectModel Single limits
    /// the verb to one selected folder, which matches the single %1 argument.
    /// </summary>
    private static void RegisterDirectoryVerb(string exePath)
    {
        using var key = Registry.CurrentUser.CreateSubKey(VerbKey);
        key.SetValue("", "用GDB Previewer打开");
        key.SetValue("AppliesTo", AqsFilter);
        key.SetValue("DefaultAppliesTo", AqsFilter);
        key.SetValue("MUIVerb", "用GDB Previewer打开");
        key.SetValue("MultiSelectModel", "Single");
        // DeleteDirectoryVerbIfOwned checks this marker first on uninstall.
        key.SetValue("GDBPreviewerOwner", "1");
        key.SetValue("Version", Version);

        using var cmd = key.CreateSubKey(@"command");
        // %1 = full path of the selected folder.
        cmd.SetValue("", $"\"{exePath}\" \"%1\"");
    }

    private static void RegisterFileType(string exePath)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(FileTypeKey))
        {
            key.SetValue("", ProgId);
            key.SetValue("PerceivedType", "document");
            key.SetValue("Content Type", "application/x-filegdb");
            // Written with an empty value. DeleteFileTypeValuesIfOwned is the only cleanup that
            // removes it.
            key.SetValue("AlwaysShowExt", "");
            using var openWith = key.CreateSubKey(@"OpenWithProgids");
            // The ProgId is also listed under OpenWithProgids with an empty value, so it keeps
            // appearing in Open With even if another program later takes over the default value.
            openWith.SetValue(ProgId, "");
        }

        using (var progId = Registry.CurrentUser.CreateSubKey(ProgIdKey))
        {
            progId.SetValue("", "File Geodatabase");
            progId.SetValue("GDBPreviewerOwner", "1");
            progId.SetValue("Version", Version);
            using var shell = progId.CreateSubKey(@"shell");
            // Makes open the default verb. The command key written below supplies what open runs.
            shell.SetValue("", "open");
        }

        // Opened by full path after the ProgId block is disposed. CreateSubKey creates the
        // intermediate shell\open keys as needed.
        using var cmd = Registry.CurrentUser.CreateSubKey(
            $@"{ProgIdKey}\shell\open\command");
        cmd.SetValue("", $"\"{exePath}\" \"%1\"");
    }

    private static void RegisterShapefileType(string exePath)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(ShpFileTypeKey))
        {
            key.SetValue("", ShpProgId);
            key.SetValue("PerceivedType", "document");
            key.SetValue("Content Type", "application/x-esri-shape");
            using var openWith = key.CreateSubKey(@"OpenWithProgids");
            openWith.SetValue(ShpProgId, "");
        }

        using (var progId = Registry.CurrentUser.CreateSubKey(ShpProgIdKey))
        {
            progId.SetValue("", "ESRI Shapefile");
            progId.SetValue("GDBPreviewerOwner", "1");
            progId.SetValue("Version", Version);
            using var shell = progId.CreateSubKey(@"shell");
            shell.SetValue("", "open");
        }

        using var cmd = Registry.CurrentUser.CreateSubKey(
            $@"{ShpProgIdKey}\shell\open\command");
        cmd.SetValue("", $"\"{exePath}\" \"%1\"");
    }

    private static void DeleteShapefileProgIdIfOwned()
    {
        // Opened read-only. If the key is missing, owned is null and the marker test is false
        // rather than throwing.
        using var owned = Registry.CurrentUser.OpenSubKey(ShpProgIdKey, false);
        bool ownsByMarker =
            string.Equals(owned?.GetValue("GDBPreviewerOwner") as string, "1",
                StringComparison.OrdinalIgnoreCase);
        // Registry.GetValue returns null both when the key is absent and when the value is
        // missing, because null is the default passed here.
        string? command = Registry.GetValue(
            $@"HKEY_CURRENT_USER\{ShpProgIdKey}\shell\open\command", "", null) as string;
        // A null command makes the comparison null >= 0, which is false, so a missing command
        // never counts as ownership.
        bool ownsByCommand = command?.IndexOf("GDBPreviewer.exe",
            StringComparison.OrdinalIgnoreCase) >= 0;
        if (ownsByMarker || ownsByCommand)
            Registry.CurrentUser.DeleteSubKeyTree(ShpProgIdKey, throwOnMissingSubKey: false);
    }

    private static void DeleteShapefileFileTypeValuesIfOwned()
    {
        // Opened writable because values are deleted below. If the extension key is absent, there
        // is nothing to clean.
        using var key = Registry.CurrentUser.OpenSubKey(ShpFileTypeKey, true);
        if (key is null) return;

        // The extension's own values are removed only while its default value still names this
        // ProgId. If another program has since claimed .shp, its association is kept.
        if (string.Equals(key.GetValue("") as string, ShpProgId,
            StringComparison.OrdinalIgnoreCase))
        {
            key.DeleteValue("", throwOnMissingValue: false);
            key.DeleteValue("PerceivedType", throwOnMissingValue: false);
            key.DeleteValue("Content Type", throwOnMissingValue: false);
        }

        // The OpenWithProgids value is removed whatever the default value holds, because it names
        // only this ProgId. The OpenWithProgids key itself stays.
        using var openWith = key.OpenSubKey("OpenWithProgids", true);
        openWith?.DeleteValue(ShpProgId, throwOnMissingValue: false);
    }

    private static void RegisterPersonalGeodatabaseType(string exePath)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(MdbFileTypeKey))
        {
            key.SetValue("", MdbProgId);
            key.SetValue("PerceivedType", "document");
            key.SetValue("Content Type", "application/x-msaccess");
            using var openWith = key.CreateSubKey(@"OpenWithProgids");
            openWith.SetValue(MdbProgId, "");
        }

        using (var progId = Registry.CurrentUser.CreateSubKey(MdbProgIdKey))
        {
            progId.SetValue("", "Personal Geodatabase");
            progId.SetValue("GDBPreviewerOwner", "1");
            progId.SetValue("Version", Version);
            using var shell = progId.CreateSubKey(@"shell");
            shell.SetValue("", "open");
        }

        using var cmd = Registry.CurrentUser.CreateSubKey(
            $@"{MdbProgIdKey}\shell\open\command");
        cmd.SetValue("", $"\"{exePath}\" \"%1\"");
    }

    private static void DeletePersonalGeodatabaseProgIdIfOwned()
    {
        using var owned = Registry.CurrentUser.OpenSubKey(MdbProgIdKey, false);
        bool ownsByMarker =
            string.Equals(owned?.GetValue("GDBPreviewerOwner") as string, "1",
                StringComparison.OrdinalIgnoreCase);
        string? command = Registry.GetValue(
            $@"HKEY_CURRENT_USER\{MdbProgIdKey}\shell\open\command", "", null) as string;
        bool ownsByCommand = command?.IndexOf("GDBPreviewer.exe",
            StringComparison.OrdinalIgnoreCase) >= 0;
        if (ownsByMarker || ownsByCommand)
            Registry.CurrentUser.DeleteSubKeyTree(MdbProgIdKey, throwOnMissingSubKey: false);
    }

    private static void DeletePersonalGeodatabaseFileTypeValuesIfOwned()
    {
        using var key = Registry.CurrentUser.OpenSubKey(MdbFileTypeKey, true);
        if (key is null) return;

        // Follows the same rule as the .shp cleanup: values are removed only while the default
        // value names MdbProgId.
        if (string.Equals(key.GetValue("") as string, MdbProgId, StringComparison.OrdinalIgnoreCase))
        {
            key.DeleteValue("", throwOnMissingValue: false);
            key.DeleteValue("PerceivedType", throwOnMissingValue: false);
            key.DeleteValue("Content Type", throwOnMissingValue: false);
        }

        using var openWith = key.OpenSubKey("OpenWithProgids", true);
        openWith?.DeleteValue(MdbProgId, throwOnMissingValue: false);
    }

    // Plain install metadata (not a shell binding).
    private static void RegisterInstallPath(string installPath)
    {
        // Stored outside Software\Classes, so this key affects no shell behaviour. Uninstall
        // deletes its whole tree.
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\GDB Previewer");
        key.SetValue("InstallPath", installPath);
        key.SetValue("Version", Version);
        key.SetValue("IntegrationMode", "gdb-open-only");
        key.SetValue("Owner", "GDBPreviewer");
    }

    private static void DeleteDirectoryVerbIfOwned()
    {
        // Example: if the marker has been removed but the command still reads
        // "C:\App\GDBPreviewer.exe" "%1", the case-insensitive search still finds the name and the
        // verb tree is deleted.
        using var owned = Registry.CurrentUser.OpenSubKey(VerbKey, false);
        bool ownsByMarker = string.Equals(
            owned?.GetValue("GDBPreviewerOwner") as string, "1",
            StringComparison.OrdinalIgnoreCase);
        string? command = Registry.GetValue(
            $@"HKEY_CURRENT_USER\{VerbKey}\command", "", null) as string;
        bool ownsByCommand = command?.IndexOf("GDBPreviewer.exe",
            StringComparison.OrdinalIgnoreCase) >= 0;
        if (ownsByMarker || ownsByCommand)
            Registry.CurrentUser.DeleteSubKeyTree(VerbKey, throwOnMissingSubKey: false);
    }

    private static void DeleteProgIdIfOwned()
    {
        using var owned = Registry.CurrentUser.OpenSubKey(ProgIdKey, false);
        bool ownsByMarker =
            string.Equals(owned?.GetValue("GDBPreviewerOwner") as string, "1",
                StringComparison.OrdinalIgnoreCase);
        string? command = Registry.GetValue(
            $@"HKEY_CURRENT_USER\{ProgIdKey}\shell\open\command", "", null) as string;
        bool ownsByCommand = command?.IndexOf("GDBPreviewer.exe",
            StringComparison.OrdinalIgnoreCase) >= 0;
        if (ownsByMarker || ownsByCommand)
            Registry.CurrentUser.DeleteSubKeyTree(ProgIdKey, throwOnMissingSubKey: false);
    }

    /// <summary>
    /// Unlike the .shp and .mdb cleanups, this one also removes AlwaysShowExt, which only the .gdb
    /// registration writes.
    /// </summary>
    private static void DeleteFileTypeValuesIfOwned()
    {
        using var key = Registry.CurrentUser.OpenSubKey(FileTypeKey, true);
        if (key is null) return;

        object? defaultValue = key.GetValue("");
        if (string.Equals(defaultValue as string, ProgId, StringComparison.OrdinalIgnoreCase))
        {
            key.DeleteValue("", throwOnMissingValue: false);
            key.DeleteValue("PerceivedType", throwOnMissingValue: false);
            key.DeleteValue("Content Type", throwOnMissingValue: false);
            key.DeleteValue("AlwaysShowExt", throwOnMissingValue: false);
        }

        using var openWith = key.OpenSubKey("OpenWithProgids", true);
        openWith?.DeleteValue(ProgId, throwOnMissingValue: false);
    }

    /// <summary>
    /// Tells Explorer that file associations changed, so added or removed verbs take effect without
    /// signing out.
    /// </summary>
    private static void RefreshShell()
        => SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST,
             nint.Zero, nint.Zero);
}
