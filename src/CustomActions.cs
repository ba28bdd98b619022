/*
 * Windows Installer custom actions that set up IIS sites and application pools, write encrypted
 * SQL settings into installed config files, check and create the SQL Server database and login,
 * and register an event log source. Most entry points store their Session in the static _session
 * field before calling the private helpers, which read installer properties such as APPDIR from
 * it. Each create action removes any same-named site and pool, adds the pool, then adds the site;
 * a failure in either add is logged and returns Failure, while errors during removal are
 * swallowed.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Web.Administration;
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;

namespace lanleRa.Installer.Custom
{
    public class CustomActions
    {
        /// <summary>
        /// Every action except InstallSmartConnectEventlog overwrites this, so helpers see the
        /// session of the last such action to run.
        /// </summary>
        private static Session _session;

        [CustomAction()]
        public static ActionResult CreateWebSite(Session session)
        {
            _session = session;
            // always delete
            DeleteWebSite("SmartConnect");
            // Removing first lets a repeat install start with no site and no pool of this name.
            RemoveAppPool("SmartConnect");
            
            try
            {
                // The account is domain backslash user, e.g. WEB_DOMAIN "CORP" and WEB_USER "svc"
                // give "CORP\svc"; the site's root application is then pointed at this pool by
                // name.
                CreateAppPool("SmartConnect", $"{_session["WEB_DOMAIN"]}\\{_session["WEB_USER"]}", _session["WEB_PASSSWORD"]);
            }
            catch (Exception e)
            {
                session.Log("Unable to create the new application pool for web service SmartConnect: " + e.Message);
                return ActionResult.Failure;
            }

            // try to create sc_web website
            try
            {
                // APPDIR is joined without a separator, so it must end in a backslash: "C:\Apps\"
                // gives "C:\Apps\lanleRa Solutions\www"; 5556 becomes the site's port binding.
                CreateWebSite("SmartConnect", "SmartConnect", $"{_session["APPDIR"]}lanleRa Solutions\\www", 5556);
            }
            catch (Exception e)
            {
                session.Log("Unable to create the new web site for web service SmartConnect: " + e.Message);
                return ActionResult.Failure;
            }
            
            return ActionResult.Success;
        }

        [CustomAction()]
        public static ActionResult CreateWcfSite(Session session)
        {
            _session = session;
            // always delete
            DeleteWebSite("SmartConnectWcf");
            RemoveAppPool("SmartConnectWcf");

            try
            {
                CreateAppPool("SmartConnectWcf", $"{_session["WCF_DOMAIN"]}\\{_session["WCF_USER"]}", _session["WCF_PASSSWORD"]);
            }
            catch (Exception e)
            {
                session.Log("Unable to create the new application pool for wcf service SmartConnect: " + e.Message);
                return ActionResult.Failure;
            }

            // try to create sc_wcf website
            try
            {
                // Same layout as the web service site, on port 5557, but with no child
                // application, since CreateWebSite adds one only for the name "SmartConnect".
                CreateWebSite("SmartConnectWcf", "SmartConnectWcf", $"{_session["APPDIR"]}lanleRa Solutions\\wcf", 5557);
            }
            catch (Exception e)
            {
                session.Log("Unable to create the new web site for wcf service SmartConnect: " + e.Message);
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Both helpers swallow their own errors, so uninstall always reports Success.
        /// </summary>
        [CustomAction()]
        public static ActionResult DeleteWebSite(Session session)
        {
            _session = session;
            DeleteWebSite("SmartConnect");
            RemoveAppPool("SmartConnect");

            return ActionResult.Success;
        }

        [CustomAction()]
        public static ActionResult DeleteWcfSite(Session session)
        {
            _session = session;
            DeleteWebSite("SmartConnectWcf");
            RemoveAppPool("SmartConnectWcf");

            return ActionResult.Success;
        }

        [CustomAction()]
        public static ActionResult CreateWebClient(Session session)
        {
            _session = session;
            //delete the web client site if it exists
            DeleteWebSite("SmartConnectWebClient");
            RemoveAppPool("SmartConnectWebClient");

            try
            {
                CreateAppPool("SmartConnectWebClient", $"{_session["WEBCL_DOMAIN"]}\\{_session["WEBCL_USER"]}", _session["WEBCL_PASSSWORD"]);
            }
            catch (Exception e)
            {
                session.Log("Unable to create the new application pool for web service SmartConnect: " + e.Message);
                return ActionResult.Failure;
            }

            // try to create sc_web client website
            try
            {

                CreateWebSite("SmartConnectWebClient", "SmartConnectWebClient", $"{_session["APPDIR"]}lanleRa Solutions\\SmartConnectWebClient", 5558);
            }
            catch (Exception e)
            {
                session.Log("Unable to create the new web site for web service SmartConnect: " + e.Message);
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        [CustomAction()]
        public static ActionResult DeleteWebClient(Session session)
        {
            _session = session;

            DeleteWebSite("SmartConnectWebClient");
            RemoveAppPool("SmartConnectWebClient");

            return ActionResult.Success;
        }

        [CustomAction()]
        public static ActionResult EncryptConfigFiles(Session session)
        {
            var result = ActionResult.Success;
            try
            {
                _session = session;
                //encrypt the SC config file
                var sc = session.Features.FirstOrDefault(x => x.Name == "SmartConnectF");
                // A feature's config is written only when its RequestState is Local, that is, when
                // it is requested for local installation; absent features and features in any
                // other state are skipped.
                if (sc != null && sc.RequestState == InstallState.Local && sc.Name == "SmartConnectF")
                {
                    var scAppConfigLocation = _session["APPDIR"] + "lanleRa Solutions\\SmartConnect\\lanleRa.SmartConnect.Setup.config";
                    // Any failure here, such as a missing file or section, is logged and fails the
                    // action, and the next file is still tried.
                    EncryptConfig(scAppConfigLocation);
                }
            }
            catch (Exception e)
            {
                session.Log("Unable to encrypt the config file for SmartConnect: " + e.Message);
                result = ActionResult.Failure;
            }

            try
            {
                //encrypt the WCF config file
                var wcf = session.Features.FirstOrDefault(x => x.Name == "WcfServiceF");
                if (wcf != null && wcf.RequestState == InstallState.Local && wcf.Name == "WcfServiceF")
                {
                    var wcfAppConfigLocation = _session["APPDIR"] + "lanleRa Solutions\\wcf\\web.config";
                    EncryptConfig(wcfAppConfigLocation);
                }
            }
            catch (Exception e)
            {
                session.Log("Unable to encrypt the config file for wcf service SmartConnect: " + e.Message);
                result = ActionResult.Failure;
            }

            try
            {
                //encrypt the WS config file
                var svc = session.Features.FirstOrDefault(x => x.Name == "WebServiceF");
                if (svc != null && svc.RequestState == InstallState.Local && svc.Name == "WebServiceF")
                {
                    var svcAppConfigLocation = _session["APPDIR"] + "lanleRa Solutions\\www\\web.config";
                    EncryptConfig(svcAppConfigLocation);
                }
            }
            catch (Exception e)
            {
                session.Log("Unable to encrypt the config file for web service SmartConnect: " + e.Message);
                result = ActionResult.Failure;
            }

            return result;
        }

        [CustomAction()]
        public static ActionResult ValidateSqlConnection(Session session)
        {
            _session = session;
            var success = false;

            // The dialog runs modally inside the action, and its Success flag is read before the
            // using block disposes the form.
            using (var form = new FormValidateSqlConnection(session))
            {
                form.ShowDialog();
                success = form.Success;
            }

            if (!success)
            {
                // The property is written on both paths, so a later failed check replaces a "1"
                // left by an earlier attempt.
                session["SqlConnectionOK"] = "0";
                return ActionResult.Failure;
            }
            session["SqlConnectionOK"] = "1";
            return ActionResult.Success;
        }

        [CustomAction()]
        public static ActionResult InstallDatabaseAndUser(Session session)
        {
            session.Log("Create SmartConnect database and user");
            _session = session;

            // The connection targets master because the database to be created may not exist yet.
            var connectionString = MasterConnectionString(_session);

            // try to create sc_user
            try
            {
                using (var myConnection = new SqlConnection(connectionString))
                {

                    myConnection.Open();

                    //create the SQL Server database
                    var commandText = CreateDatabaseString();
                    // The database script runs first because the user script switches to that
                    // database with USE and creates the user inside it.
                    using (var cmd = new SqlCommand(commandText, myConnection))
                    {
                        cmd.ExecuteNonQuery();
                    }

                    //create the SQL Server user
                    commandText = CreateUserString();
                    using (var cmd = new SqlCommand(commandText, myConnection))
                    {
                        cmd.ExecuteNonQuery();
                    }

                    myConnection.Close();
                }
            } catch (Exception e)
            {
                session.Log("Unable to create the SmartConnect database or user: " + e.Message);
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        internal static string MasterConnectionString(Session session)
        {
            return new SqlConnectionStringBuilder
            {
                DataSource = session["SERVER_PROP"],
                InitialCatalog = "master",
                UserID = session["USERNAME_PROP"],
                Password = session["PASSWORD_PROP"],
                PacketSize = 4096
            }.ConnectionString;
        }

        /// <summary>
        /// Opens its own ServerManager and commits only when a site with exactly this name exists,
        /// so a missing site changes nothing.
        /// </summary>
        private static void DeleteWebSite(string name)
        {
            try
            {
                using (var server = new ServerManager())
                {
                    if (server.Sites.Any(x => x.Name == name))
                    {
                        server.Sites[name].Delete();
                        server.CommitChanges();
                    }
                }
            }
            catch (Exception)
            {
                //we want to ignore this error in case someone deleted the web site
            }

        }

        private static void RemoveAppPool(string name)
        {

            try
            {
                using (var server = new ServerManager())
                {
                    if (server.ApplicationPools.Any(x => x.Name == name))
                    {
                        server.ApplicationPools[name].Delete();
                        server.CommitChanges();
                    }
                        
                }
            }
            catch (Exception)
            {
                // we want to ignore this error in case someone deleted the application pool
            }
        }

        /// <summary>
        /// Unlike the delete helpers, this lets exceptions escape so the calling action can log
        /// them and return Failure; nothing is written until CommitChanges.
        /// </summary>
        private static void CreateAppPool(string name, string user, string password)
        {
            using (var server = new ServerManager())
            {
                var newAppPool = server.ApplicationPools.Add(name);
                newAppPool.ManagedRuntimeVersion = "v4.0";
                // 32-bit applications are allowed on 64-bit Windows, and the pool runs under the
                // given account rather than a built-in identity.
                newAppPool.Enable32BitAppOnWin64 = true;
                newAppPool.ProcessModel.IdentityType = ProcessModelIdentityType.SpecificUser;
                newAppPool.ProcessModel.UserName = user;
                newAppPool.ProcessModel.Password = password;
                server.CommitChanges();
            }
        }

        private static void CreateWebSite(string name, string appPoolName, string location, int port)
        {
            using (var server = new ServerManager())
            {
                var newSite = server.Sites.Add(name, location, port);
                newSite.Applications[0].ApplicationPoolName = appPoolName;
                newSite.ServerAutoStart = true;

                // is sc_web
                if (name == "SmartConnect")
                {
                    // static web service
                    var application = newSite.Applications.Add($"/{name}", location);
                    // Only for "SmartConnect", a child application "/SmartConnect" is added with
                    // the same folder and pool, so the content answers both at the site root and
                    // under that path.
                    application.ApplicationPoolName = name;
                }

                server.CommitChanges();
            }
        }

        /// <summary>
        /// Always writes into the production section, whatever the file's UseProduction entry says,
        /// and saves once after all four values; an empty installer property makes EncryptStringAES
        /// throw, which the caller logs as a failure.
        /// </summary>
        private static void EncryptConfig(string appConfigLocation)
        {
            var config = new AppConfigHelper(appConfigLocation);
            config.SetEncryptedValue(true, "SqlServer", _session["SERVER_PROP"]);
            config.SetEncryptedValue(true, "ScDatabaseName", _session["SC_DATABASE"]);
            config.SetEncryptedValue(true, "ScUserName", _session["SC_USERNAME"]);
            config.SetEncryptedValue(true, "ScUserPassword", _session["SC_USER_PASS"]);
            config.SaveConfig();
        }

        /// <summary>
        /// Wraps a name as a bracketed T-SQL identifier, doubling closing brackets so they stay
        /// inside: "a]b" becomes "[a]]b]", and null becomes "[]".
        /// </summary>
        private static string SqlIdentifier(string name)
        {
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Doubles single quotes for use inside a quoted T-SQL literal, e.g. "it's" becomes
        /// "it''s"; it adds no surrounding quotes, so the callers' templates supply them.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return (value ?? string.Empty).Replace("'", "''");
        }

        private static string CreateDatabaseString()
        {
            // DB_ID takes the name as a literal while CREATE DATABASE takes an identifier, hence
            // the two escapings of one property; an existing database is left as it is.
            return $@"IF DB_ID (N'{SqlLiteral(_session["SC_DATABASE"])}') IS NULL
CREATE DATABASE {SqlIdentifier(_session["SC_DATABASE"])}
COLLATE SQL_Latin1_General_CP1_CI_AS
";
        }

        /// <summary>
        /// Creates the user in the master database
        /// </summary>
        /// <returns></returns>
        private static string CreateUserString()
        {
            // The login is created only if syslogins has none by that name, and the database user
            // only if the target database has none. USE switches the open connection to the target
            // database, so CREATE USER and sp_addrolemember act there. The db_owner membership is
            // requested on every run.
            return $@"If not Exists (select loginname from master.dbo.syslogins where name = '{SqlLiteral(_session["SC_USERNAME"])}')
Begin 
    CREATE LOGIN {SqlIdentifier(_session["SC_USERNAME"])} 
	WITH PASSWORD='{SqlLiteral(_session["SC_USER_PASS"])}',
    DEFAULT_DATABASE={SqlIdentifier(_session["SC_DATABASE"])}, 
    DEFAULT_LANGUAGE=[us_english], 
    CHECK_EXPIRATION=OFF, 
    CHECK_POLICY=OFF
End
               
USE {SqlIdentifier(_session["SC_DATABASE"])};
If not exists(Select * from sys.database_principals where name = '{
                    SqlLiteral(_session["SC_USERNAME"])}')
begin
	CREATE USER {SqlIdentifier(_session["SC_USERNAME"])} FOR LOGIN {SqlIdentifier(_session["SC_USERNAME"])} WITH DEFAULT_SCHEMA=[dbo]
end
EXEC sys.sp_addrolemember @rolename = N'db_owner', @membername = N'{SqlLiteral(_session["SC_USERNAME"])}'

";
        }

        [CustomAction()]
        public static ActionResult InstallSmartConnectEventlog(Session session)
        {
            try
            {
                // The source is registered under a log named "SmartConnect" only when no source of
                // that name exists yet.
                if (!EventLog.SourceExists("lanleRaSmartConnect"))
                {
                    EventLog.CreateEventSource("lanleRaSmartConnect", "SmartConnect");
                }
            }
            catch (Exception)
            {
            }

            // Any exception above is swallowed, so this action never fails the install.
            return ActionResult.Success;
        }
    }
}
