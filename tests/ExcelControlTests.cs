/*
 * Checks how ExcelControl loads and updates the Score sheet, using temporary copies of the shipped
 * Score.xlsx that each test first edits through Workbook.
 */
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace BigAssistant.Tests
{
    public class ExcelControlTests
    {
        /// <summary>
        /// Saves a copy of the shipped Score.xlsx, changed by edit, and returns its path.
        /// </summary>
        static string Workbook(Action<ISheet> edit)
        {
            XSSFWorkbook workbook;
            using (var file = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Score.xlsx")))
            {
                workbook = new XSSFWorkbook(file);
            }
            edit(workbook.GetSheet("Score"));
            // A fresh GUID name keeps each copy separate, so tests never read one another's
            // workbook.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            using (var file = File.Create(path))
            {
                workbook.Write(file);
            }
            return path;
        }

        [Fact]
        public void RepeatedNameRowsAreRemovedInsideAndAtEnd()
        {
            string path = Workbook(sheet =>
            {
                // Rows 1 to 5 get these names. Dropping the repeated Alice in row 3 moves Carol up
                // to row 3, and dropping the final Bob leaves row 3 as the last.
                string[] names = { "Alice", "Bob", "Alice", "Carol", "Bob" };
                for (int i = 0; i < names.Length; i++)
                {
                    (sheet.GetRow(i + 1) ?? sheet.CreateRow(i + 1)).CreateCell(0).SetCellValue(names[i]);
                }
            });

            var sheetRead = new ExcelControl(path).Sheet;

            Assert.Equal("Carol", sheetRead.GetRow(3).GetCell(0).StringCellValue);
            Assert.Equal(3, sheetRead.LastRowNum);
        }

        [Fact]
        public void LackingHeaderCommentThrowsAfterCompleteWorkbook()
        {
            // An untouched copy must load first, so the later throw can only come from taking the
            // comment off the header cell in column J.
            new ExcelControl(Workbook(sheet => { }));
            string path = Workbook(sheet => sheet.GetRow(0).GetCell(9).RemoveCellComment());

            // Assert.Throws wants exactly Exception, so a derived exception type would fail the
            // test.
            var error = Assert.Throws<Exception>(() => new ExcelControl(path));

            Assert.Equal("Error : Lack of Keyword \"Sun.\"", error.Message);
        }

        [Fact]
        public void HeaderOnlySheetLoads()
        {
            var excel = new ExcelControl(Workbook(sheet => sheet.RemoveRow(sheet.GetRow(1))));

            Assert.Equal(0, excel.Sheet.LastRowNum);
        }

        [Fact]
        public void MemberWithoutScoreKeepsStoredTotal()
        {
            var excel = new ExcelControl(Workbook(sheet =>
            {
                sheet.GetRow(1).CreateCell(0).SetCellValue("Alice");
                sheet.GetRow(1).CreateCell(2).SetCellValue(50);
            }));

            // ScoreUpdate is non-public and is invoked by reflection; if it were renamed,
            // GetMethod would return null and the call would fail.
            typeof(ExcelControl).GetMethod("ScoreUpdate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(excel, null);

            Assert.Equal(50, excel.Sheet.GetRow(1).GetCell(2).NumericCellValue);
        }
    }
}
