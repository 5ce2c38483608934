// A stand-in for the SQL Server Management Objects (SMO) classes that Module1 calls, with only the
// members that it calls. SMO needs a SQL Server, which these machines can't run, so this does the
// work on the local PostgreSQL server through Npgsql: logins are roles that can log in, and each
// database keeps its own users and roles in tables of its schema sys, as SQL Server does.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Npgsql;

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        private NpgsqlConnection connection;

        public string ServerInstance { get; set; } = "(local)";
        public bool LoginSecure { get; set; } = true;
        public string Login { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// The connection to database postgres, where server-level work runs.
        /// </summary>
        internal NpgsqlConnection Connection
        {
            get
            {
                Connect();
                return connection;
            }
        }

        public void Connect()
        {
            if (connection == null)
            {
                connection = Open("postgres");
            }
        }

        public void Disconnect()
        {
            connection?.Dispose();
            connection = null;
        }

        /// <summary>
        /// Windows authentication connects as the OS user over the local socket, where PostgreSQL's
        /// peer authentication checks that identity; SQL authentication sends Login and Password over TCP.
        /// </summary>
        internal NpgsqlConnection Open(string database)
        {
            var builder = new NpgsqlConnectionStringBuilder { Database = database, Pooling = false };
            if (LoginSecure)
            {
                builder.Host = "/var/run/postgresql";
                builder.Username = Environment.UserName;
            }
            else
            {
                builder.Host = (ServerInstance == "(local)" || ServerInstance == ".") ? "localhost" : ServerInstance;
                builder.Username = Login;
                builder.Password = Password;
            }

            var opened = new NpgsqlConnection(builder.ConnectionString);
            opened.Open();
            return opened;
        }
    }
}

namespace Microsoft.SqlServer.Management.Smo.Agent
{
}

namespace Microsoft.SqlServer.Management.Smo
{
    using Microsoft.SqlServer.Management.Common;

    public enum LoginType
    {
        SqlLogin,
    }

    /// <summary>
    /// Names loaded from the server on first use or on Refresh, compared without regard to case.
    /// </summary>
    public class SmoCollection<T>
    {
        private readonly Func<List<string>> load;
        private readonly Func<string, T> make;
        private List<string> names;

        internal SmoCollection(Func<List<string>> load, Func<string, T> make)
        {
            this.load = load;
            this.make = make;
        }

        private List<string> Names => names ?? (names = load());

        public int Count => Names.Count;

        public void Refresh() => names = load();

        public bool Contains(string name) => Names.Contains(name, StringComparer.OrdinalIgnoreCase);

        public IEnumerator<T> GetEnumerator() => Names.Select(make).GetEnumerator();
    }

    public class Server
    {
        public Server() : this(new ServerConnection())
        {
        }

        public Server(ServerConnection connection)
        {
            ConnectionContext = connection;
            Databases = new SmoCollection<Database>(() => Names(null, "SELECT datname FROM pg_database WHERE NOT datistemplate"), name => new Database(this, name));
            Logins = new SmoCollection<Login>(() => Names(null, "SELECT rolname FROM pg_roles WHERE rolcanlogin"), name => new Login(this, name));
        }

        public ServerConnection ConnectionContext { get; }
        public SmoCollection<Database> Databases { get; }
        public SmoCollection<Login> Logins { get; }

        public void Refresh() => ConnectionContext.Connect();

        public void KillDatabase(string database) => Execute("DROP DATABASE %I WITH (FORCE)", database);

        /// <summary>
        /// Runs sql with args as @p0, @p1, ... in the named database, or on the server's own
        /// connection when database is null, and returns the rows.
        /// </summary>
        internal List<object[]> Query(string database, string sql, params object[] args)
        {
            NpgsqlConnection connection = (database == null) ? ConnectionContext.Connection : ConnectionContext.Open(database);
            try
            {
                if (database != null)
                {
                    new NpgsqlCommand(Principals, connection).ExecuteNonQuery();
                }

                var command = new NpgsqlCommand(sql, connection);
                for (int i = 0; i < args.Length; i++)
                {
                    command.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
                }

                var rows = new List<object[]>();
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }

                return rows;
            }
            finally
            {
                if (database != null)
                {
                    connection.Dispose();
                }
            }
        }

        internal List<string> Names(string database, string sql, params object[] args) =>
            Query(database, sql, args).Select(row => (string)row[0]).ToList();

        /// <summary>
        /// Has the server fill the format's %I and %L with args, so that no name or password is
        /// pasted into SQL, and runs the statement that it returns.
        /// </summary>
        internal void Execute(string format, params object[] args)
        {
            string parameters = string.Concat(args.Select((arg, i) => ", @p" + i));
            Query(null, Names(null, "SELECT format('" + format + "'" + parameters + ")", args)[0]);
        }

        /// <summary>
        /// Made in each database on first use: its users (type S) and roles (type R), SQL Server's
        /// fixed database roles among them, and the members of each role.
        /// </summary>
        private const string Principals = @"
CREATE SCHEMA IF NOT EXISTS sys;
CREATE TABLE IF NOT EXISTS sys.database_principals (name text PRIMARY KEY, type text NOT NULL, login text, default_schema text);
CREATE TABLE IF NOT EXISTS sys.database_role_members (role text REFERENCES sys.database_principals,
    member text REFERENCES sys.database_principals ON DELETE CASCADE, PRIMARY KEY (role, member));
INSERT INTO sys.database_principals (name, type) SELECT unnest('{public,db_owner,db_accessadmin,db_securityadmin,
    db_ddladmin,db_backupoperator,db_datareader,db_datawriter,db_denydatareader,db_denydatawriter}'::text[]), 'R'
ON CONFLICT DO NOTHING;";
    }

    public class Database
    {
        private readonly Server server;

        public Database(Server server, string name)
        {
            this.server = server;
            Name = name;
            Tables = new SmoCollection<string>(() => Names("SELECT tablename FROM pg_tables WHERE schemaname NOT IN ('pg_catalog', 'information_schema', 'sys')"), table => table);
            Roles = new SmoCollection<DatabaseRole>(() => Names("SELECT name FROM sys.database_principals WHERE type = 'R'"), role => new DatabaseRole(this, role));
            Users = new SmoCollection<User>(() => Names("SELECT name FROM sys.database_principals WHERE type = 'S'"), user => new User(this, user));
        }

        public string Name { get; }
        public string Owner { get; private set; }
        public SmoCollection<string> Tables { get; }
        public SmoCollection<DatabaseRole> Roles { get; }
        public SmoCollection<User> Users { get; }

        public void Refresh()
        {
            Owner = server.Names(null, "SELECT pg_get_userbyid(datdba) FROM pg_database WHERE datname = @p0", Name).FirstOrDefault()
                ?? throw new InvalidOperationException("Database '" + Name + "' does not exist.");
        }

        public void SetOwner(string login) => server.Execute("ALTER DATABASE %I OWNER TO %I", Name, login);

        /// <summary>
        /// A row for each user that maps a login, and dbo for the owner's login.
        /// </summary>
        public DataTable EnumLoginMappings()
        {
            var table = new DataTable();
            table.Columns.Add("UserName");
            table.Columns.Add("LoginName");
            Refresh();
            table.Rows.Add("dbo", Owner);
            foreach (object[] row in Query("SELECT name, login FROM sys.database_principals WHERE type = 'S' AND login IS NOT NULL"))
            {
                table.Rows.Add(row);
            }

            return table;
        }

        internal List<object[]> Query(string sql, params object[] args) => server.Query(Name, sql, args);

        private List<string> Names(string sql) => server.Names(Name, sql);
    }

    public class Login
    {
        private readonly Server server;

        public Login(Server server, string name)
        {
            this.server = server;
            Name = name;
        }

        public string Name { get; }
        public string DefaultDatabase { get; set; }
        public LoginType LoginType { get; set; }
        public bool PasswordPolicyEnforced { get; set; }

        public void Create(string password) => server.Execute("CREATE ROLE %I LOGIN PASSWORD %L", Name, password);

        public void Refresh()
        {
            if (server.Query(null, "SELECT 1 FROM pg_roles WHERE rolname = @p0 AND rolcanlogin", Name).Count == 0)
            {
                throw new InvalidOperationException("Login '" + Name + "' does not exist.");
            }
        }

        public void ChangePassword(string newPassword, bool unlock, bool mustChange) =>
            server.Execute("ALTER ROLE %I PASSWORD %L", Name, newPassword);

        public void Drop() => server.Execute("DROP ROLE %I", Name);
    }

    /// <summary>
    /// A user (type S) or role (type R) of one database, kept in its sys.database_principals.
    /// </summary>
    public abstract class DatabasePrincipal
    {
        private readonly string type;

        protected DatabasePrincipal(Database database, string name, string type)
        {
            Parent = database;
            Name = name;
            this.type = type;
        }

        public Database Parent { get; }
        public string Name { get; }

        public void Refresh()
        {
            if (Parent.Query("SELECT 1 FROM sys.database_principals WHERE name = @p0 AND type = @p1", Name, type).Count == 0)
            {
                throw new InvalidOperationException("'" + Name + "' does not exist in database '" + Parent.Name + "'.");
            }
        }

        public void Drop() => Parent.Query("DELETE FROM sys.database_principals WHERE name = @p0 AND type = @p1", Name, type);
    }

    public class DatabaseRole : DatabasePrincipal
    {
        public DatabaseRole(Database database, string name) : base(database, name, "R")
        {
        }

        public void Create() => Parent.Query("INSERT INTO sys.database_principals (name, type) VALUES (@p0, 'R')", Name);
    }

    public class User : DatabasePrincipal
    {
        public User(Database database, string name) : base(database, name, "S")
        {
        }

        public string Login { get; set; }
        public string DefaultSchema { get; set; }

        public void Create()
        {
            if (Parent.Query("INSERT INTO sys.database_principals SELECT @p0, 'S', rolname, @p2 FROM pg_roles WHERE rolname = @p1 AND rolcanlogin RETURNING name", Name, Login, DefaultSchema).Count == 0)
            {
                throw new InvalidOperationException("Login '" + Login + "' does not exist.");
            }
        }

        public void AddToRole(string role)
        {
            if (Parent.Query("INSERT INTO sys.database_role_members SELECT name, @p1 FROM sys.database_principals WHERE name = @p0 AND type = 'R' RETURNING role", role, Name).Count == 0)
            {
                throw new InvalidOperationException("Role '" + role + "' does not exist in database '" + Parent.Name + "'.");
            }
        }
    }
}
