/*
 * One partial part of the main window that holds the settings and data screens. The user picks a
 * database type, tests the connection, and saves it with an encrypted password. It keeps a list of
 * Bitrix24 domains in treeView1, each tied by position to a row of dtBTX and to an entry in the
 * saved BitrixDomainAddresses setting. It opens modal browser windows for signing in to outside
 * services. It loads the first table of an Excel file into a grid, reshaped to the field list in
 * listBox3. Handlers that add, remove or select a domain must keep dtBTX rows, saved addresses and
 * tree nodes in the same order.
 */
using System;
using CefSharp.WinForms;
using CefSharp;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using Newtonsoft.Json;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;

namespace BI_data
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Авторизация в Я.Метрика
        /// </summary>
        private void button_Auth_YandexMetrika_Click(object sender, EventArgs e)
        {
            // The sign-in page opens in a separate modal window with its own embedded browser,
            // sized 1200 by 800. ShowDialog blocks here until the user closes that window.
            Form form_YandexMetrika = new Form();
            form_YandexMetrika.Owner = this;
            ChromiumWebBrowser chrome_Auth = new ChromiumWebBrowser("https://passport.yandex.ru");
            form_YandexMetrika.Controls.Add(chrome_Auth);

            chrome_Auth.Dock = DockStyle.Fill;
            form_YandexMetrika.Width = 1200;
            form_YandexMetrika.Height = 800;
            form_YandexMetrika.ShowDialog();
            form_YandexMetrika.Dispose();
            // After the dialog closes, the browser on the main form reloads the same start page.
            // With CefSharp's default shared request context, any session cookies set during the
            // dialog sign-in are visible to this browser too.
            chrome_YandexMetrika.Load("https://passport.yandex.ru");
        }

        /// <summary>
        /// Same flow as the Yandex sign-in handler, but it uses the Google accounts page and
        /// reloads the main form's Google browser afterwards.
        /// </summary>
        private void button_Auth_GoogleAnalitycs_Click(object sender, EventArgs e)
        {
            Form form_GoogleAnalitycs = new Form();
            form_GoogleAnalitycs.Owner = this;

            ChromiumWebBrowser chrome_Auth = new ChromiumWebBrowser("https://accounts.google.com");
            form_GoogleAnalitycs.Controls.Add(chrome_Auth);

            chrome_Auth.Dock = DockStyle.Fill;
            form_GoogleAnalitycs.Width = 1200;
            form_GoogleAnalitycs.Height = 800;
            form_GoogleAnalitycs.ShowDialog();
            form_GoogleAnalitycs.Dispose();
            // The reload runs only after the modal window has been closed and disposed.
            chrome_GoogleAnalitycs.Load("https://accounts.google.com");
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // No database type chosen yet, so there is nothing to test.
            if (comboBox1.SelectedItem == null)
            {
                MessageBox.Show("Некорректно заполнены параметры подключения", "Результат подключения");
            }
            else
            {
                // Each Check* helper returns the exact text "OK" on success and an error message
                // otherwise. Only the block whose string matches the combo item runs, so an
                // unknown item shows nothing.
                if (comboBox1.SelectedItem.ToString() == "LocalDB")
                {
                    string lo = CheckMSSQL_local();

                    if (lo == "OK")
                    {
                        MessageBox.Show("Подключение установлено", "Результат подключения");
                    }
                    else
                    {
                        MessageBox.Show(lo, "Результат подключения");

                    }

                }
                if (comboBox1.SelectedItem.ToString() == "Microsoft SQL Server")
                {
                    string lo = CheckMSSQL();

                    if (lo == "OK")
                    {
                        MessageBox.Show("Подключение установлено", "Результат подключения");
                    }
                    else
                    {
                        MessageBox.Show(lo, "Результат подключения");

                    }

                }
                if (comboBox1.SelectedItem.ToString() == "Postgres SQL")
                {
                    string lo = CheckPostgres();
                    if (lo == "OK")
                    {
                        MessageBox.Show("Подключение установлено", "Результат подключения");
                    }
                    else
                    {
                        MessageBox.Show(lo, "Результат подключения");

                    }

                }
                if (comboBox1.SelectedItem.ToString() == "MySQL")
                {
                    string lo = CheckMySQL();
                    if (lo == "OK")
                    {
                        MessageBox.Show("Подключение установлено", "Результат подключения");
                    }
                    else
                    {
                        MessageBox.Show(lo, "Результат подключения");

                    }

                }

            }

        }

        private void button2_Click(object sender, EventArgs e)
        {
            // Stores the combo index, not the item text, so the saved type depends on the combo's
            // item order staying the same.
            Properties.Settings.Default.TypeSUBD = comboBox1.SelectedIndex;
            Properties.Settings.Default.Server = serverName.Text.Trim();
            Properties.Settings.Default.Port = port.Text.Trim();
            Properties.Settings.Default.UserName = userName.Text.Trim();
            // The password is stored only as the Base64 output of Shifrovka. Reading it back needs
            // DeShifrovka with the same password, salt, hash name, iteration count, IV and key
            // size passed here.
            Properties.Settings.Default.PSW = Shifrovka(psw.Text.Trim(), "<encryption-password>", "<salt>", "SHA1", 2, "IV_PLACEHOLDER16", 256);
            Properties.Settings.Default.Save();
        }



        private void port_KeyPress(object sender, KeyPressEventArgs e)
        {
            char number = e.KeyChar;

            // Any key whose character is not a digit is marked handled, so the port box ignores
            // it. The same rule is used for textBox1.
            if (!Char.IsDigit(number))
            {
                e.Handled = true;
            }

        }









        private void button4_Click(object sender, EventArgs e)
        {
            // Column 4 of the selected domain's dtBTX row is set to the text "true" as a stop
            // request, and column 9 holds the status text that checkAuthBitrix24_tree later copies
            // to label12. This needs a selected node; with none, SelectedNode is null and the
            // index read fails.
            dtBTX[treeView1.SelectedNode.Index, 4] = "true";
            dtBTX[treeView1.SelectedNode.Index, 9] = "Остановка процесса синхронизации";
            label12.Text = "Остановка процесса синхронизации";

        }

        /// <summary>
        /// Выбор в Комбобоксе СУБД или BITRIX24
        /// </summary>
        /// 

        void Selected_ComboBox1()
        {
            // With nothing selected, the port field is hidden and cleared.
            if (comboBox1.SelectedItem == null)
            {
                port.Visible = false;
                port.Text = "";
                label4.Visible = false;
            }
            else
            {
                // Only Postgres shows the port box, prefilled with 5432. Every other type hides
                // the port box and clears it, so Save then writes an empty port.
                if (comboBox1.SelectedItem.ToString() == "Postgres SQL")
                {
                    port.Visible = true;
                    port.Text = "5432";
                    label4.Visible = true;
                }
                else
                {
                    port.Visible = false;
                    port.Text = "";
                    label4.Visible = false;
                }
                if (comboBox1.SelectedItem.ToString() == "LocalDB")
                {
                    // Fills in the LocalDB instance name. Because comboBox1_SelectedIndexChanged
                    // clears serverName before calling this method, the value survives.
                    serverName.Text = "(LocalDB)\\v11.0";
                    radioButton1.Checked = true;
                }
                // radioButton1 can only be chosen for LocalDB and Microsoft SQL Server. Its
                // CheckedChanged handler then clears and disables the user name and password.
                // Every other type forces radioButton2, which enables those fields.
                if (comboBox1.SelectedItem.ToString() == "LocalDB" || comboBox1.SelectedItem.ToString() == "Microsoft SQL Server")
                {
                    radioButton1.Enabled = true;
                    radioButton1.Checked = true;
                }
                else
                {
                    radioButton1.Enabled = false;
                    radioButton2.Checked = true;
                }
            }

        }


        /// <summary>
        /// Clears the credentials first so values typed for the previous database type are not
        /// kept, then applies the per-type defaults.
        /// </summary>
        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            serverName.Text = "";
            userName.Text = "";
            psw.Text = "";
            Selected_ComboBox1();
        }





        private void statusBox_VisibleChanged(object sender, EventArgs e)
        {
            if (statusBox.Visible)
            {
                // Moving the caret to the end and scrolling to it shows the newest log lines
                // whenever the box becomes visible.
                statusBox.SelectionStart = statusBox.TextLength;
                statusBox.ScrollToCaret();
            }
        }

        /// <summary>
        /// Работа со списком доменных имен
        /// </summary>
        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The same link does two jobs, and its text decides which one. checkAuthBitrix24_tree
            // sets it to the delete wording for a domain node and to the add wording otherwise.
            if (linkLabel1.Text == "Удалить текущее")
            {
                if (treeView1.SelectedNode != null)
                {
                    // Column 6 holds the text "Синхронизация" while a sync runs for that domain.
                    // Deleting then is refused, and in console mode it is refused without a
                    // message box.
                    if (dtBTX[treeView1.SelectedNode.Index, 6] == "Синхронизация")
                    {
                        if (Console_rej == false) MessageBox.Show("Выполняется синхронизация!" + Environment.NewLine + "Для удаления текущей позиции сначала необходимо остановить процесс синхронизации");
                        return;
                    }
                    // Moves every column of each later row up by one, so dtBTX rows keep
                    // matching positions in BitrixDomainAddresses after the removal. The loop
                    // reads row i + 1 up to i = Count - 1, so dtBTX needs at least Count + 1 rows.
                    for (int i = treeView1.SelectedNode.Index; i < Properties.Settings.Default.BitrixDomainAddresses.Count; i++)
                    {
                        dtBTX[i, 0] = dtBTX[i + 1, 0];
                        dtBTX[i, 1] = dtBTX[i + 1, 1];
                        dtBTX[i, 2] = dtBTX[i + 1, 2];
                        dtBTX[i, 3] = dtBTX[i + 1, 3];
                        for (int c = 4; c < maxColumnDtBTX; c++) dtBTX[i, c] = dtBTX[i + 1, c];
                    }
                    // Removes the saved entry whose text equals the node label. If two saved
                    // entries are equal, the first one is removed.
                    Properties.Settings.Default.BitrixDomainAddresses.Remove(treeView1.SelectedNode.Text);
                    Properties.Settings.Default.Save();
                    // Every domain node leaves the tree, as its saved entry and its row did.
                    if (treeView1.SelectedNode.Level == 1) treeView1.SelectedNode.Remove();
                }
            }
            else
            {
                treeView1.LabelEdit = true;
                // Both branches append a placeholder child ending in ".bitrix24.ru" at the end of
                // the root's children and start editing it. The empty case also expands the root
                // so the new node can be seen. The saved list is only changed in
                // treeView1_AfterLabelEdit.
                if (treeView1.Nodes[0].Nodes.Count == 0)
                {
                    treeView1.Nodes[0].Nodes.Add(".bitrix24.ru");
                    treeView1.Nodes[0].ExpandAll();
                    treeView1.Nodes[0].Nodes[treeView1.Nodes[0].Nodes.Count - 1].BeginEdit();
                }
                else
                {
                    treeView1.Nodes[0].Nodes.Insert(treeView1.Nodes[0].Nodes.Count, ".bitrix24.ru").BeginEdit();
                }
            }

        }

        void checkAuthBitrix24_tree()
        {
            // Nothing selected: hides the per-domain panel, disables the sync buttons and offers
            // adding a domain.
            if(treeView1.SelectedNode == null)
            {
                statusBox.Text = "";
                label13.Visible = false;
                button7.Visible = false;
                label15.Visible = false;
                button3.Visible = false;
                button4.Visible = false;
                button9.Enabled = false;
                button16.Enabled = false;
                linkLabel1.Text = "Добавить доменное имя";
                linkLabel1.Visible = true;
                label38.Visible = false;
                label37.Visible = false;
                linkLabel5.Visible = false;
                linkLabel5.Text = "Изменить";
                textBox8.Visible = false;
            }
            else if(treeView1.SelectedNode.Level == 1)
            {
                
                // Finds the dtBTX row whose column 0 equals the node text by scanning as many rows
                // as there are saved addresses. If more than one row matches, the last one wins.
                // Column 1 holds a bool for whether sign-in passed.
                bool Bitrix24_status = false;
                int idx_btx = -1;
                string nametreeSelected = treeView1.SelectedNode.Text;
                for (int i = 0; i < Properties.Settings.Default.BitrixDomainAddresses.Count; i++)
                {
                    if (nametreeSelected == dtBTX[i, 0].ToString())
                    {
                        Bitrix24_status = (bool)dtBTX[i, 1];
                        idx_btx = i;

                    }
                }
                // The node has no matching row, for example a label not yet saved. The panel shows
                // a waiting button and a status saying the domain cannot be found.
                if (idx_btx == -1)
                {
                    label13.Visible = true;
                    label13.Text = treeView1.SelectedNode.Text;
                    label15.Visible = true;
                    button7.Visible = true;
                    button7.Text = "Подождите...";
                    button3.Visible = false;
                    button4.Visible = false;
                    button7.Enabled = false;
                    label15.Text = "Статус: не удается определить домен";
                    linkLabel1.Text = "Удалить текущее";
                    return;
                }

                // Column 11 is set to "start_check" when a domain is added, before its background
                // check finishes. Until that value changes, the panel shows a waiting state.
                // DoEvents repaints the form before returning.
                if (dtBTX[idx_btx, 11] == "start_check")
                {
                    label13.Visible = true;
                    label13.Text = treeView1.SelectedNode.Text;
                    label15.Visible = true;
                    button7.Visible = true;
                    button7.Text = "Подождите...";
                    button3.Visible = false;
                    button4.Visible = false;
                    button7.Enabled = false;
                    linkLabel1.Text = "Удалить текущее";
                    label15.Text = "Статус: проверка авторизации";
                    Application.DoEvents();
                    return;
                }


                button7.Enabled = true;

                // Column 9 is the domain's last status text and column 12 the base name chosen for
                // it in treeView1_AfterLabelEdit.
                label12.Text = dtBTX[idx_btx, 9].ToString();
                linkLabel1.Text = "Удалить текущее";
                button7.Visible = true;
                label15.Visible = true;
                label13.Visible = true;
                linkLabel1.Visible = true;
                label37.Visible = true;
                label38.Visible = true;
                linkLabel5.Visible = true;
                linkLabel5.Text = "Изменить";
                label38.Text = dtBTX[idx_btx, 12].ToString();

                // A signed-in domain enables the sync buttons and turns button7 into a "go to"
                // button. A domain that is not signed in offers sign-in instead and hides button3.
                if (Bitrix24_status)
                {
                    button9.Enabled = true;
                    button16.Enabled = true;

                    button7.Text = "Перейти";

                    label13.Text = treeView1.SelectedNode.Text;
                    label15.Text = "Пользователь авторизован";
                    button3.Visible = true;

                }
                else
                {
                    button9.Enabled = false;
                    button16.Enabled = false;
                    button7.Text = "Авторизация";

                    label13.Text = treeView1.SelectedNode.Text;
                    label15.Text = "Авторизация не пройдена";
                    button3.Visible = false;
                }

                // While a sync runs, only the stop button (button4) is available. Starting again
                // and opening the portal are disabled.
                if (dtBTX[idx_btx, 6] == "Синхронизация")
                {
                    button3.Enabled = false;
                    button4.Visible = true;
                    button7.Enabled = false;
                }
                else
                {
                    button3.Enabled = true;
                    button4.Visible = false;
                    button7.Enabled = true;
                }
            }
            else
            {
                // Any other level, such as the root node, gets the same hidden panel as having no
                // selection, and the link offers adding a domain.
                button9.Enabled = false;
                button16.Enabled = false;
                statusBox.Text = "";
                label13.Visible = false;
                button7.Visible = false;
                label15.Visible = false;
                button3.Visible = false;
                button4.Visible = false;
                linkLabel1.Text = "Добавить доменное имя";
                linkLabel1.Visible = true;
                label37.Visible = false;
                label38.Visible = false;
                linkLabel5.Visible = false;
                linkLabel5.Text = "Изменить";
                textBox8.Visible = false;

            }
        }








        private void treeView1_AfterSelect(object sender, TreeViewEventArgs e)
        {

            checkAuthBitrix24_tree();



        }

        /// <summary>
        /// Проверка на авторизацию пользователя в Битрикс24
        /// </summary>
        private void treeView1_AfterLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            // A null Label means the edit was cancelled or the text was left unchanged. The
            // placeholder node is then removed in the else branch, so only edited labels are
            // saved.
            if (e.Label != null)
            {
                Properties.Settings.Default.BitrixDomainAddresses.Add(e.Label);
                Properties.Settings.Default.Save();
                // The new domain is appended to the saved list, and its dtBTX row uses the same
                // index. This relies on dtBTX rows lining up with the saved list.
                int idx = Properties.Settings.Default.BitrixDomainAddresses.Count - 1;
                dtBTX[idx, 0] = Properties.Settings.Default.BitrixDomainAddresses[idx];
                dtBTX[idx, 1] = false;
                dtBTX[idx, 4] = "false";
                dtBTX[idx, 9] = "";
                // Marks the row as being checked. checkAuthBitrix24_tree shows the waiting state
                // until this value is replaced.
                dtBTX[idx, 11] = "start_check";

                string selectedBase = "bitrix24steal";
                string selectedDomainBitrix24 = e.Label;
                // Saved database links have the form "domain#base". Every link whose first part
                // equals the new label overrides the default base name, so the last match wins. A
                // link without '#' gives rec only one element, and reading rec[1] then fails.
                for (int t = 0; t < Properties.Settings.Default.Databases.Count; t++)
                {
                    string[] rec = Properties.Settings.Default.Databases[t].Split('#');
                    if (rec[0] == selectedDomainBitrix24)
                    {
                        selectedBase = rec[1];
                    }
                }
                dtBTX[idx, 12] = selectedBase;

                // поток для проверки наличии пользователя в Bitrix24
                Thread thBitrix24 = new Thread(checkStatusAuthBitrix24);
                thBitrix24.IsBackground = true;
                // The sign-in check runs on a background thread, given the domain text, so it does
                // not block the form and cannot keep the process alive at exit. The thread is kept
                // in thBitrix24List.
                thBitrix24.Start(Properties.Settings.Default.BitrixDomainAddresses[idx]);
                thBitrix24List.Add(thBitrix24);


            }
            else
            {
                // Drops the placeholder node whose edit was cancelled.
                treeView1.Nodes[0].Nodes.RemoveAt(e.Node.Index);

            }
            // Label editing is switched on only while a new node is being added, so other nodes
            // cannot be renamed by clicking.
            treeView1.LabelEdit = false;



        }

        private void button7_Click(object sender, EventArgs e)
        {
            int chrome_idx = 0;

            // Walks the per-domain browsers, stopping once more than maxidx have been visited, and
            // looks for the one whose current address belongs to the selected domain.
            foreach (ChromiumWebBrowser cur in chrome_Bitrix24_objs)
            {
                chrome_idx++;
                if (chrome_idx > maxidx) { return; }
                // Lowercases the address and strips the scheme. When the browser sits on an OAuth
                // page, the portal host is inside the encoded redirect_uri. For
                // "...redirect_uri=https%3a%2f%2fportal.bitrix24.ru%2f%3fauth_service_id..." this
                // yields "portal.bitrix24.ru".
                string adress_CWB = cur.Address.ToLower().Replace("https://", "");
                try
                {
                    adress_CWB = adress_CWB.Substring(0, adress_CWB.IndexOf("%2f%3fauth_service_id"));

                    if (adress_CWB.Contains("redirect_uri=https%3a%2f%2f"))
                    {
                        int n = adress_CWB.IndexOf("redirect_uri=https%3a%2f%2f") + "redirect_uri=https%3a%2f%2f".Length;
                        adress_CWB = adress_CWB.Substring(n, adress_CWB.Length - n);
                    }
                }
                catch (Exception ex)
                {
                    // If "%2f%3fauth_service_id" is missing, IndexOf returns -1 and Substring
                    // throws, so control lands here. The host is then the text up to the first
                    // '/', for example "portal.bitrix24.ru/crm/" gives "portal.bitrix24.ru". An
                    // address with no '/' throws again, out of the handler.
                    adress_CWB = adress_CWB.Replace("https://", "");
                    adress_CWB = adress_CWB.Substring(0, adress_CWB.IndexOf("/"));
                }
                var idn = new IdnMapping();
                try
                {
                    // Converts punycode labels ("xn--...") back to Unicode so a Cyrillic domain
                    // typed in the tree can match. If the host cannot be converted, it stays
                    // unchanged.
                    adress_CWB = idn.GetUnicode(adress_CWB);
                }
                catch (Exception ex)
                {

                }
                if (adress_CWB == treeView1.SelectedNode.Text)
                {
                    // Opens the portal in a fresh modal browser window, 1200 by 900, so the user
                    // can sign in or work there.
                    Form form_Bitrix24 = new Form();
                    form_Bitrix24.Owner = this;
                    var chrome_Bitrix24 = new ChromiumWebBrowser("https://" + adress_CWB);
                    form_Bitrix24.Controls.Add(chrome_Bitrix24);
                    chrome_Bitrix24.Dock = DockStyle.Fill;
                    form_Bitrix24.Width = 1200;
                    form_Bitrix24.Height = 900;
                    form_Bitrix24.ShowDialog();
                    form_Bitrix24.Dispose();
                    // After the window closes, the domain is marked as not signed in. Reloading
                    // the list browser with cur.Load then lets the sign-in check run again from a
                    // fresh page.
                    for (int i = 0; i < Properties.Settings.Default.BitrixDomainAddresses.Count; i++)
                    {
                        if (adress_CWB == dtBTX[i, 0].ToString())
                        {
                            // сбрасываем статус авторизации формы !!
                            dtBTX[i, 1] = false;
                        }
                    }
                    cur.Load("https://" + adress_CWB);
                    break;

                }
            }
        }




        private void button6_Click(object sender, EventArgs e)
        {
            // Starts the Bitrix24 sync with an empty first argument and both flags false.
            startBitrix24_synhron("",false,false);
        }

        private void button5_Click(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Encrypts text with Rijndael in CBC mode. The key is derived by PasswordDeriveBytes from
        /// pass, the ASCII salt, the named hash and passIter rounds, and keySize / 8 bytes are
        /// taken (256 gives 32). The IV is the ASCII bytes of initVec, so it must give 16 bytes for
        /// the default 128-bit block. The result is Base64 text, and empty or null input gives "".
        /// </summary>
        public static string Shifrovka(string ishText, string pass, string sol = "<salt>", string cryptographicAlgorithm = "SHA1", int passIter = 2, string initVec = "IV_PLACEHOLDER16", int keySize = 256)
        {    ///!! МЕТОД ШИФРОВАНИЯ ДАННЫХ
             //Если переменная пуста или равна null 
             // вернуть пустую строку
            if (string.IsNullOrEmpty(ishText)) return "";

            Byte[] initVecBytes = Encoding.ASCII.GetBytes(initVec);// Задать вектор инициализации
            Byte[] saltValueBytes = Encoding.ASCII.GetBytes(sol);       // Задать "соль"

            Byte[] plainTextBytes = System.Text.Encoding.UTF8.GetBytes(ishText); // Преобразовать строковые

            // Формировать из пароля ключ.
            PasswordDeriveBytes password = new PasswordDeriveBytes(pass, saltValueBytes, cryptographicAlgorithm, passIter);
            byte[] keyBytes = password.GetBytes(keySize / 8);
            RijndaelManaged symmetricKey = new RijndaelManaged();
            symmetricKey.Mode = CipherMode.CBC;
            // Задаем переменной ciphertextBytes нуль
            Byte[] cipherTextBytes = null;

            using (ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initVecBytes))
            {
                // Фрагмент кода в котором создается поток memoryStream с использованием оператора using
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // Фрагмент кода в котором создается поток cryptoStream с использованием оператора using
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        // Задействовать процесс шифрования
                        cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                        // FlushFinalBlock writes the last padded block. The memory stream is read
                        // only after it, so the ciphertext is complete.
                        cryptoStream.FlushFinalBlock();
                        cipherTextBytes = memoryStream.ToArray();
                        //Закрытие памяти и освобождение ресурсов памяти занятых системой
                        memoryStream.Close();
                        cryptoStream.Close();
                    }
                }
            }

            // Clear releases the key material held by the Rijndael object.
            symmetricKey.Clear();
            // Конвертировать полученную строку и возращаем ее преобразованные значения
            return Convert.ToBase64String(cipherTextBytes);
        }


        /// <summary>
        /// Reverses Shifrovka. Every parameter must match the values used to encrypt, or the key or
        /// IV differs and decryption fails or gives other bytes. Input that is not valid Base64
        /// throws from FromBase64String.
        /// </summary>
        public static string DeShifrovka(string ciphText, string pass, string sol = "<salt>", string cryptographicAlgorithm = "SHA1", int passIter = 2, string initVec = "IV_PLACEHOLDER16", int keySize = 256)
        {    ///!! МЕТОД ДЕШИФРОВАНИЯ ДАННЫХ
            if (string.IsNullOrEmpty(ciphText)) return "";

            // Задать вектор инициализации
            byte[] initVecBytes = Encoding.ASCII.GetBytes(initVec);

            // Задать "соль"  
            byte[] saltValueBytes = Encoding.ASCII.GetBytes(sol);

            byte[] cipherTextBytes = Convert.FromBase64String(ciphText);

            // Формировать из пароля ключ.
            PasswordDeriveBytes password = new PasswordDeriveBytes(pass, saltValueBytes, cryptographicAlgorithm, passIter);
            byte[] keyBytes = password.GetBytes(keySize / 8);
            RijndaelManaged symmetricKey = new RijndaelManaged();

            // Задать режим шифрования CBC, который устанавливается в System_Security_Cryptography.CipherMode от которого наследуется RijndaelManaged
            symmetricKey.Mode = CipherMode.CBC;

            // Записать зашифрованные данные в память без использования диска
            byte[] plainTextBytes = new byte[cipherTextBytes.Length];
            // The plaintext buffer is as long as the ciphertext because padded CBC output is never
            // shorter than its input. Only the byteCount bytes returned by Read are turned into
            // the string.
            int byteCount = 0;

            using (ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVecBytes))
            {
                // Фрагмент кода в котором создается поток memoryStream с использованием оператора using
                using (MemoryStream memoryStream = new MemoryStream(cipherTextBytes))
                {
                    // Фрагмент кода в котором создается поток cryptoStream с использованием оператора using
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                    {
                        // Задействовать процесс дешифрования
                        byteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                        memoryStream.Close();
                        cryptoStream.Close();
                    }
                }
            }
            // Закрыть память и освобождаем ресурсы памяти занятые системой.
            symmetricKey.Clear();
            // Decodes only the bytes the read filled, as UTF-8, to match the UTF-8 encoding used
            // in Shifrovka.
            return Encoding.UTF8.GetString(plainTextBytes, 0, byteCount);
        }

        private void button6_Click_1(object sender, EventArgs e)
        {

        }

        private void linkLabel2_LinkClicked_1(object sender, LinkLabelLinkClickedEventArgs e)
        {

        }

        private void radioButton2_CheckedChanged(object sender, EventArgs e)
        {
            // radioButton2 makes the user name and password fields editable. Unchecking it clears
            // and locks them, mirroring radioButton1's handler.
            if (radioButton2.Checked)
            {
                userName.Enabled = true;
                psw.Enabled = true;
            }
            else
            {
                userName.Text = "";
                psw.Text = "";
                userName.Enabled = false;
                psw.Enabled = false;
            }
        }

        private void radioButton1_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButton1.Checked)
            {
                userName.Text = "";
                psw.Text = "";
                userName.Enabled = false;
                psw.Enabled = false;
            }
            else
            {
                userName.Enabled = true;
                psw.Enabled = true;
            }
        }
        private void tabControl1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Opening the tab at index 2 resets both date pickers to now. Setting picker1 also
            // fires its ValueChanged handler, which copies the value to picker2.
            if (tabControl1.SelectedIndex == 2)
            {
                dateTimePicker1.Value = DateTime.Now;
                dateTimePicker2.Value = dateTimePicker1.Value;

            }
        }



        private void textBox1_KeyPress(object sender, KeyPressEventArgs e)
        {
            char number = e.KeyChar;

            if (!Char.IsDigit(number))
            {
                e.Handled = true;
            }
        }


        private void dateTimePicker1_CursorChanged(object sender, EventArgs e)
        {
        }




        private void dateTimePicker1_ValueChanged(object sender, EventArgs e)
        {
            // Keeps the second picker equal to the first on every change.
            dateTimePicker2.Value = dateTimePicker1.Value;
        }





        private void linkLabel3_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Passes a path that starts with a backslash, so openLog receives a relative file name
            // for the full log. The error log link does the same with its own file.
            string CurPath = "\\Full_log.txt";
            openLog(CurPath);
        }

        private void linkLabel4_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            string CurPath = "\\Error_log.txt";
            openLog(CurPath);

        }

        /// <summary>
        /// Загрузка данных из файла Excel ДЛЯ КОНСОЛИ
        /// </summary>
        /// <param name="pathFile"></param>
        /// <returns></returns>
        /// 


        private DataTable LoadImportFile_Console(string pathFile)
        {

            // Console variant of LoadImportFile. It reports an unopenable file in
            // statusBox_Console and returns null instead of throwing, and it returns the reshaped
            // table.
            System.Data.OleDb.OleDbConnection portCon = null;

            // Uses the ACE OLE DB provider. HDR=YES takes the first sheet row as column names, and
            // IMEX=1 reads mixed-type columns as text.
            string strCon = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + pathFile + ";Extended Properties='Excel 12.0 XML;IMEX=1;HDR=YES;';";

            portCon = new System.Data.OleDb.OleDbConnection(strCon);
            try
            {
                portCon.Open();

            }
            catch (Exception)
            {
                statusBox_Console.Text = statusBox_Console.Text + DateTime.Now.ToString() + " -> Нет доступа к файлу загрузки" + Environment.NewLine;
                statusBox_Console.Text = statusBox_Console.Text + "Загрузка прервана" + Environment.NewLine;
                Application.DoEvents();


                return null;
            }



            DataSet ds = new DataSet();
            // База чтения данных
            DataTable excelSheets = portCon.GetOleDbSchemaTable(System.Data.OleDb.OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" });

            // Uses the table name from the first row of the provider's TABLE schema list, column 2
            // being TABLE_NAME. A workbook with no tables makes Rows[0] fail.
            string FirstSheetName = (string)excelSheets.Rows[0].ItemArray[2];
            string query = string.Format("SELECT * FROM [{0}]", FirstSheetName);
            // Считываем в dt данные из первого листа документа
            System.Data.OleDb.OleDbDataAdapter dbDataAdapter = new System.Data.OleDb.OleDbDataAdapter(query, portCon);

            dbDataAdapter.Fill(ds);
            DataTable dt = ds.Tables[0];

            portCon.Close();

            listBox1.Items.Clear();
            // Получаем список полей и типов полей
            List<string> listListFields = new List<string>();
            for (int h1 = 0; h1 < listBox3.Items.Count; h1++)
            {
                // listBox3 holds the target field names. typeField is read at the same index, so
                // the two must stay in the same order.
                listListFields.Add(listBox3.Items[h1].ToString());
            }

            // Здесь мы переводим дату и время в правильный формат
            int[] idxCol_dt = new int[1000];
            int idx_dty = 0;
            for (int a = 0; a < dt.Columns.Count; a++)
            {
                DataColumn column = dt.Columns[a];

                // Columns not in the target field list are skipped here and dropped later.
                int idxField = listListFields.IndexOf(column.ColumnName);
                if (idxField == -1) { continue; }
                // Если это поле даты или даты и вермени мы пишем в него правильно
                if (typeField[idxField] == "S:Date" || typeField[idxField] == "S:DateTime")
                {
                    string TypeDT = "System.DateTime";
                    // проверяем что текущее поле не именено
                    if (column.DataType.ToString() != TypeDT)
                    {
                        // The original column is renamed with the suffix "&&tmp", and a new
                        // DateTime column takes the original name at the end of the table. The new
                        // columns are visited later in this same loop, but their type is already
                        // DateTime, so they are skipped.
                        string newModField = column.ColumnName.ToString();
                        string oldModField = column.ColumnName.ToString() + "&&tmp";

                        column.ColumnName = oldModField;
                        dt.Columns.Add(newModField, System.Type.GetType(TypeDT));
                        int idx = dt.Columns[dt.Columns.Count - 1].Ordinal;
                        dt.Columns[idx].DataType = System.Type.GetType(TypeDT);
                        int startIdxMOD = column.Ordinal;
                        // Сохраняем на удаление неСубд полей
                        idxCol_dt[idx_dty] = startIdxMOD;
                        idx_dty++;
                        foreach (DataRow currow in dt.Rows)
                        {
                            object[] currows = currow.ItemArray;
                            // Empty cells stay DBNull in the new column. Other cells go through
                            // Convert.ToDateTime, and here an unparsable value throws out of the
                            // method.
                            if (currows[startIdxMOD].ToString() != "")
                            {
                                currows[idx] = Convert.ToDateTime(currows[startIdxMOD]);
                                currow.ItemArray = currows;
                            }
                        }
                    }
                }
            }

            // Здесь удаляем поля дата и время которые не исходном именении
            for (int a = idx_dty - 1; a >= 0; a--)
            {
                dt.Columns.RemoveAt(idxCol_dt[a]);
            }

            // a runs from -(Count - 1) up to 0, so -a walks the columns from last to first.
            // Removing a column then never shifts a column still to be checked. Any column whose
            // name is not a target field is dropped.
            for (int a = -dt.Columns.Count + 1; a < 1; a++)
            {
                int idxField = listListFields.IndexOf(dt.Columns[-a].ColumnName);
                if (idxField == -1)
                {
                    dt.Columns.RemoveAt(-a);
                }
            }


            // Считываем список полей
            List<string> listListTable = new List<string>();
            for (int h1 = 0; h1 < dt.Columns.Count; h1++)
            {
                listListTable.Add(dt.Columns[h1].ColumnName);
            }
            //Добавялем не достающие полей
            listBox2.Items.Clear();
            // Every target field missing from the file is added as an empty string column and
            // listed once in listBox2.
            for (int h2 = 0; h2 < listListFields.Count; h2++)
            {

                int idxField = listListTable.IndexOf(listListFields[h2]);
                if (idxField == -1)
                {
                    dt.Columns.Add(listListFields[h2]);
                    if (listBox2.Items.IndexOf(listListFields[h2]) == -1)
                    {
                        listBox2.Items.Add(listListFields[h2]);
                    }

                }
            }



            // Построение нового порядка полей 
            for (int h3 = 0; h3 < listListFields.Count; h3++)
            {


                for (int h1 = 0; h1 < dt.Columns.Count; h1++)
                {
                    if (listListFields[h3] == dt.Columns[h1].ColumnName)
                    {
                        int idxField = listListFields.IndexOf(dt.Columns[h1].ColumnName);
                        if (idxField == -1)
                        {
                            dt.Columns.Add();
                        }
                        dt.Columns[h1].SetOrdinal(idxField);
                        break;
                    }
                }
            }

            // Выводим таблицу


            dataGridView2.DataSource = dt;
            dataGridView2.Refresh();
            for (int kl = 0; kl < dataGridView2.Columns.Count; kl++)
            {
                dataGridView2.Columns[kl].ReadOnly = true;
            }

            button14.Enabled = true;

            return dt;

        }


        /// <summary>
        ///  ЗАГРУЗКА данных из файла !!!
        /// </summary>
        void LoadImportFile(string pathFile, DataTable tb = null)
        {

            // Same reshaping as LoadImportFile_Console, used from the dialog button. It differs in
            // four ways: a failed Open throws, bad dates are skipped, nothing is returned, and the
            // tb argument is replaced by the loaded table, so only the grid holds the result.
            System.Data.OleDb.OleDbConnection portCon = null;

            string strCon = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + pathFile + ";Extended Properties='Excel 12.0 XML;IMEX=1;HDR=YES;';";

            portCon = new System.Data.OleDb.OleDbConnection(strCon);
            // Opening the workbook is not guarded, so a locked or missing file raises an exception
            // to the caller.
            portCon.Open();
            DataSet ds = new DataSet();
            // База чтения данных
            DataTable excelSheets = portCon.GetOleDbSchemaTable(System.Data.OleDb.OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" });

            string FirstSheetName = (string)excelSheets.Rows[0].ItemArray[2];
            string query = string.Format("SELECT * FROM [{0}]", FirstSheetName);
            // Считываем в dt данные из первого листа документа
            System.Data.OleDb.OleDbDataAdapter dbDataAdapter = new System.Data.OleDb.OleDbDataAdapter(query, portCon);

            dbDataAdapter.Fill(ds);
            tb = ds.Tables[0];



            portCon.Close();



            listBox1.Items.Clear();
            // Получаем список полей и типов полей
            List<string> listListFields = new List<string>();
            for (int h1 = 0; h1 < listBox3.Items.Count; h1++)
            {
                listListFields.Add(listBox3.Items[h1].ToString());
            }

            // Здесь мы переводим дату и время в правильный формат

            List<int> idxFieldForRemove = new List<int>(); // id для Колонок на удаление
            for (int a = 0; a < tb.Columns.Count; a++)
            {
                DataColumn column = tb.Columns[a];

                int idxField = listListFields.IndexOf(column.ColumnName);
                if (idxField == -1) { continue; }
                // Если это поле даты или даты и вермени мы пишем в него правильно
                if (typeField[idxField] == "S:Date" || typeField[idxField] == "S:DateTime")
                {
                    string TypeDT = "System.DateTime";
                    // проверяем что текущее поле не именено
                    if (column.DataType.ToString() != TypeDT)
                    {
                        string newModField = column.ColumnName.ToString();
                        string oldModField = column.ColumnName.ToString() + "&&tmp";

                        column.ColumnName = oldModField;
                        tb.Columns.Add(newModField, System.Type.GetType(TypeDT));
                        int idx = tb.Columns[tb.Columns.Count - 1].Ordinal;
                        tb.Columns[idx].DataType = System.Type.GetType(TypeDT);
                        int startIdxMOD = column.Ordinal;
                        // Сохраняем на удаление неСубд полей
                        // Ordinal of the original text column, recorded so it can be removed after
                        // the conversion pass.
                        idxFieldForRemove.Add(startIdxMOD);
                        foreach (DataRow currow in tb.Rows)
                        {
                            object[] currows = currow.ItemArray;
                            if (currows[startIdxMOD].ToString() != "")
                            {
                                // A value that cannot be converted is skipped, and its cell in the
                                // DateTime column stays DBNull.
                                try
                                {
                                    currows[idx] = Convert.ToDateTime(currows[startIdxMOD]);
                                    currow.ItemArray = currows;
                                }
                                catch (Exception)
                                {
                                }

                            }
                        }
                    }
                }
            }

            // Здесь удаляем поля дата и время которые не исходном именении
            for (int a = -idxFieldForRemove.Count + 1; a < 1; a++)
            {
                tb.Columns.RemoveAt(idxFieldForRemove[-a]);
            }



            // Drops every column that is not a target field, walking from the last column to the
            // first.
            for (int a = -tb.Columns.Count + 1; a < 1; a++)
            {
                int idxField = listListFields.IndexOf(tb.Columns[-a].ColumnName);
                if (idxField == -1)
                {
                    tb.Columns.RemoveAt(-a);
                }
            }


            // Считываем список полей
            List<string> listListTable = new List<string>();
            for (int h1 = 0; h1 < tb.Columns.Count; h1++)
            {
                listListTable.Add(tb.Columns[h1].ColumnName);
            }
            //Добавялем не достающие полей
            listBox2.Items.Clear();
            for (int h2 = 0; h2 < listListFields.Count; h2++)
            {

                int idxField = listListTable.IndexOf(listListFields[h2]);
                if (idxField == -1)
                {
                    tb.Columns.Add(listListFields[h2]);
                    if (listBox2.Items.IndexOf(listListFields[h2]) == -1)
                    {
                        listBox2.Items.Add(listListFields[h2]);
                    }

                }
            }



            // Построение нового порядка полей 
            for (int h3 = 0; h3 < listListFields.Count; h3++)
            {


                // Sets each target field's ordinal to its position in listBox3, so the grid
                // columns follow the target order.
                for (int h1 = 0; h1 < tb.Columns.Count; h1++)
                {
                    if (listListFields[h3] == tb.Columns[h1].ColumnName)
                    {
                        int idxField = listListFields.IndexOf(tb.Columns[h1].ColumnName);
                        if (idxField == -1)
                        {
                            tb.Columns.Add();
                        }
                        tb.Columns[h1].SetOrdinal(idxField);
                        break;
                    }
                }
            }

            // Выводим таблицу


            dataGridView2.DataSource = tb;
            dataGridView2.Refresh();
            for (int kl = 0; kl < dataGridView2.Columns.Count; kl++)
            {
                dataGridView2.Columns[kl].ReadOnly = true;
            }

            button14.Enabled = true;

        }

        private void button6_Click_2(object sender, EventArgs e)
        {
            // Lets the user pick an .xlsx or .xls file and passes its path to LoadImportFile.
            // Cancelling only shows a notice.
            OpenFileDialog newOF = new OpenFileDialog();
            newOF.DefaultExt = "*.xlsx;*.xls";
            newOF.Filter = "Excel 2007(*.xlsx)|*.xlsx|Excel 2003(*.xls)|*.xls";
            newOF.Title = "Выберите документ для загрузки данных";
            if (newOF.ShowDialog() == DialogResult.OK)
            {
                string FName = newOF.FileName;
                LoadImportFile(FName);

            }
            else
            {
                MessageBox.Show("Вы не выбрали файл для открытия", "Загрузка данных...", MessageBoxButtons.OK, MessageBoxIcon.Hand);

            }

        }

        /// <summary>
        /// Выбор параметров добавления
        /// </summary>
        private void comboBox3_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Maps combo positions 1 to 3 to a list kind. Any other position leaves getURL empty
            // and stops here. The list choice in comboBox4 is reset to its prompt item either way.
            string getURL = "";
            comboBox4.Items.Clear();
            comboBox4.Items.Add("Выберите список");
            if (comboBox3.SelectedIndex == 1) getURL = "lists";
            if (comboBox3.SelectedIndex == 2) getURL = "bitrix_processes";
            if (comboBox3.SelectedIndex == 3) getURL = "lists_socnet";

            if (getURL == "") return;
            // The sync starts only when a domain node is selected, with an empty first argument
            // and both flags false. getURL itself is not passed on.
            if (treeView1.SelectedNode != null && treeView1.SelectedNode.Level == 1) startBitrix24_synhron("", false, false);

        }

        private void имяПользователяToolStripMenuItem_Click(object sender, EventArgs e)
        {


        }

        private void checkAuthBitrix24_button3_Click(object sender, EventArgs e)
        {
            // The browser list may not exist yet. Then there is nothing to reload.
            if (chrome_Bitrix24_objs == null)
            {
                return;
            }
            int chrome_idx = 0;
            foreach (ChromiumWebBrowser cur in chrome_Bitrix24_objs)
            {
                // ограничение 50 аккаунтов Битрикс
                chrome_idx++;
                if (chrome_idx > maxidx) { return; }
                // Finds the selected domain's browser the same way button7_Click does. The host is
                // taken from the OAuth redirect_uri if present, or else from the text before the
                // first '/', then turned back to Unicode.
                string adress_CWB = cur.Address.ToLower().Replace("https://", "");
                try
                {
                    adress_CWB = adress_CWB.Substring(0, adress_CWB.IndexOf("%2f%3fauth_service_id"));
                    if (adress_CWB.Contains("redirect_uri=https%3a%2f%2f"))
                    {
                        int n = adress_CWB.IndexOf("redirect_uri=https%3a%2f%2f") + "redirect_uri=https%3a%2f%2f".Length;
                        adress_CWB = adress_CWB.Substring(n, adress_CWB.Length - n);
                    }
                }
                catch (Exception ex)
                {
                    adress_CWB = adress_CWB.Replace("https://", "");
                    adress_CWB = adress_CWB.Substring(0, adress_CWB.IndexOf("/"));
                }
                var idn = new IdnMapping();
                try
                {
                    adress_CWB = idn.GetUnicode(adress_CWB);
                }
                catch (Exception ex)
                {

                }
                // Unlike button7_Click, no window opens here. The domain is marked as not signed
                // in, and its browser in the list reloads the portal root so the sign-in state is
                // checked again.
                if (adress_CWB == treeView1.SelectedNode.Text)
                {
                    for (int i = 0; i < Properties.Settings.Default.BitrixDomainAddresses.Count; i++)
                    {
                        if (adress_CWB == dtBTX[i, 0].ToString())
                        {
                            dtBTX[i, 1] = false;     // Сбростсы статуса пройденой авторизации
                        }
                    }
                    cur.Load("https://" + adress_CWB);
                    break;

                }
            }
        }



        private void treeView1_DoubleClick(object sender, EventArgs e)
        {
            // A double click reruns the same panel refresh as selecting a node, updating the panel
            // even when the selection did not change.
            checkAuthBitrix24_tree();
        }


        dynamic deserializationJsonToDynamic(string json)
        {
            // Parses JSON into an ExpandoObject so callers can read its members with dynamic
            // member access. Malformed JSON throws from the parser.
            return JsonConvert.DeserializeObject<ExpandoObject>(json);

        }


    }
}
