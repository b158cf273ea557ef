/*
 * Starts the WPF app and decides what to do from the first command-line argument. OnStartup hooks
 * crash logging. For the self-check switch, it writes a JSON health report on the native libraries
 * and exits before the Startup event fires. Otherwise the base call raises Startup, which applies
 * settings and initializes the runtime. It then installs or removes the shell entries, opens a
 * validated data source path, or shows an empty window. Install and uninstall report their outcome
 * in a message box and then shut the app down.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using GDBPreviewer.Abstractions;
using Microsoft.Win32;

namespace GdbSchemaParser;

/// <summary>
/// 应用程序入口
/// - 无参数: 启动空白UI
/// - 路径参数: 打开指定数据源
/// - --install: 注册双击打开 .gdb 文件夹与右键菜单
/// - --uninstall: 移除所有注册
/// - --runtime-self-check &lt;报告路径&gt;: 运行时自检并写出报告
/// </summary>
public partial class App : Application
{
    private const string RuntimeSelfCheckCommand = "--runtime-self-check";
    /// <summary>
    /// AppContext switch. When it is set, Application_Startup stops right after runtime
    /// initialization, so no window opens and arguments are ignored.
    /// </summary>
    internal const string AppSmokeHostSwitch = "GDBPreviewer.AppSmokeHost";

    protected override void OnStartup(StartupEventArgs e)
    {
        // Dispatcher exceptions are only logged. Handled is left false, so WPF's default handling
        // still applies.
        DispatcherUnhandledException += (_, args) =>
        {
            DiagnosticsLog.RuntimeHealth($"dispatcher-unhandled: {args.Exception}");
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            DiagnosticsLog.RuntimeHealth($"appdomain-unhandled: terminating={args.IsTerminating}, exception={args.ExceptionObject}");
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            DiagnosticsLog.RuntimeHealth($"task-unobserved: {args.Exception}");
            // Marks the exception observed once it has been logged.
            args.SetObserved();
        };

        // The switch is checked here rather than in Application_Startup. Returning before
        // base.OnStartup means the Startup event never fires, so the self-check creates no window
        // and skips PreviewerRuntime initialization.
        if (e.Args.Length > 0 && e.Args[0].Equals(RuntimeSelfCheckCommand, StringComparison.OrdinalIgnoreCase))
        {
            var exitCode = RunRuntimeSelfCheck(e.Args);
            // Sets the process exit code as well as passing it to Shutdown: 0 when healthy, 2 when
            // unhealthy, 3 when the report path is missing or a step failed.
            Environment.ExitCode = exitCode;
            Shutdown(exitCode);
            return;
        }

        base.OnStartup(e);
    }

    private void Application_Startup(object sender, StartupEventArgs e)
    {
        // Applied before any window is created.
        NumberDisplaySettings.Apply(AppSettings.Current.ShowThousandsSeparators);
        PreviewerRuntime.EnsureInitialized();

        if (AppContext.TryGetSwitch(AppSmokeHostSwitch, out var smokeEnabled) && smokeEnabled)
        {
            return;
        }

        string? gdbPath = null;

        // Only the first argument is read, and the switches are compared case-insensitively. Any
        // value other than the two switches is treated as a data source path.
        if (e.Args.Length > 0)
        {
            string arg = e.Args[0];

            if (arg.Equals("--install", StringComparison.OrdinalIgnoreCase))
            {
                HandleInstall();
                Shutdown();
                return;
            }
            if (arg.Equals("--uninstall", StringComparison.OrdinalIgnoreCase))
            {
                HandleUninstall();
                Shutdown();
                return;
            }

            gdbPath = arg;
        }

        if (gdbPath != null)
        {
            // The resolved path, not the raw argument, is used for the module lookup, the
            // existence check and the window.
            gdbPath = GdbPathResolver.Resolve(gdbPath);

            var module = PreviewerRuntime.Kernel.ResolveModule(gdbPath);
            // No module handles the path, so the app warns and exits without opening a window.
            if (module is null)
            {
                MessageBox.Show(
                    "无法打开此数据源：请选择 .gdb 文件夹、.shp 文件或 .mdb 文件。\n\n路径：\n" + gdbPath,
                    "GDB Previewer - 打开失败",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown();
                return;
            }

            // Shapefiles and Access databases must be existing files. Every other kind, such as a
            // .gdb folder, must be an existing directory.
            var pathExists = module?.Kind switch
            {
                PreviewerDataSourceKind.Shapefile => File.Exists(gdbPath),
                PreviewerDataSourceKind.PersonalGeodatabase => File.Exists(gdbPath),
                _ => Directory.Exists(gdbPath)
            };

            if (!pathExists)
            {
                MessageBox.Show(
                    "无法打开此数据源：路径不存在，或当前没有模块可处理该路径。\n\n路径：\n" + gdbPath,
                    "GDB Previewer - 打开失败",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown();
                return;
            }

            var mainWindow = new MainWindow(gdbPath);
            mainWindow.Show();
            return;
        }

        // Reached with no arguments, so the window starts without a data source.
        var emptyWindow = new MainWindow(null);
        emptyWindow.Show();
    }

    /// <summary>
    /// Serialized as the self-check report. With the camel-case policy its properties become keys
    /// such as gdbEditAbiStatus.
    /// </summary>
    private sealed record RuntimeSelfCheckReport(
        int SchemaVersion,
        DateTimeOffset CheckedAtUtc,
        string ReportPath,
        string BaseDirectory,
        string ProcessPath,
        RuntimeAssemblyInfo AppAssembly,
        string NativePath,
        bool NativeExists,
        bool GdbPreviewNativeIsAvailable,
        string? GdbPreviewNativeVersion,
        int GdbEditAbiExpectedVersion,
        int GdbEditAbiVersion,
        string GdbEditAbiStatus,
        bool GdbEditAbiCompatible,
        RuntimeAssemblyInfo WrapperAssembly,
        bool Healthy
    );

    private sealed record RuntimeAssemblyInfo(
        string Name,
        string FullName,
        string Path,
        string Version,
        string InformationalVersion
    );

    /// <summary>
    /// Returns 3 when no report path follows the switch or when any step throws. Otherwise it
    /// returns 0 or 2 according to health, and the report is written in both of those cases.
    /// </summary>
    private static int RunRuntimeSelfCheck(string[] args)
    {
        if (args.Length < 2 || string.IsNullOrWhiteSpace(args[1]))
        {
            DiagnosticsLog.RuntimeHealth("runtime-self-check failed: report path is missing");
            return 3;
        }

        var reportPath = args[1];
        try
        {
            // Relative paths resolve against the current directory. Missing parent folders are
            // created so the write below does not fail on them.
            var fullReportPath = Path.GetFullPath(reportPath);
            var reportDirectory = Path.GetDirectoryName(fullReportPath);
            if (!string.IsNullOrEmpty(reportDirectory))
            {
                Directory.CreateDirectory(reportDirectory);
            }

            var baseDirectory = AppContext.BaseDirectory;
            var nativePath = Path.Combine(baseDirectory, "gdbpreview_native.dll");
            var nativeExists = File.Exists(nativePath);
            var nativeAvailable = GdbPreviewNative.IsAvailable;
            var nativeVersion = GdbPreviewNative.Version;
            var abiProbe = GdbEditNative.ProbeAbi();
            // Healthy only if all five checks hold. For example, if the DLL exists and loads but
            // reports a blank version, healthy is false and the exit code is 2.
            var healthy = nativeExists
                && nativeAvailable
                && !string.IsNullOrWhiteSpace(nativeVersion)
                && abiProbe.LibraryLoaded
                && abiProbe.Compatible;

            // GdbEditAbiExpectedVersion is a fixed value written for reference only. The
            // compatibility verdict comes from the probe, not from comparing against it.
            var report = new RuntimeSelfCheckReport(
                SchemaVersion: 1,
                CheckedAtUtc: DateTimeOffset.UtcNow,
                ReportPath: fullReportPath,
                BaseDirectory: baseDirectory,
                ProcessPath: Environment.ProcessPath ?? string.Empty,
                AppAssembly: DescribeAssembly(typeof(App).Assembly),
                NativePath: nativePath,
                NativeExists: nativeExists,
                GdbPreviewNativeIsAvailable: nativeAvailable,
                GdbPreviewNativeVersion: nativeVersion,
                GdbEditAbiExpectedVersion: 2,
                GdbEditAbiVersion: abiProbe.Version,
                GdbEditAbiStatus: abiProbe.Status,
                GdbEditAbiCompatible: abiProbe.Compatible,
                WrapperAssembly: DescribeAssembly(typeof(GdbPreviewNative).Assembly),
                Healthy: healthy);

            var json = System.Text.Json.JsonSerializer.Serialize(
                report,
                new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
                    WriteIndented = true,
                });
            // UTF8Encoding(false) writes the JSON without a byte-order mark.
            File.WriteAllText(fullReportPath, json, new UTF8Encoding(false));

            var exitCode = healthy ? 0 : 2;
            DiagnosticsLog.RuntimeHealth($"runtime-self-check completed: exitCode={exitCode}, nativeExists={nativeExists}, " +
                                         $"nativeIsAvailable={nativeAvailable}, nativeVersion={nativeVersion}, " +
                                         $"gdbEditAbiStatus={abiProbe.Status}, report={fullReportPath}");
            return exitCode;
        }
        catch (Exception ex)
        {
            // Logs the raw argument, because the full path may not have been computed before the
            // failure.
            DiagnosticsLog.RuntimeHealth($"runtime-self-check failed: report={reportPath}, exception={ex}");
            return 3;
        }
    }

    /// <summary>
    /// A missing name, version or informational version falls back to an empty string, so the
    /// report never holds nulls for these fields.
    /// </summary>
    private static RuntimeAssemblyInfo DescribeAssembly(System.Reflection.Assembly assembly)
    {
        var name = assembly.GetName();
        var informationalVersion = assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()
            ?.InformationalVersion;

        return new RuntimeAssemblyInfo(
            Name: name.Name ?? string.Empty,
            FullName: assembly.FullName ?? string.Empty,
            Path: assembly.Location,
            Version: name.Version?.ToString() ?? string.Empty,
            InformationalVersion: informationalVersion ?? string.Empty);
    }

    // ═══════════════════════════════════════════════════════════
    // 安装与卸载
    // ═══════════════════════════════════════════════════════════

    private void HandleInstall()
    {
        // Failures are caught and shown in a message box, not rethrown. The caller shuts the app
        // down either way.
        try
        {
            // The base directory, stripped of its trailing backslash, is the folder handed to the
            // registrar.
            var scriptDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            GdbShellRegistrar.Install(scriptDir);
            MessageBox.Show(
                "GDB Previewer 安装成功！\n\n" +
                "已启用功能:\n" +
                "  • 双击 .gdb 文件夹打开 GDB Previewer\n" +
                "  • 右键菜单 \"用GDB Previewer打开\"\n\n" +
                "已移除/不注册:\n" +
                "  • Explorer Preview Pane\n" +
                "  • COM Preview Handler\n" +
                "  • 图标 Handler\n\n" +
                "推荐使用 install.bat 完整安装；install.bat 会执行注册表备份与安全卸载状态写入。",
                "GDB Previewer - 安装完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("安装失败:\n" + ex.Message,
                "GDB Previewer - 安装错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void HandleUninstall()
    {
        // Any exception from the registrar is shown in an error box instead of propagating, so the
        // caller's Shutdown still runs.
        try
        {
            GdbShellRegistrar.Uninstall();
            MessageBox.Show(
                "GDB Previewer 卸载成功！\n\n已清除 HKCU 下的双击/右键打开配置。\n如需删除 Program Files 中的安装文件，请运行 uninstall.bat。",
                "GDB Previewer - 卸载完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("卸载失败:\n" + ex.Message,
                "GDB Previewer - 卸载错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
