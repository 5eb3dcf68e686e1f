using System;
using System.Windows.Forms;
using CefSharp.WinForms;

namespace BI_data
{
    public partial class Form1 : Form
    {
        ChromiumWebBrowser browserBitrix24(string domain) { return null; }
        void checkStatusAuthBitrix24(object domain) { }
        void SleepToken(string domain, bool refresh) { }
        void startBitrix24_synhron(string domain, bool export, bool b) { }
        void StartConsole(string file) { }
        void SynhronBitrixExportMSSQL(string domain, System.Data.SqlClient.SqlCommand command) { }
        void SynhronBitrixExportMySQL(string domain, MySql.Data.MySqlClient.MySqlCommand command) { }
        void SynhronBitrixExportPostgres(string domain, Npgsql.NpgsqlCommand command) { }
    }
}
