using System;
using System.Windows.Forms;

namespace BI_data
{
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(CreateForm(args));
        }

        /// <summary>
        /// Главная форма с режимом, заданным командной строкой:
        /// BI_data.exe файл_excel домен IBLOCK_TYPE_ID IBLOCK_ID код_поля_для_сравнения - загрузка в список,
        /// BI_data.exe export домен - выгрузка домена в базу данных
        /// </summary>
        internal static Form1 CreateForm(string[] args)
        {
            Form1 form = new Form1();
            if (args.Length == 5)
            {
                form.Console_rej = true;
                form.c_FileLoad = args[0];
                form.c_DOMAIN = args[1];
                form.c_IBLOCK_TYPE_ID = args[2];
                form.c_IBLOCK_ID = args[3];
                form.c_ID_UPDATE = args[4];
            }
            if (args.Length == 2 && args[0] == "export")
            {
                form.Console_export = true;
                form.Shown += (sender, e) => form.startBitrix24_synhron(args[1], true, true);
            }
            return form;
        }
    }
}
