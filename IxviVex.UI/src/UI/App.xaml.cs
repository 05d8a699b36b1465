using System.Windows;
using IxviVex;
using Microsoft.Identity.Client;

namespace EmailSync_UI
{
    /// <summary>
    /// The setup window's start: it opens the main window and holds the sign-in application that
    /// the window's Authorise buttons use.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Built like the sync program's Graph client, with the same client id, so an account
        /// signed in here is found by the sync program's silent sign-in.
        /// </summary>
        public static IPublicClientApplication PublicClientApp { get; }

        static App()
        {
            GraphApp.ClientId = "00000000-0000-0000-0000-000000000000";
            PublicClientApp = GraphApp.PublicClientApp;
        }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            new IxviVex.UI.MainWindow().Show();
        }
    }
}
