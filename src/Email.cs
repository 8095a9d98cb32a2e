/*
 * Holds the outgoing-mail and inbox-polling settings records, and turns a sent email into a
 * receipt image stored on disk. Save asks Compose for PNG bytes, then writes them through
 * ShotCrypto.EncryptToFile under a fresh random name and returns that path. Compose draws a blue
 * header band, a rounded white card with TO, WHEN and SUBJECT rows, and up to nine content lines.
 * Fit shortens each drawn value to its column width, and Rounded supplies the card outline used by
 * FillRounded and DrawRounded.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Recall
{
    // Outgoing mail settings.
    public sealed record EmailCfg(string From, string Host, int Port, string DisplayName, string To);
    // Inbox (IMAP) polling settings.
    public sealed record ImapCfg(bool Enabled, string Host, int Port, string Folder, int PollSec, bool MarkSeen);
    // Renders a receipt thumbnail for a sent email and stores it encrypted.
    public static class EmailReceipt
    {
        public static string Save(string shotsDir, string to, string subject, IReadOnlyList<string> lines, DateTime whenLocal)
        {
            var png = Compose(to, subject, lines, whenLocal);
            // Creating the folder first lets Save run against a shots directory that does not
            // exist yet.
            Directory.CreateDirectory(shotsDir);
            // The "N" format gives 32 hex digits with no dashes, so each receipt gets its own file
            // name.
            var path = Path.Combine(shotsDir, $"thumb_{Guid.NewGuid():N}.png");
            ShotCrypto.EncryptToFile(png, path);
            return path;
        }

        private static byte[] Compose(string to, string subject, IReadOnlyList<string> lines, DateTime whenLocal)
        {
            // Only nine content lines are drawn, and any remainder is summed up in one "…and N
            // more" line.
            var shown = lines.Take(9).ToList();
            var more = lines.Count - shown.Count;
            // The height grows 40 px per drawn line plus one for the overflow line; for example,
            // 12 lines give 9 + 1 rows, so 300 + 400 + 92 = 792, and an empty list gives 392.
            int H = 300 + (shown.Count + (more > 0 ? 1 : 0)) * 40 + 92;
            using var bmp = new Bitmap(1000, H);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                g.Clear(Color.FromArgb(241, 239, 232)); // the app's paper tone

                var blue = Color.FromArgb(24, 95, 165);   // the app's blue
                var ink = Color.FromArgb(44, 44, 42);
                var slate = Color.FromArgb(95, 94, 90);
                var muted = Color.FromArgb(154, 154, 147);

                using (var b = new SolidBrush(blue)) g.FillRectangle(b, 0, 0, 1000, 96);
                using (var f = new Font("Segoe UI", 34f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var w = new SolidBrush(Color.White))
                    g.DrawString("✉  EMAIL SENT", f, w, 56, 27);

                // The card starts below the 96 px header and leaves 46 px at the bottom for the
                // footer text.
                var card = new Rectangle(40, 128, 920, H - 128 - 46);
                using (var fill = new SolidBrush(Color.White)) FillRounded(g, fill, card, 16);
                using (var border = new Pen(Color.FromArgb(218, 216, 206), 1.5f)) DrawRounded(g, border, card, 16);

                using var label = new Font("Segoe UI", 15f, FontStyle.Bold, GraphicsUnit.Pixel);
                using var val = new Font("Segoe UI", 21f, FontStyle.Regular, GraphicsUnit.Pixel);
                using var valB = new Font("Segoe UI", 21f, FontStyle.Bold, GraphicsUnit.Pixel);
                using var lineF = new Font("Segoe UI", 19f, FontStyle.Regular, GraphicsUnit.Pixel);
                using var lb = new SolidBrush(muted);
                using var vb = new SolidBrush(ink);
                using var lnB = new SolidBrush(slate);

                float y = 158;
                // Row updates the captured y, so each call lands 46 px below the previous one; the
                // value is cut to 754 px so it stays inside the card.
                void Row(string k, string v, Font f) { g.DrawString(k, label, lb, 56, y); g.DrawString(Fit(g, v, f, 754), f, vb, 186, y - 4); y += 46; }
                Row("TO", to, valB);
                Row("WHEN", whenLocal.ToString("dddd, MMM d yyyy · h:mm tt"), val);
                Row("SUBJECT", subject, val);

                y += 6;
                g.DrawString("CONTENTS", label, lb, 56, y);
                y += 34;
                foreach (var l in shown)
                {
                    g.DrawString("•  " + Fit(g, l, lineF, 848), lineF, lnB, 70, y);
                    y += 40;
                }
                if (more > 0) { g.DrawString($"…and {more} more", lineF, lb, 70, y); y += 40; }

                using (var sent = new Font("Segoe UI", 14f, FontStyle.Italic, GraphicsUnit.Pixel))
                    g.DrawString("sent from ZalveMex", sent, lb, 794, H - 36);
            }
            // The Graphics block has already ended here, so the PNG is saved from the finished
            // bitmap.
            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);
            return ms.ToArray();
        }

        // Shortens text with an ellipsis until it fits the given width.
        private static string Fit(Graphics g, string s, Font f, float maxW)
        {
            // Newlines become spaces so a value stays on its single row.
            s = s.Replace('\n', ' ');
            if (g.MeasureString(s, f).Width <= maxW) return s;
            while (s.Length > 4 && g.MeasureString(s + "…", f).Width > maxW) s = s[..^1];
            return s + "…";
        }

        private static System.Drawing.Drawing2D.GraphicsPath Rounded(Rectangle r, int rad)
        {
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            // The corners are traced clockwise from top-left using 2×rad squares, so rad 16 gives
            // 32 px corner circles, and CloseFigure joins the last arc back to the first.
            path.AddArc(r.X, r.Y, rad * 2, rad * 2, 180, 90);
            path.AddArc(r.Right - rad * 2, r.Y, rad * 2, rad * 2, 270, 90);
            path.AddArc(r.Right - rad * 2, r.Bottom - rad * 2, rad * 2, rad * 2, 0, 90);
            path.AddArc(r.X, r.Bottom - rad * 2, rad * 2, rad * 2, 90, 90);
            path.CloseFigure();
            return path;
        }

        private static void FillRounded(Graphics g, Brush b, Rectangle r, int rad)
        {
            using var path = Rounded(r, rad);
            g.FillPath(b, path);
        }

        private static void DrawRounded(Graphics g, Pen pen, Rectangle r, int rad)
        {
            using var path = Rounded(r, rad);
            g.DrawPath(pen, path);
        }
    }
}
