/*
 * Tests GenMViewerHelper inside one process. Each test builds a ViewerKit, serves plugin GUIs as
 * zipped layouts on the local fabric and starts the helper through the lifecycle calls a platform
 * makes. It then checks what the helper asked the TestView to show and what it left on its mApp
 * stack. Pushes and backs finish asynchronously, so results are read by waiting for a given number
 * of shows or by spinning on state for up to 5 s. Tests in the "Platform" collection run one at a
 * time, which matters because each kit creates a new TestOS and all use the process-wide
 * CommunicationManager.
 */
using System;
using System.Linq;
using System.Threading;
using Keysight.CommunicationsFabric.Protocol;
using Keysight.MobileX;
using Keysight.MobileX.AppLibrary;
using Keysight.MobileX.Viewer;
using Xunit;

namespace Tests.Viewer
{
    [Collection("Platform")]
    public class GenMViewerHelperTests
    {
        [Fact]
        public void Start_MakesHomeByReflection_ShowsItsMAppWithTitle_UnknownHomeClassFails()
        {
            using (var kit = new ViewerKit())
            {
                // The home config points at a served GUI whose main.xml root carries
                // title="Meters"; that title reaches the view, and home gets an empty back label.
                kit.Platform.AppConfig.Add(ViewerKit.HomeConfig(kit.Serve("HomeGui", "title=\"Meters\"")));
                kit.Start();

                // No homeMAppClassName is configured here, and the home built is a GenHomeMApp.
                Assert.IsType<GenHomeMApp>(kit.Helper.homeMApp);
                var shown = kit.View.WaitShown(1);
                Assert.Equal("HomeGui", shown.Item2.Name);
                // Item3 is the push flag from MAppShowApp: the home app arrives as the first
                // pushed app and becomes CurrentApp.
                Assert.True(shown.Item3);
                Assert.Same(shown.Item2, kit.Helper.CurrentApp);
                Assert.Equal("Meters", kit.View.Title);
                Assert.Equal("", kit.View.BackLabel);
            }
            using (var kit = new ViewerKit(new ArgMap { { "homeMAppClassName", "No.Such.Home" } }))
            {
                // An unknown class name makes OnCreate throw with that name in its message; Start
                // is never called, so no show is awaited.
                var ex = Assert.Throws<Exception>(() => kit.Helper.OnCreate());
                Assert.Equal("Unable to load home mApp: No.Such.Home", ex.Message);
            }
        }

        [Fact]
        public void AddPluginPublish_PushesOnce_AttributesReachView_PopToPopsFirst()
        {
            using (var kit = new ViewerKit())
            {
                kit.Platform.AppConfig.Add(ViewerKit.HomeConfig(kit.Serve("Home1", "title=\"Home\"")));
                string a = kit.Serve("ScopeA", "title=\"Scope\" backLabel=\"Meters\" screenOrientation=\"landscape\"");
                string b = kit.Serve("LoggerB", "defaultBackLabel=\"Done\"");
                kit.Start();

                // Publishing the same AddPlugin path twice pushes once: the approver is asked
                // once, and the second show, after home, is ScopeA.
                ViewerKit.Publish("AddPlugin", a);
                ViewerKit.Publish("AddPlugin", a);
                var shown = kit.View.WaitShown(2);
                Assert.Equal(1, kit.View.PushRequests);
                Assert.Equal("ScopeA", shown.Item2.Name);
                Assert.True(shown.Item2.ShowBackButton);
                Assert.Equal("Scope", kit.View.Title);
                Assert.Equal("Meters", kit.View.BackLabel);
                // backLabel and screenOrientation on the plugin's main.xml root reach the view as
                // written.
                Assert.Equal("landscape", kit.View.Orientation);

                // popTo 1 keeps only the bottom entry: ScopeA is popped and closed, LoggerB is
                // pushed above Home1, and the show carries popApps 1.
                kit.Helper.PushMApp(new ArgMap { { "path", b }, { "popTo", 1 } });
                shown = kit.View.WaitShown(3);
                Assert.Equal(Tuple.Create(1, "LoggerB", true), Tuple.Create(shown.Item1, shown.Item2.Name, shown.Item3));
                Assert.Equal(new[] { "LoggerB", "Home1" }, kit.Helper.mAppStack.Select(m => m.Name));
                Assert.True(kit.View.Shown[1].Item2.IsClosed);
                Assert.Equal("LoggerB", kit.View.Title);
                Assert.Equal("Done", kit.View.BackLabel);
                // LoggerB sets only defaultBackLabel, so Done becomes the back label, the title is
                // its name and the orientation is cleared to null.
                Assert.Null(kit.View.Orientation);
            }
        }

        [Fact]
        public void Back_PopsToMAppBelow_NeverPastHome_ConsumedWhileBusy()
        {
            using (var kit = new ViewerKit())
            {
                kit.Platform.AppConfig.Add(ViewerKit.HomeConfig(kit.Serve("Home2", "")));
                string a = kit.Serve("A2", ""), b = kit.Serve("B2", ""), c = kit.Serve("C2", "");
                kit.Start();
                kit.Helper.PushMApp(new ArgMap { { "path", a } });
                kit.Helper.PushMApp(new ArgMap { { "path", b } });
                // The shows so far are home, A2 and B2; B2's app is kept to check that back closes
                // it.
                KfMApp appB = kit.View.WaitShown(3).Item2;

                // True means the press was handled: A2 is shown again with popApps 2 and the push
                // flag false, and B2's app is closed.
                Assert.True(kit.Helper.OnBackPressed());
                var shown = kit.View.WaitShown(4);
                Assert.Equal(Tuple.Create(2, "A2", false), Tuple.Create(shown.Item1, shown.Item2.Name, shown.Item3));
                Assert.True(appB.IsClosed);

                // The _System_BackButton publish acts like the call: Home2 is shown with popApps 1
                // and an empty back label.
                ViewerKit.Publish("_System_BackButton", true);
                shown = kit.View.WaitShown(5);
                Assert.Equal(Tuple.Create(1, "Home2"), Tuple.Create(shown.Item1, shown.Item2.Name));
                Assert.Equal("", kit.View.BackLabel);

                // With only home left, back is not handled; the sleep lets any stray show arrive
                // before later counts are checked.
                Assert.False(kit.Helper.OnBackPressed());
                Thread.Sleep(200);

                // The plugin holds its answer, so the push stays queued while back is pressed.
                kit.Gate.Reset();
                kit.Helper.PushMApp(new ArgMap { { "path", c } });
                // Back still reports handled while the push waits, yet it pops nothing below the
                // queued push.
                Assert.True(kit.Helper.OnBackPressed());
                kit.Gate.Set();
                kit.View.WaitShown(6);
                Thread.Sleep(200);
                Assert.Equal(new[] { "C2", "Home2" }, kit.Helper.mAppStack.Select(m => m.Name));
                // Six shows are home, A2, B2, A2, Home2 and C2, so the back pressed while busy
                // produced no show of its own.
                Assert.Equal(6, kit.View.Shown.Count);
            }
        }

        [Fact]
        public void PauseResume_ReachHomeAndTopMApp_DestroyShutsStackDown()
        {
            var config = ViewerKit.HomeConfig(null);
            // These two keys make the helper build RecordingHome by reflection from the Tests
            // assembly.
            config["homeMAppClassName"] = typeof(RecordingHome).FullName;
            config["homeMAppClassAssembly"] = "Tests";
            using (var kit = new ViewerKit(config))
            {
                // Filled in after the kit exists because Serve needs it; config is the same map
                // the kit's platform was given, so the helper reads this path.
                config.GetArgMap(GenHomeMApp.HOME_MAPP_INFO)["path"] = kit.Serve("Home3", "");
                string a = kit.Serve("A3", "");
                kit.Start();
                var home = (RecordingHome)kit.Helper.homeMApp;
                kit.Helper.PushMApp(new ArgMap { { "path", a } });
                KfMApp homeApp = kit.View.WaitShown(1).Item2, appA = kit.View.WaitShown(2).Item2;
                // Start's OnResume reached home once; RecordingHome logs only pause, resume, stop
                // and close.
                Assert.Equal(new[] { "resume" }, home.Calls);

                kit.Helper.OnPause();
                // Pause and resume reach the top mApp A3 asynchronously, so its flag is spun on,
                // while home's calls are logged in order.
                Assert.True(SpinWait.SpinUntil(() => appA.IsPaused, 5000));
                kit.Helper.OnResume();
                Assert.True(SpinWait.SpinUntil(() => !appA.IsPaused, 5000));
                Assert.Equal(new[] { "resume", "pause", "resume" }, home.Calls);

                // OnDestroy stops then closes home and drops homeMApp; both mApps close
                // asynchronously, leaving the stack empty.
                kit.Helper.OnDestroy();
                Assert.Null(kit.Helper.homeMApp);
                Assert.Equal(new[] { "resume", "pause", "resume", "stop", "close" }, home.Calls);
                Assert.True(SpinWait.SpinUntil(() => homeApp.IsClosed && appA.IsClosed, 5000));
                Assert.Empty(kit.Helper.mAppStack);
            }
        }

        [Fact]
        public void DeveloperMode_TenTapsOn_OneMoreOff_KeptInSettings_SettingsPublishMerges()
        {
            using (var kit = new ViewerKit())
            {
                kit.Start();
                // Reads the settings saved under _System_Settings, null until something is saved.
                Func<ArgMap> stored = () => OS.Instance.GetSettings("_System_Settings");
                var tap = new ArgMap { { "enableIncrement", true } };
                // Nine taps, each wrapped in value twice as ViewerKit.Publish does, leave
                // developer mode off and nothing stored; the tenth turns it on.
                for (int i = 0; i < 9; i++)
                    CommunicationManager.Instance.PublishLocal("_System_DeveloperMode", new ArgMap { { "value", new ArgMap { { "value", tap } } } });
                Assert.False(OS.Instance.IsDeveloperMode);
                Assert.Null(stored());

                CommunicationManager.Instance.PublishLocal("_System_DeveloperMode", new ArgMap { { "value", new ArgMap { { "value", tap } } } });
                Assert.True(OS.Instance.IsDeveloperMode);
                // The flag is stored under the key "_System_DeveloperMode|enable" and republished
                // locally with enable true.
                Assert.True(stored().GetBool("_System_DeveloperMode|enable"));
                Assert.True(DatumHandler.GetLocalPub("_System_DeveloperMode").GetBool("enable"));

                // An eleventh tap turns it off; reading with default true makes a missing key fail
                // the stored-false check.
                CommunicationManager.Instance.PublishLocal("_System_DeveloperMode", new ArgMap { { "value", new ArgMap { { "value", tap } } } });
                Assert.False(OS.Instance.IsDeveloperMode);
                Assert.False(stored().GetBool("_System_DeveloperMode|enable", true));

                // A settings publish merges: theme is added while the stored developer flag stays
                // false.
                ViewerKit.Publish("_System_Settings", new ArgMap { { "theme", "dark" } });
                Assert.Equal("dark", stored().GetString("theme"));
                Assert.False(stored().GetBool("_System_DeveloperMode|enable", true));
            }
        }

        [Fact]
        public void BrowserUrlPublish_OpensBrowserWithPlaceholdersResolved()
        {
            using (var kit = new ViewerKit())
            {
                kit.Platform.AppConfig.Add(ViewerKit.HomeConfig(
                    kit.Serve("Home4", "", "<string name=\"host\">127.0.0.1</string>")));
                kit.Start();

                // {host} is filled from the string resource, {name} with the mApp name Home4, and
                // {other}, which has no value, stays as written.
                ViewerKit.Publish("MAppShowBrowserURL", "http://{host}/help/{name}?q={other}");
                Assert.Equal(new[] { "http://127.0.0.1/help/Home4?q={other}" }, kit.Platform.BrowserUrls);
            }
        }

        [Fact]
        public void GetColor_WithResources_WithoutThem_Unparsable()
        {
            using (var kit = new ViewerKit())
            {
                kit.Platform.AppConfig.Add(ViewerKit.HomeConfig(
                    kit.Serve("Home5", "", "<color name=\"accent\">#f80</color>")));
                kit.Start();
                GuiResources gr = kit.Helper.CurrentApp.GuiResources;

                // Each digit of #f80 is doubled and a full alpha added: FF FF 88 00.
                Assert.Equal(0xFFFF8800u, GuiHelpers.GetColor(gr, "@color/accent", 7));
                // Eight digits are read alpha first, so 80 is the alpha.
                Assert.Equal(0x80112233u, GuiHelpers.GetColor(null, "#80112233", 7));
                Assert.Equal(0xFFFF0000u, GuiHelpers.GetColor(null, "red", 7));
                // An empty string and a five-digit value give the default 7, while an unknown
                // @color reference gives UnparsableColor instead.
                Assert.Equal(7u, GuiHelpers.GetColor(gr, "", 7));
                Assert.Equal(7u, GuiHelpers.GetColor(null, "#12345", 7));
                Assert.Equal(GuiResources.UnparsableColor, GuiHelpers.GetColor(gr, "@color/none", 7));
            }
        }

        [Fact]
        public void Push_FailingToLoad_KeepsStack_RecordsErrorCodeOnTop()
        {
            using (var kit = new ViewerKit())
            {
                kit.Platform.AppConfig.Add(ViewerKit.HomeConfig(kit.Serve("Home6", "")));
                // Null attributes leave out main.xml, so this GUI cannot load.
                string noMain = kit.Serve("NoMain6", null);
                kit.Start();
                KfMApp home = kit.Helper.CurrentApp;
                Func<object> errorCode = () => home.Status.Get("mAppLoadingErrorCode");

                // A path on this node with no service behind it fails as unreachable; the code and
                // loading flag land on home's Status, the current top mApp.
                kit.Helper.PushMApp(new ArgMap { { "path", "//" + CommunicationManager.Instance.LocalNodeId + "/i/Unserved6" } });
                Assert.True(SpinWait.SpinUntil(() => errorCode() != null, 5000));
                Assert.Equal((int)Errors.KFS_MAppUnreachable, errorCode());
                // Read with default true, so the key must be present and false.
                Assert.False(home.Status.GetBool("mAppIsLoading", true));

                kit.Helper.PushMApp(new ArgMap { { "path", noMain } });
                // Status holds the code as an int, cast through int? to Errors? for the
                // comparison.
                Assert.True(SpinWait.SpinUntil(() => Errors.KFS_MAppGuiInvalid.Equals((Errors?)(int?)errorCode()), 5000));
                // Neither failed push changed the stack or produced any show beyond home's.
                Assert.Single(kit.Helper.mAppStack);
                Assert.Single(kit.View.Shown);
            }
        }
    }
}
