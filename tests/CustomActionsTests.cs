using lanleRa.Installer.Custom;
using Microsoft.Deployment.WindowsInstaller;
using SqlServer;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

// CustomActions keeps the session in a static field, and the tests set process-wide variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class CustomActionsTests
    {
        private const string AdminPassword = "Adm1n!";
        private static readonly TdsServer Server = StartServer();
        /// <summary>
        /// The server's connection threads fill this queue, which is why it is concurrent; each
        /// entry pairs a connection number with a batch's text.
        /// </summary>
        private static readonly ConcurrentQueue<Tuple<int, string>> Batches = new ConcurrentQueue<Tuple<int, string>>();
        /// <summary>
        /// This is an instance field and xUnit builds a new instance for each test, so every test
        /// gets its own empty folder.
        /// </summary>
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        private static TdsServer StartServer()
        {
            // Port 0 lets TcpListener take any free port, which the tests read back from
            // Server.Port.
            var server = new TdsServer(0, "sa", AdminPassword);
            server.BatchReceived += (connection, sql) => Batches.Enqueue(Tuple.Create(connection, sql));
            server.Start();
            return server;
        }

        /// <summary>
        /// A session as the host builds it, from PROPERTY=value pairs.
        /// </summary>
        internal static Session NewSession(params string[] properties)
        {
            var session = new Session();
            foreach (var property in properties)
            {
                // Each pair splits at its first '=', so a value may itself contain '=': "A=b=c"
                // sets A to "b=c". A later pair for the same property overwrites an earlier one. A
                // pair with no '=' gives -1, and Substring then throws.
                var split = property.IndexOf('=');
                session[property.Substring(0, split)] = property.Substring(split + 1);
            }
            return session;
        }

        private static ActionResult Run(string action, Session session)
        {
            // Unlike the host program, this skips the static and attribute checks. An unknown name
            // gives null from GetMethod and then a NullReferenceException.
            return (ActionResult) typeof(CustomActions).GetMethod(action).Invoke(null, new object[] {session});
        }

        private XElement ApplicationHost()
        {
            // Reloads the file on every call, so each read sees what the last CommitChanges wrote.
            return XDocument.Load(Path.Combine(_folder, "applicationHost.config")).Root;
        }

        [Theory]
        [InlineData("CreateWebSite", "WEB", "SmartConnect", "www", 5556)]
        [InlineData("CreateWcfSite", "WCF", "SmartConnectWcf", "wcf", 5557)]
        [InlineData("CreateWebClient", "WEBCL", "SmartConnectWebClient", "SmartConnectWebClient", 5558)]
        public void CreateSite_TwiceLeavesOnePoolAndSite(string action, string prefix, string name, string folder, int port)
        {
            // Points ServerManager at this test's own file. A missing file starts empty, so each
            // case begins with no pools or sites.
            Environment.SetEnvironmentVariable("APPLICATIONHOST_CONFIG", Path.Combine(_folder, "applicationHost.config"));
            var session = NewSession("APPDIR=/srv/", prefix + "_DOMAIN=CORP", prefix + "_USER=svc", prefix + "_PASSSWORD=secret");

            // Running the action twice checks that the second run replaces rather than adds: the
            // Single calls below fail if two pools or two sites share the name.
            Assert.Equal(ActionResult.Success, Run(action, session));
            Assert.Equal(ActionResult.Success, Run(action, session));

            var pool = ApplicationHost().Descendants("add").Single(x => (string) x.Attribute("name") == name);
            Assert.Equal("v4.0", (string) pool.Attribute("managedRuntimeVersion"));
            // SetAttributeValue writes a bool through XmlConvert as lowercase "true", which is why
            // that text is compared here.
            Assert.Equal("true", (string) pool.Attribute("enable32BitAppOnWin64"));
            var processModel = pool.Element("processModel");
            Assert.Equal("SpecificUser", (string) processModel.Attribute("identityType"));
            // The expected user joins the _DOMAIN and _USER properties with a backslash: CORP and
            // svc give CORP\svc.
            Assert.Equal("CORP\\svc", (string) processModel.Attribute("userName"));
            Assert.Equal("secret", (string) processModel.Attribute("password"));

            var site = ApplicationHost().Descendants("site").Single(x => (string) x.Attribute("name") == name);
            // The stub's getter would read a missing attribute as true, but this reads the raw
            // attribute, so the action must write it explicitly.
            Assert.Equal("true", (string) site.Attribute("serverAutoStart"));
            Assert.Equal($"*:{port}:", (string) site.Element("bindings").Element("binding").Attribute("bindingInformation"));
            var applications = site.Elements("application")
                .Select(x => $"{x.Attribute("path").Value} {x.Attribute("applicationPool").Value} {x.Element("virtualDirectory").Attribute("physicalPath").Value}");
            // The path is APPDIR followed by the fixed part: "/srv/" + "lanleRa Solutions\" +
            // "www" gives "/srv/lanleRa Solutions\www", mixed separators included.
            var physicalPath = "/srv/lanleRa Solutions\\" + folder;
            // Only SmartConnect is expected to have a second application, at /SmartConnect, in the
            // same pool and folder as its root.
            var expected = name == "SmartConnect"
                ? new[] {$"/ {name} {physicalPath}", $"/SmartConnect {name} {physicalPath}"}
                : new[] {$"/ {name} {physicalPath}"};
            Assert.Equal(expected, applications);
        }

        [Theory]
        [InlineData("DeleteWebSite", "SmartConnect")]
        [InlineData("DeleteWcfSite", "SmartConnectWcf")]
        [InlineData("DeleteWebClient", "SmartConnectWebClient")]
        public void DeleteSite_RemovesOnlyItsPoolAndSite(string action, string name)
        {
            Environment.SetEnvironmentVariable("APPLICATIONHOST_CONFIG", Path.Combine(_folder, "applicationHost.config"));
            // Deleting from an empty file, where nothing matches, must still succeed.
            Assert.Equal(ActionResult.Success, Run(action, NewSession()));
            // Only APPDIR is set, so the domain, user and password properties read as empty
            // strings.
            foreach (var create in new[] {"CreateWebSite", "CreateWcfSite", "CreateWebClient"})
                Run(create, NewSession("APPDIR=/srv/"));

            Assert.Equal(ActionResult.Success, Run(action, NewSession()));

            // Collects the names of sites and of direct children of applicationPools. Three of
            // each exist before the delete, so 4 must remain once one site and its pool are gone.
            var names = ApplicationHost().Descendants().Where(x => x.Name == "site" || x.Parent.Name == "applicationPools")
                .Select(x => (string) x.Attribute("name")).ToList();
            Assert.Equal(4, names.Count);
            Assert.DoesNotContain(name, names);
        }

        [Fact]
        public void EncryptConfigFiles_EncryptsOnlyRequestedParts()
        {
            var files = new[] {@"SmartConnect\lanleRa.SmartConnect.Setup.config", @"wcf\web.config", @"www\web.config"}
                .Select(x => _folder + "/lanleRa Solutions\\" + x).ToArray();
            foreach (var file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file.Replace('\\', '/')));
                File.Copy("sample.config", file);
            }
            // The password holds a quote, so it must come back unchanged through encryption and
            // the file.
            var session = NewSession("APPDIR=" + _folder + "/", "SERVER_PROP=db.local", "SC_DATABASE=SmartDB",
                "SC_USERNAME=scuser", "SC_USER_PASS=p'w");
            // With these two features requested, the first and third files are expected to gain
            // the values. The wcf file must stay exactly as it was copied.
            session.Features.Add(new FeatureInfo("SmartConnectF", InstallState.Local));
            session.Features.Add(new FeatureInfo("WebServiceF", InstallState.Local));

            Assert.Equal(ActionResult.Success, CustomActions.EncryptConfigFiles(session));

            foreach (var file in new[] {files[0], files[2]})
            {
                // A new helper reads the saved file, so the check goes through what was written to
                // disk.
                var config = new AppConfigHelper(file);
                Assert.Equal(new[] {"db.local", "SmartDB", "scuser", "p'w"},
                    new[] {"SqlServer", "ScDatabaseName", "ScUserName", "ScUserPassword"}.Select(config.GetEncryptedValue));
            }
            Assert.Equal(File.ReadAllText("sample.config"), File.ReadAllText(files[1]));
        }

        [Fact]
        public void InstallSmartConnectEventlog_CreatesSourceInLog()
        {
            // Sends Mono's event-log calls to a store in this test's folder, so the source checked
            // below can only have come from this run.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + _folder);

            Assert.Equal(ActionResult.Success, CustomActions.InstallSmartConnectEventlog(NewSession()));

            Assert.True(EventLog.SourceExists("lanleRaSmartConnect"));
            Assert.Equal("SmartConnect", EventLog.LogNameFromSourceName("lanleRaSmartConnect", "."));
        }

        [Theory]
        [InlineData(AdminPassword, ActionResult.Success, "1", "succeeded")]
        [InlineData("wrong", ActionResult.Failure, "0", "Login failed for user 'sa'")]
        public void ValidateSqlConnection_ShowsOutcomeAndSetsProperty(string password, ActionResult expected, string ok, string shown)
        {
            var session = NewSession($"SERVER_PROP=127.0.0.1,{Server.Port}", "USERNAME_PROP=sa", "PASSWORD_PROP=" + password);
            var text = string.Empty;
            ActionResult result;
            // A WinForms timer ticks on this thread only while a message loop runs, such as the
            // one where the action's dialog waits. A tick that comes before the form is open finds
            // nothing and waits for the next one.
            using (var timer = new Timer {Interval = 200})
            {
                // Runs in the dialog's message loop: reads what it shows, then presses its button.
                timer.Tick += (sender, e) =>
                {
                    var form = Application.OpenForms.OfType<FormValidateSqlConnection>().FirstOrDefault();
                    if (form == null)
                        return;
                    timer.Stop();
                    // Joins both labels, so the asserts see the server and login line and the
                    // outcome line.
                    text = string.Join("\n", form.Controls.OfType<Label>().Select(x => x.Text));
                    // The single button carries DialogResult.OK, so clicking it closes the dialog
                    // and lets the action go on.
                    form.Controls.OfType<Button>().Single().PerformClick();
                };
                timer.Start();
                result = CustomActions.ValidateSqlConnection(session);
            }

            Assert.Equal(expected, result);
            Assert.Equal(ok, session["SqlConnectionOK"]);
            Assert.Contains($"127.0.0.1,{Server.Port}", text);
            Assert.Contains(shown, text);
        }

        [Fact]
        public void InstallDatabaseAndUser_SendsBothScriptsOnOneConnection()
        {
            // The database name holds ] and the login name and password hold ', so the batches
            // show the quoting. A ] is doubled inside brackets, as in [Smart]]DB], and a ' is
            // doubled inside string literals, as in 'p''w'.
            var properties = new[] {$"SERVER_PROP=127.0.0.1,{Server.Port}", "USERNAME_PROP=sa", "SC_DATABASE=Smart]DB", "SC_USERNAME=o'user", "SC_USER_PASS=p'w"};
            // Drains batches left by earlier tests, so the counts below see only this test's.
            while (Batches.TryDequeue(out _))
            {
            }

            Assert.Equal(ActionResult.Failure, CustomActions.InstallDatabaseAndUser(NewSession(properties.Concat(new[] {"PASSWORD_PROP=wrong"}).ToArray())));
            // After a refused login, no batch may reach the server.
            Assert.Empty(Batches);

            Assert.Equal(ActionResult.Success, CustomActions.InstallDatabaseAndUser(NewSession(properties.Concat(new[] {"PASSWORD_PROP=" + AdminPassword}).ToArray())));
            var batches = Batches.ToArray();
            Assert.Equal(2, batches.Length);
            // Two batches with the same connection number show that both scripts went over one
            // connection.
            Assert.Equal(batches[0].Item1, batches[1].Item1);
            Assert.Contains("IF DB_ID (N'Smart]DB') IS NULL", batches[0].Item2);
            Assert.Contains("CREATE DATABASE [Smart]]DB]", batches[0].Item2);
            Assert.Contains("CREATE LOGIN [o'user]", batches[1].Item2);
            Assert.Contains("WITH PASSWORD='p''w'", batches[1].Item2);
            Assert.Contains("DEFAULT_DATABASE=[Smart]]DB]", batches[1].Item2);
        }
    }
}
