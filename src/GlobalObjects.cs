/*
 * Holds one static SQL Server SMO connection shared program-wide.
 */
using Microsoft.SqlServer.Management.Common;

using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Smo.Agent;

internal class GlobalObjects
{

    /// <summary>
    /// Starts null, so callers must assign it before use.
    /// </summary>
    public static Server gSvr;
}
