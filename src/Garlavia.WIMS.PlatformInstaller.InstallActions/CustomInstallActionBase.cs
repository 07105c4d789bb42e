/*
 * Implements a base installer custom action that writes control scripts and configuration files
 * for a wrapped Windows service, then drives the service's installation and removal. Install reads
 * and checks the installer parameters first. It then writes the batch files, the system INI and
 * the service INI into AppDir, and finally runs service_install.bat through cmd.exe. Uninstall
 * reads only AppDir and then runs the stop and uninstall scripts that install left behind. Every
 * path is built from AppDir, so GetParameters must run before any writer or runner, and the
 * collector methods do the same work under a Collector subfolder only when a derived class calls
 * them.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Threading;

using System.Reflection;

namespace Garlavia.WIMS.PlatformInstaller.InstallActions
{
    /// <summary>
    /// Edition codes arrive from the installer as integers in the Edition parameter and are cast
    /// straight to this enum, so each value must equal the number the installer passes.
    /// </summary>
    public enum OpssqlEdition
    {
        Lite = 11100,
        Express = 11101,
        Deluxe = 11102,
        Professional = 11103,
        Enterprise = 11104,
        OnDemand = 11105,
        BodManagerEdition = 11965,
        MultiUser = 13122
    }

    /// <summary>
    /// Database codes arrive as integers in the dbType parameter; CreateINIFile groups them into
    /// the type and provider lines it writes, and any number not listed here falls to its default
    /// case.
    /// </summary>
    public enum OpssqlDbms
    {
        MsSqlServ2000 = 11106,
        MsSqlServ2005 = 11107,
        MsSqlServ2008 = 11108,
        MsSqlServ2005NewRules = 13123,
        MsSqlServ2012 = 13873,
        MsSqlServ2012For4GB = 13881,
        MsSqlServ2012For10GB = 13874,
        Oracle9I = 11109,
        Oracle10G = 11110,
        Oracle11G = 11111
    }

    /// <summary>
    /// Derived classes supply the main service's names through the protected constructor and may
    /// override any virtual writer to change the content of one file without touching the install
    /// sequence.
    /// </summary>
    public abstract class CustomInstallActionBase : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Constructs and object that can be used as an MSI install action
        /// </summary>
        /// <param name="serviceName">Specifies the name of the service, as defined in the installed service INI</param>
        /// <param name="iniFileName">Name of the INI file to create</param>
        /// <param name="serviceWrapperExeName">The service-wrapper EXE file name</param>
        /// <param name="serviceFileName">Specifies the name of the actual service, as provided in the service INI parameter</param>
        /// <param name="serviceIniFileName">Name of the service INI file to create</param>
        protected CustomInstallActionBase(
            string serviceName,
            string iniFileName,
            string serviceWrapperExeName,
            string serviceFileName,
            string serviceIniFileName)
        {
            // These five values feed the main service's scripts and INI files; the collector
            // properties are not assigned anywhere in this class, so a derived class has to set
            // them before calling any collector method.
            this.ServiceName = serviceName;
            this.ServiceWrapperExeName = serviceWrapperExeName;
            this.ServiceFileName = serviceFileName;
            this.ServiceIniFileName = serviceIniFileName;
            this.IniFileName = iniFileName;
        }

        /// <summary>
        /// Don't let this constructor be used. It's just for VS.NET
        /// </summary>
        protected CustomInstallActionBase()
        {
        }

        #region Properties

        /// <summary>
        /// Set by GetParameters from the trimmed AppDir parameter and used as the root of every
        /// file path here; the collector folder is appended to it by plain string concatenation, so
        /// it must end with a separator.
        /// </summary>
        protected string AppDir { get; set; }
        protected OpssqlDbms DBType { get; set; }
        protected string ServerLoc { get; set; }
        protected OpssqlEdition Edition { get; set; }

        protected string ServiceName { get; set; }
        protected string ServiceWrapperExeName { get; set; }
        protected string ServiceFileName { get; set; }

        protected string IniFileName { get; set; }
        protected string ServiceIniFileName { get; set; }

        protected string CollectorServiceName { get; set; }
        protected string CollectorServiceWraperExeName { get; set; }
        protected string CollectorSvcFileName { get; set; }

        protected string CollectorIniFileName { get; set; }
        protected string CollectorServiceIniFileName { get; set; }

        #endregion //Properties

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // The base installer runs first, then parameters are read, so a missing APPDIR, DBTYPE
            // or EDITION stops the action before any file is written.
            base.Install(stateSaver);
            GetParameters();

            // create new service files and write service batch and ini files
            CreateAllServiceControlFiles();

            // write the system .ini file
            Context.LogMessage("Creating " + this.IniFileName);
            // CreateINIFile relies on DBType and ServerLoc having been filled in by GetParameters
            // above.
            CreateINIFile();

            // write the service ini file
            Context.LogMessage("Creating " + this.ServiceIniFileName);
            CreateServiceINIFile();

            Context.LogMessage("Installing service");
            // The script must already exist when this runs, which is why
            // CreateAllServiceControlFiles comes first; if the file is missing, RunBatchFile only
            // logs and returns, so install then finishes without registering the service.
            RunBatchFile("service_install.bat");
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            // On uninstall GetParameters returns right after reading AppDir because the action
            // parameter is not install, so no database, edition or server values are needed here.
            GetParameters();

            // Depends on the stop and uninstall scripts written during install still being in
            // AppDir; any that are absent are skipped without raising an error.
            StopAndRemoveService();
        }

        protected virtual void GetParameters()
        {
            Context.LogMessage("Assembly version: " + Assembly.GetExecutingAssembly().GetName().Version);

            Context.LogMessage("Reading common parameters");

            if (null == Context.Parameters["AppDir"])
            {
                Context.LogMessage("'APPDIR' parameter not passed to custom install action - check MSI project settings!");
                throw new InvalidOperationException("'APPDIR' parameter not passed to custom install action - check MSI project settings!");
            }

            // Trimmed so that stray leading or trailing spaces from the installer do not end up
            // inside the paths built with Path.Combine.
            AppDir = Context.Parameters["AppDir"].Trim();
            Context.LogMessage(String.Format("'AppDir' resolved to '{0}'", AppDir));

            // no need to go any further if we're not installing
            if (!Context.Parameters["action"].Equals("install", StringComparison.OrdinalIgnoreCase))
                return;

            //get DBMS type
            if (null == Context.Parameters["dbType"])
            {
                Context.LogMessage("'DBTYPE' parameter not passed to custom install action - check MSI project settings!");
                throw new InvalidOperationException("'DBTYPE' parameter not passed to custom install action - check MSI project settings!");
            }
            // int.Parse throws FormatException on non-numeric text. A number outside the enum is
            // still accepted by Enum.ToObject and later reaches the default branch of
            // CreateINIFile. For example, dbType=13874 becomes MsSqlServ2012For10GB and yields the
            // SQLNCLI11 provider.
            DBType = (OpssqlDbms)Enum.ToObject(typeof(OpssqlDbms), int.Parse(Context.Parameters["dbType"]));
            Context.LogMessage(String.Format("'DbType' resolved to '{0}'", DBType.ToString("g")));

            //get DB edition
            if (null == Context.Parameters["Edition"])
            {
                Context.LogMessage("'EDITION' parameter not passed to custom install action - check MSI project settings!");
                throw new InvalidOperationException("'EDITION' parameter not passed to custom install action - check MSI project settings!");
            }
            // An undefined number is kept as it is, and ToString("g") logs it as the bare number
            // because no name matches it.
            Edition = (OpssqlEdition)Enum.ToObject(typeof(OpssqlEdition), int.Parse(Context.Parameters["Edition"]));
            Context.LogMessage(String.Format("'Edition' resolved to '{0}'", Edition.ToString("g")));

            //now get location
            ServerLoc = Context.Parameters["serverlocation"];
            // Only Lite and BodManagerEdition may omit the server location, since the switch below
            // replaces their value with the local default anyway.
            if ((null == ServerLoc) && (Edition != OpssqlEdition.Lite) && (Edition != OpssqlEdition.BodManagerEdition))
            {
                Context.LogMessage("'ServerLocation' parameter is null!");
                throw new InvalidOperationException("'ServerLocation' parameter cannot be null!");
            }
            // A supplied value is trimmed and upper-cased, e.g. " dbhost\inst " becomes
            // "DBHOST\INST"; a null one, possible only for the two local editions, becomes
            // (local)\OPSSQL.
            ServerLoc = null == ServerLoc ? @"(local)\OPSSQL" : ServerLoc.Trim().ToUpper();
            Context.LogMessage(String.Format("'ServerLocation' resolved to '{0}'", ServerLoc));

            //this bit of defensive programming is to make sure the BOD edition's INI file points
            //to a local DB, even if the user's answer file says otherwise
            switch (Edition)
            {
                // Whatever location was passed, these two editions are pinned to the local OPSSQL
                // instance, so their system INI always names (local)\OPSSQL.
                case OpssqlEdition.Lite:
                case OpssqlEdition.BodManagerEdition:
                    ServerLoc = @"(local)\OPSSQL";
                    break;

                default:
                    // DW #677190 - OnDemand users were seeing a NULL reference exception here. Adding this
                    //              defensive check to be 100% sure.
                    if (null == ServerLoc)
                    {
                        Context.LogMessage("'ServerLocation' parameter is null!");
                        throw new InvalidOperationException("'ServerLocation' parameter cannot be null!");
                    }
                    else
                        ServerLoc = ServerLoc.Trim();
                    break;
            }

            Context.LogMessage(String.Format("Server location is '{0}'", ServerLoc));
        }

        /// <summary>
        /// Overwrites any existing service_start.bat in AppDir with a single net start line; the
        /// service name is quoted so names with spaces reach net as one argument.
        /// </summary>
        protected virtual void CreateServiceStartBatchFile()
        {
            // Create a service batch file, for starting the service if manually required
            string start = Path.Combine(AppDir, "service_start.bat");
            Context.LogMessage("Creating service start batch file " + AppDir);

            using (StreamWriter sw = new StreamWriter(start))
            {
                sw.WriteLine("net start \"" + this.ServiceName + "\"");
            }
        }
        /// <summary>
        /// Collector scripts go into AppDir followed by Collector\. That folder must already exist,
        /// or the StreamWriter throws DirectoryNotFoundException.
        /// </summary>
        protected virtual void CreateCollectorServiceStartBatchFile()
        {
            // Create a collector service batch file, for starting the service if manually required
            string start = Path.Combine(AppDir + @"Collector\", "collector_service_start.bat");
            Context.LogMessage("Creating collector service start batch file " + AppDir);

            using (StreamWriter sw = new StreamWriter(start))
            {
                sw.WriteLine("net start \"" + this.CollectorServiceName + "\"");
            }
        }

        protected virtual void CreateServiceStopBatchFile()
        {
            // Create a service batch file, for stopping the service if manually required
            string stop = Path.Combine(AppDir, "service_stop.bat");
            Context.LogMessage("Creating service stop batch file " + AppDir);

            using (StreamWriter sw = new StreamWriter(stop))
            {
                sw.WriteLine("net stop \"" + this.ServiceName + "\"");
            }
        }
        protected virtual void CreateCollectorServiceStopBatchFile()
        {
            // Create a collector service batch file, for stopping the service if manually required
            string stop = Path.Combine(AppDir + @"Collector\", "collector_service_stop.bat");
            Context.LogMessage("Creating collector service stop batch file " + AppDir);

            using (StreamWriter sw = new StreamWriter(stop))
            {
                sw.WriteLine("net stop \"" + this.CollectorServiceName + "\"");
            }
        }

        /// <summary>
        /// The restart script is simply a stop followed by a start, and cmd runs them in sequence,
        /// so net start begins only after net stop returns.
        /// </summary>
        protected virtual void CreateServiceBounceBatchFile()
        {
            // Create a service batch file, for bouncing (restarting) the service if manually required
            string bounce = Path.Combine(AppDir, "service_restart.bat");
            Context.LogMessage("Creating service restart batch file " + AppDir);

            using (StreamWriter sw = new StreamWriter(bounce))
            {
                sw.WriteLine("net stop \"" + this.ServiceName + "\"");
                sw.WriteLine("net start \"" + this.ServiceName + "\"");
            }
        }
        protected virtual void CreateCollectorServiceBounceBatchFile()
        {
            // Create a collector service batch file, for bouncing (restarting) the service if manually required
            string bounce = Path.Combine(AppDir + @"Collector\", "collector_service_restart.bat");
            Context.LogMessage("Creating collector service restart batch file " + AppDir);

            using (StreamWriter sw = new StreamWriter(bounce))
            {
                sw.WriteLine("net stop \"" + this.CollectorServiceName + "\"");
                sw.WriteLine("net start \"" + this.CollectorServiceName + "\"");
            }
        }

        /// <summary>
        /// The wrapper EXE is invoked with -i and its full path is quoted so AppDir may contain
        /// spaces; this is the script that Install runs right after writing it.
        /// </summary>
        protected virtual void CreateServiceInstallBatchFile()
        {
            // Create a service batch file, for installing the service if manually required
            string install = Path.Combine(AppDir, "service_install.bat");
            Context.LogMessage("Creating service install batch file " + install);

            using (StreamWriter sw = new StreamWriter(install))
            {
                sw.WriteLine("\"" + Path.Combine(AppDir, this.ServiceWrapperExeName) + "\" -i");
            }
        }
        protected virtual void CreateCollectorServiceInstallBatchFile()
        {
            // Create a collector service batch file, for installing the service if manually required
            string install = Path.Combine(AppDir + @"Collector\", "collector_service_install.bat");
            Context.LogMessage("Creating collector service install batch file " + install);

            using (StreamWriter sw = new StreamWriter(install))
            {
                sw.WriteLine("\"" + Path.Combine(AppDir + @"Collector\", this.CollectorServiceWraperExeName) + "\" -i");
            }
        }

        /// <summary>
        /// Writes the matching -u call, which StopAndRemoveService runs after the stop script.
        /// </summary>
        protected virtual void CreateServiceUninstallBatchFile()
        {
            // Create a service batch file, for uninstalling the service if manually required
            string uninstall = Path.Combine(AppDir, "service_uninstall.bat");
            Context.LogMessage("Creating service uninstall batch file " + uninstall);

            using (StreamWriter sw = new StreamWriter(uninstall))
            {
                sw.WriteLine("\"" + Path.Combine(AppDir, this.ServiceWrapperExeName) + "\" -u");
            }
        }
        protected virtual void CreateCollectorServiceUninstallBatchFile()
        {
            // Create a collector service batch file, for uninstalling the service if manually required
            string uninstall = Path.Combine(AppDir + @"Collector\", "collector_service_uninstall.bat");
            Context.LogMessage("Creating collector service uninstall batch file " + uninstall);

            using (StreamWriter sw = new StreamWriter(uninstall))
            {
                sw.WriteLine("\"" + Path.Combine(AppDir + @"Collector\", this.CollectorServiceWraperExeName) + "\" -u");
            }
        }

        /// <summary>
        /// The name is resolved relative to AppDir, which lets the collector removal pass names
        /// prefixed with Collector\; a missing file is logged and skipped, not treated as an error.
        /// </summary>
        protected void RunBatchFile(string name)
        {
            string path = Path.Combine(AppDir, name);
            if (!File.Exists(path))
            {
                Context.LogMessage(string.Format("{0} batch file does not exist, skipping...", path));
                return;
            }
            Context.LogMessage("Running " + path);

            // cmd.exe is taken from the system folder by full path instead of being looked up on
            // PATH.
            string cmd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
            // /c runs the script and then exits, so the process ends when the script does; the
            // quotes keep a path with spaces as one argument.
            string args = @" /c """ + path + @"""";
            Process p = Process.Start(cmd, args);

            //if process is still running, suspend thread execution
            while (null != p && !p.HasExited)
            {
                // Blocks the install thread until the script ends, checking once a second; the
                // exit code is never read, so the action carries on whatever the script returned.
                Thread.Sleep(1000);
            }

            //cleanup
            if (null != p)
                p.Dispose();
        }

        /// <summary>
        /// Appends one line to a file relative to AppDir, creating the file if it is absent. Null
        /// arguments throw, but any write failure is only logged, so the install continues.
        /// </summary>
        protected void AppendLineToFile(string file, string line)
        {
            if (file == null)
                throw new ArgumentNullException("file");

            if (line == null)
                throw new ArgumentNullException("line");

            string combinedPath = Path.Combine(this.AppDir, file);

            try
            {
                using (StreamWriter sw = new StreamWriter(combinedPath, true))
                {
                    sw.WriteLine(line);
                }
            }
            catch (Exception ioe)
            {
                Context.LogMessage(string.Format("Could not append \"{0}\" to {1}. Exception reported:\n{2}", line, combinedPath, ioe.Message));
            }
        }

        /// <summary>
        /// Writes the system INI that gives the service its database type, provider and data
        /// source; it needs DBType and ServerLoc from GetParameters.
        /// </summary>
        protected virtual void CreateINIFile()
        {
            string sysIni = Path.Combine(AppDir, this.IniFileName);

            if (File.Exists(sysIni))
            {
                //move existing .ini file to a copy with .bak extension
                string backupName = sysIni + ".bak";
                Context.LogMessage(String.Format("Saving a backup copy of {0} to {1}", sysIni, backupName));
                try
                {
                    // File.Move throws if the .bak file already exists, as on a repeat install;
                    // the failure is only logged, and the INI below is overwritten regardless.
                    File.Move(sysIni, backupName);
                }
                catch (Exception e)
                {
                    Context.LogMessage(String.Format("Could not create backup copy!\n{0}", e.Message));
                }
            }

            using (StreamWriter sw = new StreamWriter(sysIni))
            {
                Context.LogMessage(String.Format("Creating {0} service configuration file", sysIni));

                //we now write the new configuration file
                Context.LogMessage("Using new configuration format!");
                // Every SQL Server variant maps to type 2 and differs only in the OLE DB provider
                // chosen by version, while the three Oracle entries map to type 1 with one
                // provider.
                switch (DBType)
                {
                    case OpssqlDbms.MsSqlServ2000:
                        Context.LogMessage(String.Format("{0} DbType passed from installer, converting to OPSSQL type 2 (MSSQL)", DBType.ToString("d")));
                        sw.WriteLine("HACHWIMS_CONNECTION_DBTYPE=2");
                        sw.WriteLine("HACHWIMS_CONNECTION_PROVIDER=SQLOLEDB");
                        break;

                    case OpssqlDbms.MsSqlServ2005:
                    case OpssqlDbms.MsSqlServ2008:
                    case OpssqlDbms.MsSqlServ2005NewRules:
                        Context.LogMessage(String.Format("{0} DbType passed from installer, converting to OPSSQL type 2 (MSSQL)", DBType.ToString("d")));
                        sw.WriteLine("HACHWIMS_CONNECTION_DBTYPE=2");
                        sw.WriteLine("HACHWIMS_CONNECTION_PROVIDER=SQLNCLI");
                        break;

                    case OpssqlDbms.MsSqlServ2012:
                    case OpssqlDbms.MsSqlServ2012For4GB:
                    case OpssqlDbms.MsSqlServ2012For10GB:
                        Context.LogMessage(String.Format("{0} DbType passed from installer, converting to OPSSQL type 2 (MSSQL)", DBType.ToString("d")));
                        sw.WriteLine("HACHWIMS_CONNECTION_DBTYPE=2");
                        sw.WriteLine("HACHWIMS_CONNECTION_PROVIDER=SQLNCLI11");
                        break;

                    case OpssqlDbms.Oracle9I:
                    case OpssqlDbms.Oracle10G:
                    case OpssqlDbms.Oracle11G:
                        Context.LogMessage(String.Format("{0} DbType passed from installer, converting to OPSSQL type 1 (Oracle)", DBType.ToString("d")));
                        sw.WriteLine("HACHWIMS_CONNECTION_DBTYPE=1");
                        sw.WriteLine("HACHWIMS_CONNECTION_PROVIDER=OraOLEDB.Oracle");
                        break;

                    default:
                        Context.LogMessage("DBMS type not found.");
                        // An unlisted code still produces a file, with ??? placeholders, instead
                        // of stopping the install.
                        sw.WriteLine("HACHWIMS_CONNECTION_DBTYPE=???");
                        sw.WriteLine("HACHWIMS_CONNECTION_PROVIDER=???");
                        break;
                }

                // Example: Lite edition with MsSqlServ2008 yields DBTYPE=2, PROVIDER=SQLNCLI and
                // DATASOURCE=(local)\OPSSQL, followed by the fixed KEEPLOGSFOR=30 line.
                sw.WriteLine("HACHWIMS_CONNECTION_DATASOURCE={0}", ServerLoc);
                sw.WriteLine("KEEPLOGSFOR=30");
            }
        }

        /// <summary>
        /// Writes the wrapper's own INI into AppDir, naming the service and the single process it
        /// launches, whose command line is ServiceFileName.
        /// </summary>
        protected virtual void CreateServiceINIFile()
        {
            string ini = Path.Combine(AppDir, this.ServiceIniFileName);
            Context.LogMessage("Writing service ini file to " + ini);

            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(ini))
            {
                sw.WriteLine("[Settings]");
                sw.WriteLine("ServiceName={0}", this.ServiceName);
                // ProcCount=1 matches the single [Process0] section written below.
                sw.WriteLine("ProcCount=1");
                sw.WriteLine("[Process0]");
                sw.WriteLine("CommandLine={0}", this.ServiceFileName);
                sw.WriteLine("PauseStart=1000");
                sw.WriteLine("PauseEnd=1000");
                sw.WriteLine("UserInterface=No");
            }
        }
        /// <summary>
        /// Mirrors CreateServiceINIFile for the collector, using the collector properties and the
        /// Collector subfolder, which must already exist.
        /// </summary>
        protected virtual void CreateCollectorServiceINIFile()
        {
            string ini = Path.Combine(AppDir + @"Collector\", this.CollectorServiceIniFileName);
            Context.LogMessage("Writing collector service ini file to " + ini);
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(ini))
            {
                sw.WriteLine("[Settings]");
                sw.WriteLine("ServiceName={0}", this.CollectorServiceName);
                sw.WriteLine("ProcCount=1");
                sw.WriteLine("[Process0]");
                sw.WriteLine("CommandLine={0}", this.CollectorSvcFileName);
                sw.WriteLine("PauseStart=1000");
                sw.WriteLine("PauseEnd=1000");
                sw.WriteLine("UserInterface=No");
            }
        }

        /// <summary>
        /// Creates service batch files that start, stop, bounce (restart), uninstall and install the service
        /// </summary>
        protected void CreateAllServiceControlFiles()
        {
            Context.LogMessage("Creating " + this.ServiceName + " script files");

            // Each method writes its own separate file, so the order here only sets the order of
            // the log lines and the files written.
            CreateServiceInstallBatchFile();
            CreateServiceUninstallBatchFile();
            CreateServiceStartBatchFile();
            CreateServiceStopBatchFile();
            CreateServiceBounceBatchFile();
        }
        /// <summary>
        /// Install never calls this; a derived class that manages the collector service must call
        /// it itself after setting the collector properties and creating the Collector folder.
        /// </summary>
        protected void CreateAllCollectorServiceControlFiles()
        {
            Context.LogMessage("Creating " + this.CollectorServiceName + " script files");

            CreateCollectorServiceInstallBatchFile();
            CreateCollectorServiceUninstallBatchFile();
            CreateCollectorServiceStartBatchFile();
            CreateCollectorServiceStopBatchFile();
            CreateCollectorServiceBounceBatchFile();
        }

        protected void StopAndRemoveService()
        {
            Context.LogMessage("Removing " + this.ServiceName + " service");

            Context.LogMessage("Stopping service");
            // The stop script runs to completion before the uninstall script starts, because
            // RunBatchFile waits for each cmd process to exit.
            RunBatchFile("service_stop.bat");

            Context.LogMessage("Removing service from system");
            RunBatchFile("service_uninstall.bat");
        }
        protected void StopAndRemoveCollectorService()
        {
            Context.LogMessage("Removing " + this.CollectorServiceName + " service");

            Context.LogMessage("Stopping collector service");
            // The Collector\ prefix is joined onto AppDir by Path.Combine inside RunBatchFile, so
            // these scripts are found where the collector writers put them.
            RunBatchFile(@"Collector\collector_service_stop.bat");

            Context.LogMessage("Removing collector service from system");
            RunBatchFile(@"Collector\collector_service_uninstall.bat");
        }

    }
}
