/*
 * Checks that a Form1 built by Program.CreateForm shows the saved Settings on start: database
 * type, server fields, decrypted password, portal app keys, the domain tree, and the per-domain
 * database names stored as "domain#base". A second test deletes a domain and shows that the next
 * row moves up and its renamed base is saved back. This class is outside the "portal" collection
 * and needs no running portal.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Forms;
using BI_data.Properties;
using Xunit;

namespace BI_data.Tests
{
    public class StartTests
    {
        [Fact]
        public void FormShowsSavedSettingsAndDomains()
        {
            // TypeSUBD 2 must show as "Postgres SQL" in comboBox1.
            Settings.Default.TypeSUBD = 2;
            Settings.Default.Server = "localhost";
            Settings.Default.Port = "5433";
            Settings.Default.UserName = "bi";
            // The password is saved in the form Form1.Shifrovka produces, and the form must show
            // it as the plain "secret".
            Settings.Default.PSW = Form1.Shifrovka("secret", "<encryption-password>");
            Settings.Default.LoginPortal = "app.id";
            Settings.Default.KeyPortal = "app.secret";
            Settings.Default.BitrixDomainAddresses = new StringCollection { "one.invalid", "two.invalid" };
            // Only two.invalid gets a Databases entry, so one.invalid keeps the default name.
            Settings.Default.Databases = new StringCollection { "two.invalid#base2" };
            Settings.Default.Save();

            using (Form1 form = Program.CreateForm(new string[0]))
            {
                Assert.Equal("Postgres SQL", Ui.Get<ComboBox>(form, "comboBox1").SelectedItem);
                Assert.Equal("localhost", Ui.Get<TextBox>(form, "serverName").Text);
                Assert.Equal("5433", Ui.Get<TextBox>(form, "port").Text);
                Assert.Equal("bi", Ui.Get<TextBox>(form, "userName").Text);
                Assert.Equal("secret", Ui.Get<TextBox>(form, "psw").Text);
                Assert.Equal("app.id", Ui.Get<TextBox>(form, "textBox7").Text);
                Assert.Equal("app.secret", Ui.Get<TextBox>(form, "textBox6").Text);
                TreeNode root = Ui.Get<TreeView>(form, "treeView1").Nodes[0];
                Assert.Equal("Битрикс24", root.Text);
                Assert.Equal(new[] { "one.invalid", "two.invalid" }, new[] { root.Nodes[0].Text, root.Nodes[1].Text });
                object[,] rows = Ui.Rows(form);
                // A domain with no Databases entry gets "bitrix24steal".
                Assert.Equal("bitrix24steal", rows[0, 12]);
                Assert.Equal("base2", rows[1, 12]);
                // The row table has 51 rows however many domains are saved.
                Assert.Equal(51, rows.GetLength(0));
            }
        }

        [Fact]
        public void DeletingADomainMovesTheNextRowUpAndSavesItsBase()
        {
            Settings.Default.BitrixDomainAddresses = new StringCollection { "one.invalid", "two.invalid" };
            Settings.Default.Databases = new StringCollection { "two.invalid#base2" };
            Settings.Default.Save();
            using (Form1 form = Program.CreateForm(new string[0]))
            {
                TreeView tree = Ui.Get<TreeView>(form, "treeView1");
                tree.SelectedNode = tree.Nodes[0].Nodes[0];
                // Deletes the first domain; row 0 must now hold two.invalid with its base.
                Ui.Call(form, "linkLabel1_LinkClicked", null, null);
                Assert.Equal(new[] { "two.invalid" }, tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
                object[,] rows = Ui.Rows(form);
                Assert.Equal("two.invalid", rows[0, 0]);
                Assert.Equal("base2", rows[0, 12]);

                tree.SelectedNode = tree.Nodes[0].Nodes[0];
                // linkLabel5 is clicked twice, with the new name typed between the clicks; " Base
                // 3" must be stored as "base3", lower-cased with the spaces removed.
                Ui.Call(form, "linkLabel5_LinkClicked", null, null);
                Ui.Get<TextBox>(form, "textBox8").Text = " Base 3";
                Ui.Call(form, "linkLabel5_LinkClicked", null, null);
                Assert.Equal("base3", rows[0, 12]);
                Settings.Default.Reload();
                // The saved Databases entry is rewritten, not appended.
                Assert.Equal(new[] { "two.invalid#base3" }, Settings.Default.Databases.Cast<string>());
            }
        }
    }
}
