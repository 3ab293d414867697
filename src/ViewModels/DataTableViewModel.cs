using System.Data;

namespace BelsaTix.ViewModels
{
    /// <summary>
    /// The answer that the DataTables grid reads for one page.
    /// </summary>
    public class DataTableViewModel
    {
        public int draw { get; set; }
        public int recordsTotal { get; set; }
        public int recordsFiltered { get; set; }
        public DataTable data { get; set; }
    }
}
