/*
 * Wraps SQL Server Management Objects calls for a caller that passes null-terminated ANSI strings
 * as sbyte* pointers. Each method builds managed strings from those pointers and works on the
 * shared server object GlobalObjects.gSvr. The existence checks return 1 or 0 and have no try
 * block, so their exceptions reach the caller. Most other methods return 0 on success; on any
 * exception they call CloseConnection, pass the exception to SMOErrorHandler and return 1. Each
 * delete method first checks that its target exists and returns 0 without changing anything when
 * it does not.
 */
using System;

internal partial class Module1
{
    /// <summary>
    /// Binds the C runtime strncpy with the cdecl convention, so the owner name can be copied
    /// straight into a caller-supplied native buffer.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("msvcrt.dll", SetLastError = true, EntryPoint = "strncpy", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged), System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* strncpy(sbyte* p0, sbyte* p1, uint p2);

    /// <summary>
    /// Always returns 0, whatever CloseConnection() does.
    /// </summary>
    internal static int SQLServerDisconnect()
    {
        CloseConnection();
        return 0;
    }

    internal static unsafe int SQLServerDatabaseDoesExist(sbyte* szDatabaseName)
    {
        // Refreshes the collection first so that databases created or dropped since the last load
        // are seen by Contains.
        GlobalObjects.gSvr.Databases.Refresh();
        return (GlobalObjects.gSvr.Databases.Contains(new string(szDatabaseName))) ? 1 : 0;
    }

    internal static unsafe int SQLServerLoginAbleToLogin(sbyte* szServerInstanceName, sbyte* szLoginName, sbyte* szPassword)
    {
        // Builds a separate connection with SQL Server authentication, because LoginSecure is
        // false, instead of using gSvr. This tests the given credentials without disturbing the
        // shared connection.
        Microsoft.SqlServer.Management.Common.ServerConnection serverConnection = new Microsoft.SqlServer.Management.Common.ServerConnection();
        serverConnection.ServerInstance = new string(szServerInstanceName);
        serverConnection.LoginSecure = false;
        serverConnection.Login = new string(szLoginName);
        serverConnection.Password = new string(szPassword);

        try
        {
            Microsoft.SqlServer.Management.Smo.Server server = new Microsoft.SqlServer.Management.Smo.Server(serverConnection);
            // Refresh forces a round trip to the server, so bad credentials or an unreachable
            // instance throw here. Constructing the Server alone is not relied on to fail.
            server.Refresh();
            return 0;
        }
        catch (System.Exception ex)
        {
            CloseConnection();
            // Passes error code 2 instead of the code 1 used by the other methods, so the handler
            // can tell a failed login test apart.
            SMOErrorHandler(ex, 2);
            return 1;
        }
    }

    internal static unsafe int SQLServerDatabaseContainsTables(sbyte* szDatabaseName)
    {
        // Stays 0 unless a database whose name matches exactly has at least one table. The loop
        // does not stop at a match, so every database is visited and every marshalled buffer is
        // freed.
        int num = 0;
        foreach (Microsoft.SqlServer.Management.Smo.Database database in GlobalObjects.gSvr.Databases)
        {
            // Converts each database name to an unmanaged ANSI copy so it can be compared byte by
            // byte with the caller's string.
            IntPtr intPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(database.Name);
            sbyte* ptr = (sbyte*)intPtr;
            sbyte* ptr2 = szDatabaseName;
            // Walks both strings while the bytes agree and neither has ended. For example, with
            // "abc" against "abcd", the walk stops at index 3, where 0 differs from 'd', so the
            // names do not match. The match is exact and case-sensitive.
            while (*ptr2 == *ptr && *ptr2 != 0)
            {
                ptr2++;
                ptr++;
            }

            // The bytes at the stop point are equal only when both strings ended together, which
            // means the whole names matched.
            if (*ptr2 == *ptr && database.Tables.Count > 0)
            {
                num = 1;
            }

            System.Runtime.InteropServices.Marshal.FreeHGlobal(intPtr);
        }

        return num;
    }

    internal static unsafe int SQLServerDatabaseDelete(sbyte* szDatabaseName)
    {
        Exception ex = null;
        try
        {
            // Refreshes the collection so that Contains sees the current server state. A database
            // that is already gone falls through and still returns 0.
            GlobalObjects.gSvr.Databases.Refresh();
            if (GlobalObjects.gSvr.Databases.Contains(new string(szDatabaseName)))
            {
                // SMO KillDatabase drops any active connections before dropping the database.
                GlobalObjects.gSvr.KillDatabase(new string(szDatabaseName));
            }

            return 0;
        }
        catch (Exception ex2)
        {
            ex = ex2;
            CloseConnection();
            SMOErrorHandler(ex, 1);
            return 1;
        }
    }

    internal static unsafe int SQLServerLoginDoesExist(sbyte* szLoginName)
    {
        // Reloads the logins so that recent creates or drops are reflected before the name lookup.
        GlobalObjects.gSvr.Logins.Refresh();
        return (GlobalObjects.gSvr.Logins.Contains(new string(szLoginName))) ? 1 : 0;
    }

    internal static unsafe int SQLServerLoginCreate(sbyte* szLoginName, sbyte* szPassword, sbyte* szDatabaseName)
    {
        Microsoft.SqlServer.Management.Smo.Login login = null;
        Exception ex = null;
        try
        {
            login = new Microsoft.SqlServer.Management.Smo.Login(GlobalObjects.gSvr, new string(szLoginName));
            login.DefaultDatabase = new string(szDatabaseName);
            login.LoginType = Microsoft.SqlServer.Management.Smo.LoginType.SqlLogin;
            // Creates the login without Windows password policy checks, so a password that fails
            // the policy is not rejected for that reason.
            login.PasswordPolicyEnforced = false;
            login.Create(new string(szPassword));
            return 0;
        }
        catch (System.Exception ex2)
        {
            ex = ex2;
            CloseConnection();
            SMOErrorHandler(ex, 1);
            return 1;
        }
    }

    internal static unsafe int SQLServerLoginPasswordChange(sbyte* szLoginName, sbyte* szPassword)
    {
        Microsoft.SqlServer.Management.Smo.Login login = null;
        Exception ex = null;
        try
        {
            login = new Microsoft.SqlServer.Management.Smo.Login(GlobalObjects.gSvr, new string(szLoginName));
            login.Refresh();
            // The flags ask SMO to unlock the login and not to require a password change at the
            // next login.
            login.ChangePassword(new string(szPassword), true, false);
            return 0;
        }
        catch (System.Exception ex2)
        {
            ex = ex2;
            CloseConnection();
            SMOErrorHandler(ex, 1);
            return 1;
        }
    }

    internal static unsafe int SQLServerLoginDelete(sbyte* szLoginName)
    {
        Microsoft.SqlServer.Management.Smo.Login login = null;
        Exception ex = null;
        try
        {
            GlobalObjects.gSvr.Logins.Refresh();
            if (GlobalObjects.gSvr.Logins.Contains(new string(szLoginName)))
            {
                // Counts how many user mappings across all databases point at this login. The
                // login is dropped only when that count is zero.
                int num = 0;
                foreach (Microsoft.SqlServer.Management.Smo.Database database in GlobalObjects.gSvr.Databases)
                {
                    System.Data.DataTable loginMappings = database.EnumLoginMappings();
                    foreach (System.Data.DataRow dr in loginMappings.Rows)
                    {
                        // Each mapping row's LoginName is marshalled to ANSI and compared with the
                        // same exact byte-wise walk used above. The buffer is freed after every
                        // row.
                        IntPtr intPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(dr["LoginName"].ToString());
                        sbyte* ptr = (sbyte*)intPtr;
                        sbyte* ptr2 = szLoginName;
                        while (*ptr2 == *ptr && *ptr2 != 0)
                        {
                            ptr2++;
                            ptr++;
                        }

                        if (*ptr2 == *ptr)
                        {
                            num++;
                        }

                        System.Runtime.InteropServices.Marshal.FreeHGlobal(intPtr);
                    }
                }

                if (num == 0)
                {
                    login = new Microsoft.SqlServer.Management.Smo.Login(GlobalObjects.gSvr, new string(szLoginName));
                    login.Refresh();
                    login.Drop();
                }
            }

            // Returns 0 in three cases: the login was dropped, the login was absent, or the login
            // was left in place because a database user still maps to it. The caller cannot tell
            // these apart from the result.
            return 0;
        }
        catch (System.Exception ex3)
        {
            ex = ex3;
            CloseConnection();
            SMOErrorHandler(ex, 1);
            return 1;
        }
    }

    internal static unsafe int SQLServerDatabaseGetOwner(sbyte* szDatabaseName, sbyte* szOwner)
    {
        Microsoft.SqlServer.Management.Smo.Database database = null;
        sbyte* ptr;
        Exception ex = null;
        try
        {
            database = new Microsoft.SqlServer.Management.Smo.Database(GlobalObjects.gSvr, new string(szDatabaseName));
            database.Refresh();
            // The owner name is marshalled to a temporary unmanaged ANSI buffer, copied into the
            // caller's buffer, and then freed.
            ptr = (sbyte*)System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(database.Owner);
            // szOwner must point to at least 128 writable bytes. strncpy writes up to 128 bytes
            // and pads shorter names with zeros.
            strncpy(szOwner, ptr, 128);
            // Forces a terminator at index 127, because strncpy leaves none when the name has 128
            // or more bytes. At most 127 characters reach the caller.
            szOwner[127] = 0;
            System.Runtime.InteropServices.Marshal.FreeHGlobal((IntPtr)ptr);
            return 0;
        }
        catch (System.Exception ex2)
        {
            ex = ex2;
            CloseConnection();
            SMOErrorHandler(ex, 1);
            return 1;
        }
    }

    internal static unsafe int SQLServerDatabaseSetOwner(sbyte* szDatabaseName, sbyte* szOwner)
    {
        Microsoft.SqlServer.Management.Smo.Database database = null;
        Exception ex = null;
        try
        {
            database = new Microsoft.SqlServer.Management.Smo.Database(GlobalObjects.gSvr, new string(szDatabaseName));
            database.Refresh();
            // SetOwner runs against the refreshed database. If the new owner is rejected, the
            // exception goes to the shared error path.
            database.SetOwner(new string(szOwner));
            return 0;
        }
        catch (System.Exception ex2)
        {
            ex = ex2;
            CloseConnection();
            SMOErrorHandler(ex, 1);
            return 1;
        }
    }

    internal static unsafe int SQLServerDatabaseRoleDoesExist(sbyte* szDatabaseName, sbyte* szDatabaseRoleName)
    {
        Microsoft.SqlServer.Management.Smo.Database database = new Microsoft.SqlServer.Management.Smo.Database(GlobalObjects.gSvr, new string(szDatabaseName));
        database.Refresh();
        // Loads the role collection from the server, so that Contains checks the current set of
        // roles for this database.
        database.Roles.Refresh();
        return (database.Roles.Contains(new string(szDatabaseRoleName))) ? 1 : 0;
    }

    internal static unsafe int SQLServerDatabaseRoleCreate(sbyte* szDatabaseName, sbyte* szDatabaseRoleName)
    {
        Microsoft.SqlServer.Management.Smo.Database database = null;
        Exception ex = null;
        Microsoft.SqlServer.Management.Smo.DatabaseRole databaseRole = null;
        try
        {
            database = new Microsoft.SqlServer.Management.Smo.Database(GlobalObjects.gSvr, new string(szDatabaseName));
            database.Refresh();
            databaseRole = new Microsoft.SqlServer.Management.Smo.DatabaseRole(database, new string(szDatabaseRoleName));
            databaseRole.Create();
            return 0;
        }
        catch (System.Exception ex2)
        {
            ex = ex2;
            CloseConnection();
            SMOErrorHandler(ex, 1);
            return 1;
        }
    }

    internal static unsafe int SQLServerDatabaseRoleDelete(sbyte* szDatabaseName, sbyte* szDatabaseRoleName)
    {
        Microsoft.SqlServer.Management.Smo.Database database = null;
        Microsoft.SqlServer.Management.Smo.DatabaseRole databaseRole = null;
        // The existence check runs outside the try block, so an exception from it, for example an
        // unknown database, propagates to the caller. A missing role returns 0.
        if (SQLServerDatabaseRoleDoesExist(szDatabaseName, szDatabaseRoleName) != 0)
        {
            Exception ex = null;
            try
            {
                database = new Microsoft.SqlServer.Management.Smo.Database(GlobalObjects.gSvr, new string(szDatabaseName));
                database.Refresh();
                databaseRole = new Microsoft.SqlServer.Management.Smo.DatabaseRole(database, new string(szDatabaseRoleName));
                databaseRole.Refresh();
                databaseRole.Drop();
                return 0;
            }
            catch (System.Exception ex2)
            {
                ex = ex2;
                CloseConnection();
                SMOErrorHandler(ex, 1);
                return 1;
            }
        }

        return 0;
    }

    internal static unsafe int SQLServerDatabaseUserDoesExist(sbyte* szDatabaseName, sbyte* szuserName)
    {
        Microsoft.SqlServer.Management.Smo.Database database = new Microsoft.SqlServer.Management.Smo.Database(GlobalObjects.gSvr, new string(szDatabaseName));
        database.Refresh();
        database.Users.Refresh();
        return (database.Users.Contains(new string(szuserName))) ? 1 : 0;
    }

    internal static unsafe int SQLServerDatabaseUserCreate(sbyte* szDatabaseName, sbyte* szuserName, sbyte* szloginName, sbyte* szDatabaseRoleName)
    {
        Microsoft.SqlServer.Management.Smo.Database database = null;
        Exception ex = null;
        Microsoft.SqlServer.Management.Smo.User user = null;
        try
        {
            database = new Microsoft.SqlServer.Management.Smo.Database(GlobalObjects.gSvr, new string(szDatabaseName));
            database.Refresh();
            user = new Microsoft.SqlServer.Management.Smo.User(database, new string(szuserName));
            user.Login = new string(szloginName);
            // Uses the login name as the user's default schema.
            user.DefaultSchema = new string(szloginName);
            // Create runs before AddToRole, so a failure while adding the role leaves the user
            // created and returns 1.
            user.Create();
            user.Refresh();
            user.AddToRole(new string(szDatabaseRoleName));
            return 0;
        }
        catch (System.Exception ex2)
        {
            ex = ex2;
            CloseConnection();
            SMOErrorHandler(ex, 1);
            return 1;
        }
    }

    internal static unsafe int SQLServerDatabaseUserDelete(sbyte* szDatabaseName, sbyte* szuserName)
    {
        Microsoft.SqlServer.Management.Smo.Database database = null;
        Microsoft.SqlServer.Management.Smo.User user = null;
        // Same pattern as role deletion: the check runs outside the try block, and a user that
        // does not exist returns 0 without any call to drop it.
        if (SQLServerDatabaseUserDoesExist(szDatabaseName, szuserName) != 0)
        {
            Exception ex = null;
            try
            {
                database = new Microsoft.SqlServer.Management.Smo.Database(GlobalObjects.gSvr, new string(szDatabaseName));
                database.Refresh();
                user = new Microsoft.SqlServer.Management.Smo.User(database, new string(szuserName));
                user.Refresh();
                user.Drop();
                return 0;
            }
            catch (System.Exception ex2)
            {
                ex = ex2;
                CloseConnection();
                SMOErrorHandler(ex, 1);
                return 1;
            }
        }

        return 0;
    }

    internal static int SQLServerInit()
    {
        try
        {
            // Unlike the other methods, this one does not call CloseConnection() on failure. It
            // only reports the error and returns 1.
            SQLServerInitInMsqladm();
            return 0;
        }
        catch (Exception ex)
        {
            SMOErrorHandler(ex, 1);
            return 1;
        }
    }
}
