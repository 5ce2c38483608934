/*
 * Exercises Module1's exported routines end to end: each test sets up databases directly through
 * Sql, calls routines with pointers from A and asserts the int they return. The DoesExist routines
 * answer 1 for yes and 0 for no, while the others return 0 on success and 1 on failure. The only
 * databases and logins the tests create are smo_test, smo_empty, smo_alice, smo_bob and smo_carol,
 * which lets Dispose clean up from a fixed list.
 */
using System;
using System.Runtime.InteropServices;
using Npgsql;
using Xunit;

/// <summary>
/// Calls Module1's routines as a native caller does, against the PostgreSQL server that
/// stubs/setup.sh starts. The tests of one class run one at a time, as the shared gSvr needs.
/// Each test starts connected and drops what it made when it ends.
/// </summary>
public unsafe class Module1Tests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with its own SQLServerInit;
    /// its return code is not checked here.
    /// </summary>
    public Module1Tests()
    {
        Module1.SQLServerInit();
    }

    public void Dispose()
    {
        Module1.SQLServerDisconnect();
        // Databases are dropped before roles because PostgreSQL won't drop a role that still owns
        // a database, as smo_bob or smo_alice do after the owner tests; IF EXISTS lets one list
        // follow any test.
        Sql("postgres", "DROP DATABASE IF EXISTS smo_test WITH (FORCE); DROP DATABASE IF EXISTS smo_empty WITH (FORCE); " +
            "DROP ROLE IF EXISTS smo_alice; DROP ROLE IF EXISTS smo_bob; DROP ROLE IF EXISTS smo_carol");
    }

    /// <summary>
    /// Gives the char pointer a native caller would pass: an unmanaged ANSI copy of text.
    /// </summary>
    private static sbyte* A(string text) => (sbyte*)Marshal.StringToHGlobalAnsi(text);

    /// <summary>
    /// Connects beside Module1 as the OS user over the local socket, like ServerConnection.Open
    /// with Windows authentication, so setup and cleanup don't depend on the routines under test;
    /// without pooling, disposing ends the session.
    /// </summary>
    private static void Sql(string database, string sql)
    {
        using (var connection = new NpgsqlConnection("Host=/var/run/postgresql;Pooling=false;Username=" + Environment.UserName + ";Database=" + database))
        {
            connection.Open();
            new NpgsqlCommand(sql, connection).ExecuteNonQuery();
        }
    }

    [Fact]
    public void ConnectsAndDisconnects()
    {
        Assert.Equal(0, Module1.SQLServerInit());
        Assert.Equal(0, Module1.SQLServerDisconnect());
    }

    [Fact]
    public void DatabaseDoesExist()
    {
        Sql("postgres", "CREATE DATABASE smo_test");
        Assert.Equal(1, Module1.SQLServerDatabaseDoesExist(A("smo_test")));
        Assert.Equal(0, Module1.SQLServerDatabaseDoesExist(A("smo_nosuch")));
    }

    [Fact]
    public void DatabaseContainsTables()
    {
        Sql("postgres", "CREATE DATABASE smo_test; CREATE DATABASE smo_empty");
        // Database.Tables skips schema sys, where Smo.cs makes its principal tables on first use,
        // so smo_empty reports 0.
        Sql("smo_test", "CREATE TABLE orders (id int)");
        Assert.Equal(1, Module1.SQLServerDatabaseContainsTables(A("smo_test")));
        Assert.Equal(0, Module1.SQLServerDatabaseContainsTables(A("smo_empty")));
    }

    [Fact]
    public void DatabaseDelete()
    {
        Sql("postgres", "CREATE DATABASE smo_test");
        Assert.Equal(0, Module1.SQLServerDatabaseDelete(A("smo_test")));
        Assert.Equal(0, Module1.SQLServerDatabaseDoesExist(A("smo_test")));
        // Deleting a database that is already gone still returns 0.
        Assert.Equal(0, Module1.SQLServerDatabaseDelete(A("smo_test")));
    }

    [Fact]
    public void LoginAbleToLogin()
    {
        Module1.SQLServerLoginCreate(A("smo_alice"), A("s3cret"), A("postgres"));
        Assert.Equal(0, Module1.SQLServerLoginAbleToLogin(A("localhost"), A("smo_alice"), A("s3cret")));
        // Here 0 means the login worked and 1 that it was refused, the reverse of the DoesExist
        // answers.
        Assert.Equal(1, Module1.SQLServerLoginAbleToLogin(A("localhost"), A("smo_alice"), A("wrong")));
    }

    [Fact]
    public void LoginCreateAndDoesExist()
    {
        Assert.Equal(0, Module1.SQLServerLoginCreate(A("smo_alice"), A("s3cret"), A("postgres")));
        Assert.Equal(1, Module1.SQLServerLoginDoesExist(A("smo_alice")));
        // Creating the same login a second time fails with 1.
        Assert.Equal(1, Module1.SQLServerLoginCreate(A("smo_alice"), A("s3cret"), A("postgres")));
    }

    [Fact]
    public void LoginPasswordChange()
    {
        Module1.SQLServerLoginCreate(A("smo_alice"), A("old"), A("postgres"));
        Assert.Equal(0, Module1.SQLServerLoginPasswordChange(A("smo_alice"), A("new")));
        Assert.Equal(0, Module1.SQLServerLoginAbleToLogin(A("localhost"), A("smo_alice"), A("new")));
        Assert.Equal(1, Module1.SQLServerLoginAbleToLogin(A("localhost"), A("smo_alice"), A("old")));
    }

    [Fact]
    public void LoginDeleteDropsOnlyLoginsThatNoDatabaseMaps()
    {
        Sql("postgres", "CREATE DATABASE smo_test");
        foreach (string login in new[] { "smo_alice", "smo_bob", "smo_carol" })
        {
            Module1.SQLServerLoginCreate(A(login), A("s3cret"), A("smo_test"));
        }

        Module1.SQLServerDatabaseUserCreate(A("smo_test"), A("alice"), A("smo_alice"), A("db_datareader"));
        Module1.SQLServerDatabaseSetOwner(A("smo_test"), A("smo_bob"));
        foreach (string login in new[] { "smo_alice", "smo_bob", "smo_carol" })
        {
            // Each delete returns 0 even when the login is kept: user alice maps smo_alice and
            // smo_bob owns smo_test, so only smo_carol is dropped.
            Assert.Equal(0, Module1.SQLServerLoginDelete(A(login)));
        }

        Assert.Equal(1, Module1.SQLServerLoginDoesExist(A("smo_alice")));
        Assert.Equal(1, Module1.SQLServerLoginDoesExist(A("smo_bob")));
        Assert.Equal(0, Module1.SQLServerLoginDoesExist(A("smo_carol")));
    }

    [Fact]
    public void DatabaseOwner()
    {
        Sql("postgres", "CREATE DATABASE smo_test");
        Module1.SQLServerLoginCreate(A("smo_alice"), A("s3cret"), A("smo_test"));
        sbyte* owner = stackalloc sbyte[128];
        Assert.Equal(0, Module1.SQLServerDatabaseSetOwner(A("smo_test"), A("smo_alice")));
        Assert.Equal(0, Module1.SQLServerDatabaseGetOwner(A("smo_test"), owner));
        Assert.Equal("smo_alice", new string(owner));
        // An unknown login as owner and an unknown database both give 1.
        Assert.Equal(1, Module1.SQLServerDatabaseSetOwner(A("smo_test"), A("smo_nosuch")));
        Assert.Equal(1, Module1.SQLServerDatabaseGetOwner(A("smo_nosuch"), owner));
    }

    [Fact]
    public void DatabaseRoles()
    {
        Sql("postgres", "CREATE DATABASE smo_test");
        Assert.Equal(0, Module1.SQLServerDatabaseRoleCreate(A("smo_test"), A("clerks")));
        Assert.Equal(1, Module1.SQLServerDatabaseRoleDoesExist(A("smo_test"), A("clerks")));
        Assert.Equal(0, Module1.SQLServerDatabaseRoleDelete(A("smo_test"), A("clerks")));
        Assert.Equal(0, Module1.SQLServerDatabaseRoleDoesExist(A("smo_test"), A("clerks")));
        // Fixed roles such as db_owner exist without being created, since Smo.cs seeds them in
        // each database.
        Assert.Equal(1, Module1.SQLServerDatabaseRoleDoesExist(A("smo_test"), A("db_owner")));
        // Deleting a role that is no longer there also returns 0.
        Assert.Equal(0, Module1.SQLServerDatabaseRoleDelete(A("smo_test"), A("clerks")));
    }

    [Fact]
    public void DatabaseUsers()
    {
        Sql("postgres", "CREATE DATABASE smo_test");
        Module1.SQLServerLoginCreate(A("smo_alice"), A("s3cret"), A("smo_test"));
        Assert.Equal(0, Module1.SQLServerDatabaseUserCreate(A("smo_test"), A("alice"), A("smo_alice"), A("db_datareader")));
        Assert.Equal(1, Module1.SQLServerDatabaseUserDoesExist(A("smo_test"), A("alice")));
        Assert.Equal(0, Module1.SQLServerDatabaseUserDelete(A("smo_test"), A("alice")));
        Assert.Equal(0, Module1.SQLServerDatabaseUserDoesExist(A("smo_test"), A("alice")));
        // AddToRole fails after Create, so the user stays.
        Assert.Equal(1, Module1.SQLServerDatabaseUserCreate(A("smo_test"), A("alice"), A("smo_alice"), A("nosuch")));
        Assert.Equal(1, Module1.SQLServerDatabaseUserDoesExist(A("smo_test"), A("alice")));
    }

    [Fact]
    public void RoutinesWorkAfterAFailureClosedTheConnection()
    {
        // This failure comes first so the next two calls show that later routines still succeed
        // after it.
        Assert.Equal(1, Module1.SQLServerLoginPasswordChange(A("smo_nosuch"), A("s3cret")));
        Assert.Equal(0, Module1.SQLServerLoginCreate(A("smo_alice"), A("s3cret"), A("postgres")));
        Assert.Equal(1, Module1.SQLServerLoginDoesExist(A("smo_alice")));
    }

    [Fact]
    public void RoleAndUserChecksThrowForAMissingDatabase()
    {
        // For a database that doesn't exist, these checks throw instead of returning a code.
        Assert.ThrowsAny<Exception>(() => Module1.SQLServerDatabaseRoleDoesExist(A("smo_nosuch"), A("db_owner")));
        Assert.ThrowsAny<Exception>(() => Module1.SQLServerDatabaseUserDoesExist(A("smo_nosuch"), A("dbo")));
    }
}
