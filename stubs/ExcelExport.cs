// Stand-in for the maker's Scientia.Data.ExcelClient.ExcelExport: writes the table or the reader
// as an xlsx workbook through MiniExcel, on one sheet with the given name, the column names in
// the first row when header is set.
using MiniExcelLibs;
using System.Data;
using System.IO;

namespace Scientia.Data.ExcelClient
{
    public static class ExcelExport
    {
        public enum Format
        {
            Xlsx
        }

        public static byte[] ExportToBytes(Format format, DataTable table, string sheetName, bool header) => Save(table, sheetName, header);

        public static byte[] ExportToBytes(IDataReader reader, string sheetName, bool header) => Save(reader, sheetName, header);

        private static byte[] Save(object value, string sheetName, bool header)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                stream.SaveAs(value, header, sheetName, ExcelType.XLSX);
                return stream.ToArray();
            }
        }
    }
}
