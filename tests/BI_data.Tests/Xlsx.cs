/*
 * Builds a minimal .xlsx package in a temp file. Four fixed package parts link the workbook to one
 * sheet named Лист1, and the sheet holds the given rows of inline text cells in order. Returns the
 * path; the file is left on disk.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;

namespace BI_data.Tests
{
    /// <summary>Writes a one-sheet .xlsx of text cells, the first row the headers.</summary>
    static class Xlsx
    {
        public static string Write(params string[][] rows)
        {
            // A random file name gives each call its own file.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xlsx");
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                Add(zip, "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
                Add(zip, "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Add(zip, "xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Лист1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                Add(zip, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                // Rows and cells carry no r reference, so their position comes only from their
                // order.
                var sheet = new StringBuilder("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
                foreach (string[] row in rows)
                    sheet.Append("<row>" + string.Concat(row.Select(c => "<c t=\"inlineStr\"><is><t>" + SecurityElement.Escape(c) + "</t></is></c>")) + "</row>");
                Add(zip, "xl/worksheets/sheet1.xml", sheet.Append("</sheetData></worksheet>").ToString());
            }
            return path;
        }

        static void Add(ZipArchive zip, string name, string xml)
        {
            // Disposing the writer closes the entry stream before the next entry is created, which
            // ZipArchive in Create mode requires; StreamWriter's default UTF-8 matches the
            // declaration.
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
        }
    }
}
