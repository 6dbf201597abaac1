/*
 * Writes and removes per-user Explorer integration for .gdb items under
 * HKEY_CURRENT_USER\Software\Classes. Install takes the folder that holds GDBPreviewer.exe and
 * runs its steps in a fixed order: the file type and ProgId with their commands, a directory
 * context-menu verb limited to .gdb names, ShellEx preview entries on three keys, a record of the
 * install path, and finally a shell notice that associations changed. Uninstall deletes the same
 * key trees and sends the same notice.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace GdbSchemaParser
{
    public static class GdbShellRegistrar
    {
        // 仅注册当前用户，不需要管理员权限。
        private const string VerbKey = @"Software\Classes\Directory\shell\GdbPreviewer";
        private const string FileTypeKey = @"Software\Classes\.gdb";
        private const string ProgIdKey = @"Software\Classes\ESRI.GDB.Database";
        private const string PreviewHandlerClsid = "{7A4C1B2E-8D3F-4B9A-9E5C-0F1A2B3C4D5E}";
        /// <summary>
        /// Name of the ShellEx subkey where a preview handler is looked up.
        /// </summary>
        private const string PreviewHandlerIid = "{8895b1c6-b41f-4c1c-a562-0d564250836f}";

        // Windows Shell 高级查询语法:匹配文件名以 .gdb 结尾。
        private const string AqsFilter = "System.FileName:\"*.gdb\"";

        [System.Runtime.InteropServices.DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// With SHCNF_IDLIST and both item pointers zero, the notice names no item and only says
        /// that associations changed.
        /// </summary>
        private const int SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_IDLIST = 0x00000000;
        /// <summary>
        /// installPath is the folder, not the exe: for C:\Tools every command becomes
        /// "C:\Tools\GDBPreviewer.exe" "%1". Keys are created or overwritten, so running it again
        /// rewrites the same values; if a step throws, keys from earlier steps remain until
        /// Uninstall.
        /// </summary>
        public static void Install(string installPath)
        {
            string exePath = Path.Combine(installPath, "GDBPreviewer.exe");

            // 0. 注册 .gdb 文件类型
            RegisterFileType(exePath);

            // 1. 右键菜单:.gdb 目录项自身
            RegisterDirectoryVerb(exePath);

            // 2. 预览窗格:通过 ShellEx 子键发现预览处理程序。
            RegisterPreviewAssociationsOnly();

            // 3. 记录安装路径
            RegisterInstallPath(installPath);

            // 4. 刷新 Shell
            RefreshShell();
        }


        public static void Uninstall()
        {
            // Passing false means a missing key raises no exception, so Uninstall can run before
            // Install or twice.
            Registry.CurrentUser.DeleteSubKeyTree(VerbKey, false);
            // Deleting the .gdb and ProgId trees also removes their ShellEx preview entries, so
            // only the Directory entry needs its own delete below.
            Registry.CurrentUser.DeleteSubKeyTree(FileTypeKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(ProgIdKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\GDB Previewer", false);
            // The same Directory subkey that RegisterPreviewAssociationsOnly writes.
            Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\Directory\ShellEx\{PreviewHandlerIid}", false);
            RefreshShell();
        }


        // 在目录上注册右键菜单，仅对名称以 .gdb 结尾的目录显示。
        private static void RegisterDirectoryVerb(string exePath)
        {
            // HKCU\Software\Classes\Directory\shell\GdbPreviewer
            using (var key = Registry.CurrentUser.CreateSubKey(VerbKey))
            {
                key.SetValue("", "Open with GDB Previewer");
                // AQS condition: the verb is shown only for items whose file name matches *.gdb.
                key.SetValue("AppliesTo", AqsFilter);
                key.SetValue("DefaultAppliesTo", AqsFilter);
                key.SetValue("MUIVerb", "Open with GDB Previewer");
                // Single means the verb is offered only when exactly one item is selected.
                key.SetValue("MultiSelectModel", "Single");

                using (var sub = key.CreateSubKey("command"))
                {
                    // The quotes keep paths with spaces as one argument each; %1 becomes the
                    // clicked folder's path.
                    sub.SetValue("", $"\"{exePath}\" \"%1\"");
                }
            }

        }

        // 注册 .gdb 文件类型
        private static void RegisterFileType(string exePath)
        {
            // HKCR\.gdb
            using (var key = Registry.CurrentUser.CreateSubKey(FileTypeKey))
            {
                // The default value links the extension to the ProgId key created next, so the two
                // strings must stay identical.
                key.SetValue("", "ESRI.GDB.Database");
                key.SetValue("PerceivedType", "document");
                key.SetValue("Content Type", "application/x-filegdb");
                // The value's presence, not its content, makes the extension always visible.
                key.SetValue("AlwaysShowExt", "");
            }

            // HKCR\ESRI.GDB.Database
            using (var key = Registry.CurrentUser.CreateSubKey(ProgIdKey))
            {
                key.SetValue("", "ESRI File Geodatabase");
                // Makes open the default verb, so a double-click runs the command under
                // shell\open.
                using (var sub = key.CreateSubKey("shell"))
                    sub.SetValue("", "open");
            }


            // HKCR\ESRI.GDB.Database\shell\open\command
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\ESRI.GDB.Database\shell\open\command"))
            {
                key.SetValue("", $"\"{exePath}\" \"%1\"");
            }

            // HKCR\ESRI.GDB.Database\shell\preview
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\ESRI.GDB.Database\shell\preview"))
            {
                key.SetValue("", "Open with GDB Previewer");
            }

            // A second verb with the same command line as open, shown under the name set above.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\ESRI.GDB.Database\shell\preview\command"))
            {
                key.SetValue("", $"\"{exePath}\" \"%1\"");
            }
        }


        // 注册 IPreviewHandler 到 Windows 预览窗格。
        private static void RegisterPreviewAssociationsOnly()
        {
            // HKCR\.gdb\ShellEx\{8895b1c6-...}  <- 直接指向 CLSID
            using (var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\.gdb\ShellEx\{PreviewHandlerIid}"))
            {
                // The same class id is set on the extension, the ProgId and Directory, so the
                // handler is found whether the item is seen as a .gdb file type or as a folder.
                key.SetValue("", PreviewHandlerClsid);
            }

            // HKCR\ESRI.GDB.Database\ShellEx\{8895b1c6-...}
            using (var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\ESRI.GDB.Database\ShellEx\{PreviewHandlerIid}"))
            {
                key.SetValue("", PreviewHandlerClsid);
            }

            // HKCR\Directory\ShellEx\{8895b1c6-...}  <- 目录预览 handler
            using (var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\Directory\ShellEx\{PreviewHandlerIid}"))
            {
                // Applies to every directory, with no name filter.
                key.SetValue("", PreviewHandlerClsid);
            }
        }


        // 记录安装路径,方便以后查看 / 卸载
        private static void RegisterInstallPath(string installPath)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\GDB Previewer"))
            {
                key.SetValue("InstallPath", installPath);
                key.SetValue("Version", "0.0.2-preview-pane");
                key.SetValue("PreviewMode", "explorer-preview-pane-basic");
            }
        }

        // 通知 Explorer 刷新关联
        private static void RefreshShell()
        {
            // Runs last so associations are re-read after all keys exist; without it the changes
            // may show only after Explorer restarts.
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
