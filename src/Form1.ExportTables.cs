/*
 * Ensures four list-export tables exist in a target database and starts an export run against the
 * chosen database server. Three parallel methods handle SQL Server, PostgreSQL and MySQL: each
 * queries the catalog for a table, creates it only when the query reports it missing, and repeats
 * this for the list, field, element and element-value tables in that order. SynhronBitrixExport
 * receives an entity name and a database type, finds that entity's row in dtBTX, builds a
 * provider-specific connection string and opens a connection. It then hands a text command to the
 * matching export method and, in console mode, asks the application to exit afterwards.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Data.SqlClient;
using CefSharp; //nuget пакет
using Npgsql;
using MySql.Data.MySqlClient;
namespace BI_data
{
    public partial class Form1 : Form
    {

        /// <summary>
        /// Checks and creates the four tables one after another on the caller's open command. Any
        /// failed catalog query, and any failed create other than the last, is logged and ends the
        /// method, so later tables are not attempted. The command's CommandText is overwritten at
        /// each step, so it holds the last statement run when the method returns.
        /// </summary>
        private void CreateTablesMSSQL(SqlCommand command, int find_idx)
        {
            // The query returns the table's name only when an object with that name exists and is
            // a user table; otherwise it returns no row.
            command.CommandText = "select name from dbo.sysobjects where id = object_id(N'УниверсальныеСписки_Списки') and OBJECTPROPERTY(id, N'IsUserTable') = 1";
            String number = "";
            try
            {
                 // With no row, ExecuteScalar yields null and Convert.ToString turns that into an
                 // empty string, which is what the check below tests for.
                 number = Convert.ToString(command.ExecuteScalar());
            }
            catch (Exception err)
            {
                 WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
                 return;
            }

            // An empty result means the table is missing. A non-empty name means it already
            // exists, so creation is skipped and existing data is left untouched.
            if (number.ToString() == "")
            {
                // Column layout for the lists table. The same columns appear in the PostgreSQL and
                // MySQL versions, with text types swapped per server (varchar(max), text,
                // longtext).
                var comm = "create table УниверсальныеСписки_Списки (NAME_ENTITY_GLOB varchar(max),ID int, NAME varchar(max),IBLOCK_TYPE_ID varchar(max),TIMESTAMP_X datetime,ACTIVE char(1))";
                command.CommandText = comm;
                try
                {
                    command.ExecuteNonQuery();  //создание таблиц
                }
                catch (Exception err)
                {
                    WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
                    return;
                }
               
            }

            // The same check-then-create pattern is repeated for the fields table; number is reset
            // so a value from the previous step cannot leak into this check.
            command.CommandText = "select name from dbo.sysobjects where id = object_id(N'УниверсальныеСписки_Поля') and OBJECTPROPERTY(id, N'IsUserTable') = 1";
            number = "";
            try
            {
                number = Convert.ToString(command.ExecuteScalar());
            }
            catch (Exception err)
            {
                WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
                return;
            }

            if (number.ToString() == "")
            {
                var comm = "create table УниверсальныеСписки_Поля (NAME_ENTITY_GLOB varchar(max),FIELD_ID varchar(max), NAME varchar(max),ID_LISTS int,MULTIPLE char(1),TYPE varchar(max))";
                command.CommandText = comm;
                try
                {
                    command.ExecuteNonQuery();  //создание таблиц
                }
                catch (Exception err)
                {
                    WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
                    return;
                }
            }


            command.CommandText = "select name from dbo.sysobjects where id = object_id(N'УниверсальныеСписки_Элементы') and OBJECTPROPERTY(id, N'IsUserTable') = 1";
            number = "";
            try
            {
                number = Convert.ToString(command.ExecuteScalar());
            }
            catch (Exception err)
            {
                WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
                return;
            }

            if (number.ToString() == "")
            {
                var comm = "create table УниверсальныеСписки_Элементы (NAME_ENTITY_GLOB varchar(max),ID varchar(max), NAME varchar(max),ID_LISTS int)";
                command.CommandText = comm;
                try
                {
                    command.ExecuteNonQuery();  //создание таблиц
                }
                catch (Exception err)
                {
                    WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
                    return;
                }
            }

            command.CommandText = "select name from dbo.sysobjects where id = object_id(N'УниверсальныеСписки_ЗначенияЭлементов') and OBJECTPROPERTY(id, N'IsUserTable') = 1";
         
            number = "";
            try
            {
                number = Convert.ToString(command.ExecuteScalar());
            }
            catch (Exception err)
            {
                WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
                return;
            }

            if (number.ToString() == "")
            {
                var comm = "create table УниверсальныеСписки_ЗначенияЭлементов (NAME_ENTITY_GLOB varchar(max),ID_LISTS int, ELEMENT_ID int,FIELD_ID varchar(max),VALUE varchar(max))";
                command.CommandText = comm;
                try
                {
                    command.ExecuteNonQuery();  //создание таблиц
                }
                catch (Exception err)
                {
                    // For the last table, a failed create is only logged. The method ends here
                    // either way, so there is nothing left to skip.
                    WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
                }
            }
        }


        /// <summary>
        /// PostgreSQL counterpart of CreateTablesMSSQL, with the same order of tables and the same
        /// early return on errors. It detects tables by counting matching rows in pg_tables instead
        /// of fetching a name.
        /// </summary>
        private void CreateTablesPostgres(NpgsqlCommand command, int find_idx)
        {
            // count() always returns exactly one row, so the scalar is a number. A missing table
            // gives 0, which becomes the string "0".
            command.CommandText = "select count(tablename) from pg_tables where tablename='УниверсальныеСписки_Списки'";
            String number = "";
            try
            {
                number = Convert.ToString(command.ExecuteScalar());
            }
            catch (Exception err)
            {
                WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
                return;
            }

            // The string "0" is the only result that triggers creation; any other count means the
            // table is already listed in pg_tables.
            if (number.ToString() == "0")
            {
                // text and timestamp stand in for the varchar(max) and datetime used in the SQL
                // Server version.
                var comm = "create table УниверсальныеСписки_Списки (NAME_ENTITY_GLOB text,ID int, NAME text,IBLOCK_TYPE_ID text,TIMESTAMP_X timestamp,ACTIVE char(1))";
                command.CommandText = comm;
                try
                {
                    command.ExecuteNonQuery();  //создание таблиц
                }
                catch (Exception err)
                {
                    WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
                    return;
                }

            }

            command.CommandText = "select count(tablename) from pg_tables where tablename='УниверсальныеСписки_Поля'";
            number = "";
            try
            {
                number = Convert.ToString(command.ExecuteScalar());
            }
            catch (Exception err)
            {
                WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
                return;
            }

            if (number.ToString() == "0")
            {
                var comm = "create table УниверсальныеСписки_Поля (NAME_ENTITY_GLOB text,FIELD_ID text, NAME text,ID_LISTS int,MULTIPLE char(1),TYPE text)";
                command.CommandText = comm;
                try
                {
                    command.ExecuteNonQuery();  //создание таблиц
                }
                catch (Exception err)
                {
                    WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
                    return;
                }
            }


            command.CommandText = "select count(tablename) from pg_tables where tablename='УниверсальныеСписки_Элементы'";
            number = "";
            try
            {
                number = Convert.ToString(command.ExecuteScalar());
            }
            catch (Exception err)
            {
                WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
                return;
            }

            if (number.ToString() == "0")
            {
                var comm = "create table УниверсальныеСписки_Элементы (NAME_ENTITY_GLOB text,ID text, NAME text,ID_LISTS int)";
                command.CommandText = comm;
                try
                {
                    command.ExecuteNonQuery();  //создание таблиц
                }
                catch (Exception err)
                {
                    WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
                    return;
                }
            }

            command.CommandText = "select count(tablename) from pg_tables where tablename='УниверсальныеСписки_ЗначенияЭлементов'";
            
            number = "";
            try
            {
                number = Convert.ToString(command.ExecuteScalar());
            }
            catch (Exception err)
            {
                WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
                return;
            }

            if (number.ToString() == "0")
            {
                var comm = "create table УниверсальныеСписки_ЗначенияЭлементов (NAME_ENTITY_GLOB text,ID_LISTS int, ELEMENT_ID int,FIELD_ID text,VALUE text)";
                command.CommandText = comm;
                try
                {
                    command.ExecuteNonQuery();  //создание таблиц
                }
                catch (Exception err)
                {
                    WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
                }
            }
        }


        /// <summary>
        /// MySQL counterpart of CreateTablesMSSQL, following the same table order and error
        /// handling. It uses SHOW TABLES LIKE to detect each table.
        /// </summary>
        private void CreateTablesMySQL(MySqlCommand command, int find_idx)
        {
            // SHOW TABLES returns one row per matching table name, or no rows. ExecuteScalar reads
            // the first column of the first row, or null when there is none.
            command.CommandText = "SHOW TABLES LIKE 'УниверсальныеСписки_Списки'";
            String number = "";
            try
            {
                number = Convert.ToString(command.ExecuteScalar());
            }
            catch (Exception err)
            {
                WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
                return;
            }

            // As in the SQL Server path, null becomes an empty string through Convert.ToString,
            // and an empty result means the table has to be created.
            if (number.ToString() == "")
            {
                // longtext is used for the free-text columns; the integer, datetime and char(1)
                // columns match the other two providers.
                var comm = "create table УниверсальныеСписки_Списки (NAME_ENTITY_GLOB longtext,ID int, NAME longtext,IBLOCK_TYPE_ID longtext,TIMESTAMP_X datetime,ACTIVE char(1))"; 
                command.CommandText = comm;
                try
                {
                    command.ExecuteNonQuery();  //создание таблиц
                }
                catch (Exception err)
                {
                    WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
                    return;
                }

            }

            command.CommandText = "SHOW TABLES LIKE 'УниверсальныеСписки_Поля'";
            number = "";
            try
            {
                number = Convert.ToString(command.ExecuteScalar());
            }
            catch (Exception err)
            {
                WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
                return;
            }

            if (number.ToString() == "")
            {
                var comm = "create table УниверсальныеСписки_Поля (NAME_ENTITY_GLOB longtext,FIELD_ID longtext, NAME longtext,ID_LISTS int,MULTIPLE char(1),TYPE longtext)";
                command.CommandText = comm;
                try
                {
                    command.ExecuteNonQuery();  //создание таблиц
                }
                catch (Exception err)
                {
                    WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
                    return;
                }
            }


            command.CommandText = "SHOW TABLES LIKE 'УниверсальныеСписки_Элементы'";
            number = "";
            try
            {
                number = Convert.ToString(command.ExecuteScalar());
            }
            catch (Exception err)
            {
                WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
                return;
            }

            if (number.ToString() == "")
            {
                var comm = "create table УниверсальныеСписки_Элементы (NAME_ENTITY_GLOB longtext,ID longtext, NAME longtext,ID_LISTS int)";
                command.CommandText = comm;
                try
                {
                    command.ExecuteNonQuery();  //создание таблиц
                }
                catch (Exception err)
                {
                    WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
                    return;
                }
            }

            command.CommandText = "SHOW TABLES LIKE 'УниверсальныеСписки_ЗначенияЭлементов'";
            
            number = "";
            try
            {
                number = Convert.ToString(command.ExecuteScalar());
            }
            catch (Exception err)
            {
                WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
                return;
            }

            if (number.ToString() == "")
            {
                var comm = "create table УниверсальныеСписки_ЗначенияЭлементов (NAME_ENTITY_GLOB longtext,ID_LISTS int, ELEMENT_ID int,FIELD_ID longtext,VALUE longtext)";
                command.CommandText = comm;
                try
                {
                    command.ExecuteNonQuery();  //создание таблиц
                }
                catch (Exception err)
                {
                    WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
                }
            }
        }



        /// <summary>
        /// Entry point for one export run. It takes an object so it can be passed where a single
        /// untyped argument is expected, and it casts that object to a string array. Element 0 is
        /// the entity name and element 1 is the database type; only "MSSQL", "MySQL" and
        /// "PostgreSQL" lead to a connection.
        /// </summary>
        private void SynhronBitrixExport(object x)
        {
            String NAME_ENTITY_GLOB_CONNECTION = "";        //строка поключения 

            // This value is both the key for the dtBTX lookup and the name passed on to the
            // provider-specific export method.
            String NAME_ENTITY_GLOB = ((string[])x)[0];     //NAME_ENTITY_GLOB

            //устанавливаем строку подключения взависимости от типа базы данных
            int find_idx = -1;
            // dtBTX is a two-dimensional array, so Length counts every cell. Dividing by
            // maxColumnDtBTX gives the number of rows. For example, 60 cells with 20 columns gives
            // 3 rows to scan.
            for (int i = 0; i < dtBTX.Length / maxColumnDtBTX; i++)
            {
                // A null in the first column ends the scan, so rows after the first empty one are
                // never examined.
                if (dtBTX[i, 0] == null) break;
                // The loop does not stop on a match, so if several rows share the entity name, the
                // last one found before the break is used.
                if (dtBTX[i, 0].ToString() == NAME_ENTITY_GLOB)
                {
                    find_idx = i;
                }
            }
         
            System.Data.Common.DbCommand command_stat = null;
            // The type string is compared with three separate if blocks, not an else chain. An
            // unrecognised value opens no connection and goes straight to the console-mode check
            // at the end.
            Object type = ((string[])x)[1];
            //
            if (type.ToString() == "MSSQL")
            {
                // When radioButton1 is checked, SQL Server uses Windows integrated authentication.
                // Otherwise it uses the stored user name and the password returned by DeShifrovka.
                // In both cases the catalog comes from column 12 of the entity's dtBTX row.
                if (radioButton1.Checked)
                    NAME_ENTITY_GLOB_CONNECTION = "Data Source=" + BI_data.Properties.Settings.Default.Server  + ";Integrated Security=True;Initial Catalog=" + dtBTX[find_idx, 12];  // иначе активдерикторий
                else
                    NAME_ENTITY_GLOB_CONNECTION = "Integrated Security=False;Data Source=" + BI_data.Properties.Settings.Default.Server + "; User ID=" + BI_data.Properties.Settings.Default.UserName + ";Password=" + DeShifrovka(BI_data.Properties.Settings.Default.PSW, "<encryption-password>", "<salt>", "SHA1", 2, "IV_PLACEHOLDER16", 256) + ";Initial Catalog=" + dtBTX[find_idx, 12];

                SqlCommand command = null;
                // The connection is kept in the connectSQL field, not a local variable, and it is
                // not closed in this method.
                connectSQL = new SqlConnection(NAME_ENTITY_GLOB_CONNECTION);
                try
                {
                    // If opening fails, flag_EndExport is set and the method returns at once. The
                    // export method is not called, and in console mode the exit request below is
                    // skipped as well.
                    connectSQL.Open();
                }
                catch (Exception) { flag_EndExport = true;  return; }
                command = connectSQL.CreateCommand();
                // The provider-specific command is also held as a base DbCommand, so CommandType
                // is set the same way in every branch.
                command_stat = command;
                command_stat.CommandType = CommandType.Text;

                SynhronBitrixExportMSSQL(NAME_ENTITY_GLOB, command);
            }

            if (type.ToString() == "MySQL")
            {
                // The MySQL connection string takes the database name from the same dtBTX column
                // 12 and requests the utf8 charset. It always uses stored credentials, with no
                // integrated-security option.
                NAME_ENTITY_GLOB_CONNECTION = "Database=" + dtBTX[find_idx, 12] + ";Data Source=" + BI_data.Properties.Settings.Default.Server + ";User Id=" + BI_data.Properties.Settings.Default.UserName + ";Password=" + DeShifrovka(BI_data.Properties.Settings.Default.PSW, "<encryption-password>", "<salt>", "SHA1", 2, "IV_PLACEHOLDER16", 256) + ";charset=utf8";
              
                connectMySQL = new MySqlConnection(NAME_ENTITY_GLOB_CONNECTION);
                try
                {
                    connectMySQL.Open();
                }
                catch (Exception) { flag_EndExport = true; return; }
                MySqlCommand command = connectMySQL.CreateCommand();
                command_stat = command;
                command_stat.CommandType = CommandType.Text;

                SynhronBitrixExportMySQL(NAME_ENTITY_GLOB, command);
            }


            if (type.ToString() == "PostgreSQL")
            {
                WriteLog("8", false);
                // The PostgreSQL connection string adds the stored port; the server, user,
                // password and database are built the same way as in the MySQL branch.
                NAME_ENTITY_GLOB_CONNECTION = "Server=" + BI_data.Properties.Settings.Default.Server + ";Port=" + BI_data.Properties.Settings.Default.Port + ";User ID=" + BI_data.Properties.Settings.Default.UserName + ";Password=" + DeShifrovka(BI_data.Properties.Settings.Default.PSW, "<encryption-password>", "<salt>", "SHA1", 2, "IV_PLACEHOLDER16", 256) + ";Database=" + dtBTX[find_idx, 12];
                connectPostgres = new NpgsqlConnection(NAME_ENTITY_GLOB_CONNECTION);

                try
                {
                    connectPostgres.Open();
                }
                catch (Exception) {
         

                    flag_EndExport = true;

                 
                    return; 
                }

                // After a successful open, the command is created on connectPostgres and passed to
                // the PostgreSQL export method together with the entity name.
                NpgsqlCommand command = connectPostgres.CreateCommand();
                command_stat = command;
                command_stat.CommandType = CommandType.Text;

                SynhronBitrixExportPostgres(NAME_ENTITY_GLOB, command);
            }


            // Console_export is checked only after the branches above finish. A run that fails to
            // connect has already returned and does not reach this point.
            if (Console_export)
            {
                // BeginInvoke queues Application.Exit on the form's UI thread and returns without
                // waiting, so this method can end while the exit is still pending.
                this.BeginInvoke(new Action(() => { Application.Exit(); }));
                return;
            }
        }

    }
}
