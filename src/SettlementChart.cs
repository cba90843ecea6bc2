/*
 * Turns a list of survey cycles into a PNG line chart of how far each mark has settled, or returns
 * null when there is too little to plot. Render first builds one point series per mark number,
 * with x as days since the earliest cycle date and y as the height drop from the value FindBase
 * returns, in millimetres. It then fixes the axis ranges, draws the grid, date labels, lines and a
 * legend with System.Drawing, and encodes the bitmap. Parse supplies every date, so a cycle with
 * an unreadable date is placed at today.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace zenroZo
{
    internal static class SettlementChart
    {
        public static byte[] Render(List<SettlementCommands.Cycle> cycles, int width = 1600, int height = 900)
        {
            // A single cycle gives nothing to compare, so fewer than two cycles yields null rather
            // than an image.
            if (cycles == null || cycles.Count < 2) return null;
            var series = new Dictionary<string, List<System.Drawing.PointF>>();
            var day0 = cycles.Min(c => Parse(c.Date));
            foreach (var cy in cycles)
            {
                double x = (Parse(cy.Date) - day0).TotalDays;
                foreach (var p in cy.Points)
                {
                    var b = SettlementCommands.FindBase(cycles, p);
                    if (b == null) continue;
                    if (!series.TryGetValue(p.Num, out var list)) series[p.Num] = list = new List<System.Drawing.PointF>();
                    // Metres to millimetres: base Z 10.005 and current Z 10.002 give y = 3.0, so
                    // settlement plots as positive.
                    float y = (float)((b.Z - p.Z) * 1000.0);
                    // Two cycles on the same day for one mark give one point, and the cycle met
                    // later in the list wins.
                    if (list.Count > 0 && System.Math.Abs(list.Last().X - x) < 1e-6) list[list.Count - 1] = new System.Drawing.PointF((float)x, y);
                    else list.Add(new System.Drawing.PointF((float)x, y));
                }
            }
            // Null again when FindBase matched no point in any cycle.
            if (series.Count == 0) return null;
            // A floor of 1 keeps SX from dividing by zero when all cycles share one date.
            float xmax = System.Math.Max(1, series.Values.SelectMany(v => v).Max(p => p.X));
            float ymin = series.Values.SelectMany(v => v).Min(p => p.Y);
            float ymax = series.Values.SelectMany(v => v).Max(p => p.Y);
            // A flat series gets a 2 mm span so SY does not divide by zero.
            if (System.Math.Abs(ymax - ymin) < 0.001f) { ymin -= 1; ymax += 1; }
            // A 12% margin, never below 1 mm: a span of 10 mm gets 1.2 mm added above and below.
            float pad = System.Math.Max(1, (ymax - ymin) * 0.12f);
            ymin -= pad; ymax += pad;

            // The right margin is wider than the left to leave a column for the legend.
            float L = 130, R = width - 260, T = 70, B = height - 100;
            float SX(float v) => L + (R - L) * v / xmax;
            // Pixel y grows downward, so larger settlement is drawn higher by subtracting from the
            // bottom edge B.
            float SY(float v) => B - (B - T) * (v - ymin) / (ymax - ymin);
            using (var bmp = new System.Drawing.Bitmap(width, height))
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.Clear(System.Drawing.Color.White);
                using (var axis = new System.Drawing.Pen(System.Drawing.Color.FromArgb(60, 70, 85), 2))
                using (var gridPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(225, 230, 238), 1))
                using (var titleFont = new System.Drawing.Font("Segoe UI", 26, System.Drawing.FontStyle.Bold))
                using (var font = new System.Drawing.Font("Segoe UI", 18))
                using (var small = new System.Drawing.Font("Segoe UI", 16))
                {
                    // Six evenly spaced grid lines from ymin to ymax, each labelled with one
                    // decimal.
                    for (int i = 0; i <= 5; i++)
                    {
                        float val = ymin + (ymax - ymin) * i / 5;
                        float y = SY(val);
                        g.DrawLine(gridPen, L, y, R, y);
                        string lab = val.ToString("0.0", CultureInfo.InvariantCulture);
                        var sz = g.MeasureString(lab, font);
                        g.DrawString(lab, font, System.Drawing.Brushes.DimGray, L - sz.Width - 12, y - sz.Height / 2);
                    }
                    // Each cycle date gets a vertical grid line and a centred label under the x
                    // axis.
                    foreach (var cy in cycles)
                    {
                        float x = SX((float)(Parse(cy.Date) - day0).TotalDays);
                        g.DrawLine(gridPen, x, T, x, B);
                        var sz = g.MeasureString(cy.Date, small);
                        g.DrawString(cy.Date, small, System.Drawing.Brushes.DimGray, x - sz.Width / 2, B + 10);
                    }
                    g.DrawLine(axis, L, T, L, B);
                    g.DrawLine(axis, L, B, R, B);
                    g.DrawString("Осадки марок, мм", titleFont, System.Drawing.Brushes.Black, L, 16);
                    g.DrawString("мм", small, System.Drawing.Brushes.DimGray, 12, T - 8);

                    var colors = new[]{System.Drawing.Color.FromArgb(0,180,216),System.Drawing.Color.FromArgb(168,85,247),
                        System.Drawing.Color.FromArgb(201,123,93),System.Drawing.Color.FromArgb(16,185,129),
                        System.Drawing.Color.FromArgb(245,158,11),System.Drawing.Color.FromArgb(99,102,241),
                        System.Drawing.Color.FromArgb(236,72,153),System.Drawing.Color.FromArgb(20,184,166)};
                    int ci = 0; float ly = T + 4;
                    // Marks are sorted by number, ignoring case, and the eight colours repeat from
                    // the ninth mark on.
                    foreach (var kv in series.OrderBy(s => s.Key, System.StringComparer.OrdinalIgnoreCase))
                    {
                        var col = colors[ci % colors.Length];
                        using (var pen = new System.Drawing.Pen(col, 3))
                        {
                            // Points are sorted by x so that lines join in date order even when
                            // cycles arrive unsorted.
                            var pts = kv.Value.OrderBy(p => p.X).ToList();
                            for (int i = 1; i < pts.Count; i++) g.DrawLine(pen, SX(pts[i - 1].X), SY(pts[i - 1].Y), SX(pts[i].X), SY(pts[i].Y));
                            foreach (var p in pts) g.FillEllipse(new System.Drawing.SolidBrush(col), SX(p.X) - 6, SY(p.Y) - 6, 12, 12);
                        }
                        // Legend entries stop once the column is full; every mark is still plotted.
                        if (ly <= B - 20)
                        {
                            g.FillRectangle(new System.Drawing.SolidBrush(col), R + 30, ly + 6, 26, 4);
                            g.DrawString(kv.Key, font, new System.Drawing.SolidBrush(col), R + 66, ly);
                        }
                        // Rows are 34 px apart; at the default 900 px height the legend shows 21
                        // entries.
                        ly += 34;
                        ci++;
                    }
                }
                // The PNG bytes are copied out before the bitmap and graphics objects are
                // disposed.
                using (var ms = new System.IO.MemoryStream())
                {
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    return ms.ToArray();
                }
            }
        }
        static System.DateTime Parse(string ddmm)
        {
            return System.DateTime.TryParseExact(ddmm, "dd.MM.yyyy", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d) ? d : System.DateTime.Today;
        }
    }
}
