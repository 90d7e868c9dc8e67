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
        /// <summary>The repository tables and their columns.</summary>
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
                    using (var reader = new SqlCommand("SELECT GroupName FROM RepositoryGroups", connection).ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            groups.Add(reader[0] as string ?? "");
                        }
                    }

                    using (var reader = new SqlCommand("SELECT ServerName, ServerAddress, GroupName, UserName, UserPassword FROM RepositoryServers", connection).ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            servers.Add(new DLRepositoryServer
                            {
                                Name = reader[0] as string ?? "",
                                Address = reader[1] as string ?? "",
                                Group = reader[2] as string ?? "",
                                User = reader[3] as string ?? "",
                                Password = reader[4] as string ?? "",
                            });
                        }
                    }
                }
            }

            Groups = groups;
            Servers = servers;
            MyLogger?.Write($"{groups.Count} groups, {servers.Count} servers", "Repository");
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public DLRepositoryServer FindServer(string name)
        {
            return Servers.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Adds a group, or renames existingName (and moves its servers) when given.</summary>
        public void SaveGroup(string existingName, string name)
        {
            name = (name ?? "").Trim();
            if (name == "")
            {
                throw new ArgumentException("A group needs a name.");
            }

            var groups = Groups.Where(g => !g.Equals(existingName ?? "", StringComparison.OrdinalIgnoreCase)).ToList();
            if (groups.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"The group {name} already exists.");
            }

            groups.Add(name);
            var servers = Servers.Select(s => s.Group.Equals(existingName ?? "", StringComparison.OrdinalIgnoreCase)
                ? new DLRepositoryServer { Name = s.Name, Address = s.Address, Group = name, User = s.User, Password = s.Password }
                : s).ToList();
            Save(groups, servers);
        }

        /// <summary>Adds a server, or replaces existingName with it when given.</summary>
        public void SaveServer(string existingName, DLRepositoryServer server)
        {
            if (server.Name.Trim() == "" || server.Address.Trim() == "")
            {
                throw new ArgumentException("A server needs a name and an address.");
            }

            var servers = Servers.Where(s => !s.Name.Equals(existingName ?? "", StringComparison.OrdinalIgnoreCase)).ToList();
            if (servers.Any(s => s.Name.Equals(server.Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException($"The server {server.Name} already exists.");
            }

            servers.Add(server);
            var groups = Groups.ToList();
            if (server.Group != "" && !groups.Contains(server.Group, StringComparer.OrdinalIgnoreCase))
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
                foreach (var group in groups)
                {
                    Execute(connection, "INSERT INTO RepositoryGroups (GroupName) VALUES (@p0)", group);
                }

                foreach (var s in servers)
                {
                    Execute(connection, "INSERT INTO RepositoryServers (ServerName, ServerAddress, GroupName, UserName, UserPassword) VALUES (@p0, @p1, @p2, @p3, @p4)", s.Name, s.Address, s.Group, s.User, s.Password);
                }
            }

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
