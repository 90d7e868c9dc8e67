// Drives frmRepositoryHost through its own handlers (the UCRepository buttons raise the events the form
// wired): deploys a repository on the SQL Server stand-in, adds a group and a server, reads them back.
using System;
using System.Linq;
using System.Windows.Forms;
using GalteZa;
using GalteZa.UI.Repo;
using UCRepository.GalteZaRepository.Repository;
using Xunit;

/// <summary>
/// Each step clicks a button on an open form, takes the one dialog of the expected type from
/// Application.OpenForms, fills its controls by name and clicks its button. The result is checked
/// twice: in the host's tree, and in a new DLRepositoryCollection loaded from the same connection
/// settings.
/// </summary>
public class RepositoryTests
{
    [Fact]
    public void RepositoryHostDeploysRepositoryAndKeepsAddedGroupAndServer()
    {
        var address = "127.0.0.1," + (Environment.GetEnvironmentVariable("SBCP_SQL_PORT") ?? "1433");
        // Eight hex digits of a new GUID make the group and server names unique, so rows left in
        // the same database by earlier runs are never matched.
        var id = Guid.NewGuid().ToString("N").Substring(0, 8);
        using (var host = new frmRepositoryHost { SimpleUi = true })
        {
            host.Show();
            Click(host, "btnConfig");
            var config = Open<frmRepositoryConfigHost>();
            Fill(config, ("txtServer", address), ("txtDatabase", "sbcp"), ("txtUser", "sa"), ("txtPassword", "sa"));
            Click(config, "btnCreate");
            // On failure the assertion shows the config dialog's status text, which carries the
            // reason the repository was not created.
            Assert.True(host.ucRepository1.RepositoryItems.ConnectionSettings != null, Find(config, "lblStatus").Text);
            config.Close();

            Click(host, "btnNewGroup");
            var group = Open<frmRepositoryAddGroupHost>();
            Fill(group, ("txtGroup", "Group " + id));
            Save(group);

            Click(host, "btnAddServer");
            var server = Open<frmRepositoryAddServerHost>();
            Fill(server, ("txtName", "Server " + id), ("txtAddress", address), ("cmbGroup", "Group " + id), ("txtUser", "sa"), ("txtPassword", "sa"));
            Save(server);

            // The group node is found by its Tag, not its Text.
            var groupNode = ((TreeView)Find(host, "tree")).Nodes.Cast<TreeNode>().Single(n => "Group " + id == n.Tag as string);
            Assert.Equal(new[] { "Server " + id }, groupNode.Nodes.Cast<TreeNode>().Select(n => n.Text));

            var reread = new DLRepositoryCollection { ConnectionSettings = host.ucRepository1.RepositoryItems.ConnectionSettings };
            reread.Load();
            Assert.Contains("Group " + id, reread.Groups);
            // The saved address, user and password must come back exactly as typed in the server
            // dialog.
            var login = reread.serverLoadSQLLibConnectionSettings("Server " + id);
            Assert.Equal((address, "sa", "sa"), (login.Server_Address, login.User_Name, login.User_Password));
            Assert.Equal("Group " + id, reread.FindServer("Server " + id).Group);
        }
    }

    /// <summary>
    /// Fails the test unless exactly one form of that type is open, for example when the click did
    /// not open it or an earlier dialog is still open.
    /// </summary>
    private static T Open<T>() where T : Form
    {
        return Application.OpenForms.OfType<T>().Single();
    }

    /// <summary>
    /// Searches nested child controls as well, and requires exactly one control with that name.
    /// </summary>
    private static Control Find(Control parent, string name)
    {
        return parent.Controls.Find(name, true).Single();
    }

    /// <summary>
    /// Sets Text on each named control, including the group combo box.
    /// </summary>
    private static void Fill(Control parent, params (string Name, string Text)[] fields)
    {
        foreach (var field in fields)
        {
            Find(parent, field.Name).Text = field.Text;
        }
    }

    /// <summary>
    /// A dialog that saved successfully is expected to be disposed. The status label is taken
    /// before the click, so its text can still explain why a dialog that stayed open did not save.
    /// </summary>
    private static void Save(Form form)
    {
        var status = Find(form, "lblStatus");
        Click(form, "btnSave");
        Assert.True(form.IsDisposed, status.Text);
    }

    /// <summary>
    /// PerformClick raises the button's Click event, as a user's click would.
    /// </summary>
    private static void Click(Control parent, string name)
    {
        ((Button)Find(parent, name)).PerformClick();
    }
}
