namespace Garlavia.WIMS.PlatformInstaller.InstallActions.Examples
{
    /// <summary>
    /// An example install action that keeps the base class's own Install and Uninstall for one service.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class ServiceInstallAction : CustomInstallActionBase
    {
        /// <summary>
        /// Service "Garlavia_WIMS_Example": ntinterface.ini gets CommandLine "Example.exe
        /// NTSERVICE", and the system INI is wims.ini.
        /// </summary>
        public ServiceInstallAction()
            : base("Garlavia_WIMS_Example", "wims.ini", "ntinterface.exe", "Example.exe NTSERVICE", "ntinterface.ini")
        {
        }
    }
}
