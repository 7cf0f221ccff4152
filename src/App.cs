using System;
using System.Windows;

namespace InstantGonff {
    public class App : Application {
        private NotifyIconWrapper component;

        protected override void OnStartup(StartupEventArgs e) {
            base.OnStartup(e);
            component = new NotifyIconWrapper();
        }

        protected override void OnExit(ExitEventArgs e) {
            base.OnExit(e);
            component.Dispose();
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.STAThreadAttribute()]
        public static void Main() {
            InstantGonff.App app = new InstantGonff.App();
            app.Run();
        }
    }
}
