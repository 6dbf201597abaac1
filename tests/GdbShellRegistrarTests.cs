/*
 * The test installs the shell registration for a sample folder under the current user's registry
 * and checks the .gdb association, both open commands, the three preview-handler entries and the
 * install path. It then uninstalls in a finally block and asserts that each listed key is gone.
 */
using GdbSchemaParser;
using Microsoft.Win32;
using Xunit;

namespace GDBPreviewer.Tests;

public class GdbShellRegistrarTests
{
    private const string PreviewHandlerKey = @"ShellEx\{8895b1c6-b41f-4c1c-a562-0d564250836f}";

    private static readonly string[] Keys =
    [
        @"Software\Classes\.gdb",
        @"Software\Classes\ESRI.GDB.Database",
        @"Software\Classes\Directory\shell\GdbPreviewer",
        @"Software\Classes\Directory\" + PreviewHandlerKey,
        @"Software\GDB Previewer"
    ];

    /// <summary>Writes to and clears the current user's registry, as --install and --uninstall do.</summary>
    [Fact]
    public void Install_RegistersTheProgramInTheFolder_UninstallRemovesEveryKey()
    {
        string folder = @"C:\Program Files\GDB Tools";
        // Both the executable path and %1 are quoted, so the paths with spaces pass as single
        // arguments.
        string command = $"\"{folder}\\GDBPreviewer.exe\" \"%1\"";
        GdbShellRegistrar.Install(folder);
        try
        {
            Assert.Equal("ESRI.GDB.Database", Value(@"Software\Classes\.gdb"));
            Assert.Equal(command, Value(@"Software\Classes\ESRI.GDB.Database\shell\open\command"));
            Assert.Equal(command, Value(@"Software\Classes\Directory\shell\GdbPreviewer\command"));
            foreach (string owner in new[] { ".gdb", "ESRI.GDB.Database", "Directory" })
            {
                // This CLSID is the Guid attribute on GdbPreviewHandler; each owner's ShellEx
                // subkey, named by IPreviewHandler's IID, points to it.
                Assert.Equal("{7A4C1B2E-8D3F-4B9A-9E5C-0F1A2B3C4D5E}", Value($@"Software\Classes\{owner}\{PreviewHandlerKey}"));
            }
            Assert.Equal(folder, Value(@"Software\GDB Previewer", "InstallPath"));
        }
        finally
        {
            GdbShellRegistrar.Uninstall();
        }

        // This check runs after the finally block, so it covers the state Uninstall leaves behind.
        Assert.All(Keys, key => Assert.Null(Registry.CurrentUser.OpenSubKey(key)));
    }

    /// <summary>
    /// An empty name reads the key's default value; a missing key gives null instead of throwing.
    /// </summary>
    private static object? Value(string key, string name = "")
    {
        using RegistryKey? opened = Registry.CurrentUser.OpenSubKey(key);
        return opened?.GetValue(name);
    }
}
