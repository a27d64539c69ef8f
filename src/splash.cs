/*
 * Shows a borderless, always-on-top splash window with an animated vector mark, a glitching title
 * and a progress bar while an install or update runs, then closes itself. Main picks a mode from
 * its arguments: render one still frame to a PNG, run a seven-second demo, or watch a parent
 * process id and a signal file. A 16 ms timer drives Tique, which detects the end of the work and
 * repaints. OnPaint passes the elapsed time and progress to the static Desenhar, which draws in
 * fixed 480×330 units that its caller scales. Vet holds the mark's polygons and samples stretches
 * of their outlines for the running lights.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

static class Vet
{
  public const float Largura = 541f, Altura = 604f;
  /// <summary>
  /// Parses space-separated "x,y" pairs; a malformed pair throws while the static fields
  /// initialize.
  /// </summary>
  static PointF[] Pontos(string s)
  {
    string[] a = s.Split(' ');
    PointF[] r = new PointF[a.Length];
    for (int i = 0; i < a.Length; i++)
    {
      string[] p = a[i].Split(',');
      r[i] = new PointF(float.Parse(p[0]), float.Parse(p[1]));
    }
    return r;
  }
  public static readonly PointF[] Cima = Pontos("269,0 540,301 414,443 414,419 518,303 470,301 412,301 270,144 146,281 146,138");
  public static readonly PointF[] Baixo = Pontos("124,161 125,298 270,458 392,321 392,465 270,603 6,309 1,299");
  public static readonly PointF[] Cunha = Pontos("414,302 517,302 460,366 414,417");

  /// <summary>
  /// Returns 19 points (18 steps) along the closed outline of poli, starting at fraction ini of its
  /// perimeter and covering fraction tam, wrapping past the start.
  /// </summary>
  public static PointF[] Trecho(PointF[] poli, double ini, double tam)
  {
    int n = poli.Length;
    // acu[i] is the outline length up to vertex i; the extra slot adds the closing edge back to
    // the first vertex.
    double[] acu = new double[n + 1];
    for (int i = 0; i < n; i++)
    {
      PointF a = poli[i], b = poli[(i + 1) % n];
      acu[i + 1] = acu[i] + Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    }
    double total = acu[n];
    var res = new List<PointF>();
    int passos = 18;
    for (int s = 0; s <= passos; s++)
    {
      // Example: a 10×10 square has total 40; ini 0.95 with tam 0.09 gives fractions 0.95 to 1.04,
      // so d runs 38…40, then 0…1.6, staying continuous across vertex 0.
      double d = ((ini + tam * s / passos) % 1.0) * total;
      int i = 0;
      while (i < n - 1 && acu[i + 1] < d) i++;
      PointF a = poli[i], b = poli[(i + 1) % n];
      // Math.Max keeps the division finite when consecutive vertices coincide.
      double t = (d - acu[i]) / Math.Max(1e-6, acu[i + 1] - acu[i]);
      res.Add(new PointF((float)(a.X + (b.X - a.X) * t), (float)(a.Y + (b.Y - a.Y) * t)));
    }
    return res.ToArray();
  }
}

class Tela : Form
{
  static readonly Color Fundo = Color.FromArgb(17, 17, 17);
  static readonly Color Verde = Color.FromArgb(67, 229, 154);
  static readonly Color VerdeEscuro = Color.FromArgb(14, 124, 74);
  static readonly Color Texto = Color.FromArgb(231, 240, 234);
  static readonly Color Apagado = Color.FromArgb(125, 145, 135);
  /// <summary>
  /// Logical design size; all drawing uses these units, scaled by escala or by 2 for the PNG.
  /// </summary>
  const int L = 480, A = 330;

  [DllImport("user32.dll")]
  static extern bool SystemParametersInfo(uint acao, uint p1, ref bool p2, uint p3);
  [DllImport("user32.dll")]
  static extern bool SetProcessDPIAware();

  static bool AnimacoesLigadas()
  {
    bool b = true;
    // If the query fails, b stays true, so animation is the default.
    try { SystemParametersInfo(0x1042, 0, ref b, 0); } catch { }
    return b; // acessibilidade: sem animação, mostra um quadro parado
  }

  readonly Stopwatch relogio = Stopwatch.StartNew();
  readonly Timer timer = new Timer { Interval = 16 };
  readonly string rotulo;
  readonly int paiPid;
  readonly string sinal;
  /// <summary>
  /// When animation is off, OnPaint freezes the animated time at 0.8 s while the bar still
  /// advances.
  /// </summary>
  readonly bool parado = !AnimacoesLigadas();
  readonly bool demo;
  readonly float escala;
  /// <summary>
  /// fimEm is the second at which the end was detected, −1 while running; progFim is the progress
  /// shown at that moment.
  /// </summary>
  double fimEm = -1, progFim = 0;
  int tiques = 0;

  Tela(string modo, int paiPid, string sinal, bool demo)
  {
    rotulo = Rotulo(modo);
    this.paiPid = paiPid;
    this.sinal = sinal;
    this.demo = demo;
    // For example, 144 dpi gives 1.5 and a 720×495 window.
    using (Graphics g = CreateGraphics()) escala = g.DpiX / 96f;
    FormBorderStyle = FormBorderStyle.None;
    StartPosition = FormStartPosition.CenterScreen;
    ClientSize = new Size((int)(L * escala), (int)(A * escala));
    BackColor = Fundo;
    Text = rotulo;
    DoubleBuffered = true;
    ShowInTaskbar = true;
    TopMost = true;
    try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
    // Clips the window to the cut-corner shape in device pixels, matching the border Desenhar
    // draws in logical units.
    Region = new Region(Contorno(Width, Height, 18f * escala));
    timer.Tick += (s, e) => Tique();
    timer.Start();
  }

  static string Rotulo(string modo) { return modo == "instalar" ? "Instalando o Telas" : "Atualizando o Telas"; }

  /// <summary>
  /// Builds a w×h rectangle with its top-left and bottom-right corners cut diagonally by c.
  /// </summary>
  static GraphicsPath Contorno(float w, float h, float c)
  {
    GraphicsPath g = new GraphicsPath();
    g.AddPolygon(new PointF[] { new PointF(c, 0), new PointF(w, 0), new PointF(w, h - c), new PointF(w - c, h), new PointF(0, h), new PointF(0, c) });
    return g;
  }

  /// <summary>
  /// Detects the end of the work, then keeps repainting for 0.95 s so the bar can finish before the
  /// window closes.
  /// </summary>
  void Tique()
  {
    double t = relogio.Elapsed.TotalSeconds;
    if (fimEm < 0)
    {
      bool acabou = false;
      if (demo) acabou = t > 7.0;
      else
      {
        tiques++;
        // Checks the file and the process only on every sixth tick.
        if (tiques % 6 == 0)
        {
          // An empty signal path skips the file check, and a parent id of 0 leaves only the
          // five-minute limit.
          if (sinal.Length > 0 && File.Exists(sinal)) acabou = true;
          else if (paiPid > 0)
          {
            // ArgumentException means no process has that id, which counts as exited; other
            // failures are ignored and retried six ticks later.
            try { acabou = Process.GetProcessById(paiPid).HasExited; }
            catch (ArgumentException) { acabou = true; }
            catch { }
          }
        }
        if (t > 300) acabou = true; // limite de cinco minutos
      }
      // Freezing progFim lets Prog ease from the value already on screen instead of jumping.
      if (acabou) { fimEm = t; progFim = Estimado(t); }
    }
    else if (t - fimEm > 0.95) { timer.Stop(); Close(); return; }
    Invalidate();
  }

  /// <summary>
  /// Rises toward 0.94 without reaching it, so the bar never looks finished early: t = 9 gives
  /// about 0.59.
  /// </summary>
  static double Estimado(double t)
  {
    return 0.94 * (1 - Math.Exp(-t / 9.0));
  }

  /// <summary>
  /// After the end, eases cubically from progFim to 1 over 0.5 s; with progFim 0.27, 0.25 s later k
  /// = 0.5, ease = 0.875, giving about 0.91.
  /// </summary>
  double Prog(double t)
  {
    if (fimEm < 0) return Estimado(t);
    double k = Math.Min(1.0, (t - fimEm) / 0.5);
    double ease = 1 - Math.Pow(1 - k, 3);
    return progFim + (1 - progFim) * ease;
  }

  protected override void WndProc(ref Message m)
  {
    base.WndProc(ref m);
    // Reporting client-area hits as caption hits lets Windows move the borderless window.
    if (m.Msg == 0x84 && (int)m.Result == 1) m.Result = new IntPtr(2); // arraste
  }

  protected override void OnPaint(PaintEventArgs e)
  {
    double t = relogio.Elapsed.TotalSeconds;
    e.Graphics.ScaleTransform(escala, escala);
    Desenhar(e.Graphics, parado ? 0.8 : t, rotulo, Prog(t), true);
  }

  /// <summary>
  /// Draws a whole frame from t and prog alone, so the form and the PNG export produce the same
  /// picture.
  /// </summary>
  static void Desenhar(Graphics g, double t, string rotulo, double prog, bool borda)
  {
    g.SmoothingMode = SmoothingMode.AntiAlias;
    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
    g.Clear(Fundo);
    if (borda)
    {
      using (Pen p = new Pen(Color.FromArgb(43, 59, 51), 1.5f)) g.DrawPath(p, Contorno(L - 1, A - 1, 18f));
    }

    // A marca vira de lado a lado, como se girasse.
    Vetor(g, t, L / 2f, 98f, 118f);
    Titulo(g, t, L / 2f, 190f);

    using (Font f = new Font("Segoe UI Semibold", 13.5f, FontStyle.Regular, GraphicsUnit.Point))
    using (SolidBrush b = new SolidBrush(Texto))
    using (StringFormat fmt = new StringFormat { Alignment = StringAlignment.Center })
      g.DrawString(rotulo, f, b, new RectangleF(0, 228, L, 26), fmt);

    // Barra fina com um brilho que corre por ela: a parte que ainda falta fica parada.
    using (SolidBrush trilho = new SolidBrush(Color.FromArgb(34, 44, 38)))
      g.FillRectangle(trilho, (L - 320) / 2f, 274, 320, 4);
    // Progress is clamped to 1%–100%, so a sliver of bar always shows.
    float larg = (float)(320 * Math.Max(0.01, Math.Min(1.0, prog)));
    if (larg > 1f)
    {
      using (LinearGradientBrush barra = new LinearGradientBrush(new RectangleF((L - 320) / 2f, 274, Math.Max(2, larg), 4), VerdeEscuro, Verde, 0f))
        g.FillRectangle(barra, (L - 320) / 2f, 274, larg, 4);
      // The 60-wide highlight sweeps from −60 to the filled width every 1/0.55 ≈ 1.8 s.
      float p = (float)(t * 0.55 % 1.0) * (larg + 60) - 60;
      // Clipping keeps the shine on the filled part only.
      g.SetClip(new RectangleF((L - 320) / 2f, 274, larg, 4));
      using (LinearGradientBrush b = new LinearGradientBrush(new RectangleF((L - 320) / 2f + p, 274, 60, 4), Color.Transparent, Color.Transparent, 0f))
      {
        ColorBlend cb = new ColorBlend();
        cb.Colors = new[] { Color.FromArgb(0, 242, 255, 248), Color.FromArgb(200, 242, 255, 248), Color.FromArgb(0, 242, 255, 248) };
        cb.Positions = new[] { 0f, .5f, 1f };
        b.InterpolationColors = cb;
        g.FillRectangle(b, (L - 320) / 2f + p, 274, 60, 4);
      }
      g.ResetClip();
    }

    using (Font f = new Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point))
    using (SolidBrush b = new SolidBrush(Apagado))
    using (StringFormat fmt = new StringFormat { Alignment = StringAlignment.Center })
      g.DrawString(prog >= 0.999 ? "Pronto" : "Isso leva só alguns segundos", f, b, new RectangleF(0, 288, L, 20), fmt);
  }

  // Marca em vetor, com uma luz que corre por cada uma das duas faixas.
  static void Vetor(Graphics g, double t, float cx, float cy, float altura)
  {
    // esc fits the mark's 604-unit height into altura.
    float esc = altura / Vet.Altura;
    // w swings between 1 and −1 every 4.6 s; a negative horizontal scale mirrors the mark.
    double w = Math.Cos(t * 2 * Math.PI / 4.6);
    // Near zero the scale is pinned at 0.04, so the transform stays invertible and the mark shows
    // as a thin sliver.
    float larg = (float)(Math.Abs(w) < 0.04 ? 0.04 : w);
    GraphicsState est = g.Save();
    g.TranslateTransform(cx, cy);
    g.ScaleTransform(esc * larg, esc);
    g.TranslateTransform(-Vet.Largura / 2, -Vet.Altura / 2);
    using (SolidBrush b = new SolidBrush(Texto))
    {
      g.FillPolygon(b, Vet.Cima);
      g.FillPolygon(b, Vet.Baixo);
    }
    using (SolidBrush v = new SolidBrush(Verde)) g.FillPolygon(v, Vet.Cunha);
    // Each light loops every 6 s; the lower one trails by half a cycle.
    Luz(g, Vet.Cima, (t / 6.0) % 1.0);
    Luz(g, Vet.Baixo, ((t + 3) / 6.0) % 1.0);
    g.Restore(est);
  }

  static void Luz(Graphics g, PointF[] poli, double ini)
  {
    PointF[] s = Vet.Trecho(poli, ini, 0.09);
    using (Pen rastro = new Pen(Color.FromArgb(45, Verde), 30))
    using (Pen halo = new Pen(Color.FromArgb(110, Verde), 15))
    using (Pen pincel = new Pen(Color.FromArgb(242, 255, 248), 5))
      foreach (Pen c in new[] { rastro, halo, pincel })
      {
        // Pens go widest and faintest first, bright core last; widths are in mark units, so 30
        // shrinks to about 5.9 logical units.
        c.StartCap = c.EndCap = LineCap.Round;
        c.LineJoin = LineJoin.Round;
        g.DrawLines(c, s);
      }
  }

  // Palavra letra a letra com folgas iguais; a cada ciclo passa por uma breve falha com
  // faixas cortadas, inclinadas e cópias coloridas deslocadas.
  static void Titulo(Graphics g, double t, float cx, float cy)
  {
    using (Font f = new Font("Segoe UI Black", 34, FontStyle.Regular, GraphicsUnit.Point))
    {
      // The typographic format adds no padding, leaving the 7-unit gaps as the only spacing.
      StringFormat tip = StringFormat.GenericTypographic;
      float[] larg = new float["TELAS".Length];
      float total = 0;
      for (int i = 0; i < "TELAS".Length; i++)
      {
        larg[i] = g.MeasureString("TELAS"[i].ToString(), f, PointF.Empty, tip).Width;
        total += larg[i] + (i < "TELAS".Length - 1 ? 7 : 0);
      }
      float x0 = cx - total / 2;
      float alt = f.GetHeight(g);
      float y0 = cy - alt / 2;
      Action<float, Color> letras = (dx, cor) =>
      {
        using (SolidBrush b = new SolidBrush(cor))
        {
          float x = x0 + dx;
          for (int i = 0; i < "TELAS".Length; i++)
          {
            g.DrawString("TELAS"[i].ToString(), f, b, x, y0, tip);
            x += larg[i] + 7;
          }
        }
      };
      letras(0, Texto);
      // Each 2.2 s cycle opens with a 0.33 s glitch, then shows only the plain word.
      double e = t % 2.2;
      if (e >= 0.33) return;
      // {início s, deslocamento x, inclinação graus, corte superior %, corte inferior %, separação}
      double[][] passos = {
        new double[] { 0, -24, 9, 6, 58, 10 },
        new double[] { 0.06, 18, 0, 36, 20, 10 },
        new double[] { 0.12, -10, -7, 0, 64, 10 },
        new double[] { 0.18, 7, 0, 60, 0, 7 },
        new double[] { 0.24, -4, 0, 0, 0, 4 }
      };
      double[] s = passos[0];
      // Picks the last step already started; e = 0.13 selects the third row, so the band covers
      // the top 36% of the line height.
      foreach (double[] a in passos) if (e >= a[0]) s = a;
      RectangleF faixa = new RectangleF(x0 - 40, y0 + alt * (float)(s[3] / 100), total + 80, alt * (float)(1 - (s[3] + s[4]) / 100));
      GraphicsState est = g.Save();
      g.SetClip(faixa);
      // Clearing inside the clip erases the plain letters there before the distorted copies
      // replace them.
      g.Clear(Fundo);
      g.TranslateTransform(cx, cy);
      // Together with the surrounding translations, this shears about the line y = cy and then
      // shifts by s[1].
      g.MultiplyTransform(new Matrix(1, 0, (float)(-Math.Tan(s[2] * Math.PI / 180)), 1, 0, 0));
      g.TranslateTransform((float)s[1] - cx, -cy);
      // Red and cyan copies sit ±s[5] apart, with the plain word drawn last on top.
      letras((float)s[5], Color.FromArgb(230, 255, 50, 90));
      letras((float)(-s[5]), Color.FromArgb(230, 40, 255, 200));
      letras(0, Texto);
      g.Restore(est);
    }
  }

  [STAThread]
  static int Main(string[] a)
  {
    // Declaring DPI awareness lets CreateGraphics report the real DPI.
    try { SetProcessDPIAware(); } catch { }
    Application.EnableVisualStyles();
    CultureInfo inv = CultureInfo.InvariantCulture;

    // Desenha um quadro fixo da tela como PNG.
    if (a.Length >= 4 && a[0] == "--quadro")
    {
      // Arguments: output path, time, mode, optional progress.
      double prog = a.Length > 4 ? double.Parse(a[4], inv) : 0.5;
      using (Bitmap b = new Bitmap(960, 660))
      using (Graphics g = Graphics.FromImage(b))
      {
        // Doubles the logical frame into the 960×660 bitmap.
        g.ScaleTransform(2, 2);
        Desenhar(g, double.Parse(a[2], inv), Rotulo(a[3]), prog, true);
        b.Save(a[1], ImageFormat.Png);
      }
      return 0;
    }
    if (a.Length >= 2 && a[0] == "--demo")
    {
      Application.Run(new Tela(a[1], 0, "", true));
      return 0;
    }

    string modo = a.Length > 0 ? a[0] : "atualizar";
    int paiPid = 0;
    // An unparsable id leaves 0, which disables the process check.
    if (a.Length > 1) int.TryParse(a[1], out paiPid);
    string sinal = a.Length > 2 ? a[2] : "";
    Application.Run(new Tela(modo, paiPid, sinal, false));
    return 0;
  }
}
