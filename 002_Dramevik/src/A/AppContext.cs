using Licensing;

namespace A
{
    /// <summary>
    /// What the plug-in tells the licensing part about itself when it loads: A() its product name,
    /// a() the host it runs in, B() the public key its licences are signed with, b() the host's main window.
    /// </summary>
    internal interface g
    {
        string A();

        string a();

        string B();

        object b();
    }

    /// <summary>
    /// The licensing part as the plug-in sees it: loaded once by the plug-in's load hook, then asked by
    /// each component for the licence type (f), the product's term (F), the feature flags (g) and the host (c).
    /// </summary>
    internal sealed class AppContext
    {
        private readonly AppHost host;

        private AppContext(AppHost host) => this.host = host;

        /// <summary>
        /// Loads the user's settings and licences from the product's data folder; without a valid licence the
        /// registration dialog is shown. Returns false when the licensing part could not be loaded.
        /// </summary>
        internal static bool A(g product)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), VersionInfo.ProductName, product.A());
                var appHost = new AppHost(folder, product.B()) { MainWindow = product.b() };
                AppHost.SetCurrent(appHost);
                LogWriter.LogInfo(VersionInfo.ProductName, product.a());
                appHost.AppState().LoadFromFolder(folder);
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.LogException(ex, VersionInfo.ProductName, product.a());
                return false;
            }
        }

        /// <summary>Ends the registration that may still run, when the host closes.</summary>
        internal static void B() => AppHost.Current()?.AppState().Dispose();

        /// <summary>The context of the host that the load made current.</summary>
        internal static AppContext A() => new(AppHost.Current() ?? throw new InvalidOperationException(nameof(AppContext)));

        internal RegistrationManager f() => host.AppState();

        internal ProductTerm F() => host.Telemetry();

        internal FeatureFlagSet g() => host.Workspace();

        internal AppHost c() => host.Options();
    }

    /// <summary>The components' log.</summary>
    internal static class j
    {
        internal static void A(string context, string message, object[] values) => LogWriter.LogInfo(context, message, values);

        internal static void A(Exception e, string context, string message, object[] values) => LogWriter.LogException(e, context, message, values);
    }

    /// <summary>Opens the account dialog (licences, organizations, feature flags) over the host's window.</summary>
    internal static class M
    {
        internal static void A(Eto.Forms.Window owner) => AccountDialog.ShowDialog(owner);
    }
}
