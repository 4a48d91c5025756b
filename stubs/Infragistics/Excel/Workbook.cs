// Stands in for Infragistics.Documents.Excel (the Workbook, its worksheet collection and format):
// a Workbook is a ClosedXML XLWorkbook, saved to and loaded from real .xlsx files.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ClosedXML.Excel;

namespace Infragistics.Documents.Excel
{
    public enum WorkbookFormat
    {
        Excel2007
    }

    public class Workbook
    {
        private readonly XLWorkbook _xlWorkbook;

        /// <summary>
        /// A workbook made without a format starts with one sheet, "Sheet1": callers that build
        /// their own sheets remove it first, and a blank workbook shown as it is has a sheet to edit.
        /// </summary>
        public Workbook() : this(new XLWorkbook(), WorkbookFormat.Excel2007)
        {
            Worksheets.Add("Sheet1");
        }

        /// <summary>
        /// Starts with no sheets.
        /// </summary>
        public Workbook(WorkbookFormat format) : this(new XLWorkbook(), format)
        {
        }

        private Workbook(XLWorkbook xlWorkbook, WorkbookFormat format)
        {
            _xlWorkbook = xlWorkbook;
            CurrentFormat = format;
            Worksheets = new WorksheetCollection(xlWorkbook);
        }

        /// <summary>
        /// The format files are written in; ClosedXML writes the Excel 2007 (.xlsx) format.
        /// </summary>
        public WorkbookFormat CurrentFormat { get; private set; }

        public WorksheetCollection Worksheets { get; }

        public void SetCurrentFormat(WorkbookFormat format)
        {
            CurrentFormat = format;
        }

        /// <summary>
        /// Writes the workbook in the current format (.xlsx) whatever the file name's extension.
        /// </summary>
        public void Save(string fileName)
        {
            using (var stream = File.Create(fileName))
            {
                _xlWorkbook.SaveAs(stream);
            }
        }

        public static Workbook Load(string fileName)
        {
            return new Workbook(new XLWorkbook(fileName), WorkbookFormat.Excel2007);
        }
    }

    public class WorksheetCollection : IEnumerable<Worksheet>
    {
        private readonly XLWorkbook _xlWorkbook;
        private readonly List<Worksheet> _worksheets = new List<Worksheet>();

        internal WorksheetCollection(XLWorkbook xlWorkbook)
        {
            _xlWorkbook = xlWorkbook;
            foreach (var xlWorksheet in xlWorkbook.Worksheets)
            {
                _worksheets.Add(new Worksheet(xlWorksheet));
            }
        }

        public Worksheet this[int index] => _worksheets[index];

        /// <summary>
        /// The sheet with the given name (compared as Excel does, ignoring case).
        /// </summary>
        public Worksheet this[string name]
        {
            get
            {
                foreach (var worksheet in _worksheets)
                {
                    if (string.Equals(worksheet.Name, name, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return worksheet;
                    }
                }
                throw new KeyNotFoundException("No worksheet named " + name);
            }
        }

        public Worksheet Add(string name)
        {
            var worksheet = new Worksheet(_xlWorkbook.Worksheets.Add(name));
            _worksheets.Add(worksheet);
            Changed?.Invoke();
            return worksheet;
        }

        public void RemoveAt(int index)
        {
            _worksheets[index].XLWorksheet.Delete();
            _worksheets.RemoveAt(index);
            Changed?.Invoke();
        }

        /// <summary>
        /// Raised when a sheet is added or removed, so a spreadsheet showing the workbook can follow.
        /// </summary>
        internal event System.Action Changed;

        public IEnumerator<Worksheet> GetEnumerator() => _worksheets.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
