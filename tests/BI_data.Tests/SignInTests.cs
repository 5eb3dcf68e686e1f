/*
 * Checks sign-in for the localhost domain on Form1. With browser cookies cleared, the domain
 * starts signed out; SignIn through button7's window yields a token and enables the buttons;
 * linkLabel1 removes the domain from the saved settings. Further tests show that SleepToken renews
 * an expired token and that a refused client secret leaves the token empty.
 */
using System;
using System.Windows.Forms;
using BI_data.Properties;
using CefSharp.WinForms;
using Xunit;

namespace BI_data.Tests
{
    [Collection("portal")]
    public class SignInTests
    {
        [Fact]
        public void SignedOutThenSignedInAfterTheWindowCloses()
        {
            // Cookies are cleared so the portal can't sign the browser in on its own.
            ChromiumWebBrowser.ClearCookies();
            using (Form1 form = Ui.Portal())
            {
                object[,] rows = Ui.Rows(form);
                Assert.Equal(false, rows[0, 1]);
                Ui.WaitFor(() => Ui.Get<Label>(form, "label15").Text == "Авторизация не пройдена");
                Assert.Null(rows[0, 2]);
                // Reload reads back the saved settings, proving the domain was persisted and not
                // only held in memory.
                Settings.Default.Reload();
                Assert.True(Settings.Default.BitrixDomainAddresses.Contains("localhost"));

                Ui.SignIn(form);
                Ui.WaitFor(() => Ui.Get<Label>(form, "label15").Text == "Пользователь авторизован");
                Assert.Equal(true, rows[0, 1]);
                Assert.True(Ui.Get<Button>(form, "button9").Enabled);
                Assert.True(Ui.Get<Button>(form, "button16").Enabled);
                // After sign-in, column 10 holds a time later than now.
                Assert.True((DateTime)rows[0, 10] > DateTime.Now);

                // With the domain's node still selected, linkLabel1_LinkClicked takes it out of
                // the saved domains.
                Ui.Call(form, "linkLabel1_LinkClicked", null, null);
                Settings.Default.Reload();
                Assert.False(Settings.Default.BitrixDomainAddresses.Contains("localhost"));
            }
        }

        [Fact]
        public void SleepTokenRenewsAnExpiredToken()
        {
            using (Form1 form = Ui.Portal())
            {
                Ui.SignIn(form);
                object[,] rows = Ui.Rows(form);
                string token = (string)rows[0, 2], refresh = (string)rows[0, 3];
                // Moving column 10 a minute into the past makes the token look expired; SleepToken
                // must then replace both the token and the refresh value and set a future time.
                rows[0, 10] = DateTime.Now.AddMinutes(-1);
                Ui.Call(form, "SleepToken", "localhost", true);
                Assert.NotEqual(token, rows[0, 2]);
                Assert.NotEqual(refresh, rows[0, 3]);
                Assert.True((DateTime)rows[0, 10] > DateTime.Now);
            }
        }

        [Fact]
        public void RefusedClientSecretGivesNoToken()
        {
            using (Form1 form = Ui.Portal("wrong secret"))
            {
                // Signs in only if column 1 isn't already true; Dialogs closes the sign-in window.
                if (!(bool)Ui.Rows(form)[0, 1]) Ui.Dialogs(() => Ui.Call(form, "button7_Click", null, null));
                Ui.WaitFor(() => ((string)Ui.Rows(form)[0, 9]).StartsWith("Ошибка получения токена"));
                // The error text must name client_secret.
                Assert.Contains("client_secret", (string)Ui.Rows(form)[0, 9]);
                Assert.Null(Ui.Rows(form)[0, 2]);

                // The list page doesn't wait for a token that won't come
                Ui.Call(form, "button9_Click", null, null);
                // Exactly one dialog is expected, starting with "Токен доступа не получен:"
                // followed by the stored error.
                Assert.StartsWith("Токен доступа не получен: Ошибка получения токена", Assert.Single(Ui.Dialogs(() => Ui.Get<ComboBox>(form, "comboBox3").SelectedIndex = 1)));
            }
        }
    }
}
