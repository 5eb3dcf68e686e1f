/*
 * Holds the state shared by the Form1 parts and starts the form from it. dtBTX has one row per
 * Bitrix24 domain, with column meanings listed below, and chrome_Bitrix24_objs and thBitrix24List
 * hold each domain's browser and threads. The constructor restores saved connection fields, then
 * fills a dtBTX row for each saved domain. For each domain it creates the hidden browser on the
 * form thread before starting a background thread that checks authorization. The other helpers
 * build log paths, append log lines under logLock, and build provider connection strings from the
 * form fields to test with CheckConnection, which returns "OK" or the provider's error text.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using CefSharp.WinForms;
using MySql.Data.MySqlClient;
using Npgsql;
using BI_data.Properties;

namespace BI_data
{
    public partial class Form1 : Form
    {
        // ограничение 50 аккаунтов Битрикс
        private int maxidx = 50;
        // Колонки dtBTX: 0 домен, 1 авторизация, 2 токен, 3 токен обновления, 4 стоп, 6 состояние,
        // 9 статус, 10 срок токена, 11 проверка, 12 база данных
        private int maxColumnDtBTX = 13;
        private string[] mass = new string[1000];
        private string[] massField;
        private string[] typeField;
        /// <summary>
        /// Collects the auth-check threads started in the constructor and the export threads
        /// started by startBitrix24_synhron; each thread is added after Start.
        /// </summary>
        private List<Thread> thBitrix24List = new List<Thread>();
        /// <summary>
        /// One hidden browser per domain; checkStatusAuthBitrix24 finds a browser by comparing its
        /// Tag with the domain string.
        /// </summary>
        private List<ChromiumWebBrowser> chrome_Bitrix24_objs = new List<ChromiumWebBrowser>();
        private SqlConnection connectSQL;
        private NpgsqlConnection connectPostgres;
        private MySqlConnection connectMySQL;
        /// <summary>
        /// Each export thread resets this to false before SynhronBitrixExport; if it is true
        /// afterwards, the thread reports that the database in column 12 could not be reached.
        /// </summary>
        private bool flag_EndExport = false;
        /// <summary>
        /// Set by the "export domain" command line; a failed database connection then makes the
        /// export thread exit the application.
        /// </summary>
        public bool Console_export = false;
        /// <summary>
        /// These four fields are filled from the five-argument command line; StartConsole reads the
        /// domain, list type and list id from them.
        /// </summary>
        public string c_DOMAIN = "";
        public string c_IBLOCK_TYPE_ID = "";
        public string c_IBLOCK_ID = "";
        public string c_ID_UPDATE = "";
        /// <summary>
        /// Static, so every thread and form instance shares it; WriteLog holds it so that two
        /// threads never append to a log file at the same time.
        /// </summary>
        static readonly object logLock = new object();

        public Form1()
        {
            InitializeComponent();
            // Строка на домен и одна лишняя: цикл удаления в linkLabel1_LinkClicked читает i + 1
            dtBTX = new object[maxidx + 1, maxColumnDtBTX];

            // Сохраненные параметры подключения
            comboBox1.SelectedIndex = Settings.Default.TypeSUBD;
            // A saved user name checks radioButton2; connectionStringMSSQL uses integrated
            // security only while radioButton1 is checked.
            if (Settings.Default.UserName != "") radioButton2.Checked = true;
            serverName.Text = Settings.Default.Server;
            port.Text = Settings.Default.Port;
            userName.Text = Settings.Default.UserName;
            // The saved password is passed through DeShifrovka before it is shown; the connection
            // checks read psw.Text as is.
            psw.Text = DeShifrovka(Settings.Default.PSW, "<encryption-password>", "<salt>", "SHA1", 2, "IV_PLACEHOLDER16", 256);
            // LoginPortal and KeyPortal are sent as client_id and client_secret when tokenBitrix24
            // requests tokens.
            textBox7.Text = Settings.Default.LoginPortal;
            textBox6.Text = Settings.Default.KeyPortal;

            // Сохраненные домены Битрикс24: строка dtBTX и проверка авторизации, как в treeView1_AfterLabelEdit
            for (int idx = 0; idx < Settings.Default.BitrixDomainAddresses.Count && idx < maxidx; idx++)
            {
                // The row index equals the index in the settings list, and the loop stops at
                // maxidx, so saved domains beyond 50 get no row.
                string domain = Settings.Default.BitrixDomainAddresses[idx];
                treeView1.Nodes[0].Nodes.Add(domain);
                dtBTX[idx, 0] = domain;
                // Not authorized yet; the stop flag is the string "false" because stopBitrix24
                // compares the text with "true". chrome_Bitrix24_FrameLoadEnd clears column 11
                // when the first page load ends.
                dtBTX[idx, 1] = false;
                dtBTX[idx, 4] = "false";
                dtBTX[idx, 9] = "";
                dtBTX[idx, 11] = "start_check";
                string selectedBase = "bitrix24steal";
                // Databases records have the form "domain#base"; the last record for this domain
                // wins, and the literal default is kept when none matches.
                for (int t = 0; t < Settings.Default.Databases.Count; t++)
                {
                    string[] rec = Settings.Default.Databases[t].Split('#');
                    if (rec[0] == domain) selectedBase = rec[1];
                }
                dtBTX[idx, 12] = selectedBase;
                // The browser is created here on the form thread before the check starts, so
                // checkStatusAuthBitrix24 finds it and does not need Invoke.
                browserBitrix24(domain);
                // One background thread per domain, so slow portals do not hold up the form or
                // each other, and the threads do not keep the process alive on exit.
                Thread thBitrix24 = new Thread(checkStatusAuthBitrix24);
                thBitrix24.IsBackground = true;
                thBitrix24.Start(domain);
                thBitrix24List.Add(thBitrix24);
            }
            treeView1.Nodes[0].ExpandAll();
        }

        /// <summary>
        /// Mono не показывает страницу, ставшую текущей после отсоединения текущей страницы
        /// </summary>
        private void tabControl1_ControlRemoved(object sender, ControlEventArgs e)
        {
            // The index is read before the removal finishes; BeginInvoke runs the switch to page 0
            // and back only after the removal has completed, which makes the page display again.
            int idx = tabControl1.SelectedIndex;
            BeginInvoke(new Action(() =>
            {
                tabControl1.SelectedIndex = 0;
                tabControl1.SelectedIndex = idx;
            }));
        }

        /// <summary>
        /// Путь журнала рядом с программой; CurPath как его строят linkLabel3 и linkLabel4
        /// </summary>
        string pathLog(string CurPath)
        {
            // CurPath starts with a backslash, for example "\\Full_log.txt". It is converted to
            // the platform separator, so on Linux the log file sits directly under StartupPath.
            return Application.StartupPath + CurPath.Replace('\\', Path.DirectorySeparatorChar);
        }

        void openLog(string CurPath)
        {
            try
            {
                // Opens the file with the program the system associates with it; any failure, such
                // as a log that has not been written yet, shows the full path instead.
                System.Diagnostics.Process.Start(pathLog(CurPath));
            }
            catch (Exception)
            {
                MessageBox.Show("Не удалось открыть файл " + pathLog(CurPath));
            }
        }

        /// <summary>
        /// Пишет строку с отметкой времени в Full_log.txt, а ошибку еще и в Error_log.txt
        /// </summary>
        void WriteLog(string text, bool error)
        {
            // The time stamp uses the current culture's date format.
            string line = DateTime.Now.ToString() + " -> " + text + Environment.NewLine;
            lock (logLock)
            {
                File.AppendAllText(pathLog("\\Full_log.txt"), line);
                if (error) File.AppendAllText(pathLog("\\Error_log.txt"), line);
            }
        }

        /// <summary>
        /// Открывает и закрывает соединение: "OK" или текст ошибки провайдера
        /// </summary>
        string CheckConnection(DbConnection connection)
        {
            // The connection is disposed in every outcome, so the object passed in cannot be
            // reused; a failure on Open returns the provider's message instead of "OK".
            try
            {
                connection.Open();
                connection.Close();
                return "OK";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                connection.Dispose();
            }
        }

        /// <summary>
        /// Only radioButton1 selects Windows authentication; otherwise the user name and password
        /// fields are put into the string, trimmed.
        /// </summary>
        string connectionStringMSSQL()
        {
            if (radioButton1.Checked)
                return "Data Source=" + serverName.Text.Trim() + ";Integrated Security=True";
            return "Integrated Security=False;Data Source=" + serverName.Text.Trim() + "; User ID=" + userName.Text.Trim() + ";Password=" + psw.Text.Trim();
        }

        string CheckMSSQL_local()
        {
            return CheckConnection(new SqlConnection(connectionStringMSSQL()));
        }

        string CheckMSSQL()
        {
            return CheckConnection(new SqlConnection(connectionStringMSSQL()));
        }

        string CheckPostgres()
        {
            // Only the PostgreSQL check uses the port field; the MSSQL and MySQL strings carry
            // only the server name.
            return CheckConnection(new NpgsqlConnection("Server=" + serverName.Text.Trim() + ";Port=" + port.Text.Trim() + ";User ID=" + userName.Text.Trim() + ";Password=" + psw.Text.Trim()));
        }

        string CheckMySQL()
        {
            // charset=utf8 makes MySQL exchange text as UTF-8.
            return CheckConnection(new MySqlConnection("Data Source=" + serverName.Text.Trim() + ";User Id=" + userName.Text.Trim() + ";Password=" + psw.Text.Trim() + ";charset=utf8"));
        }
    }
}
