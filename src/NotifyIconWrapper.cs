/*
 * Shows a system tray icon whose menu switches the hypervisor launch type with bcdedit, can
 * restart the machine, and can exit the app. The constructor first requires the Administrators
 * role. It then reads the starting state from the output of powercfg /a, builds the menu and sets
 * the matching icon. The state check and each command go through silentStart, which runs a console
 * program without a window and returns its standard output. One local flag, captured by the toggle
 * handler, decides the menu text, the icon and the next bcdedit argument.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;
using System.ComponentModel;

namespace InstantGonff {
    public class NotifyIconWrapper : Component {
        private const string REGPATH = @"System\CurrentControlSet\Control\Power";
        private const string REGITEM = @"CsEnabled";


        public NotifyIconWrapper() {
            InitializeComponent();

            // Without the Administrator role the app asks WPF to shut down, and the constructor
            // returns before any menu or icon image is set.
            if (!isAdministrator()) {
                MessageBox.Show("管理者権限で起動してください。");
                System.Windows.Application.Current.Shutdown();
                return;
            }

            var isEnable = isInstantGoOn();

            ContextMenuStrip menuStrip = new ContextMenuStrip();
            ToolStripMenuItem menuItemExit = new ToolStripMenuItem("終了");
            menuItemExit.Click += (sender, e) => {
                System.Windows.Application.Current.Shutdown();
            };

            // The label names the action a click will take, which is the opposite of the state
            // just read.
            ToolStripMenuItem menuItemToggle = new ToolStripMenuItem("instantGo" + (isEnable ? "無効" : "有効"));
            menuItemToggle.Click += (sender, e) => {
                try {
                    // When the feature is currently on, the hypervisor launch type is set to auto;
                    // otherwise it is set off. The state is flipped only after bcdedit starts
                    // and exits with code 0.
                    if(isEnable) {
                        silentStart("bcdedit", "/set hypervisorlaunchtype auto", true);
                    } else {
                        silentStart("bcdedit", "/set hypervisorlaunchtype off", true);
                    }
                    // Reached only after a successful bcdedit, because silentStart throws on a
                    // non-zero exit code.
                    isEnable = !isEnable;
                    ((ToolStripMenuItem)sender).Text = "instantGo" + (isEnable ? "無効" : "有効");
                    setIcon(isEnable);

                    if (MessageBox.Show("再起動後設定が適応されます。\n再起動しますか？。", "確認", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) {
                        shutdown(true);
                    }
                } catch(Exception) {
                    System.Windows.Forms.MessageBox.Show("レジストリ変更できませんでした。");
                } 
            };
            menuStrip.Items.Add(menuItemToggle);
            menuStrip.Items.Add(new ToolStripSeparator());
            menuStrip.Items.Add(menuItemExit);

            setIcon(isEnable);
            notifyIcon1.Text = "";
            notifyIcon1.ContextMenuStrip = menuStrip;
        }

        private bool isInstantGoOn() {
            var result = silentStart("powercfg", "/a");

            // The check depends on powercfg printing this Japanese phrase, so other display
            // languages always read as off.
            return 0 <= result.IndexOf("スタンバイ (接続されています)");
        }

        private void setIcon(bool isEnable) {
            // The previous icon is disposed only after the new one is assigned, so the tray never
            // holds a disposed icon. On the first call the old icon is null.
            var oldIcon = notifyIcon1.Icon;
            using (var stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/icons/" + (isEnable ? "On" : "Off")  + ".ico")).Stream) {
                notifyIcon1.Icon = new System.Drawing.Icon(stream);
            }
            oldIcon?.Dispose();
        }

        private void shutdown(bool restart) {
             // A restart runs "shutdown -r -t 0 -f", which means no delay and running applications
             // are forced closed.
             silentStart("shutdown", (restart ? "-r" : "-s") + " -t 0 -f");
        }

        private string silentStart(string command, string args, bool checkExitCode = false) {
            var startInfo = new ProcessStartInfo(command, args) {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            var proc = Process.Start(startInfo);
            // Reads all output before returning, so the caller blocks until the child process
            // closes its output, and then waits for it to exit. With checkExitCode, a non-zero
            // exit code throws, so a failed bcdedit does not count as success.
            using (proc) {
                var output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                if (checkExitCode && proc.ExitCode != 0) {
                    throw new Win32Exception(proc.ExitCode);
                }
                return output;
            }
        }

        private bool isAdministrator() {
            bool ret = false;
            // Any exception while reading the current identity counts as not being an
            // administrator.
            try {
                var id = WindowsIdentity.GetCurrent();
                var principal = new WindowsPrincipal(id);
                ret = principal.IsInRole(WindowsBuiltInRole.Administrator);
            } catch {
                ret = false;
            }
            return ret;
        }

        protected override void Dispose(bool disposing) {
            // The container owns notifyIcon1, so disposing it also disposes the tray icon. App
            // calls Dispose from OnExit.
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.NotifyIcon notifyIcon1;

        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.Text = "notifyIcon1";
            this.notifyIcon1.Visible = true;
        }
    }
}
