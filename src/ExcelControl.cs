/*
 * Loads a score workbook, finds its keyed columns and member rows, merges totals recognized from
 * screenshots into it, writes day formulas and saves it. Each constructor runs Load, which opens
 * the file and picks the sheet. Load then calls ReadKey, CheckKey, ReadMember and ReadStyle in
 * that order, because the later steps use the column indexes found first. DataIOCR sends each file
 * from Folder.GetFiles to iOCR and folds each successful result into Member through DataUpdate.
 * ExcelUpdate then writes formatting, totals and formulas and saves to OutputPath. Member,
 * KeyIndex, MemberMaxIndex and Style are shared by all these steps.
 */
using NPOI.SS.UserModel;
using NPOI.HSSF.UserModel;
using System.Collections.Generic;
using System.IO;
using System;
using System.Windows.Controls;
using NPOI.XSSF.UserModel;
using static BigAssistant.MainWindow;
using NPOI.SS.Util;
using Newtonsoft.Json;

namespace BigAssistant
{
    class ExcelControl
    {
        public string InputPath { get; set; }
        public string OutputPath { get; set; }
        public IWorkbook Workbook { get; set; }
        public ISheet Sheet { get; set; }
        public bool DebugFlag { get; set; }

        /// <summary>
        /// Set when the first new member of a run is appended, so only that first one gets a blank
        /// separator row above it. ScoreUpdate clears it.
        /// </summary>
        bool HaveNew { get; set; }
        /// <summary>
        /// Each header in row 0 is identified by the text of its cell comment, not its visible
        /// text; -1 means not yet found. Each instance starts its own, so a workbook never sees
        /// another's columns.
        /// </summary>
        private readonly Dictionary<string, int> KeyIndex = new Dictionary<string, int>(10)
        {
            { "Name", -1  },
            { "Today", -1 },
            { "Total", -1 },
            { "Mon.", -1  },
            { "Tue.", -1  },
            { "Wed.", -1  },
            { "Thur.", -1 },
            { "Fri.", -1  },
            { "Sat.", -1  },
            { "Sun.", -1  }
        };

        /// <summary>
        /// Highest row index holding a member. Appended rows are created just after it, so it grows
        /// with each new name.
        /// </summary>
        int MemberMaxIndex { get; set; }

        /// <summary>
        /// Index into Week, from 0 for Sunday to 6 for Saturday. ClearFuture and FormulaUpdate
        /// treat Sunday as the last day of the week.
        /// </summary>
        public int ScreenshotDay { get; set; }

        /// <summary>
        /// Ordered to match the numbering of ScreenshotDay, so Week[0] is Sunday. Every entry is
        /// also a KeyIndex key, and lookups rely on that.
        /// </summary>
        private static readonly string[] Week =
            {
                "Sun.",
                "Mon.",
                "Tue.",
                "Wed.",
                "Thur.",
                "Fri.",
                "Sat."
            };

        /// <summary>
        /// Style copied onto each cell written in the main sheet, so new cells look like the
        /// existing name cells. It stays null when no name or header cell is found.
        /// </summary>
        ICellStyle Style { get; set; }
        /// <summary>
        /// Maps each member name to its row index and the total read in the current run, where -1
        /// means no total has been read.
        /// </summary>
        Dictionary<string, (int RowIndex, int Total)> Member = new Dictionary<string, (int, int)>(80);
        public ExcelControl(string fileName)
        {
            Load(fileName, fileName, "Score");
        }
        public ExcelControl(string inputPath, string outputPath)
        {
            Load(inputPath, outputPath, "Score");
        }
        public ExcelControl(string inputPath, string outputPath, string sheetName)
        {
            Load(inputPath, outputPath, sheetName);
        }

        void Load(string inputPath, string outputPath,string sheetName)
        {
            InputPath = inputPath;
            OutputPath = outputPath;
            // This stream is only used to read the workbook. ExcelSave opens OutputPath again with
            // its own stream.
            using (FileStream file = new FileStream(inputPath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
            {
                // ".xlsx" is tested first because any path containing it also contains ".xls";
                // "score.xlsx" would otherwise be opened as the older binary format.
                if (inputPath.IndexOf(".xlsx")>0)
                {
                    Workbook = new XSSFWorkbook(file);
                }
                else if(inputPath.IndexOf(".xls")>0)
                {
                    Workbook = new HSSFWorkbook(file);
                }
            }
            // When sheetName is null, or names a sheet that does not exist, the first sheet is
            // used.
            if (sheetName!=null)
            {
                Sheet = Workbook.GetSheet(sheetName);
                if (Sheet==null)
                {
                    Sheet = Workbook.GetSheetAt(0);
                }
            }
            else
            {
                Sheet = Workbook.GetSheetAt(0);
            }

            // Order matters: CheckKey guarantees every column index is set before ReadMember and
            // ReadStyle use the Name column.
            ReadKey();
            CheckKey();
            ReadMember();
            ReadStyle();
        }

        void ReadKey()
        {
            // Header row 0 must exist. A header cell counts only through its attached comment, and
            // when two cells carry the same key the rightmost one wins.
            var row = Sheet.GetRow(0);

            for (int i = 0; i < row.LastCellNum; i++)
            {
                ICell cell = row.GetCell(i);
                if (cell != null && cell.CellComment != null)
                {
                    var key = cell.CellComment.String.String;

                    if (KeyIndex.ContainsKey(key))
                    {
                        KeyIndex[key] = i;
                    }
                }
            }
        }
        void CheckKey()
        {
            foreach (var item in KeyIndex)
            {
                if (item.Value == -1)
                {
                    // All ten keys are required, so a sheet lacking any single day column fails to
                    // load.
                    throw new Exception("Error : Lack of Keyword \"" + item.Key + "\"");
                }
            }
        }

        void ReadMember()
        {
            HashSet<string> MemberCheck = new HashSet<string>();
            for (var i = 1; i <= Sheet.LastRowNum; i++)
            {
                // Missing rows are created along the way. Only string cells with non-blank trimmed
                // text count as members, so numeric or blank name cells are passed over.
                ICell current = (Sheet.GetRow(i) ?? Sheet.CreateRow(i)).GetCell(KeyIndex["Name"]);
                if (current != null && current.CellType == CellType.String)
                {
                    string name;
                    if ((name = current.StringCellValue.Trim()) !="")
                    {
                        if (MemberCheck.Add(name))
                        {
                            // Every total starts at -1, meaning not yet read in this run.
                            Member.Add(name, (i, -1));
                            MemberMaxIndex = Math.Max(i, MemberMaxIndex);
                        }
                        else
                        {
                            // A repeated name deletes its row by shifting the rows below up one, or
                            // by removing it when it is the last; i is stepped back so the shifted
                            // row is read next.
                            if (i < Sheet.LastRowNum)
                            {
                                Sheet.ShiftRows(i+1, Sheet.LastRowNum, -1);
                            }
                            else
                            {
                                Sheet.RemoveRow(Sheet.GetRow(i));
                            }
                            i--;
                        }
                    }
                }
            }
        }

        void ReadStyle()
        {
            // Falls back to the header cell's style when row 1 is missing or has no name cell.
            ICell cell = Sheet.GetRow(1)?.GetCell(KeyIndex["Name"]) ?? Sheet.GetRow(0).GetCell(KeyIndex["Name"]);
            if (cell != null)
            {
                Style = cell.CellStyle;
            }
        }

        /// <summary>
        /// String.Split splits on each of these characters separately. sScore cuts the scores text,
        /// sCollection cuts the names text on any of its characters, and sNumber lists the digits
        /// and space trimmed from both ends of each name fragment.
        /// </summary>
        static readonly char[] sScore = "分".ToCharArray();
        static readonly char[] sCollection = "收集度".ToCharArray();
        static readonly char[] sNumber = "1234567890 ".ToCharArray();
        /// <summary>
        /// Keeps each raw response for the debug sheet, failed ones included. seenNames is shared
        /// by all files, so a name taken from an earlier image is not overwritten by a later one.
        /// Error lines go through the list box's Dispatcher, which runs the update on the thread
        /// that owns the control.
        /// </summary>
        public void DataIOCR(ListBox Print)
        {
            List<string> list = new List<string>(20);
            HashSet<string> seenNames = new HashSet<string>();
            var files = Folder.GetFiles();
            for (int index = 0; index < files.Length; index++)
            {
                var s = iOCR.Run(files[index].FullName);
                list.Add(s);
                IOCRresult result = JsonConvert.DeserializeObject<IOCRresult>(s);
                // An error_code missing from the JSON deserializes as 0, so such a reply is
                // treated as a success.
                if (result.error_code != 0)
                {
                    Print.Dispatcher.Invoke(new Action(() =>
                    {
                        Print.Items.Add("@File " + (index + 1) + "  ErrorCode : " + result.error_code + "\n\t\t  ErrorMsg : " + result.error_msg);
                    }));
                    continue;
                }
                DataUpdate(result, seenNames);
            }
            if (DebugFlag)
            {
                DebugMode(list);
            }
            ExcelUpdate();
        }

        /// <summary>
        /// Walks the recognized items in order. An item whose name fragments are not all blank is a
        /// names line, and the very next item is its scores line; names and scores are paired by
        /// position. Example: "Alice 收集度12 Bob" splits into "Alice " and "12 Bob", which trim to
        /// Alice and Bob. "120分95分" splits into 120 and 95, giving Alice 120 and Bob 95.
        /// </summary>
        void DataUpdate(IOCRresult iOCRresult,HashSet<string> seenNames)
        {
            bool haveNames = false;
            string[] names = { "" };
            string[] scores = { "" };
            foreach (var item in iOCRresult.data.ret)
            {
                if (haveNames)
                {
                    haveNames = false;
                    scores = item.word.Split(sScore, StringSplitOptions.RemoveEmptyEntries);
                    // Only the shorter length is paired, so surplus names or scores are dropped. A
                    // blank name still uses up the score at its position.
                    int minLength = Math.Min(names.Length, scores.Length);
                    for (int i = 0; i < minLength; i++)
                    {
                        string key = names[i];
                        // The name is marked seen before its score is parsed, so a name whose
                        // score fails to parse is also skipped in every later image.
                        if (key != "" && seenNames.Add(key))
                        {
                            if (int.TryParse(scores[i].Trim(), out int total))
                            {
                                if (Member.ContainsKey(key))
                                {
                                    Member[key] = (Member[key].RowIndex, total);
                                }
                                else
                                {
                                    // The first new member of a run gets one empty row above it.
                                    // For example, with MemberMaxIndex 20 the blank row is 21 and
                                    // new members go to rows 22, 23 and so on.
                                    if (!HaveNew)
                                    {
                                        HaveNew = true;
                                        Sheet.CreateRow(++MemberMaxIndex);
                                    }
                                    IRow current = Sheet.CreateRow(++MemberMaxIndex);
                                    ICell cell = current.CreateCell(KeyIndex["Name"]);
                                    cell.SetCellValue(key);
                                    if (Style != null)
                                    {
                                        cell.CellStyle = Style;
                                    }

                                    // The new member is stored with its total at once, so
                                    // ScoreUpdate writes it like any existing member.
                                    Member.Add(key, (current.RowNum, total));
                                }
                            }
                        }
                    }
                    continue;
                }

                // Fragments are trimmed of digits and spaces at both ends only, so digits inside a
                // name stay.
                names = item.word.Split(sCollection, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < names.Length; i++)
                {
                    names[i] = names[i].Trim(sNumber);
                }
                foreach (var str in names)
                {
                    // Assignment inside the test: haveNames becomes true when any name fragment is
                    // non-blank.
                    if (haveNames = str != "")
                    {
                        break;
                    }
                }

            }
        }

        /// <summary>
        /// Replaces any existing Debug sheet with one tall, wrapped row per raw response, so the
        /// recognized text can be read in the saved workbook.
        /// </summary>
        void DebugMode(List<string> list)
        {
            if (Workbook.GetSheetIndex("Debug") != -1)
            {
                Workbook.RemoveSheetAt(Workbook.GetSheetIndex("Debug"));
            }
            var currentSheet = Workbook.CreateSheet("Debug");
            currentSheet.DefaultColumnWidth = 200;
            IFont font = Workbook.CreateFont();
            font.FontName = "Verdana";
            font.FontHeightInPoints = 10;
            ICellStyle style = Workbook.CreateCellStyle();
            style.SetFont(font);
            style.WrapText = true;
            style.VerticalAlignment = VerticalAlignment.Center;

            for (int i = 0; i < list.Count; i++)
            {
                var currentRow = currentSheet.CreateRow(i);
                currentRow.HeightInPoints = 225;
                var cell = currentRow.CreateCell(0);
                cell.CellStyle = style;
                cell.SetCellValue(list[i]);
            }
        }

        /// <summary>
        /// The steps run in a fixed order. Future days are cleared and rules rebuilt before totals
        /// are written, totals are reset only after ScoreUpdate has used them, and formulas are
        /// evaluated before saving. A LowestScore that is not an integer leaves existing
        /// conditional formatting untouched.
        /// </summary>
        void ExcelUpdate()
        {


            if (ScreenshotDay != 0)
            {
                ClearFuture();
            }

            if (int.TryParse(Setting.configure["LowestScore"].Trim(), out int lowestscore))
            {
                ConditionalRuleUpdate(lowestscore);
            }
            ScoreUpdate();
            ScoreClear();
            FormulaUpdate();
            ExcelSave();
        }
        /// <summary>
        /// Blanks the member cells of each day after ScreenshotDay up to Sunday; i % 7 maps 7 to
        /// Sunday's index 0. Example: ScreenshotDay 3 clears Thur., Fri., Sat. and Sun. ExcelUpdate
        /// skips the call for Sunday (0), since no day follows it.
        /// </summary>
        void ClearFuture()
        {
            for (int i = ScreenshotDay + 1; i <= 7; i++)
            {
                // Counts members lacking a cell in this day's column. Scanning the day stops at
                // the fourth such member, and the count restarts for each day.
                int j = 0;
                string key = Week[i % 7];
                foreach (var item in Member.Values)
                {
                    var rowIndex = item.RowIndex;
                    ICell cell = Sheet.GetRow(rowIndex).GetCell(KeyIndex[key]);
                    if (cell != null)
                    {
                        cell.SetCellType(CellType.Blank);
                    }
                    else if ((++j) > 3)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Removes every conditional format on the sheet and adds one rule that colours values
        /// below LowestScore red. The rule covers row 1 to the last row in each of the nine keyed
        /// columns other than Name.
        /// </summary>
        void ConditionalRuleUpdate(int LowestScore)
        {
            ISheetConditionalFormatting condition = Sheet.SheetConditionalFormatting;
            while (condition.NumConditionalFormattings > 0)
            {
                condition.RemoveConditionalFormatting(0);
            }
            var rule = condition.CreateConditionalFormattingRule(ComparisonOperator.LessThan, LowestScore.ToString());
            rule.CreateFontFormatting().FontColorIndex = IndexedColors.Red.Index;
            int lastrow = Sheet.LastRowNum;
            List<CellRangeAddress> list = new List<CellRangeAddress>(10);
            foreach (var item in KeyIndex)
            {
                if (item.Key != "Name")
                {
                    list.Add(new CellRangeAddress(1, lastrow, item.Value, item.Value));
                }
            }
            condition.AddConditionalFormatting(list.ToArray(), rule);
        }

        void ScoreUpdate()
        {
            foreach (var item in Member)
            {
                // A member with no score this run keeps its stored total.
                if (item.Value.Total == -1)
                {
                    continue;
                }
                var cel = Sheet.GetRow(item.Value.RowIndex).GetCell(KeyIndex["Total"]) ?? Sheet.GetRow(item.Value.RowIndex).CreateCell(KeyIndex["Total"]);
                cel.SetCellValue(item.Value.Total);
                if (Style != null)
                {
                    cel.CellStyle = Style;
                }
            }
            // Clearing this lets the next run put a separator row above its first new member
            // again.
            HaveNew = false;
        }
        void ScoreClear()
        {
            // Enumerates a copy because assigning into Member while enumerating it would throw.
            // Resetting totals to -1 means a later run on this instance writes only the totals it
            // reads again.
            foreach (var item in new Dictionary<string, (int RowIndex, int Total)>(Member))
            {
                Member[item.Key] = (item.Value.RowIndex, -1);
            }
        }


        /// <summary>
        /// For each member, writes a formula in the ScreenshotDay column and a Today formula
        /// pointing at it, then evaluates all formulas. Column letters come from index + 65, so
        /// keyed columns must lie within A to Z. Row numbers are index + 1 because cell references
        /// are 1-based.
        /// </summary>
        void FormulaUpdate()
        {
            int today = KeyIndex["Today"];
            int total = KeyIndex["Total"];
            int day = KeyIndex[Week[ScreenshotDay]];
            char dayC = (char)(day + 65);
            char totalC = (char)(total + 65);
            // Except on Monday, the day value is Total minus each earlier day of the week.
            // Example: Wednesday (3), Total in C, Mon. in D, Tue. in E, member on row index 4
            // gives list C, E, D and the formula C5-E5-D5. On Sunday (0) the earlier days run from
            // Saturday back to Monday.
            if (ScreenshotDay != 1)
            {
                int Lastday = KeyIndex[Week[(ScreenshotDay + 6) % 7]];
                List<char> list = new List<char>(8);
                list.Add(totalC);
                for (int i = (ScreenshotDay + 6) % 7; i > 0; i--)
                {
                    list.Add((char)(KeyIndex[Week[i]] + 65));
                }
                foreach (var item in Member.Values)
                {
                    int rowIndex = item.RowIndex;
                    int target = rowIndex + 1;
                    // string.Join puts the row number and a minus sign between letters, and the
                    // last row number is appended after the final letter.
                    string sum = string.Join(target + "-", list.ToArray()) + target;
                    var cell = Sheet.GetRow(rowIndex).GetCell(day) ?? Sheet.GetRow(rowIndex).CreateCell(day);
                    cell.SetCellFormula(sum);
                    if (Style != null)
                    {
                        cell.CellStyle = Style;
                    }
                    cell = Sheet.GetRow(rowIndex).GetCell(today) ?? Sheet.GetRow(rowIndex).CreateCell(today);
                    cell.SetCellFormula(dayC.ToString() + target);
                    if (Style != null)
                    {
                        cell.CellStyle = Style;
                    }
                    // The previous day's formula cell becomes a plain numeric cell, leaving only
                    // the current day as a live formula.
                    cell = Sheet.GetRow(rowIndex).GetCell(Lastday);
                    if (cell != null && cell.CellType == CellType.Formula)
                    {
                        cell.SetCellType(CellType.Numeric);
                        if (Style != null)
                        {
                            cell.CellStyle = Style;
                        }
                    }
                }
            }
            else
            {
                // On Monday the day value is just the Total cell, for example C5.
                foreach (var item in Member.Values)
                {
                    int rowIndex = item.RowIndex;
                    int target = rowIndex + 1;
                    string sum = totalC.ToString() + target;
                    var cell = Sheet.GetRow(rowIndex).GetCell(day) ?? Sheet.GetRow(rowIndex).CreateCell(day);
                    cell.SetCellFormula(sum);
                    if (Style != null)
                    {
                        cell.CellStyle = Style;
                    }
                    cell = Sheet.GetRow(rowIndex).GetCell(today) ?? Sheet.GetRow(rowIndex).CreateCell(today);
                    cell.SetCellFormula(dayC + target.ToString());
                    if (Style != null)
                    {
                        cell.CellStyle = Style;
                    }
                }
            }
            // Evaluation stores each formula's result in its cell before the workbook is written.
            Workbook.GetCreationHelper().CreateFormulaEvaluator().EvaluateAll();
        }

        /// <summary>
        /// FileMode.Create replaces any existing file at OutputPath. With the one-path constructor
        /// that file is the input workbook itself.
        /// </summary>
        void ExcelSave()
        {
            using (FileStream file = new FileStream(OutputPath, FileMode.Create, FileAccess.ReadWrite))
            {
                Workbook.Write(file);
            }
        }
    }
}
