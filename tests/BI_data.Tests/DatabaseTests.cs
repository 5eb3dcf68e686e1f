using System.Windows.Forms;
using Xunit;

namespace BI_data.Tests
{
    /// <summary>The servers and the user bi come from .ci/setup.</summary>
    public class DatabaseTests
    {
        /// <summary>
        /// Fills the connection fields and presses the check button. Exactly one dialog must
        /// appear, and its text is returned.
        /// </summary>
        static string Check(Form1 form, string kind, string server, string user, string password)
        {
            Ui.Get<ComboBox>(form, "comboBox1").SelectedItem = kind;
            Ui.Get<TextBox>(form, "serverName").Text = server;
            Ui.Get<TextBox>(form, "userName").Text = user;
            Ui.Get<TextBox>(form, "psw").Text = password;
            return Assert.Single(Ui.Dialogs(() => Ui.Call(form, "button1_Click", null, null)));
        }

        [Fact]
        public void PostgresAndMySqlConnect()
        {
            using (Form1 form = Ui.Fresh())
            {
                Assert.Equal("Подключение установлено", Check(form, "Postgres SQL", "localhost", "bi", "bi_pass"));
                // Choosing Postgres fills in its default port, though no port was typed.
                Assert.Equal("5432", Ui.Get<TextBox>(form, "port").Text);
                Assert.Equal("Подключение установлено", Check(form, "MySQL", "localhost", "bi", "bi_pass"));
            }
        }

        [Fact]
        public void WrongPasswordShowsServerMessage()
        {
            using (Form1 form = Ui.Fresh())
            {
                Assert.Contains("password authentication failed", Check(form, "Postgres SQL", "localhost", "bi", "wrong"));
                Assert.Contains("Access denied", Check(form, "MySQL", "localhost", "bi", "wrong"));
            }
        }

        [Fact]
        public void SqlServerWithoutServerGivesErrorText()
        {
            using (Form1 form = Ui.Fresh())
            {
                // With no user or password the wording of the error isn't fixed, so only the
                // presence of some error text is checked.
                string message = Check(form, "Microsoft SQL Server", "localhost", "", "");
                Assert.NotEqual("Подключение установлено", message);
                Assert.NotEqual("", message);
            }
        }

        [Fact]
        public void NothingSelectedIsRefused()
        {
            using (Form1 form = Ui.Fresh())
            {
                // A fresh form has no server kind chosen, so the check refuses before trying to
                // connect.
                Assert.Equal(new[] { "Некорректно заполнены параметры подключения" }, Ui.Dialogs(() => Ui.Call(form, "button1_Click", null, null)));
            }
        }

        [Fact]
        public void SavedSettingsComeBack()
        {
            using (Form1 form = Ui.Fresh())
            {
                Ui.Get<ComboBox>(form, "comboBox1").SelectedItem = "Postgres SQL";
                Ui.Get<TextBox>(form, "serverName").Text = "localhost";
                Ui.Get<TextBox>(form, "userName").Text = "bi";
                Ui.Get<TextBox>(form, "psw").Text = "bi_pass";
                Ui.Call(form, "button2_Click", null, null);
            }
            // A plain new Form1 reads the settings button2 saved above; the password and port must
            // come back as well as the server.
            using (Form1 form = new Form1())
            {
                Assert.Equal("localhost", Ui.Get<TextBox>(form, "serverName").Text);
                Assert.Equal("bi_pass", Ui.Get<TextBox>(form, "psw").Text);
                Assert.Equal("5432", Ui.Get<TextBox>(form, "port").Text);
            }
        }
    }
}
