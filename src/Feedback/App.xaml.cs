using System;
using System.Windows;
using System.Diagnostics;

namespace Feedback
{
    public partial class App : System.Windows.Application
    {
        [STAThread]
        [DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public static void Main()
        {
            Feedback.App app = new Feedback.App();
            app.InitializeComponent();
            app.Run();
        }

        [DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            this.StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
        }
    }
}
