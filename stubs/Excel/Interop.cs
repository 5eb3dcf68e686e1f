// Stand-in for Microsoft.Office.Interop.Excel, which can't be had here: just the types and
// members that button8_Click uses, so that it compiles. There is no COM here, so creating
// Excel.Application fails and button8_Click reaches its own catch.
namespace Microsoft.Office.Interop.Excel
{
    public interface Application
    {
        Workbooks Workbooks { get; }
        bool Visible { get; set; }
    }

    public interface Workbooks
    {
        Workbook Add(object Template);
    }

    public interface Workbook
    {
        Sheets Sheets { get; }
    }

    public interface Sheets
    {
        object this[object Index] { get; }
    }

    public interface Worksheet
    {
        Range Cells { get; }
    }

    public interface Range
    {
        object this[object RowIndex, object ColumnIndex] { get; set; }
    }
}
