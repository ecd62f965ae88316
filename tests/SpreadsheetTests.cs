using System;
using System.Data;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Lorsalia.Utilities.Generic;
using Xunit;

namespace IxleTo.Tests
{
    public class SpreadsheetTests
    {
        /// <summary>
        /// Reopens a saved workbook and returns its rows' cells and the workbook part.
        /// </summary>
        static Cell[][] Read(MemoryStream saved, out WorkbookPart part)
        {
            // ToArray works even on a closed MemoryStream, so copying the bytes reads the workbook
            // whatever the creator did with its stream.
            var doc = SpreadsheetDocument.Open(new MemoryStream(saved.ToArray()), false);
            part = doc.WorkbookPart;
            // Single throws unless the workbook has exactly one worksheet.
            return part.WorksheetParts.Single().Worksheet.Descendants<Row>().Select(r => r.Elements<Cell>().ToArray()).ToArray();
        }

        static string Shared(WorkbookPart part, Cell cell)
        {
            Assert.Equal(CellValues.SharedString, cell.DataType.Value);
            // A shared-string cell holds an index into the shared string table.
            return part.SharedStringTablePart.SharedStringTable.Elements<SharedStringItem>().ElementAt(int.Parse(cell.CellValue.Text)).InnerText;
        }

        static CellFormat Style(WorkbookPart part, Cell cell)
        {
            // StyleIndex is a position in CellFormats.
            return part.WorkbookStylesPart.Stylesheet.CellFormats.Elements<CellFormat>().ElementAt((int)cell.StyleIndex.Value);
        }

        static string FormatCode(WorkbookPart part, Cell cell)
        {
            var id = Style(part, cell).NumberFormatId.Value;
            // Single fails if the format id is a built-in one that is not listed in
            // NumberingFormats.
            return part.WorkbookStylesPart.Stylesheet.NumberingFormats.Elements<NumberingFormat>().Single(f => f.NumberFormatId.Value == id).FormatCode;
        }

        [Fact]
        public void RowsWrittenCellByCellReadBackWithTheirTypesAndStyles()
        {
            var when = new DateTime(2021, 3, 4, 18, 0, 0);
            var stream = new MemoryStream();
            // The widths are given per column in order and read back as columns 1 and 2.
            using (var sheet = new OpenXmlSpreadsheetCreator(stream, new[] { 20.0, 10.0 }))
            {
                sheet.AppendRow();
                sheet.AppendCell("name");
                sheet.AppendCell(1234);
                sheet.AppendCell(when);
                sheet.AppendCell("line 1\r\nline 2");
                sheet.AppendRow();
                sheet.AppendCell("name");
                sheet.AppendCell("a\0b");
                sheet.AppendCell(true);
                // With no argument, the cell is written without a value.
                sheet.AppendCell();
            }

            var rows = Read(stream, out var part);
            Assert.Equal(new[] { 20.0, 10.0 }, part.WorksheetParts.Single().Worksheet.Descendants<Column>().Select(c => c.Width.Value));
            Assert.Equal(new[] { 1u, 2u }, part.WorksheetParts.Single().Worksheet.Descendants<Column>().Select(c => c.Min.Value));

            Assert.Equal("name", Shared(part, rows[0][0]));
            // A plain string cell gets no style.
            Assert.Null(rows[0][0].StyleIndex);
            Assert.Equal(CellValues.Number, rows[0][1].DataType.Value);
            Assert.Equal("1234", rows[0][1].CellValue.Text);
            // Numbers get the blue thousands-separated format.
            Assert.Equal("[Blue]#,###", FormatCode(part, rows[0][1]));
            // Dates are stored as OLE Automation numbers. The invariant culture reads the decimal
            // point the same way in every locale.
            Assert.Equal(when, DateTime.FromOADate(double.Parse(rows[0][2].CellValue.Text, System.Globalization.CultureInfo.InvariantCulture)));
            Assert.Equal("dd-mmm-yyyy hh:mm:ss", FormatCode(part, rows[0][2]));
            // XML reads the CRLF back as LF.
            Assert.Equal("line 1\nline 2", Shared(part, rows[0][3]));
            // Text containing a line break gets a style that wraps.
            Assert.True(Style(part, rows[0][3]).Alignment.WrapText.Value);

            // Equal strings share one entry; NUL becomes a space.
            Assert.Equal(rows[0][0].CellValue.Text, rows[1][0].CellValue.Text);
            Assert.Equal("a b", Shared(part, rows[1][1]));
            // There are three entries: "name", the two-line text and "a b".
            Assert.Equal(3, part.SharedStringTablePart.SharedStringTable.Elements<SharedStringItem>().Count());
            Assert.Equal(CellValues.Boolean, rows[1][2].DataType.Value);
            // True is stored as "1".
            Assert.Equal("1", rows[1][2].CellValue.Text);
            Assert.Null(rows[1][3].CellValue);
        }

        static DataTable Table()
        {
            var table = new DataTable();
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Count", typeof(int));
            table.Columns.Add("When", typeof(DateTime));
            // This extended property gives the column its own number format.
            table.Columns.Add("Amount", typeof(double)).ExtendedProperties[OpenXmlSpreadsheetCreator.CUSTOM_FORMAT] = "0.00";
            // The text after the line break does not widen the column.
            table.Rows.Add(new string('x', 30) + "\r\nmore text that is not counted", 7, new DateTime(2020, 1, 2), 1.5);
            table.Rows.Add("short", DBNull.Value, new DateTime(2020, 1, 3), 2.25);
            return table;
        }

        [Fact]
        public void DataTableIsSavedWithHeaderWidthsAndColumnFormats()
        {
            var stream = new MemoryStream();
            OpenXmlSpreadsheetCreator.Save(Table(), stream);

            var rows = Read(stream, out var part);
            Assert.Equal(new[] { "Name", "Count", "When", "Amount" }, rows[0].Select(c => Shared(part, c)));
            // max(name + 2, first line) + 4, at least 6: 30 + 4, 6 + 4, 20 + 4, 8 + 4.
            Assert.Equal(new[] { 34.0, 11.0, 24.0, 12.0 }, part.WorksheetParts.Single().Worksheet.Descendants<Column>().Select(c => c.Width.Value));
            // The header row plus the two data rows.
            Assert.Equal(3, rows.Length);
            Assert.Equal("7", rows[1][1].CellValue.Text);
            // A DBNull value gives a cell with no value.
            Assert.Null(rows[2][1].CellValue);
            Assert.Equal("2.25", rows[2][3].CellValue.Text);
            // The custom format is added once and shared by the column's cells.
            Assert.Equal(rows[1][3].StyleIndex.Value, rows[2][3].StyleIndex.Value);
            Assert.Equal("0.00", FormatCode(part, rows[1][3]));
            // DateTime columns get the same date format that AppendCell(DateTime) uses.
            Assert.Equal("dd-mmm-yyyy hh:mm:ss", FormatCode(part, rows[2][2]));
        }

        [Fact]
        public void SavingStopsBeforeTheNextRowWhenAsked()
        {
            var stream = new MemoryStream();
            int asked = 0;
            // The callback returns false on its first call and true on its second. Going by the
            // two rows read back, it is asked before each data row, so only the header and the
            // first data row are written.
            OpenXmlSpreadsheetCreator.Save(Table(), stream, () => ++asked > 1);

            var rows = Read(stream, out var part);
            Assert.Equal(2, rows.Length);
            Assert.Equal("7", rows[1][1].CellValue.Text);
        }
    }
}
