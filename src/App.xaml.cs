/*
 * Decides at startup between two command-line actions and the viewer. A first argument of
 * --install or --uninstall, matched regardless of case, runs the matching GdbShellRegistrar call,
 * reports the outcome in a message box and shuts the application down. Any other first argument is
 * taken as a geodatabase folder and opened in a MainWindow. Without a usable folder a usage
 * message is shown and the application exits, since no other window is ever created.
 */
using System;
using System.IO;
using System.Windows;

namespace GdbSchemaParser;

public partial class App : Application
{
    private void Application_Startup(object sender, StartupEventArgs e)
    {
        string? gdbPath = null;

        // Only the first argument is read; any further ones are ignored.
        if (e.Args.Length > 0)
        {
            var arg = e.Args[0];

            if (string.Equals(arg, "--install", StringComparison.OrdinalIgnoreCase))
            {
                HandleInstall();
                Shutdown();
                return;
            }

            if (string.Equals(arg, "--uninstall", StringComparison.OrdinalIgnoreCase))
            {
                HandleUninstall();
                Shutdown();
                return;
            }

            // Anything that is not one of the two flags, such as "C:\data\city.gdb", becomes the
            // folder to open.
            gdbPath = arg;
        }

        // Only an existing directory is accepted; a missing path or the path of a file falls
        // through to the usage message.
        if (gdbPath is not null && Directory.Exists(gdbPath))
        {
            var window = new MainWindow(gdbPath);
            window.Show();
        }
        else
        {
            MessageBox.Show(
                "请将 .gdb 文件夹路径作为命令行参数传入。\n\n"
                + "用法:\n"
                + "  GDB Previewer.exe <路径>.gdb    打开 GDB 结构查看窗口\n"
                + "  GDB Previewer.exe --install     注册 Shell 集成\n"
                + "  GDB Previewer.exe --uninstall   卸载 Shell 集成",
                "GDB Previewer",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Shutdown();
        }
    }

    private void HandleInstall()
    {
        try
        {
            // The registrar gets the folder holding the executable; BaseDirectory normally ends
            // with a backslash, which is trimmed, so "C:\Tools\" is passed as "C:\Tools".
            var installPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            GdbShellRegistrar.Install(installPath);
            MessageBox.Show(
                "GDB Previewer 安装成功！\n\n" +
                "已启用功能:\n" +
                "  • .gdb 目录打开拦截\n" +
                "  • 右键菜单 \"Open with GDB Previewer\"\n" +
                "  • Explorer Preview Pane 基础预览\n" +
                "  • 图标 Handler 已移除\n\n注意: 完整安装需要管理员权限，\n请右键以管理员身份运行 install.bat。",
                "GDB Previewer - 安装完成",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Failures are caught and shown here, so the Shutdown call after HandleInstall still
            // runs after an error.
            MessageBox.Show(
                "安装失败:\n" + ex.Message,
                "GDB Previewer - 安装错误",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void HandleUninstall()
    {
        try
        {
            GdbShellRegistrar.Uninstall();
            MessageBox.Show(
                "GDB Previewer 卸载成功！\n\n" +
                "已清除 HKCU 下的所有注册表配置。\n\n" +
                "注意: COM 组件的注册信息位于 HKLM，\n需要管理员权限清除，请运行 uninstall.bat。",
                "GDB Previewer - 卸载完成",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "卸载失败:\n" + ex.Message,
                "GDB Previewer - 卸载错误",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
