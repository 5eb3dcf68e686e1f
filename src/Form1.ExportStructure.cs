/*
 * Holds static export settings shared by every Form1 instance: a string field that starts as null,
 * and a table with one row per entity. Three callbacks, which differ only in name, each make
 * button17 clickable again.
 */
using System.Windows.Forms;
using CefSharp.WinForms;
using Newtonsoft.Json;
using Npgsql;

namespace BI_data
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Because this field is static, all forms share one value rather than each holding its
        /// own.
        /// </summary>
        public static string data = null;
        /// <summary>
        /// Each row has seven columns: a dotted name, a Cyrillic label, one field or a
        /// comma-separated pair of fields, a mode, a key column, the key's type and a last token
        /// such as "get", "list" or an enum name. Rows with a pair in the third column, such as
        /// "DATE_MODIFY,ID", have mode CHANGED, and rows with one field have FULL. The
        /// "crm.currency" row is the only one keyed on "currency" with type text; every other row
        /// uses an integer ID.
        /// </summary>
        public static string[,] struct_Bitrx_Fields_Based = {
            {"user", "Пользователи" , "ID", "FULL", "ID" , "integer" , "get" },
            {"crm.enum" , "enum_НаправлениеДела" , "ID", "FULL", "ID" , "integer" , "activitydirection" },
            {"crm.enum" , "enum_ТипУведомленийДела" , "ID", "FULL", "ID" , "integer" , "activitynotifytype" },
            {"crm.enum" , "enum_ПриоритетДела" , "ID", "FULL", "ID" , "integer" , "activitypriority" },
            {"crm.enum" , "enum_ТипДела" , "ID", "FULL", "ID" , "integer" , "activitytype" },
            {"crm.enum" , "enum_ТипАдреса" , "ID", "FULL", "ID" , "integer" , "addresstype" },
            {"crm.enum" , "enum_ТипСодержания" , "ID", "FULL", "ID" , "integer" , "contenttype" },
            {"crm.enum" , "enum_ТипВладельца" , "ID", "FULL", "ID" , "integer" , "ownertype" },
            {"department", "Подразделения" , "ID", "FULL", "ID" , "integer" , "get" },
            {"crm.currency", "Валюты" , "LID", "FULL", "currency" , "text" , "list" },
            {"crm.measure", "ЕдиницыИзмерения" , "ID", "FULL", "ID" , "integer" , "list" },
            {"crm.catalog", "Каталоги" , "ID", "FULL", "ID" , "integer" , "list" },
            {"crm.quote", "КоммерческиеПредложения" , "DATE_MODIFY,ID", "CHANGED", "ID" , "integer" , "list" },
            {"crm.dealcategory", "НаправленияСделок" , "ID", "FULL", "ID" , "integer" , "list" },
            {"crm.productsection", "РазделыТоваров" , "ID", "FULL", "ID" , "integer" , "list" },
            {"crm.invoice.status", "СтатусыСчетов" , "ID", "FULL", "ID" , "integer" , "list" },
            {"crm.paysystem", "ПлатежныеСистемы" , "ID", "FULL", "ID" , "integer" , "list" },
            {"crm.persontype", "ТипыПлательщиков" , "ID", "FULL", "ID" , "integer" , "list" },
            {"crm.status", "Статусы" , "ID", "FULL", "ID" , "integer" , "list" },
            {"crm.vat", "СтавкиНДС" , "ID", "FULL", "ID" , "integer" , "list" },
            {"crm.invoice", "Счета" , "DATE_UPDATE,ID", "CHANGED", "ID" , "integer" , "list" },
            {"crm.product", "Товары" , "ID", "FULL", "ID" , "integer" , "list" },
            {"crm.company", "Компании" , "DATE_MODIFY,ID", "CHANGED", "ID" , "integer" , "list" },
            {"crm.contact", "Контакты" , "DATE_MODIFY,ID", "CHANGED", "ID" , "integer" , "list" },
            {"crm.deal", "Сделки" , "DATE_MODIFY,ID", "CHANGED", "ID" , "integer" , "list" },
            {"crm.deal.productrows", "ТоварыСделок" , "ID", "FULL", "ID" , "integer" , "get" },
            {"crm.lead", "Лиды" , "DATE_MODIFY,ID", "CHANGED", "ID" , "integer" , "list" },
            {"crm.lead.productrows", "ТоварыЛидов" , "ID", "FULL", "ID" , "integer" , "get" },
            {"crm.activity", "Дела" , "LAST_UPDATED,ID", "CHANGED", "ID" , "integer" , "list" }
        };


        /// <summary>
        /// Its body matches the _SPR and _DOC variants, so whichever one runs, button17 ends up
        /// enabled.
        /// </summary>
        private void TableDataReceived()
        {
            this.button17.Enabled = true;
        }
        /// <summary>
        /// Same single step as TableDataReceived.
        /// </summary>
        private void TableDataReceived_SPR()
        {
            this.button17.Enabled = true;
        }
        /// <summary>
        /// Same single step as TableDataReceived.
        /// </summary>
        private void TableDataReceived_DOC()
        {
            this.button17.Enabled = true;
        }
    }
}
