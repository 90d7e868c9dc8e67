// Stand-in for the maker's repository UI library: DLRepositoryCollection, the shared repository of server
// groups and servers (name, address, group, login), kept in the tables RepositoryGroups and RepositoryServers
// of the database that ConnectionSettings names and read and written with SqlCommand parameters; saving
// rewrites both tables (DELETE FROM + INSERT). Not the maker's code.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using GalteZa.Common;

namespace UCRepository.GalteZaRepository.Repository
{
    public class DLRepositoryServer
    {
        public string Name { get; set; } = "";

        public string Address { get; set; } = "";

        public string Group { get; set; } = "";

        public string User { get; set; } = "";

        public string Password { get; set; } = "";
    }

    public class DLRepositoryCollection
    {
        public static readonly Dictionary<string, string> Tables = new Dictionary<string, string>
        {
            ["RepositoryGroups"] = "(GroupName NVARCHAR(200))",
            ["RepositoryServers"] = "(ServerName NVARCHAR(200), ServerAddress NVARCHAR(400), GroupName NVARCHAR(200), UserName NVARCHAR(200), UserPassword NVARCHAR(200))",
        };

        /// <summary>Where the repository is kept: the stand-in keeps it only in SQL Server tables.</summary>
        public enum Repository_Source_Type_Enum { SQL }

        /// <summary>Raised after the repository was read or saved.</summary>
        public event EventHandler Changed;

        public SQLLibConnectionSettings ConnectionSettings { get; set; }

        public DLLogger MyLogger { get; set; }

        public Repository_Source_Type_Enum Source_Type { get; set; }

        public DLProjectWrapper WR { get; set; }

        public string XMLFileLocation { get; set; } = "";

        public List<string> Groups { get; private set; } = new List<string>();

        public List<DLRepositoryServer> Servers { get; private set; } = new List<DLRepositoryServer>();

        /// <summary>Reads the repository again; with no ConnectionSettings it is empty.</summary>
        public void Load()
        {
            var groups = new List<string>();
            var servers = new List<DLRepositoryServer>();
            if (ConnectionSettings != null)
            {
                using (var connection = Open())
                {
                    groups = Read(connection, "SELECT GroupName FROM RepositoryGroups").Select(r => r[0]).ToList();
                    servers = Read(connection, "SELECT ServerName, ServerAddress, GroupName, UserName, UserPassword FROM RepositoryServers")
                        .Select(r => new DLRepositoryServer { Name = r[0], Address = r[1], Group = r[2], User = r[3], Password = r[4] }).ToList();
                }
            }

            MyLogger?.Write($"{groups.Count} groups, {servers.Count} servers", "Repository");
            Publish(groups, servers);
        }

        public DLRepositoryServer FindServer(string name)
        {
            return Servers.FirstOrDefault(s => Same(s.Name, name));
        }

        /// <summary>Adds a group, or renames existingName (and moves its servers) when given.</summary>
        public void SaveGroup(string existingName, string name)
        {
            name = (name ?? "").Trim();
            var groups = Groups.Where(g => !Same(g, existingName)).ToList();
            if (name == "" || groups.Any(g => Same(g, name)))
            {
                throw new ArgumentException(name == "" ? "A group needs a name." : $"The group {name} already exists.");
            }

            groups.Add(name);
            var servers = Servers.Select(s => !Same(s.Group, existingName) ? s
                : new DLRepositoryServer { Name = s.Name, Address = s.Address, Group = name, User = s.User, Password = s.Password }).ToList();
            Save(groups, servers);
        }

        /// <summary>Adds a server, or replaces existingName with it when given; a new group is added too.</summary>
        public void SaveServer(string existingName, DLRepositoryServer server)
        {
            var servers = Servers.Where(s => !Same(s.Name, existingName)).ToList();
            if (server.Name == "" || server.Address == "" || servers.Any(s => Same(s.Name, server.Name)))
            {
                throw new ArgumentException(server.Name == "" || server.Address == "" ? "A server needs a name and an address." : $"The server {server.Name} already exists.");
            }

            servers.Add(server);
            var groups = Groups.ToList();
            if (server.Group != "" && !groups.Any(g => Same(g, server.Group)))
            {
                groups.Add(server.Group);
            }

            Save(groups, servers);
        }

        public SQLLibConnectionSettings serverLoadSQLLibConnectionSettings(string selectedServerName)
        {
            var server = FindServer(selectedServerName);
            return server == null ? null : new SQLLibConnectionSettings { Server_Address = server.Address, User_Name = server.User, User_Password = server.Password };
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        }

        private void Save(List<string> groups, List<DLRepositoryServer> servers)
        {
            if (ConnectionSettings == null)
            {
                throw new InvalidOperationException("There is no repository yet: create one under Config.");
            }

            using (var connection = Open())
            {
                Execute(connection, "DELETE FROM RepositoryGroups");
                Execute(connection, "DELETE FROM RepositoryServers");
                groups.ForEach(g => Execute(connection, "INSERT INTO RepositoryGroups (GroupName) VALUES (@p0)", g));
                servers.ForEach(s => Execute(connection, "INSERT INTO RepositoryServers (ServerName, ServerAddress, GroupName, UserName, UserPassword) VALUES (@p0, @p1, @p2, @p3, @p4)",
                    s.Name, s.Address, s.Group, s.User, s.Password));
            }

            Publish(groups, servers);
        }

        private void Publish(List<string> groups, List<DLRepositoryServer> servers)
        {
            Groups = groups;
            Servers = servers;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        private SqlConnection Open()
        {
            var connection = new SqlConnection(ConnectionSettings.ToConnectionString());
            connection.Open();
            return connection;
        }

        private static List<string[]> Read(SqlConnection connection, string sql)
        {
            var rows = new List<string[]>();
            using (var reader = new SqlCommand(sql, connection).ExecuteReader())
            {
                while (reader.Read())
                {
                    rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader[i] as string ?? "").ToArray());
                }
            }

            return rows;
        }

        private static void Execute(SqlConnection connection, string sql, params string[] values)
        {
            using (var command = new SqlCommand(sql, connection))
            {
                for (var i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }

                command.ExecuteNonQuery();
            }
        }
    }
}
