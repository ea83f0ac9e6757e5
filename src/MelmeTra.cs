/*
 * Installs or removes a bundled extension panel for the host program under the current user's
 * roaming application data folder. Main picks a silent install or uninstall from the first
 * matching switch, and otherwise shows the Wizard window, whose buttons call the same Install and
 * Uninstall methods with prompts on. Both close the host first through KillAI. Install then wipes
 * the folder, unzips the embedded payload into it, writes registry flags and checks for the
 * manifest. It reopens the host only if one had been running. Both return 0 on success, 1 on
 * cancel and 2 on failure.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MelmeTra
{
    internal static class Program
    {
        const string DestRel = @"Adobe\CEP\extensions\store.pelravan.dielinepro";
        internal const string Ver = "2.6.0";
        /// <summary>
        /// Rebuilt on every access from the roaming AppData folder plus DestRel, so it always
        /// follows the user running the process.
        /// </summary>
        static string Dest { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DestRel); } }

        [STAThread]
        static int Main(string[] args)
        {
            // Only the first recognised switch counts, and matching ignores case. Unknown
            // arguments are skipped, so a command line with neither switch opens the window.
            foreach (var arg in args)
            {
                if (arg.Equals("/S", StringComparison.OrdinalIgnoreCase)) return Install(true);
                if (arg.Equals("/U", StringComparison.OrdinalIgnoreCase)) return Uninstall(true);
            }
            Application.EnableVisualStyles();
            Application.Run(new Wizard());
            return 0;
        }

        /// <summary>
        /// A silent install skips both message boxes and force-kills the host at once. An error
        /// from any step lands in the catch and returns 2.
        /// </summary>
        public static int Install(bool silent)
        {
            try
            {
                if (!silent)
                {
                    var r = MessageBox.Show("安装「tellanix·智能刀模 Windows 版 v" + Ver + "」？\n\n安装位置：\n" + Dest +
                        "\n\n安装完成后请在 Illustrator 的 窗口 → 扩展功能 中打开，\n再用授权码激活（一码一机，试用 7 天）。",
                        "tellanix·智能刀模", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                    if (r != DialogResult.OK) return 1;
                }
                bool wasRunning = KillAI(silent);
                // The folder must be emptied before extracting, because ZipFile.ExtractToDirectory
                // throws if a file it writes already exists.
                if (Directory.Exists(Dest)) Directory.Delete(Dest, true);
                Directory.CreateDirectory(Dest);
                Extract(Dest);
                SetDebugMode();
                // The manifest check runs after extraction and the registry writes. A missing
                // manifest therefore fails the install through the catch below, after the folder
                // has already been rewritten.
                if (!File.Exists(Path.Combine(Dest, "CSXS", "manifest.xml"))) throw new Exception("文件写入失败，请以管理员身份运行");
                // The return value of KillAI decides this, so the host is reopened only if it had
                // been running before the install.
                if (wasRunning) StartAI();
                if (!silent)
                    MessageBox.Show("安装完成。\n\n打开 Illustrator → 窗口 → 扩展功能 → tellanix·智能刀模\n\n首次使用点面板右上角「激活与更新」输入授权码。",
                        "tellanix·智能刀模", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            catch (Exception e)
            {
                if (!silent) MessageBox.Show("安装失败：\n\n" + e.Message, "tellanix·智能刀模", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 2;
            }
        }

        public static int Uninstall(bool silent)
        {
            try
            {
                if (!Directory.Exists(Dest))
                {
                    if (!silent) MessageBox.Show("未检测到已安装的插件。", "卸载", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 0;
                }
                if (!silent && MessageBox.Show("卸载「tellanix·智能刀模」？\n\n" + Dest, "卸载", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return 1;
                // The result of KillAI is ignored here, so the host is never restarted after an
                // uninstall.
                KillAI(silent);
                // A failed backup is swallowed, so the delete below still goes ahead without a
                // copy.
                try
                {
                    var bak = Path.Combine(Path.GetTempPath(), "MelmeTra-Logs");
                    Directory.CreateDirectory(bak);
                    CopyDir(Dest, Path.Combine(bak, "uninstall-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")));
                }
                catch { }
                Directory.Delete(Dest, true);
                if (!silent) MessageBox.Show("卸载完成。", "卸载", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            catch (Exception e)
            {
                if (!silent) MessageBox.Show("卸载失败：\n\n" + e.Message, "卸载", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 2;
            }
        }

        /// <summary>
        /// With force false, each process is first asked to close its main window and given up to
        /// 6000 ms. Any process still alive after that, or every process when force is true, is
        /// killed. All errors are ignored.
        /// </summary>
        static bool KillAI(bool force)
        {
            bool any = false;
            foreach (var p in Process.GetProcessesByName("Illustrator"))
            {
                any = true;
                if (!force) { try { p.CloseMainWindow(); p.WaitForExit(6000); } catch { } }
                try { if (!p.HasExited) p.Kill(); } catch { }
            }
            // Waits 1.2 s whenever a process was found, before the caller starts deleting files.
            // The result reports only whether any process was found, not whether all of them
            // ended.
            if (any) Thread.Sleep(1200);
            return any;
        }

        static void StartAI()
        {
            try
            {
                // Searches these fixed roots in order and launches the first matching executable
                // it finds. If none matches, or any error occurs, nothing happens.
                string[] roots = { @"C:\Program Files\Adobe", @"C:\Program Files (x86)\Adobe", @"D:\Program Files\Adobe" };
                foreach (var r in roots)
                {
                    if (!Directory.Exists(r)) continue;
                    foreach (var dir in Directory.GetDirectories(r, "Adobe Illustrator*"))
                    {
                        string exe = Path.Combine(dir, "Support Files", "Contents", "Windows", "Illustrator.exe");
                        if (File.Exists(exe)) { Process.Start(exe); return; }
                    }
                }
            }
            catch { }
        }

        static void Extract(string dest)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            {
                if (s == null) throw new Exception("安装包缺少资源");
                // The resource stream is copied to a fixed temp path first, because
                // ZipFile.ExtractToDirectory reads from a file path. File.Create overwrites any
                // copy left by an earlier run.
                string tmp = Path.Combine(Path.GetTempPath(), "pelravan-fused-payload.zip");
                using (var fs = File.Create(tmp)) s.CopyTo(fs);
                ZipFile.ExtractToDirectory(tmp, dest);
                try { File.Delete(tmp); } catch { }
            }
        }

        static void SetDebugMode()
        {
            // Writes the value for each CSXS key from 8 through 15 inclusive, eight keys in all.
            // CreateSubKey opens an existing key or creates a missing one.
            for (int v = 8; v <= 15; v++)
            {
                using (var k = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Adobe\CSXS." + v))
                { if (k != null) k.SetValue("PlayerDebugMode", "1", RegistryValueKind.String); }
            }
        }

        /// <summary>
        /// Recursive copy in which files at the target are overwritten. Subfolders are handled
        /// depth-first, each under its own name.
        /// </summary>
        static void CopyDir(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (var f in Directory.GetFiles(src)) File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
            foreach (var d in Directory.GetDirectories(src)) CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
        }
    }

    internal class Wizard : Form
    {
        public Wizard()
        {
            Text = "tellanix·智能刀模 v" + Program.Ver;
            ClientSize = new Size(430, 250);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            BackColor = Color.FromArgb(22, 24, 29);
            var title = new Label { Text = "tellanix·智能刀模", ForeColor = Color.White,
                Font = new Font("Microsoft YaHei", 15, FontStyle.Bold), Bounds = new Rectangle(24, 22, 380, 34) };
            var sub = new Label { Text = "Windows 版 v" + Program.Ver + " · 22 款参考刀模 · 3D 开合 · 授权激活",
                ForeColor = Color.FromArgb(150, 158, 172), Font = new Font("Microsoft YaHei", 9), Bounds = new Rectangle(24, 58, 390, 22) };
            var installButton = MakeButton("一键安装", 98, Color.FromArgb(201, 164, 92), Color.FromArgb(42, 30, 8));
            var uninstallButton = MakeButton("卸载", 148, Color.FromArgb(38, 42, 50), Color.FromArgb(207, 214, 226));
            var websiteButton = MakeButton("打开官网", 198, Color.FromArgb(38, 42, 50), Color.FromArgb(207, 214, 226));
            // The window is hidden before the prompts and closed afterwards, which ends
            // Application.Run. Main therefore returns 0 whatever Install or Uninstall returned.
            installButton.Click += (s, e) => { Hide(); Program.Install(false); Close(); };
            uninstallButton.Click += (s, e) => { Hide(); Program.Uninstall(false); Close(); };
            websiteButton.Click += (s, e) => { try { Process.Start("https://dieline-tools.example/app/download.html"); } catch { } };
            Controls.AddRange(new Control[] { title, sub, installButton, uninstallButton, websiteButton });
        }
        /// <summary>
        /// Buttons share x 24 and a height of 38. Their y values of 98, 148 and 198 leave a
        /// 12-pixel gap between them.
        /// </summary>
        Button MakeButton(string text, int y, Color back, Color fore)
        {
            return new Button { Text = text, Bounds = new Rectangle(24, y, 380, 38), FlatStyle = FlatStyle.Flat,
                BackColor = back, ForeColor = fore, Font = new Font("Microsoft YaHei", 11, FontStyle.Bold), Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0 } };
        }
    }
}
