/*
 * Writes a single-sheet .xlsx workbook, either through an instance API or from a whole DataTable
 * in one call. Initialize builds the package parts, the shared string table and a stylesheet with
 * a few fixed cell styles, then leaves an empty SheetData to fill. Callers must call AppendRow
 * before any AppendCell, because cells go into the most recently appended row. Strings are stored
 * once in the shared string table, and extra number formats are added to the live stylesheet as
 * they are first requested. Disposing the instance disposes the underlying SpreadsheetDocument.
 */
namespace Lorsalia.Utilities.Generic
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    using Cell = DocumentFormat.OpenXml.Spreadsheet.Cell;
    using CellFormat = DocumentFormat.OpenXml.Spreadsheet.CellFormat;
    using CellFormats = DocumentFormat.OpenXml.Spreadsheet.CellFormats;
    using CellValue = DocumentFormat.OpenXml.Spreadsheet.CellValue;
    using CellValues = DocumentFormat.OpenXml.Spreadsheet.CellValues;
    using Column = DocumentFormat.OpenXml.Spreadsheet.Column;
    using Columns = DocumentFormat.OpenXml.Spreadsheet.Columns;
    using Fill = DocumentFormat.OpenXml.Spreadsheet.Fill;
    using Fills = DocumentFormat.OpenXml.Spreadsheet.Fills;
    using Font = DocumentFormat.OpenXml.Spreadsheet.Font;
    using Fonts = DocumentFormat.OpenXml.Spreadsheet.Fonts;
    using NumberingFormat = DocumentFormat.OpenXml.Spreadsheet.NumberingFormat;
    using NumberingFormats = DocumentFormat.OpenXml.Spreadsheet.NumberingFormats;
    using Row = DocumentFormat.OpenXml.Spreadsheet.Row;
    using SharedStringTable = DocumentFormat.OpenXml.Spreadsheet.SharedStringTable;
    using Sheet = DocumentFormat.OpenXml.Spreadsheet.Sheet;
    using Sheets = DocumentFormat.OpenXml.Spreadsheet.Sheets;
    using SheetData = DocumentFormat.OpenXml.Spreadsheet.SheetData;
    using SpreadsheetDocument = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument;
    using Text = DocumentFormat.OpenXml.Spreadsheet.Text;
    using Workbook = DocumentFormat.OpenXml.Spreadsheet.Workbook;
    using Worksheet = DocumentFormat.OpenXml.Spreadsheet.Worksheet;
    using WorkbookStylesPart = DocumentFormat.OpenXml.Packaging.WorkbookStylesPart;
    using Stylesheet = DocumentFormat.OpenXml.Spreadsheet.Stylesheet;
    using Alignment = DocumentFormat.OpenXml.Spreadsheet.Alignment;
    using Border = DocumentFormat.OpenXml.Spreadsheet.Border;
    using Borders = DocumentFormat.OpenXml.Spreadsheet.Borders;

    public class OpenXmlSpreadsheetCreator : IDisposable
    {
        /// <summary>
        /// Package being written; it is disposed in Dispose(true).
        /// </summary>
        private SpreadsheetDocument m_Document;

        /// <summary>
        /// Container that receives every row from AppendRow.
        /// </summary>
        private SheetData m_SheetData;

        /// <summary>
        /// Shared string table, kept in the same order as m_SharedStringLookup so a dictionary
        /// value is also the item's position in the table.
        /// </summary>
        private SharedStringTable m_StringTable;

        /// <summary>
        /// Maps each distinct string (after NUL replacement) to its shared-string index; for the
        /// inputs "a", "b", "a" the indices are 0, 1, 0.
        /// </summary>
        private Dictionary<string, int> m_SharedStringLookup = new Dictionary<string, int>();

        /// <summary>
        /// Cell style index for DateTime cells; with the formats added in Initialize this is 2.
        /// </summary>
        private UInt32 m_DateTimeStampStyleIndex;

        /// <summary>
        /// Cell style index used for strings that contain CRLF; with the formats added in
        /// Initialize this is 1.
        /// </summary>
        private UInt32 m_WrapTextStyleIndex;

        /// <summary>
        /// Cell style index for int cells; with the formats added in Initialize this is 3.
        /// </summary>
        private UInt32 m_IntFormatStyleIndex;

        /// <summary>
        /// Cache from a custom format string to its cell style index, so each distinct format is
        /// added to the stylesheet only once.
        /// </summary>
        private Dictionary<string, UInt32> m_FmtToStyleIndex = new Dictionary<string, UInt32>();

        /// <summary>
        /// Row that AppendCell writes into; it is null until the first AppendRow.
        /// </summary>
        private Row m_CurrentRow;

        /// <summary>
        /// Set only when column widths are passed in.
        /// </summary>
        private Columns m_Columns;

        /// <summary>
        /// Kept after Initialize because this object is the one the Stylesheet holds, so formats
        /// added later by GetStyleIndex still end up in the saved stylesheet.
        /// </summary>
        private NumberingFormats m_NumberingFormats;

        private CellFormats m_CellFormats;

        /// <summary>
        /// Key in DataColumn.ExtendedProperties; its string value is used as the number format code
        /// for every data cell in that column.
        /// </summary>
        public const string CUSTOM_FORMAT = "customFormat";


        public OpenXmlSpreadsheetCreator(string filePath, IEnumerable<double> columnWidths = null)
        {
            // Creates the package at the path and builds the empty workbook structure.
            this.m_Document = SpreadsheetDocument.Create(filePath, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
            this.Initialize(columnWidths);
        }

        public OpenXmlSpreadsheetCreator(Stream stream, IEnumerable<double> columnWidths = null)
        {
            this.m_Document = SpreadsheetDocument.Create(stream, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
            this.Initialize(columnWidths);
        }

        /// <summary>
        /// Builds the workbook, shared string, style and worksheet parts; the order of the cell
        /// formats appended here decides the fixed style indices 0 to 3.
        /// </summary>
        private void Initialize(IEnumerable<double> columnWidths)
        {
            var workbookPart = this.m_Document.AddWorkbookPart();

            var sharedStringPart = workbookPart.AddNewPart<DocumentFormat.OpenXml.Packaging.SharedStringTablePart>();
            sharedStringPart.SharedStringTable = new SharedStringTable();
            this.m_StringTable = sharedStringPart.SharedStringTable;

            var stylePart = workbookPart.AddNewPart<WorkbookStylesPart>();

            var numberingFormats = new NumberingFormats();
            var cellFormats = new CellFormats();
            this.m_NumberingFormats = numberingFormats;
            this.m_CellFormats = cellFormats;

            // Index 0 must exist because cells with no StyleIndex use style 0.
            cellFormats.Append(new CellFormat()); // default cell style with style id=0

            // wrapped text
            this.m_WrapTextStyleIndex = this.AddFormat(null, null, cellFormats, new CellFormat(new Alignment() { WrapText = true }));

            // Each AddFormat call with a format code adds a numbering format and a cell format, so
            // the date style gets format id 164 and cell style 2, and the int style gets format id
            // 165 and cell style 3.
            this.m_DateTimeStampStyleIndex = this.AddFormat(numberingFormats, cellFormats, "dd-mmm-yyyy hh:mm:ss");
            this.m_IntFormatStyleIndex = this.AddFormat(numberingFormats, cellFormats, "[Blue]#,###");

            // Fonts, Fills and Borders each hold one default entry so that the id 0 referenced by
            // default cell formats exists.
            stylePart.Stylesheet = new Stylesheet
            {
                Fonts = new Fonts(new Font()),
                Fills = new Fills(new Fill()),
                Borders = new Borders(new Border()),
                NumberingFormats = numberingFormats,
                CellFormats = cellFormats,
            };

            workbookPart.Workbook = new Workbook();
            // https://msdn.microsoft.com/en-us/library/office/documentformat.openxml.spreadsheet.sheets.aspx
            workbookPart.Workbook.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
            var sheets = new Sheets();
            // The Id "rId1" must match the relationship id given to the worksheet part below,
            // since that id links the sheet entry to its part.
            var sheet1 = new Sheet { Name = "Sheet1", SheetId = 1, Id = "rId1" };
            sheets.Append(sheet1);

            workbookPart.Workbook.Append(sheets);

            // Adds the worksheet part under the relationship id that the Sheet entry refers to.
            var worksheetPart = workbookPart.AddNewPart<DocumentFormat.OpenXml.Packaging.WorksheetPart>("rId1");
            var worksheet = new Worksheet();
            worksheetPart.Worksheet = worksheet;

            // Each width becomes a Column covering just one column, numbered from 1 in input
            // order, so the first width applies to column A.
            if (columnWidths != null)
            {
                this.m_Columns = new Columns();
                uint colIndex = 1;
                foreach (var width in columnWidths)
                {
                    // Passes the condition width > 0 and a message to
                    // DebuggingNoTranslate.AlwaysAssertNoStack for each width.
                    DebuggingNoTranslate.AlwaysAssertNoStack(width > 0, "Width is too small");
                    var column = new Column();
                    column.Width = width;
                    column.Min = colIndex;
                    column.Max = colIndex;
                    this.m_Columns.Append(column);
                    ++colIndex;
                }
                // Columns are appended before SheetData because the worksheet schema requires the
                // cols element to come first.
                worksheet.Append(this.m_Columns);
            }

            var sheetData = new SheetData();
            worksheet.Append(sheetData);
            this.m_SheetData = sheetData;
        }

        /// <summary>
        /// Adds a numbering format with the given code and an empty cell format that uses it;
        /// returns the new cell style index.
        /// </summary>
        private UInt32 AddFormat(NumberingFormats numFmts, CellFormats cellFmts, string format)
        {
            return this.AddFormat(numFmts, new NumberingFormat() { FormatCode = format }, cellFmts, new CellFormat());
        }

        /// <summary>
        /// Appends cellFormat and returns its zero-based position as the style index; when numFmts
        /// is given, the new numbering format id is 164 plus the number of formats already present,
        /// so the first is 164, the next 165 and so on.
        /// </summary>
        private UInt32 AddFormat(NumberingFormats numFmts, NumberingFormat numberingFormat, CellFormats cellFmts, CellFormat cellFormat)
        {
            if (numFmts != null)
            {
                // Numbering format ids below 164 are reserved for built-in formats in
                // SpreadsheetML.
                UInt32 numFmtId = 164; // first number format index not reserved
                numberingFormat.NumberFormatId = (UInt32)(numFmtId + numFmts.ChildElements.Count);
                numFmts.Append(numberingFormat);
                cellFormat.NumberFormatId = numberingFormat.NumberFormatId;
                cellFormat.ApplyNumberFormat = true;
            }

            cellFmts.Append(cellFormat);

            // style index
            return (UInt32)(cellFmts.ChildElements.Count - 1);
        }

        /// <summary>
        /// Starts a new row and makes it the target of later AppendCell calls; rows and cells carry
        /// no explicit references, so their order of appending gives their positions.
        /// </summary>
        public Row AppendRow()
        {
            var row = new Row();
            this.m_SheetData.Append(row);
            this.m_CurrentRow = row;
            return row;
        }

        /// <summary>
        /// Each AppendCell overload builds a cell through the matching CreateCell and adds it to
        /// m_CurrentRow, which AppendRow must have set first.
        /// </summary>
        public Cell AppendCell(DateTime value)
        {
            var cell = this.CreateCell(value);
            this.m_CurrentRow.Append(cell);
            return cell;
        }

        public Cell AppendCell(int value)
        {
            var cell = this.CreateCell(value);
            this.m_CurrentRow.Append(cell);
            return cell;
        }

        public Cell AppendCell(double value)
        {
            var cell = this.CreateCell(value);
            this.m_CurrentRow.Append(cell);
            return cell;
        }

        public Cell AppendCell(decimal value)
        {
            var cell = this.CreateCell(value);
            this.m_CurrentRow.Append(cell);
            return cell;
        }

        public Cell AppendCell(bool value)
        {
            var cell = this.CreateCell(value);
            this.m_CurrentRow.Append(cell);
            return cell;
        }

        public Cell AppendCell(string value)
        {
            var cell = this.CreateCell(value);
            this.m_CurrentRow.Append(cell);
            return cell;
        }

        /// <summary>
        /// Adds an empty cell so that later cells in the row keep their column positions, for
        /// example for null or DBNull values.
        /// </summary>
        public Cell AppendCell()
        {
            var cell = this.CreateCell();
            this.m_CurrentRow.Append(cell);
            return cell;
        }

        /// <summary>
        /// Returns null for a null or whitespace format, which leaves the cell's own style in
        /// place; otherwise returns the cached style index, or adds a new numbering format and cell
        /// format on first use.
        /// </summary>
        private uint? GetStyleIndex(string fmt)
        {
            if (string.IsNullOrWhiteSpace(fmt))
            {
                return null;
            }

            UInt32 value;
            if (this.m_FmtToStyleIndex.TryGetValue(fmt, out value))
            {
                return value;
            }

            this.m_FmtToStyleIndex[fmt] = this.AddFormat(this.m_NumberingFormats, this.m_CellFormats, fmt);
            return this.m_FmtToStyleIndex[fmt];

        }

        private Cell CreateCell(DateTime value)
        {
            // Dates are stored as OLE Automation serial numbers with an invariant decimal point,
            // and the date style shows them in the date-time format.
            var serialDate = value.ToOADate().ToString(CultureInfo.InvariantCulture);
            return new Cell { DataType = CellValues.Number, CellValue = new CellValue(serialDate), StyleIndex = m_DateTimeStampStyleIndex };
        }

        private Cell CreateCell(string value, bool doNotUse)
        {
            // No Index
            return new Cell { DataType = CellValues.String, CellValue = new CellValue(value) };
        }

        private Cell CreateCell(bool value)
        {
            // No Index
            var text = value ? "1" : "0";
            // Boolean cells hold "1" or "0".
            return new Cell { DataType = CellValues.Boolean, CellValue = new CellValue(text) };
        }

        /// <summary>
        /// Stores the string in the shared string table once and returns a cell holding its index.
        /// </summary>
        private Cell CreateCell(string value)
        {
            // NUL characters are replaced with spaces before the lookup, so two strings that
            // differ only by NUL versus space share one entry.
            if (value.Contains('\0'))
            {
                value = value.Replace('\0', ' ');
            }

            int strIndex;
            if (!m_SharedStringLookup.TryGetValue(value, out strIndex))
            {
                // New strings take the next index, which equals the table's item count because
                // both grow together.
                strIndex = m_SharedStringLookup.Count;
                m_SharedStringLookup.Add(value, strIndex);

                // http://stackoverflow.com/questions/1385605/inline-strings-in-xlsx-worksheet-xml

                m_StringTable.AppendChild(new DocumentFormat.OpenXml.Spreadsheet.SharedStringItem(new Text(value)));
                // Saves the shared string table part after each new item is added.
                m_StringTable.Save();
            }

            var str = new Cell { DataType = CellValues.SharedString, CellValue = new CellValue(strIndex.ToString()) };

            // Only CRLF triggers the wrap style; a lone LF leaves the cell unstyled.
            if (value.Contains("\r\n"))
            {
                str.StyleIndex = m_WrapTextStyleIndex;
            }

            return str;
        }

        private Cell CreateCell(int value)
        {
            // No Index
            var text = value.ToString();
            // Int cells get the int style, which shows blue text with thousands separators.
            return new Cell { DataType = CellValues.Number, CellValue = new CellValue(text), StyleIndex = m_IntFormatStyleIndex };
        }

        private Cell CreateCell(double value)
        {
            // No Index
            var text = value.ToString(CultureInfo.InvariantCulture);
            // Invariant culture keeps '.' as the decimal separator whatever the current culture
            // is; double and decimal cells get no style.
            return new Cell { DataType = CellValues.Number, CellValue = new CellValue(text) };
        }

        private Cell CreateCell(decimal value)
        {
            // No Index
            var text = value.ToString(CultureInfo.InvariantCulture);
            return new Cell { DataType = CellValues.Number, CellValue = new CellValue(text) };
        }

        private Cell CreateCell()
        {
            return new Cell();
        }

        /// <summary>
        /// Writes the table to a stream; see the three-argument Save.
        /// </summary>
        public static void Save(DataTable tbl, Stream strm, Func<bool> noNewRows = null)
        {
            Save(tbl, w => new OpenXmlSpreadsheetCreator(strm, w), noNewRows);
        }

        /// <summary>
        /// Writes the table to a file path; see the three-argument Save.
        /// </summary>
        public static void Save(DataTable tbl, string filename, Func<bool> noNewRows = null)
        {
            Save(tbl, w => new OpenXmlSpreadsheetCreator(filename, w), noNewRows);
        }

        /// <summary>
        /// Derives column widths from the table, builds the writer through creator, writes a header
        /// row of column names, then one row per DataRow; if noNewRows returns true before a row,
        /// writing stops and only the rows already written are kept.
        /// </summary>
        public static void Save(DataTable tbl, Func<IList<double>, OpenXmlSpreadsheetCreator> creator, Func<bool> noNewRows = null)
        {
            var columnWidth = new List<double>();
            double minWidth = 6;
            double maxWidth = 100;
            double spaceWidth = 4;

            foreach (DataColumn col in tbl.Columns)
            {
                // Width estimate in characters: the longer of the name length plus 2 and a value
                // length, plus 4, clamped to 6..100; a column "Name" whose longest string is
                // "Hello\r\nWorld" counts 5 up to the CR, giving max(6, 5) + 4 = 10, and a
                // DateTime column "At" gives max(4, 20) + 4 = 24.
                var colNameLen = col.ColumnName.Length + 2;

                int valueLen = 0;
                if (col.DataType == typeof(DateTime))
                {
                    valueLen = 20;
                }
                else if (col.DataType == typeof(string))
                {
                    foreach (DataRow row in tbl.Rows)
                    {
                        var st = row[col.ColumnName] as string;
                        if (st != null)
                        {
                            // Only the text before the first CR counts, since a CRLF string is
                            // shown wrapped.
                            var lineBreakPos = st.IndexOf('\r');
                            if (lineBreakPos < 0)
                            {
                                valueLen = Math.Max(valueLen, st.Length);
                            }
                            else
                            {
                                valueLen = Math.Max(valueLen, lineBreakPos);
                            }
                        }
                    }
                }
                else
                {
                    valueLen = 6;
                }

                int width = Math.Max(colNameLen, valueLen) + (int)spaceWidth;
                columnWidth.Add((width < minWidth) ? minWidth : ((width > maxWidth) ? maxWidth : width));
            }

            using (var spreadsheet = creator(columnWidth))
            {
                spreadsheet.AppendRow();
                // Custom formats are held per column position so that the value loop can find them
                // by colIndex alongside ItemArray.
                var customFormatLookup = new List<string>();

                foreach (DataColumn col in tbl.Columns)
                {
                    spreadsheet.AppendCell(col.ColumnName);
                    if (col.ExtendedProperties.ContainsKey(CUSTOM_FORMAT))
                    {
                        customFormatLookup.Add((string)col.ExtendedProperties[CUSTOM_FORMAT]);
                    }
                    else
                    {
                        customFormatLookup.Add(null);
                    }
                }

                foreach (DataRow row in tbl.Rows)
                {
                    if (noNewRows != null)
                    {
                        if (noNewRows())
                        {
                            // abort
                            return;
                        }
                    }
                    spreadsheet.AppendRow();
                    int colIndex = 0;
                    // Values are matched by exact runtime type; other numeric types such as long
                    // or float fall into the final branch.
                    foreach (var value in row.ItemArray)
                    {
                        Cell cell;
                        if (value == null)
                        {
                            cell = spreadsheet.AppendCell();
                        }
                        else if (value == DBNull.Value)
                        {
                            cell = spreadsheet.AppendCell();
                        }
                        else if (value is string)
                        {
                            cell = spreadsheet.AppendCell((string)value);
                        }
                        else if (value is int)
                        {
                            cell = spreadsheet.AppendCell((int)value);
                        }
                        else if (value is double)
                        {
                            cell = spreadsheet.AppendCell((double)value);
                        }
                        else if (value is decimal)
                        {
                            cell = spreadsheet.AppendCell((decimal)value);
                        }
                        else if (value is bool)
                        {
                            cell = spreadsheet.AppendCell((bool)value);
                        }
                        else if (value is DateTime)
                        {
                            cell = spreadsheet.AppendCell((DateTime)value);
                        }
                        else
                        {
                            DebuggingNoTranslate.AlwaysAssertNoStack(false, "Unsupported type: {0}", value.GetType());
                            cell = null;
                        }

                        // A column's custom format replaces the cell's own StyleIndex, so a
                        // DateTime or int column with a custom format loses its built-in style.
                        var customFormat = customFormatLookup[colIndex++];
                        var styleIndex = spreadsheet.GetStyleIndex(customFormat);
                        if (styleIndex != null)
                        {
                            cell.StyleIndex = styleIndex.Value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The finalizer passes false, so the document object is not touched from the finalizer
        /// thread.
        /// </summary>
        ~OpenXmlSpreadsheetCreator()
        {
            Dispose(false);
        }

        private bool m_Disposed;

        /// <summary>
        /// Disposes the document only when called from Dispose(); m_Disposed makes repeated calls
        /// do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!m_Disposed)
            {
                if (disposing)
                {
                    if (m_Document != null)
                    {
                        m_Document.Dispose();
                    }
                }
                m_Disposed = true;
            }
        }

        /// <summary>
        /// Disposing the SpreadsheetDocument saves and closes the package, so the output is
        /// complete only after this call.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
