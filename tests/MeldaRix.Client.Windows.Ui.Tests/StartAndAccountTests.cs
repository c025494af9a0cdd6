using System;
using GalaSoft.MvvmLight.Ioc;
using MeldaRix.Client.Windows.Cbfs.AppLifecycle;
using Xunit;
using Xunit.Abstractions;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    public class StartAndAccountTests
    {
        private readonly ITestOutputHelper output;
        public StartAndAccountTests(ITestOutputHelper output) { this.output = output; }

        private class Notifier : IAppEventNotifier
        {
            public event EventHandler ApplicationActivated;
            public event EventHandler ApplicationClosing;
            public event EventHandler ApplicationDeactivated;
            public event EventHandler ApplicationLaunching;
            public event EventHandler<ExceptionEventArgs> ApplicationUnhandledException;
            public event EventHandler<SessionCancelEventArgs> SessionIsEnding;
        }

        [Fact]
        public void Probe()
        {
            try { Ioc.Setup(new Notifier()); } catch (Exception e) { output.WriteLine("SETUP " + e.ToString()); throw; }
            var sioc = Ioc.ServiceLocator;
            var map = (System.Collections.Generic.Dictionary<Type, Type>)typeof(SimpleIoc).GetField("_interfaceToClassMap", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(sioc);
            var fac = (System.Collections.IDictionary)typeof(SimpleIoc).GetField("_factories", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(sioc);
            var seen = new System.Collections.Generic.HashSet<Type>();
            void Check(Type t, string path)
            {
                if (!seen.Add(t)) return;
                Type cls;
                if (map.TryGetValue(t, out cls)) cls = cls ?? t; else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Lazy<>)) { Check(t.GetGenericArguments()[0], path); return; } else return;
                var ctors = cls.GetConstructors();
                var ctor = ctors.Length == 1 ? ctors[0] : System.Linq.Enumerable.FirstOrDefault(ctors, c => c.GetCustomAttributes(typeof(PreferredConstructorAttribute), false).Length > 0);
                if (ctor == null) { output.WriteLine($"CTORS {path}>{cls.Name}"); return; }
                foreach (var p in ctor.GetParameters())
                {
                    var pt = p.ParameterType;
                    var inner = pt.IsGenericType && pt.GetGenericTypeDefinition() == typeof(Lazy<>) ? pt.GetGenericArguments()[0] : pt;
                    if (!fac.Contains(pt)) output.WriteLine($"MISSING {path}>{cls.Name}({pt.Name} {p.Name})");
                    Check(inner, path + ">" + cls.Name);
                }
            }

            Check(typeof(ISfWindowsApp), "");
            var ioc = Ioc.ServiceLocator;
            foreach (var t in Roots)
            {
                try { var o = ioc.GetInstance(t); output.WriteLine($"OK {t.Name} -> {o?.GetType().FullName}"); }
                catch (Exception e) { output.WriteLine($"FAIL {t.Name}: {e.GetType().Name} {e.Message} {e.InnerException?.Message} {e.InnerException?.InnerException?.Message}"); }
            }
        }
        static Type[] Roots = new[] { typeof(MeldaRix.Client.Windows.Cbfs.DesktopNativeBff.IDesktopNativeBffClient),  typeof(MeldaRix.Client.Windows.Ui.FeatureFlags.BffProvider), typeof(MeldaRix.Client.Windows.Ui.FeatureFlags.ILocalConfig), typeof(MeldaRix.Client.Core.Services.IUIDispatcherService), typeof(MeldaRix.Client.Services.IViewModelService), typeof(MeldaRix.Client.Core.Services.IReportingService),  typeof(MeldaRix.Api.Client.Logging.ILogger), typeof(MeldaRix.Client.Core.Services.Connection.IConnectionService), 
                typeof(MeldaRix.Client.Windows.Ui.Services.GlobalMessageListener), typeof(MeldaRix.Client.Windows.Ui.Services.UserNotificationListener),
                typeof(MeldaRix.Client.Core.Services.Connection.IUserConnectionService), typeof(MeldaRix.Client.Windows.Cbfs.Services.IAppStateMaintainer),
                typeof(MeldaRix.Client.Windows.Ui.Services.ILoginReminder), typeof(MeldaRix.Client.Windows.Cbfs.Helpers.IContentCacheMigrationHelper),
                typeof(MeldaRix.Client.Windows.Ui.WebView2.IWebView2Service), typeof(MeldaRix.Client.Windows.Cbfs.GPO.IGpoService),
                typeof(MeldaRix.Client.Windows.Ui.Services.OSIntegration.IPackageManagerService), typeof(MeldaRix.Client.Windows.Cbfs.Helpers.IMeldaRixRegistryWrapper),
                typeof(MeldaRix.Client.Windows.Cbfs.Helpers.IEnvironmentHelper), typeof(MeldaRix.Client.Windows.Cbfs.Helpers.IVersionHelper),
                typeof(MeldaRix.Client.Windows.Ui.Services.SyncMigration.ISyncMigrationService),
                typeof(MeldaRix.Client.Windows.Ui.ContextMenu.IContextMenuService),
                typeof(MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.ILoginService),
                typeof(MeldaRix.Client.Windows.Ui.Auth.ITokenRefresher),
                typeof(MeldaRix.Client.Windows.Ui.Services.IBetaFeaturesService),
                typeof(MeldaRix.Client.Windows.Ui.Services.IProxyAuthHandler),
                typeof(MeldaRix.Client.Services.IAccountStorageEnforcementService),
                typeof(MeldaRix.Client.Windows.Cbfs.Services.IEndOfLifeClientService),
                typeof(MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota.IHardQuotaService),
                };
    }
}
