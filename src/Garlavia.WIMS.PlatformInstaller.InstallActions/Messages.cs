namespace Garlavia.WIMS.PlatformInstaller.InstallActions
{
    using System.Configuration.Install;

    /// <summary>
    /// Defines the OPSSQL_Edition
    /// </summary>
    public enum OPSSQL_Edition
    {
        /// <summary>
        /// Defines the Lite
        /// </summary>
        Lite = 11100,

        /// <summary>
        /// Defines the Express
        /// </summary>
        Express = 11101,

        /// <summary>
        /// Defines the Deluxe
        /// </summary>
        Deluxe = 11102,

        /// <summary>
        /// Defines the Professional
        /// </summary>
        Professional = 11103,

        /// <summary>
        /// Defines the Enterprise
        /// </summary>
        Enterprise = 11104,

        /// <summary>
        /// Defines the OnDemand
        /// </summary>
        OnDemand = 11105,

        /// <summary>
        /// Defines the BodManagerEdition
        /// </summary>
        BodManagerEdition = 11965,

        /// <summary>
        /// Defines the MultiUser
        /// </summary>
        MultiUser = 13122
    }

    /// <summary>
    /// Defines the OPSSQL_DBMS
    /// </summary>
    public enum OPSSQL_DBMS
    {


        /// <summary>
        /// Microsoft SQL SERVER 2012, no changes on permisions
        /// </summary>
        MsSqlServ2012 = 13873,


        /// <summary>
        /// Microsoft SQL SERVER 2012, without software configuration changes, 4GB database
        /// </summary>
        MsSqlServ2012_4GB = 13881,


        /// <summary>
        /// Microsoft SQL SERVER 2012, without software configuration changes, 10GB database
        /// </summary>
        MsSqlServ2012_10GB = 13874,
        
        
        /// <summary>
        /// Defines the comp_dbam of Microsoft SQL Server 2005, new schema, databases name is dbam_****, assigned GUIDs, decimal separator '.'
        /// </summary>
        MsSqlServ2005_NewRules = 13123,

        /// <summary>
        /// Defines the MsSqlServ2000
        /// </summary>
        MsSqlServ2000 = 11106,

        /// <summary>
        /// Defines the MsSqlServ2005
        /// </summary>
        MsSqlServ2005 = 11107,

        /// <summary>
        /// Defines the MsSqlServ2008
        /// </summary>
        MsSqlServ2008 = 11108,

        /// <summary>
        /// Defines the Oracle9i
        /// </summary>
        Oracle9i = 11109,

        /// <summary>
        /// Defines the Oracle10g
        /// </summary>
        Oracle10g = 11110,

        /// <summary>
        /// Defines the Oracle11g
        /// </summary>
        Oracle11g = 11111
    }
}
