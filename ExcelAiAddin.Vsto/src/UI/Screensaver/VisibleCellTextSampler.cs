/*
 * Samples the text of cells in Excel's active window and turns each non-empty cell into a particle
 * seed carrying its text, on-screen bounds relative to the snapshot window, colors, font size and
 * a staggered start delay. Sample walks a thinned grid over the visible range, reads each cell
 * through COM, and asks ResolveCellBounds to convert the cell's point position into
 * window-relative pixels, falling back to a synthetic grid layout when that fails or lands
 * off-window. A cell that throws is skipped without stopping the scan. Every COM Range and Window
 * obtained here is released in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;

namespace ExcelAiAddin.Vsto.UI.Screensaver
{
    internal sealed class VisibleCellTextSampler
    {
        /// <summary>
        /// Caps on the result: at most 120 seeds, and a running character total that stops the scan
        /// once it reaches 350.
        /// </summary>
        private const int DefaultMaxCells = 120;
        private const int DefaultMaxParticles = 350;

        public IList<CellTextParticleSeed> Sample(Application excelApplication, SpreadsheetSnapshot snapshot)
        {
            if (excelApplication == null)
            {
                throw new InvalidOperationException("Excel 未就绪，暂时无法读取可见单元格。");
            }

            if (snapshot == null)
            {
                throw new ArgumentNullException("snapshot");
            }

            Microsoft.Office.Interop.Excel.Window window = null;
            Microsoft.Office.Interop.Excel.Range visibleRange = null;
            List<CellTextParticleSeed> seeds = new List<CellTextParticleSeed>();
            int particleCount = 0;

            try
            {
                window = excelApplication.ActiveWindow;
                if (window == null)
                {
                    throw new InvalidOperationException("当前没有活动的 Excel 窗口。");
                }

                visibleRange = window.VisibleRange;
                if (visibleRange == null)
                {
                    throw new InvalidOperationException("当前没有可见单元格区域。");
                }

                // The grid is capped at 70 rows by 24 columns, then thinned to about 28 by 12;
                // e.g. 70 rows give rowStep 2 (rows 1, 3, …, 69) and 50 rows give rowStep 1.
                int rowCount = Math.Min(ToCount(visibleRange.Rows.Count), 70);
                int columnCount = Math.Min(ToCount(visibleRange.Columns.Count), 24);
                int rowStep = Math.Max(1, rowCount / 28);
                int columnStep = Math.Max(1, columnCount / 12);

                // Both caps are checked before a cell is added, so particleCount can end above 350
                // by up to one cell's 18 characters.
                for (int row = 1; row <= rowCount && seeds.Count < DefaultMaxCells && particleCount < DefaultMaxParticles; row += rowStep)
                {
                    for (int column = 1; column <= columnCount && seeds.Count < DefaultMaxCells && particleCount < DefaultMaxParticles; column += columnStep)
                    {
                        Microsoft.Office.Interop.Excel.Range cell = null;
                        try
                        {
                            cell = visibleRange.Cells[row, column] as Microsoft.Office.Interop.Excel.Range;
                            string text = NormalizeText(ReadCellText(cell));
                            if (string.IsNullOrWhiteSpace(text))
                            {
                                continue;
                            }

                            if (text.Length > 18)
                            {
                                text = text.Substring(0, 18);
                            }

                            RectangleF bounds = ResolveCellBounds(cell, window, snapshot, row, column);
                            if (bounds.Width <= 4f || bounds.Height <= 4f)
                            {
                                continue;
                            }

                            // Delays grow with the seed's index, so seed 10 starts 0.45 seconds
                            // after the first.
                            seeds.Add(new CellTextParticleSeed
                            {
                                Text = text,
                                Bounds = bounds,
                                TextColor = ReadCellTextColor(cell),
                                BackColor = ReadCellBackColor(cell),
                                FontSize = ReadCellFontSize(cell),
                                InitialDelaySeconds = seeds.Count * 0.045
                            });

                            particleCount += Math.Min(text.Length, 18);
                        }
                        catch
                        {
                        }
                        finally
                        {
                            // The finally block runs on continue and on swallowed exceptions as
                            // well, so every cell Range is released exactly once.
                            ReleaseComObject(cell);
                        }
                    }
                }
            }
            finally
            {
                // Released only after the loop because each cell Range is obtained from
                // visibleRange, and ResolveCellBounds needs the window for coordinate conversion.
                ReleaseComObject(visibleRange);
                ReleaseComObject(window);
            }

            // An empty result is reported as an error rather than returned, so callers receive
            // either at least one seed or an exception.
            if (seeds.Count == 0)
            {
                throw new InvalidOperationException("当前可见区域没有可用于动画的文字或数字。");
            }

            return seeds;
        }

        /// <summary>
        /// Range Left/Top/Width/Height are in points; PointsToScreenPixelsX/Y turn the two corners
        /// into screen pixels, and subtracting snapshot.WindowBounds makes the rectangle relative
        /// to the captured window. Size is floored at 10 points before conversion and 12×14 pixels
        /// after.
        /// </summary>
        private static RectangleF ResolveCellBounds(
            Microsoft.Office.Interop.Excel.Range cell,
            Microsoft.Office.Interop.Excel.Window window,
            SpreadsheetSnapshot snapshot,
            int row,
            int column)
        {
            try
            {
                double left = ToDouble(cell.Left);
                double top = ToDouble(cell.Top);
                double width = Math.Max(10d, ToDouble(cell.Width));
                double height = Math.Max(10d, ToDouble(cell.Height));

                int screenLeft = window.PointsToScreenPixelsX((int)Math.Round(left));
                int screenTop = window.PointsToScreenPixelsY((int)Math.Round(top));
                int screenRight = window.PointsToScreenPixelsX((int)Math.Round(left + width));
                int screenBottom = window.PointsToScreenPixelsY((int)Math.Round(top + height));

                RectangleF bounds = new RectangleF(
                    screenLeft - snapshot.WindowBounds.Left,
                    screenTop - snapshot.WindowBounds.Top,
                    Math.Max(12, screenRight - screenLeft),
                    Math.Max(14, screenBottom - screenTop));

                if (IsUsable(bounds, snapshot.WindowBounds.Size))
                {
                    return bounds;
                }
            }
            catch
            {
            }

            // Reached when any COM call throws or the mapped rectangle fails IsUsable, so every
            // cell still gets a position.
            return BuildFallbackBounds(snapshot.WindowBounds.Size, row, column);
        }

        /// <summary>
        /// Lays cells on a regular grid scaled to the window; for 1200×800: startX 96, startY 176,
        /// cell 109.09×25, so row 3, column 2 lands at (205.09, 226) with size 105.09×23.
        /// </summary>
        private static RectangleF BuildFallbackBounds(Size windowSize, int row, int column)
        {
            float startX = Math.Max(48f, windowSize.Width * 0.08f);
            float startY = Math.Max(130f, windowSize.Height * 0.22f);
            float width = Math.Max(62f, Math.Min(110f, windowSize.Width / 11f));
            float height = Math.Max(18f, Math.Min(28f, windowSize.Height / 32f));
            return new RectangleF(startX + ((column - 1) * width), startY + ((row - 1) * height), width - 4f, height - 2f);
        }

        /// <summary>
        /// A rectangle counts as usable only if it overlaps the window, its origin lies within 80
        /// pixels of the window edges, and its size falls in 4–800 wide by 4–200 high.
        /// </summary>
        private static bool IsUsable(RectangleF rectangle, Size windowSize)
        {
            RectangleF windowRect = new RectangleF(0f, 0f, windowSize.Width, windowSize.Height);
            if (!rectangle.IntersectsWith(windowRect))
            {
                return false;
            }

            if (rectangle.X < -80f || rectangle.Y < -80f || rectangle.X > windowSize.Width + 80 || rectangle.Y > windowSize.Height + 80)
            {
                return false;
            }

            return rectangle.Width > 4f && rectangle.Height > 4f && rectangle.Width < 800f && rectangle.Height < 200f;
        }

        private static string ReadCellText(Microsoft.Office.Interop.Excel.Range cell)
        {
            if (cell == null)
            {
                return string.Empty;
            }

            // Text is the cell's displayed string, so number formatting applies and a too-narrow
            // numeric column yields its displayed placeholder rather than the value.
            object text = cell.Text;
            return Convert.ToString(text, CultureInfo.CurrentCulture) ?? string.Empty;
        }

        private static Color ReadCellTextColor(Microsoft.Office.Interop.Excel.Range cell)
        {
            try
            {
                // FromOleColor treats 0 as unset, so a font color of OLE 0 (black) also becomes
                // this slate fallback.
                return FromOleColor(cell.Font.Color, Color.FromArgb(30, 41, 59));
            }
            catch
            {
                return Color.FromArgb(30, 41, 59);
            }
        }

        private static Color ReadCellBackColor(Microsoft.Office.Interop.Excel.Range cell)
        {
            try
            {
                return FromOleColor(cell.Interior.Color, Color.White);
            }
            catch
            {
                return Color.White;
            }
        }

        private static float ReadCellFontSize(Microsoft.Office.Interop.Excel.Range cell)
        {
            try
            {
                // Sizes are clamped for drawing: 6 becomes 10, 36 becomes 22, and a read failure
                // gives 11.
                float value = (float)ToDouble(cell.Font.Size);
                if (value < 8f)
                {
                    return 10f;
                }

                return value > 22f ? 22f : value;
            }
            catch
            {
                return 11f;
            }
        }

        private static Color FromOleColor(object value, Color fallback)
        {
            if (value == null)
            {
                return fallback;
            }

            int oleColor = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            if (oleColor == 0)
            {
                return fallback;
            }

            // ColorTranslator.FromOle reads the Win32 BGR layout Excel's Color properties use.
            return ColorTranslator.FromOle(oleColor);
        }

        private static string NormalizeText(string value)
        {
            // Line breaks and tabs become spaces, then the loop collapses runs; "a\r\n\tb" becomes
            // "a   b", then "a  b", then "a b".
            string text = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Trim();
            while (text.Contains("  "))
            {
                text = text.Replace("  ", " ");
            }

            return text;
        }

        private static int ToCount(object value)
        {
            try
            {
                // Negative or non-numeric counts become 0, which makes the scan loops run zero
                // times.
                return Math.Max(0, Convert.ToInt32(value, CultureInfo.InvariantCulture));
            }
            catch
            {
                return 0;
            }
        }

        private static double ToDouble(object value)
        {
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        private static void ReleaseComObject(object value)
        {
            // Skips nulls and plain .NET objects, since Marshal.ReleaseComObject accepts only COM
            // wrappers; release errors are ignored so cleanup in finally blocks cannot throw.
            if (value == null || !Marshal.IsComObject(value))
            {
                return;
            }

            try
            {
                Marshal.ReleaseComObject(value);
            }
            catch
            {
            }
        }
    }
}
