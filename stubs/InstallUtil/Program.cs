// Stand-in for the Windows Installer / InstallUtil host: it does only the host's part for the install actions.
// InstallUtil.exe [/u] <assembly.dll> [/Name=Value ...] creates each [RunInstaller(true)] installer of the assembly,
// gives it the Name=Value data and the action, as the MSI custom action does, and calls Install or Uninstall.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

namespace InstallUtil
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool uninstall = args.Length > 0 && args[0] == "/u";
            int first = uninstall ? 1 : 0;
            try
            {
                foreach (Type type in Assembly.LoadFrom(args[first]).GetExportedTypes())
                {
                    var runInstaller = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                    if (type.IsAbstract || !typeof(Installer).IsAssignableFrom(type) || runInstaller == null || !runInstaller.RunInstaller)
                        continue;

                    var installer = (Installer)Activator.CreateInstance(type);
                    installer.Context = new InstallContext(null, new[] { "LogToConsole=true" });
                    for (int i = first + 1; i < args.Length; i++)
                    {
                        string arg = args[i].StartsWith("/") || args[i].StartsWith("-") ? args[i].Substring(1) : args[i];
                        int equals = arg.IndexOf('=');
                        installer.Context.Parameters[arg.Substring(0, equals)] = arg.Substring(equals + 1);
                    }
                    installer.Context.Parameters["action"] = uninstall ? "uninstall" : "install";

                    // Unlike InstallUtil, no Commit or Rollback follows, and Uninstall gets null,
                    // not the saved install state.
                    if (uninstall)
                        installer.Uninstall(null);
                    else
                        installer.Install(new Hashtable());
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
