// Stand-in for the Excel OLE DB provider (Microsoft.ACE.OLEDB.12.0), which can't be had here.
// Compiled into BI_data, these types take the place of System.Data.OleDb for the calling code.
// The workbook named by Data Source (.xlsx or .xls) is read with ExcelDataReader: the sheets are
// the tables, the first row gives the column names (HDR=YES) and every cell is read as text
// (IMEX=1). Only the members that BI_data calls exist.
using System;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using ExcelDataReader;

namespace System.Data.OleDb
{
    public sealed class OleDbSchemaGuid
    {
        public static readonly Guid Tables = new Guid("c8b52229-5cf3-11ce-ade5-00aa0044773d");
    }

    public class OleDbConnection
    {
        readonly string dataSource;
        DataSet sheets;

        public OleDbConnection(string connectionString)
        {
            dataSource = Regex.Match(connectionString, "Data Source=([^;]*)", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        /// <summary>Reads the whole workbook; throws when the file can't be opened or read.</summary>
        public void Open()
        {
            var read = new DataSet();
            using (FileStream stream = File.Open(dataSource, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
            {
                do
                {
                    DataTable sheet = read.Tables.Add(reader.Name + "$");
                    bool header = true;
                    while (reader.Read())
                    {
                        if (header)
                        {
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                string name = Convert.ToString(reader.GetValue(i));
                                sheet.Columns.Add(name == "" || sheet.Columns.Contains(name) ? "F" + (i + 1) : name, typeof(string));
                            }
                            header = false;
                            continue;
                        }
                        var cells = new object[sheet.Columns.Count];
                        for (int i = 0; i < cells.Length && i < reader.FieldCount; i++)
                        {
                            object value = reader.GetValue(i);
                            cells[i] = value == null ? (object)DBNull.Value : Convert.ToString(value);
                        }
                        sheet.Rows.Add(cells);
                    }
                } while (reader.NextResult());
            }
            sheets = read;
        }

        public void Close()
        {
            sheets = null;
        }

        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            var tables = new DataTable("Tables");
            foreach (string column in new[] { "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "TABLE_TYPE" })
                tables.Columns.Add(column);
            foreach (DataTable sheet in sheets.Tables)
                tables.Rows.Add(null, null, sheet.TableName, "TABLE");
            return tables;
        }

        internal DataTable Sheet(string name)
        {
            return sheets.Tables[name];
        }
    }

    public class OleDbDataAdapter
    {
        readonly string query;
        readonly OleDbConnection connection;

        public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection)
        {
            query = selectCommandText;
            connection = selectConnection;
        }

        /// <summary>Answers SELECT * FROM [sheet$].</summary>
        public int Fill(DataSet dataSet)
        {
            Match select = Regex.Match(query, @"^\s*SELECT\s+\*\s+FROM\s+\[(.+)\]\s*$", RegexOptions.IgnoreCase);
            if (!select.Success) throw new InvalidOperationException("Unsupported query: " + query);
            DataTable sheet = connection.Sheet(select.Groups[1].Value);
            if (sheet == null) throw new InvalidOperationException("No sheet " + select.Groups[1].Value);
            DataTable table = sheet.Copy();
            table.TableName = dataSet.Tables.Count == 0 ? "Table" : "Table" + dataSet.Tables.Count;
            dataSet.Tables.Add(table);
            return table.Rows.Count;
        }
    }
}
