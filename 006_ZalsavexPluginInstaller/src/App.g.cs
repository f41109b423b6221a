#pragma warning disable 1591

namespace Zalsavex.Plugin.Installer {
    
    
    /// <summary>
    /// App
    /// </summary>
    public partial class App : System.Windows.Application {
        
        private bool _contentLoaded;
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            this.StartupUri = new System.Uri("Views/MainWindow.xaml", System.UriKind.Relative);
            
            #line 5 "..\..\..\App.xaml"
            System.Uri resourceLocater = new System.Uri("/Zalsavex.Plugin.Installer;component/app.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\App.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public static void Main() {
            Zalsavex.Plugin.Installer.App app = new Zalsavex.Plugin.Installer.App();
            app.InitializeComponent();
            app.Run();
        }
    }
}

#pragma warning restore 1591
