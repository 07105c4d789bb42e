/*
 * Tests the example ServiceInstallAction, which keeps its base class's Install and Uninstall.
 * Install is expected to write five service batch files, an ntinterface.ini holding the service
 * command line, and a wims.ini of four connection lines built from dbType, Edition and
 * serverlocation. Each test gets its own temporary folder, created in the constructor and deleted
 * in Dispose. The Action helper passes the enum values as integer strings, as the installer host
 * passes text.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using Garlavia.WIMS.PlatformInstaller.InstallActions.Examples;
using Xunit;

namespace Garlavia.WIMS.PlatformInstaller.InstallActions.Tests
{
    public class ServiceInstallActionTests : IDisposable
    {
        private readonly string appDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";

        public ServiceInstallActionTests()
        {
            Directory.CreateDirectory(appDir);
        }

        public void Dispose()
        {
            Directory.Delete(appDir, true);
        }

        private ServiceInstallAction Action(string action = "install")
        {
            var installAction = new ServiceInstallAction { Context = new InstallContext() };
            installAction.Context.Parameters["AppDir"] = appDir;
            installAction.Context.Parameters["action"] = action;
            installAction.Context.Parameters["dbType"] = ((int)OpssqlDbms.MsSqlServ2012).ToString();
            installAction.Context.Parameters["Edition"] = ((int)OpssqlEdition.Professional).ToString();
            // The spaces and lowercase are deliberate: the expected DATASOURCE line holds the
            // value trimmed and upper-cased, as DBHOST\WIMS.
            installAction.Context.Parameters["serverlocation"] = " dbhost\\wims ";
            return installAction;
        }

        private string[] SystemIni(ServiceInstallAction action)
        {
            // Runs Install and then reads wims.ini line by line, so callers can index the lines in
            // order: 0 is DBTYPE, 1 is PROVIDER and 2 is DATASOURCE.
            action.Install(new Hashtable());
            return File.ReadAllLines(appDir + "wims.ini");
        }

        [Fact]
        public void InstallWritesBatchFilesSystemIniAndServiceIni()
        {
            string[] ini = SystemIni(Action());

            foreach (string name in new[] { "install", "uninstall", "start", "stop", "restart" })
                Assert.True(File.Exists(appDir + "service_" + name + ".bat"), name);
            // With MsSqlServ2012, the expected lines are type 2 with provider SQLNCLI11, the
            // cleaned server name, and a fixed KEEPLOGSFOR=30, in exactly this order.
            Assert.Equal(new[] { "HACHWIMS_CONNECTION_DBTYPE=2", "HACHWIMS_CONNECTION_PROVIDER=SQLNCLI11", "HACHWIMS_CONNECTION_DATASOURCE=DBHOST\\WIMS", "KEEPLOGSFOR=30" }, ini);
            Assert.Contains("CommandLine=Example.exe NTSERVICE", File.ReadAllLines(appDir + "ntinterface.ini"));
        }

        /// <summary>
        /// Each SQL Server version maps to type 2 with its own provider, and Oracle10G maps to type
        /// 1. For (OpssqlDbms)1, install still succeeds and writes "???" for both the type and the
        /// provider.
        /// </summary>
        [Theory]
        [InlineData(OpssqlDbms.MsSqlServ2000, "2", "SQLOLEDB")]
        [InlineData(OpssqlDbms.MsSqlServ2005, "2", "SQLNCLI")]
        [InlineData(OpssqlDbms.Oracle10G, "1", "OraOLEDB.Oracle")]
        [InlineData((OpssqlDbms)1, "???", "???")]
        public void SystemIniNamesTheProviderOfTheDbms(OpssqlDbms dbType, string opssqlType, string provider)
        {
            var action = Action();
            action.Context.Parameters["dbType"] = ((int)dbType).ToString();

            string[] ini = SystemIni(action);

            Assert.Equal("HACHWIMS_CONNECTION_DBTYPE=" + opssqlType, ini[0]);
            Assert.Equal("HACHWIMS_CONNECTION_PROVIDER=" + provider, ini[1]);
        }

        [Fact]
        public void ServerLocationIsLocalForLiteAndRequiredOtherwise()
        {
            var lite = Action();
            lite.Context.Parameters["Edition"] = ((int)OpssqlEdition.Lite).ToString();
            // A Lite edition ignores serverlocation and writes the fixed local instance instead.
            Assert.Equal("HACHWIMS_CONNECTION_DATASOURCE=(local)\\OPSSQL", SystemIni(lite)[2]);

            var professional = Action();
            // Without serverlocation, a non-Lite edition has no data source, so Install must
            // throw.
            professional.Context.Parameters.Remove("serverlocation");
            Assert.Throws<InvalidOperationException>(() => professional.Install(new Hashtable()));
        }

        [Fact]
        public void InstallKeepsAnExistingSystemIniAsBak()
        {
            // The earlier content must end up in wims.ini.bak when the new wims.ini is written.
            File.WriteAllText(appDir + "wims.ini", "old");

            SystemIni(Action());

            Assert.Equal("old", File.ReadAllText(appDir + "wims.ini.bak"));
        }

        [Theory]
        [InlineData("AppDir")]
        [InlineData("dbType")]
        [InlineData("Edition")]
        public void InstallWithoutParameterFails(string name)
        {
            var action = Action();
            action.Context.Parameters.Remove(name);

            // AppDir, dbType and Edition are each required on install, but only the exception type
            // is checked here, not its message.
            Assert.Throws<InvalidOperationException>(() => action.Install(new Hashtable()));
        }

        [Fact]
        public void UninstallReadsOnlyAppDir()
        {
            // Uninstall needs only AppDir and action: the test passes if Uninstall throws nothing
            // after the install-only parameters are removed.
            var action = Action("uninstall");
            action.Context.Parameters.Remove("dbType");
            action.Context.Parameters.Remove("Edition");
            action.Context.Parameters.Remove("serverlocation");

            action.Uninstall(null);
        }
    }
}
