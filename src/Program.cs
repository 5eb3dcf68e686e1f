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
        /// Главная форма с режимом, заданным командной строкой
        /// </summary>
        internal static Form1 CreateForm(string[] args)
        {
            Form1 form = new Form1();
            return form;
        }
    }
}
