/*
 * Runs one Module1 routine from the command line. Once SQLServerInit succeeds, it copies each
 * argument after the routine name to unmanaged memory as an ANSI string, passes those strings in
 * order, prints the return code and disconnects. The exit code shows only whether init and
 * dispatch worked, not what the routine returned.
 */
using System;

/// <summary>
/// Does the native caller's part: SQLServerInit, then the routine named by the first argument
/// (without "SQLServer") with the other arguments as ANSI strings, then SQLServerDisconnect.
/// </summary>
internal static class Program
{
    private static unsafe int Main(string[] args)
    {
        // A failed init ends the run with exit code 1 before any argument is copied.
        if (Module1.SQLServerInit() != 0)
        {
            return 1;
        }

        // Four slots cover the routine with the most parameters, DatabaseUserCreate; slots that no
        // argument fills stay null.
        sbyte*[] a = new sbyte*[4];
        for (int i = 1; i < args.Length; i++)
        {
            // Shifted by one because args[0] is the routine name: for DatabaseSetOwner smo_test
            // smo_bob, a[0] is smo_test and a[1] is smo_bob.
            a[i - 1] = (sbyte*)System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(args[i]);
        }

        // Only DatabaseGetOwner writes here; the name is read back below as a null-terminated ANSI
        // string.
        sbyte* owner = stackalloc sbyte[128];
        int result;
        switch (args[0])
        {
            case "DatabaseDoesExist": result = Module1.SQLServerDatabaseDoesExist(a[0]); break;
            case "DatabaseContainsTables": result = Module1.SQLServerDatabaseContainsTables(a[0]); break;
            case "DatabaseDelete": result = Module1.SQLServerDatabaseDelete(a[0]); break;
            case "DatabaseGetOwner": result = Module1.SQLServerDatabaseGetOwner(a[0], owner); break;
            case "DatabaseSetOwner": result = Module1.SQLServerDatabaseSetOwner(a[0], a[1]); break;
            case "DatabaseRoleDoesExist": result = Module1.SQLServerDatabaseRoleDoesExist(a[0], a[1]); break;
            case "DatabaseRoleCreate": result = Module1.SQLServerDatabaseRoleCreate(a[0], a[1]); break;
            case "DatabaseRoleDelete": result = Module1.SQLServerDatabaseRoleDelete(a[0], a[1]); break;
            case "DatabaseUserDoesExist": result = Module1.SQLServerDatabaseUserDoesExist(a[0], a[1]); break;
            case "DatabaseUserCreate": result = Module1.SQLServerDatabaseUserCreate(a[0], a[1], a[2], a[3]); break;
            case "DatabaseUserDelete": result = Module1.SQLServerDatabaseUserDelete(a[0], a[1]); break;
            case "LoginAbleToLogin": result = Module1.SQLServerLoginAbleToLogin(a[0], a[1], a[2]); break;
            case "LoginDoesExist": result = Module1.SQLServerLoginDoesExist(a[0]); break;
            case "LoginCreate": result = Module1.SQLServerLoginCreate(a[0], a[1], a[2]); break;
            case "LoginPasswordChange": result = Module1.SQLServerLoginPasswordChange(a[0], a[1]); break;
            case "LoginDelete": result = Module1.SQLServerLoginDelete(a[0]); break;
            default: Console.Error.WriteLine("Unknown routine: " + args[0]); return 2;
        }

        // The exit code stays 0 whatever the routine returned, so the caller sees that value only
        // in this output.
        Console.WriteLine("SQLServer" + args[0] + " returned " + result);
        // The buffer holds a name only after a successful DatabaseGetOwner, so it is printed only
        // then.
        if (args[0] == "DatabaseGetOwner" && result == 0)
        {
            Console.WriteLine("Owner: " + new string(owner));
        }

        Module1.SQLServerDisconnect();
        return 0;
    }
}
