/*
 * A window for one geodatabase path: the constructor fills the title, path and status texts, then
 * on Loaded it awaits PreviewCore.LoadGdbAsync before showing the loaded status; the button opens
 * that path in Explorer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Shell;

namespace GdbSchemaParser
{
    public partial class MainWindow : Window
    {
        private readonly string _gdbPath;
        public MainWindow(string gdbPath)
        {
            _gdbPath = gdbPath;
            // Must run before the named elements below are used, since it creates them.
            InitializeComponent();

            string fileName = Path.GetFileName(gdbPath);
            Title = $"{fileName} - GDB Previewer";
            TxtWindowTitle.Text = fileName;
            TxtPathInfo.Text = gdbPath;
            TxtStatusBar.Text = "正在加载...";

            // APP 图标
            try
            {
                // The empty catch lets the window open without an icon if this resource fails to
                // load.
                ImgAppIcon.Source = new BitmapImage(new Uri("pack://application:,,,/icons/.gdb_256.ico"));
            }
            catch { }

            // 启动时自动加载
            Loaded += async (s, e) =>
            {
                TxtStatusBar.Text = "正在解析数据库结构...";
                await PreviewCore.LoadGdbAsync(_gdbPath, true);
                TxtStatusBar.Text = $"已加载: {fileName}";
            };
        }

        private void BtnOpenDir_Click(object sender, RoutedEventArgs e)
        {
            // If the path is not an existing directory, the click does nothing.
            if (Directory.Exists(_gdbPath))
                Process.Start("explorer.exe", $"\"{_gdbPath}\"");
        }
    }
}
