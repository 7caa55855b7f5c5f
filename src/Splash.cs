/*
 * Shows a borderless, DPI-scaled progress window centred on the monitor under the cursor and runs
 * the given work on a background thread once the window is shown. The work reports through Set,
 * which marshals onto the UI thread and repaints. When the work ends, any exception is kept in
 * Error and the window closes itself, so the caller can read Error after the form's message loop
 * returns.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Landaren {
  class Splash : Form {
    static readonly Color Bg = Color.FromArgb(20, 19, 15), Line = Color.FromArgb(52, 48, 42),
                          TextC = Color.FromArgb(236, 230, 218), Dim = Color.FromArgb(168, 160, 147),
                          Accent = Color.FromArgb(224, 165, 38);
    float k;   // Windows display scaling
    /// <summary>
    /// Scales a 96-DPI size to this screen, e.g. 460 with k = 1.5 (144 DPI) becomes 690.
    /// </summary>
    int S(int v) { return (int)Math.Round(v * k); }

    Image icon;
    string status = "", detail = "";
    double progress = -1;
    Font fTitle, fText, fSmall;
    public Exception Error;

    public Splash(ThreadStart work) {
      // Every size below is scaled by S() from the screen's DPI.
      using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) k = g.DpiX / 96f;

      Text = "Escape From Landaren";
      FormBorderStyle = FormBorderStyle.None;
      AutoScaleMode = AutoScaleMode.None;      // never rescale: sizes are already scaled by S()
      StartPosition = FormStartPosition.Manual;
      ClientSize = new Size(S(460), S(150));
      BackColor = Bg;
      SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      icon = Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("icon.png"));
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
      // Font sizes are in points, which GDI+ already converts using the screen DPI, so they skip
      // S().
      fTitle = new Font("Segoe UI", 13, FontStyle.Bold);
      fText = new Font("Segoe UI", 9.5f);
      fSmall = new Font("Segoe UI", 8.5f);

      // Work starts in Shown rather than in the constructor so the handle exists when Set and the
      // closing BeginInvoke need it.
      Shown += delegate {
        new Thread(delegate() {
          try { work(); } catch (Exception e) { Error = e; }
          try { BeginInvoke((Action)Close); } catch { }
        }) { IsBackground = true }.Start();
      };
    }

    protected override void OnLoad(EventArgs e) {
      base.OnLoad(e);
      // Use the monitor under the cursor, not the primary one, so a multi-monitor setup does
      // not open the launcher off-screen somewhere unexpected.
      Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
      Location = new Point(wa.X + (wa.Width - Width) / 2, wa.Y + (wa.Height - Height) / 2);
    }

    /// <summary>
    /// A negative p hides the bar and percentage; a null s keeps the current status and a null d
    /// clears the detail.
    /// </summary>
    public void Set(string s, double p, string d) {
      try {
        // Without a handle BeginInvoke cannot post, so the fields are set directly and painted
        // when the window first appears.
        if (!IsHandleCreated) {   // before the window exists
          status = s ?? status; progress = p; detail = d ?? ""; return;
        }
        BeginInvoke((Action)(() => {
          if (s != null) status = s;
          progress = p;
          detail = d ?? "";
          Invalidate();
        }));
      } catch { }
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      g.InterpolationMode = InterpolationMode.HighQualityBicubic;
      g.SmoothingMode = SmoothingMode.AntiAlias;
      g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
      g.Clear(Bg);
      g.DrawImage(icon, new Rectangle(S(18), S(18), S(76), S(76)));
      using (Brush f = new SolidBrush(TextC))
        g.DrawString("ESCAPE FROM", fTitle, f, S(106), S(22));
      using (Brush f = new SolidBrush(Accent))
        g.DrawString("LANDAREN", fTitle, f, S(106) + g.MeasureString("ESCAPE FROM", fTitle).Width - S(4), S(22));
      using (Brush f = new SolidBrush(TextC))
        g.DrawString(status, fText, f, S(107), S(56));
      Rectangle bar = new Rectangle(S(20), S(110), ClientSize.Width - S(40), S(8));
      using (Brush f = new SolidBrush(Line)) g.FillRectangle(f, bar);
      if (progress >= 0) {
        using (Brush f = new SolidBrush(Accent))
          g.FillRectangle(f, bar.X, bar.Y, (int)(bar.Width * Math.Min(1.0, progress)), bar.Height);
        using (Brush f = new SolidBrush(Dim))
          g.DrawString((int)(progress * 100) + "%   " + detail, fSmall, f, S(19), S(124));
      }
      using (Pen p = new Pen(Line)) g.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }
  }
}
