/*
 * Tests ServSideIndirectIFaceInstallAction through Install and Uninstall, expecting each feature
 * named in FEATURESTOINSTALL to get its own service ini and five batch files: "Interface" in the
 * app folder, and "Collector" in its Collector subfolder with a collector_ prefix.
 * FEATURESTOREMOVE names the features to remove, and "ALL" removes both. Each test gets a fresh
 * temporary folder, which the constructor creates and Dispose deletes, so no test sees another's
 * files. The Action helper fills the context parameters that an installer host would pass.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using Xunit;

namespace Garlavia.WIMS.PlatformInstaller.InstallActions.Tests
{
    public class ServSideIndirectIFaceInstallActionTests : IDisposable
    {
        /// <summary>
        /// The trailing "/" lets every path be built by plain concatenation, such as appDir +
        /// "ntinterface.ini", and it is also the APPDIR value the action receives.
        /// </summary>
        private readonly string appDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";

        public ServSideIndirectIFaceInstallActionTests()
        {
            // Collector must exist before any test runs, because Files("Collector") calls
            // Directory.GetFiles, which throws on a missing folder, even where the test expects it
            // to be empty.
            Directory.CreateDirectory(appDir + "Collector");
        }

        public void Dispose()
        {
            // The recursive delete also removes everything the action wrote into the folder and
            // its Collector subfolder.
            Directory.Delete(appDir, true);
        }

        private ServSideIndirectIFaceInstallAction Action(string featuresToInstall, string featuresToRemove = null)
        {
            var action = new ServSideIndirectIFaceInstallAction { Context = new InstallContext() };
            action.Context.Parameters["APPDIR"] = appDir;
            action.Context.Parameters["IFACE_NAME"] = "LabIface";
            action.Context.Parameters["COLLECTOR_NAME"] = "LabCollector";
            action.Context.Parameters["FEATURESTOINSTALL"] = featuresToInstall;
            // This is null unless a test removes features, so installs run with no removal list.
            action.Context.Parameters["FEATURESTOREMOVE"] = featuresToRemove;
            return action;
        }

        private string[] Files(string dir)
        {
            // Only bare file names are kept, so the assertions do not depend on the random
            // temporary path.
            return Array.ConvertAll(Directory.GetFiles(appDir + dir), Path.GetFileName);
        }

        [Fact]
        public void InstallInterfaceWritesServiceIniAndBatchFiles()
        {
            Action("Interface").Install(new Hashtable());

            string ini = File.ReadAllText(appDir + "ntinterface.ini");
            Assert.Contains("ServiceName=Garlavia_WIMS_LabIface_Interface", ini);
            Assert.Contains("CommandLine=LabIface.exe NTSERVICE", ini);
            // Five service_*.bat files are expected, and the next two lines check the install and
            // start commands among them.
            Assert.Equal(5, Array.FindAll(Files(""), f => f.StartsWith("service_") && f.EndsWith(".bat")).Length);
            Assert.Equal("\"" + appDir + "ntinterface.exe\" -i", File.ReadAllText(appDir + "service_install.bat").Trim());
            Assert.Equal("net start \"Garlavia_WIMS_LabIface_Interface\"", File.ReadAllText(appDir + "service_start.bat").Trim());
            // Installing only Interface must leave the Collector folder untouched.
            Assert.Empty(Files("Collector"));
        }

        [Fact]
        public void InstallCollectorWritesIntoCollectorFolderOnly()
        {
            Action("Collector").Install(new Hashtable());

            string ini = File.ReadAllText(appDir + "Collector/ntinterface.ini");
            Assert.Contains("ServiceName=Garlavia_WIMS_LabCollector_Collector", ini);
            Assert.Contains("CommandLine=LabCollector.exe NTSERVICE", ini);
            Assert.Equal(5, Array.FindAll(Files("Collector"), f => f.StartsWith("collector_service_") && f.EndsWith(".bat")).Length);
            Assert.Equal("net stop \"Garlavia_WIMS_LabCollector_Collector\"", File.ReadAllText(appDir + "Collector/collector_service_stop.bat").Trim());
            // The root folder stays empty, which shows the collector files go only into Collector.
            Assert.Empty(Files(""));
        }

        [Fact]
        public void UninstallRemovesOnlyTheFeaturesNamed()
        {
            Action("Interface,Collector").Install(new Hashtable());
            // This file is not written by the action, and it must survive both uninstalls.
            File.WriteAllText(appDir + "LabIface.exe", "");

            Action("", "Interface").Uninstall(null);
            Assert.Equal(new[] { "LabIface.exe" }, Files(""));
            // Six files are the collector's ini and its five batch files, left in place because
            // only Interface was removed.
            Assert.Equal(6, Files("Collector").Length);

            // "ALL" removes the remaining collector files but still leaves LabIface.exe.
            Action("", "ALL").Uninstall(null);
            Assert.Equal(new[] { "LabIface.exe" }, Files(""));
            Assert.Empty(Files("Collector"));
        }

        [Theory]
        [InlineData("IFACE_NAME")]
        [InlineData("COLLECTOR_NAME")]
        [InlineData("APPDIR")]
        public void InstallWithoutParameterFails(string name)
        {
            var action = Action("Interface,Collector");
            // The thrown message must contain the missing parameter's name.
            action.Context.Parameters.Remove(name);

            var e = Assert.Throws<InvalidOperationException>(() => action.Install(new Hashtable()));
            Assert.Contains(name, e.Message);
        }
    }
}
