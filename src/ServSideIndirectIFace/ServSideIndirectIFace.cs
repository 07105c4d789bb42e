using System;
using System.IO;
using System.Collections;
using System.Configuration.Install;
using System.Security;
using System.Security.Principal;
using Microsoft.Win32;
using System.Collections.Generic;

namespace Garlavia.WIMS.PlatformInstaller.InstallActions {
    /// <summary>
    /// This class installs an Indirect, Server Side LIMS Interface as a service using the NTSERVICE application.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public partial class ServSideIndirectIFaceInstallAction : CustomInstallActionBase {

        #region Member Variables

        /// <summary>
        /// The short name of the interface.
        /// </summary>
        private String ifaceShortName;

        /// <summary>
        /// The short name of the collector interface.
        /// </summary>
        private String collectorIFaceShortName;

        /// <summary>
        /// Do we install the Interface?
        /// </summary>
        private Boolean installInterface;
        /// <summary>
        /// Do we install the Collector?
        /// </summary>
        private Boolean installCollector;


        /// <summary>
        /// Do we remove the interface?
        /// </summary>
        private Boolean removeInterface;
        /// <summary>
        /// Do we remove the Collector?
        /// </summary>
        private Boolean removeCollector;
        #endregion

        #region Constructors

        /// <summary>
        /// Parameterless constructor
        /// </summary>
        public ServSideIndirectIFaceInstallAction() {
            // The interface and the collector both use ntinterface.exe and ntinterface.ini, each
            // in its own folder.
            InitializeComponent();
            ServiceWrapperExeName = "ntinterface.exe";
            ServiceIniFileName = "ntinterface.ini";
            CollectorServiceWraperExeName = "ntinterface.exe";
            CollectorServiceIniFileName = "ntinterface.ini";
        }

        /// <summary>
        /// Constructor used to add the installer to the passed in container
        /// </summary>
        /// <param name="container"></param>
        public ServSideIndirectIFaceInstallAction(System.ComponentModel.IContainer container) {
            container.Add(this);
            InitializeComponent();
        }

        #endregion

        #region Getting Command line arguments

        /// <summary>
        /// Overrided custom function to get the parameters required for installing our interface.
        /// </summary>
        protected override void GetParameters() {
            // Replaces the base version without calling it, so DBType, Edition and ServerLoc stay
            // unset, and Install here never writes the system INI.
            Context.LogMessage("Getting interface parameters...");

            //find out what features to install
            if(Context.Parameters["FEATURESTOINSTALL"].Contains("Interface")) {
                installInterface = true;
            } else {
                installInterface = false;
            }

            // This is substring matching, so any feature name containing "Collector" counts.
            if(Context.Parameters["FEATURESTOINSTALL"].Contains("Collector")) {
                installCollector = true;
            } else {
                installCollector = false;
            }

            //find out what features to remove
            if(Context.Parameters["FEATURESTOREMOVE"] != null) {
                // Only the exact, case-sensitive value "ALL" removes both features; otherwise each
                // feature is matched by substring. When FEATURESTOREMOVE is absent, the remove
                // flags keep their previous values, which are false on a new instance.
                if(Context.Parameters["FEATURESTOREMOVE"] == "ALL") {
                    removeInterface = true;
                    removeCollector = true;
                } else {

                    if(Context.Parameters["FEATURESTOREMOVE"].Contains("Interface")) {
                        removeInterface = true;
                    } else {
                        removeInterface = false;
                    }

                    if(Context.Parameters["FEATURESTOREMOVE"].Contains("Collector")) {
                        removeCollector = true;
                    } else {
                        removeCollector = false;
                    }

                }
            }

            // Both names are required even when only one feature is being installed or removed.
            ifaceShortName = Context.Parameters["IFACE_NAME"];
            if(ifaceShortName == null) {
                String errMsg = "IFACE_NAME parameter not passed from MSI!";
                Context.LogMessage(errMsg);
                throw new InvalidOperationException(errMsg);
            }

            collectorIFaceShortName = Context.Parameters["COLLECTOR_NAME"];
            if(collectorIFaceShortName == null) {
                String errMsg = "COLLECTOR_NAME parameter not passed from MSI!";
                Context.LogMessage(errMsg);
                throw new InvalidOperationException(errMsg);
            }

            // e.g. IFACE_NAME "Lab" gives "Garlavia_WIMS_Lab_Interface" and COLLECTOR_NAME "Lab"
            // gives "Garlavia_WIMS_Lab_Collector".
            ServiceName = "Garlavia_WIMS_" + ifaceShortName + "_Interface";
            CollectorServiceName = "Garlavia_WIMS_" + collectorIFaceShortName + "_Collector";

            AppDir = Context.Parameters["APPDIR"];
            if(AppDir == null) {
                String errMsg = "APPDIR parameter not passed from MSI!";
                Context.LogMessage(errMsg);
                throw new InvalidOperationException(errMsg);
            }

            // StringDictionary keys ignore case, so this reads the same value checked above, now
            // trimmed.
            AppDir = Context.Parameters["AppDir"].Trim();

            Context.LogMessage("Parameters retreieved successfully!");
        }
        #endregion

        #region Overriden methods from CustomInstallActionBase
        /// <summary>
        /// Overrides the function to create the NT.ini file. This is where the 
        /// contents of the file should differ based on interface type (Direct/Indirect).
        /// </summary>
        protected override void CreateServiceINIFile() {
            String pathname = System.IO.Path.Combine(this.AppDir, ServiceIniFileName);
            Context.LogMessage("Writing service ini file to " + pathname);

            using(StreamWriter w = new StreamWriter(pathname)) {
                w.WriteLine("[Settings]");
                w.WriteLine(String.Format("ServiceName={0}", ServiceName));
                w.WriteLine("ProcCount=1");
                w.WriteLine("[Process0]");
                // Runs the EXE named after IFACE_NAME, e.g. "Lab.exe NTSERVICE".
                w.WriteLine(String.Format("CommandLine={0} NTSERVICE", ifaceShortName + ".exe"));
                w.WriteLine("PauseStart=1000");
                w.WriteLine("PauseEnd=1000");
                w.WriteLine("UserInterface=No");
            }
        }

        /// <summary>
        /// Overrides the function to create the NT.ini file for a collector. This is where the 
        /// contents of the file should differ based on interface type (Direct/Indirect).
        /// </summary>
        protected override void CreateCollectorServiceINIFile() {
            // AppDir must end with a separator for this file to land inside the Collector folder.
            String pathname = System.IO.Path.Combine(this.AppDir + "Collector\\", ServiceIniFileName);
            Context.LogMessage("Writing collector service ini file to " + pathname);

            using(StreamWriter w = new StreamWriter(pathname)) {
                w.WriteLine("[Settings]");
                w.WriteLine(String.Format("ServiceName={0}", CollectorServiceName));
                w.WriteLine("ProcCount=1");
                w.WriteLine("[Process0]");
                w.WriteLine(String.Format("CommandLine={0} NTSERVICE", collectorIFaceShortName + ".exe"));
                w.WriteLine("PauseStart=1000");
                w.WriteLine("PauseEnd=1000");
                w.WriteLine("UserInterface=No");
            }
        }

        /// <summary>
        /// Custom install.
        /// </summary>
        /// <param name="stateSaver"></param>
        public override void Install(IDictionary stateSaver) {
            // Does not call base.Install. The interface gets its INI and batch files and is
            // registered, while for the collector only the files are written.
            Context.LogMessage("Starting custom action install");
            GetParameters();

            if (installInterface){
                Context.LogMessage("Creating " + ServiceIniFileName);
                CreateServiceINIFile();
                CreateAllServiceControlFiles();
                Context.LogMessage("Installing service");
                RunBatchFile("service_install.bat");
            }

            if (installCollector){
                Context.LogMessage("Creating " + CollectorServiceIniFileName);
                CreateCollectorServiceINIFile();
                CreateAllCollectorServiceControlFiles();
            }

        }

        /// <summary>
        /// Custom uninstall
        /// </summary>
        /// <param name="savedState"></param>
        public override void Uninstall(IDictionary savedState) {
            Context.LogMessage("Uninstalling interface!");
            GetParameters();

            // The service is stopped and removed before its batch files are deleted, because
            // StopAndRemoveService runs those files and skips any that are missing.
            if(removeInterface) {
                StopAndRemoveService();
                RemoveInterfaceBatchFiles();
                RemoveInterfaceNTINIFile();
            }

            if(removeCollector) {
                StopAndRemoveCollectorService();
                RemoveCollectorBatchFiles();
                RemoveCollectorNTINIFile();
            }
        }
        #endregion

        /// <summary>
        /// Removes the interfaces .bat files after an uninstall
        /// </summary>
        protected void RemoveInterfaceBatchFiles() {
            //find and erase the interfaces .bat files
            System.IO.DirectoryInfo di = null;
            // An invalid AppDir path makes the constructor throw, and the cleanup then ends
            // silently.
            try {
                di = new DirectoryInfo(AppDir);
            } catch(Exception) {
                return;
            }

            if(di.Exists) {
                Context.LogMessage("Removing interface .bat files");
                List<FileInfo> tempList = new List<FileInfo>(di.GetFiles());
                // Deletes every top-level .bat in AppDir, not only those written by the install.
                // The comparison is case-sensitive, so ".BAT" files are kept.
                foreach(FileInfo temp in tempList.FindAll(match => Path.GetExtension(match.FullName) == ".bat")) {
                    temp.Delete();

                }
            }
        }

        /// <summary>
        /// Removes the interfaces NTINI file after an uninstall
        /// </summary>
        protected void RemoveInterfaceNTINIFile() {
            //find and erase the interfaces nt.ini file
            System.IO.DirectoryInfo di = null;
            try {
                di = new DirectoryInfo(AppDir);
            } catch(Exception) {
                return;
            }

            if(di.Exists) {
                Context.LogMessage("Removing the interfaces ntinterface.ini file");
                List<FileInfo> tempList = new List<FileInfo>(di.GetFiles());
                // Only a file named exactly "ntinterface.ini" is removed.
                foreach(FileInfo temp in tempList.FindAll(match => Path.GetFileName(match.FullName) == "ntinterface.ini")) {
                    temp.Delete();
                }
            }
        }

        /// <summary>
        /// Removes the collectors .bat files after an uninstall
        /// </summary>
        protected void RemoveCollectorBatchFiles() {
            System.IO.DirectoryInfo di = null;
            try {
                di = new DirectoryInfo(AppDir);
            } catch(Exception) {
                return;
            }

            if(di.Exists) {
                // Only the first match is used, and the cleanup is skipped when AppDir has no
                // Collector subfolder.
                DirectoryInfo[] searchResults = di.GetDirectories("Collector", SearchOption.TopDirectoryOnly);
                if(searchResults.Length > 0) {
                    Context.LogMessage("Removing collector .bat files");
                    List<FileInfo> tempList = new List<FileInfo>(searchResults[0].GetFiles());
                    foreach(FileInfo temp in tempList.FindAll(match => Path.GetExtension(match.FullName) == ".bat")) {
                        temp.Delete();

                    }
                }
            }
        }

        /// <summary>
        /// Removes the collectors NTINI file after an uninstall
        /// </summary>
        protected void RemoveCollectorNTINIFile() {
            //find and erase the collectors nt.ini file
            System.IO.DirectoryInfo di = null;
            try {
                di = new DirectoryInfo(AppDir);
            } catch(Exception) {
                return;
            }

            if(di.Exists) {
                DirectoryInfo[] searchResults = di.GetDirectories("Collector", SearchOption.TopDirectoryOnly);
                if(searchResults.Length > 0) {
                    Context.LogMessage("Removing the collectors ntinterface.ini file");
                    List<FileInfo> tempList = new List<FileInfo>(searchResults[0].GetFiles());
                    foreach(FileInfo temp in tempList.FindAll(match => Path.GetFileName(match.FullName) == "ntinterface.ini")) {
                        temp.Delete();
                    }
                }
            }
        }
    }
}
