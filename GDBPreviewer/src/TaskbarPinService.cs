/*
 * Decides whether the app may ask Windows to pin it to the taskbar, and makes that request. The
 * WinRT TaskbarManager is reached only through reflection, so a member that can't be found reads
 * as false or unavailable. GetAvailabilityAsync checks, in order, the OS version, the install
 * location, whether the manager exists, the pinning policy and the current pin state, and reports
 * the first failing check as a short reason code. RequestPinAsync repeats those checks before
 * calling the pin method. Exceptions are logged and turned into a negative result.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Runtime.Versioning;

namespace GdbSchemaParser;

/// <summary>
/// Reason is empty only when CanRequestPin is true; otherwise it holds one of the codes set in
/// GetAvailabilityAsync.
/// </summary>
internal readonly record struct TaskbarPinAvailability(bool CanRequestPin, string Reason);

internal static class TaskbarPinService
{
    public static async Task<TaskbarPinAvailability> GetAvailabilityAsync()
    {
        // Older Windows builds stop here, before any reflection is attempted.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763)) return new(false, "unsupported-windows");
        if (!IsInstalledApp()) return new(false, "not-installed");
        try
        {
            object? manager = TryGetTaskbarManager();
            if (manager is null) return new(false, "api-unavailable");
            if (!TryGetBooleanProperty(manager, "IsPinningAllowed")) return new(false, "pinning-not-allowed");
            // If the method is missing, InvokeBooleanAsync returns false, which here reads as not
            // pinned.
            bool alreadyPinned = await InvokeBooleanAsync(manager, "IsCurrentAppPinnedAsync");
            return alreadyPinned ? new(false, "already-pinned") : new(true, "");
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Info("任务栏固定不可用：" + exception.Message);
            return new(false, "api-unavailable");
        }
    }

    public static async Task<bool> RequestPinAsync()
    {
        try
        {
            // Availability is checked again instead of relying on an earlier answer, and the
            // manager is then fetched anew.
            var availability = await GetAvailabilityAsync();
            if (!availability.CanRequestPin) return false;
            object? manager = TryGetTaskbarManager();
            return manager is not null && await InvokeBooleanAsync(manager, "RequestPinCurrentAppAsync");
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Info("任务栏固定请求失败：" + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// The app counts as installed if its executable lies under Program Files\GDBPreviewer or if
    /// the all-users Start menu shortcut exists. Any exception reads as not installed.
    /// </summary>
    private static bool IsInstalledApp()
    {
        try
        {
            string? processPath = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrWhiteSpace(processPath)) return false;
            string fullPath = Path.GetFullPath(processPath);
            string installRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "GDBPreviewer");
            if (fullPath.StartsWith(installRoot, StringComparison.OrdinalIgnoreCase)) return true;
            string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "GDB Previewer", "GDB Previewer.lnk");
            return File.Exists(shortcut);
        }
        catch { return false; }
    }

    private static object? TryGetTaskbarManager()
    {
        // Looking the type up by its WinRT assembly-qualified name avoids a compile-time
        // reference; a null result means the type couldn't be resolved.
        Type? managerType = Type.GetType("Windows.UI.Shell.TaskbarManager, Windows, ContentType=WindowsRuntime");
        if (managerType is null) return null;
        return managerType.GetMethod("GetDefault", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null);
    }

    private static bool TryGetBooleanProperty(object instance, string name)
    {
        // Only a real true counts; a missing property, a null value or an exception all give
        // false.
        try { return instance.GetType().GetProperty(name)?.GetValue(instance) is true; }
        catch { return false; }
    }

    private static async Task<bool> InvokeBooleanAsync(object instance, string methodName)
    {
        object? result = instance.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance)?.Invoke(instance, null);
        if (result is null) return false;
        // A Task<bool> is awaited directly. Any other awaitable result is awaited through dynamic
        // binding, and a failure there gives false.
        if (result is Task<bool> typed) return await typed;
        try
        {
            return await (dynamic)result;
        }
        catch { return false; }
    }
}
