using System;

internal partial class Module1
{
    /// <summary>
    /// Connects GlobalObjects.gSvr to the local default instance with Windows authentication.
    /// </summary>
    internal static void SQLServerInitInMsqladm()
    {
        GlobalObjects.gSvr = new Microsoft.SqlServer.Management.Smo.Server();
        // Building the Server object does not contact the server. Refresh forces the connection,
        // so an unreachable server fails here.
        GlobalObjects.gSvr.Refresh();
    }

    /// <summary>
    /// Closes the connection of gSvr, which may still be null.
    /// </summary>
    internal static void CloseConnection()
    {
        if (GlobalObjects.gSvr != null)
        {
            GlobalObjects.gSvr.ConnectionContext.Disconnect();
        }
    }

    /// <summary>
    /// Writes the message of the exception and of each inner exception to standard error. Level 2
    /// reports a warning, level 1 an error.
    /// </summary>
    internal static void SMOErrorHandler(Exception ex, int level)
    {
        string kind = (level == 2) ? "Warning" : "Error";
        for (Exception inner = ex; inner != null; inner = inner.InnerException)
        {
            Console.Error.WriteLine(kind + ": " + inner.Message);
        }
    }
}
