using System;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;
using BI_data.Properties;

namespace BI_data
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Фоновый браузер домена: создается в потоке формы, скрыт на форме, хранится в
        /// chrome_Bitrix24_objs. Каждая завершенная загрузка определяет статус авторизации.
        /// </summary>
        ChromiumWebBrowser browserBitrix24(string domain)
        {
            ChromiumWebBrowser cur = new ChromiumWebBrowser("https://" + domain);
            cur.Tag = domain;
            cur.Visible = false;
            cur.FrameLoadEnd += chrome_Bitrix24_FrameLoadEnd;
            Controls.Add(cur);
            chrome_Bitrix24_objs.Add(cur);
            return cur;
        }

        /// <summary>
        /// Проверка авторизации пользователя в Битрикс24: загрузка https://домен в его браузере,
        /// статус и токен ставит chrome_Bitrix24_FrameLoadEnd
        /// </summary>
        void checkStatusAuthBitrix24(object domain)
        {
            string selec = domain.ToString();
            ChromiumWebBrowser cur = chrome_Bitrix24_objs.Find(b => (string)b.Tag == selec);
            // Новый домен из дерева: форма в это время свободна
            if (cur == null) cur = (ChromiumWebBrowser)Invoke(new Func<ChromiumWebBrowser>(() => browserBitrix24(selec)));
            cur.Load("https://" + selec);
        }

        int indexBitrix24(string domain)
        {
            int idx = -1;
            for (int i = 0; i < dtBTX.Length / maxColumnDtBTX; i++)
            {
                if (dtBTX[i, 0] == null) break;
                if (dtBTX[i, 0].ToString() == domain) idx = i;
            }
            return idx;
        }

        /// <summary>
        /// Кодировка ответа портала; JSON без charset читается как UTF-8
        /// </summary>
        Encoding encodingBitrix24(HttpWebResponse response)
        {
            return Encoding.GetEncoding(string.IsNullOrEmpty(response.CharacterSet) ? "utf-8" : response.CharacterSet);
        }

        private void chrome_Bitrix24_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            ChromiumWebBrowser cur = (ChromiumWebBrowser)sender;
            string domain = (string)cur.Tag;
            int idx = indexBitrix24(domain);
            if (idx == -1) return;
            string adress_CWB = e.Url.ToLower();

            if (adress_CWB.Contains("?code=") || adress_CWB.Contains("&code="))
            {
                // Код локального приложения меняем на токен
                string code = e.Url.Substring(e.Url.IndexOf("code=") + 5).Split('&')[0];
                tokenBitrix24(idx, domain, "grant_type=authorization_code&code=" + code);
            }
            else if (e.HttpStatusCode == 0 || adress_CWB.Contains("/oauth/authorize/"))
            {
                dtBTX[idx, 1] = e.HttpStatusCode != 0;
                dtBTX[idx, 9] = e.HttpStatusCode == 0 ? "Нет связи с порталом" : "Ошибка получения токена: приложение не принято порталом";
            }
            else
            {
                // Не авторизован: браузер остался на странице входа с redirect_uri на портал
                bool status = !adress_CWB.Contains("%2f%3fauth_service_id");
                dtBTX[idx, 1] = status;
                dtBTX[idx, 9] = status ? "Пользователь авторизован" : "Авторизация не пройдена";
                if (status) cur.Load("https://" + domain + "/oauth/authorize/?client_id=" + Uri.EscapeDataString(Settings.Default.LoginPortal));
            }
            dtBTX[idx, 11] = null;
            refreshBitrix24(domain);
        }

        /// <summary>
        /// Обновляет панель домена, если он выбран в дереве (из любого потока, без ожидания)
        /// </summary>
        void refreshBitrix24(string domain)
        {
            invokeBitrix24(() =>
            {
                if (treeView1.SelectedNode != null && treeView1.SelectedNode.Text == domain) checkAuthBitrix24_tree();
            });
        }

        void invokeBitrix24(Action action)
        {
            if (IsHandleCreated) BeginInvoke(action);
        }

        /// <summary>
        /// Запрос токена: колонки 3 (токен обновления), 10 (срок) и последней 2 (токен)
        /// </summary>
        void tokenBitrix24(int idx, string domain, string grant)
        {
            string url = "https://" + domain + "/oauth/token/?" + grant + "&client_id=" + Uri.EscapeDataString(Settings.Default.LoginPortal) + "&client_secret=" + Uri.EscapeDataString(Settings.Default.KeyPortal);
            HttpWebResponse response = null;
            try
            {
                response = (HttpWebResponse)WebRequest.Create(url).GetResponse();
            }
            catch (WebException we)
            {
                response = (HttpWebResponse)we.Response;
            }
            if (response == null)
            {
                dtBTX[idx, 9] = "Ошибка получения токена: нет связи с порталом";
                return;
            }
            string answer = new StreamReader(response.GetResponseStream(), Encoding.UTF8).ReadToEnd();
            response.Close();
            dynamic json = JsonConvert.DeserializeObject(answer);
            if (json.access_token == null)
            {
                dtBTX[idx, 9] = "Ошибка получения токена: " + json.error_description;
                return;
            }
            dtBTX[idx, 3] = (string)json.refresh_token;
            dtBTX[idx, 10] = DateTime.Now.AddSeconds((int)json.expires_in);
            dtBTX[idx, 2] = (string)json.access_token;
        }

        /// <summary>
        /// Обновляет просроченный токен домена по токену обновления до продолжения вызывающего
        /// </summary>
        void SleepToken(string domain, bool refresh)
        {
            int idx = indexBitrix24(domain);
            if (refresh) tokenBitrix24(idx, domain, "grant_type=refresh_token&refresh_token=" + dtBTX[idx, 3]);
        }

        /// <summary>
        /// Синхронизация с Битрикс24 домена (пусто - выбранного в дереве): export false - списки
        /// типа из comboBox3 в comboBox4
        /// </summary>
        internal void startBitrix24_synhron(string domain, bool export, bool console)
        {
            if (domain == "") domain = treeView1.SelectedNode.Text;
            if (!export)
            {
                SynhronBitrixSelected(domain);
                return;
            }
            // export true - выгрузка в базу данных (колонка 12) сохраненного типа СУБД в фоновом потоке
            int idx = indexBitrix24(domain);
            dtBTX[idx, 6] = "Синхронизация";
            dtBTX[idx, 4] = "false";
            button17.Enabled = false;
            int typeSUBD = Settings.Default.TypeSUBD;
            string type = typeSUBD == 2 ? "PostgreSQL" : typeSUBD == 3 ? "MySQL" : "MSSQL";
            Thread thExport = new Thread(() =>
            {
                flag_EndExport = false;
                SynhronBitrixExport(new string[] { domain, type });
                if (flag_EndExport)
                {
                    dtBTX[idx, 6] = null;
                    progressBitrix24(idx, domain, "Нет подключения к базе данных " + dtBTX[idx, 12]);
                    invokeBitrix24(TableDataReceived);
                    if (Console_export) invokeBitrix24(Application.Exit);
                }
            });
            thExport.IsBackground = true;
            thExport.Start();
            thBitrix24List.Add(thExport);
        }
        /// <summary>
        /// Загрузка файла в список из командной строки: список c_IBLOCK_TYPE_ID, поля c_IBLOCK_ID
        /// домена c_DOMAIN, затем строки файла
        /// </summary>
        void StartConsole(string file)
        {
            SynhronBitrixSelected_Console(c_DOMAIN, c_IBLOCK_TYPE_ID);
            SynhronBitrixSelectedElem_Console(c_DOMAIN, c_IBLOCK_TYPE_ID, c_IBLOCK_ID);
            DataTable dt = LoadImportFile_Console(file);
            if (dt == null) return;
            LoadImport_Console(dt);
        }
    }
}
