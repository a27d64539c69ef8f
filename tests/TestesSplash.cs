/*
 * Runs splash.exe under mono as a separate process and checks it only from outside. Rendered
 * frames are saved to a temporary PNG and inspected pixel by pixel. Timing checks show the process
 * stays open until its animation ends, a signal file appears or a given PID exits. Iniciar
 * launches the process, Termina waits with a deadline and requires exit code 0, and Quadro chains
 * both before reading the image back.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

// Cada teste inicia o splash.exe como o instalador: mono splash.exe ... num processo à parte.
public class TestesSplash
{
  static Process Iniciar(string argumentos)
  {
    string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "splash.exe");
    // The exe path is wrapped in quotes so that a base directory containing spaces still reaches
    // mono as one argument.
    return Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + argumentos) { UseShellExecute = false });
  }

  static void Termina(Process p, int ms)
  {
    bool saiu = p.WaitForExit(ms);
    // The process is killed before the asserts run, so a failing test does not leave a splash
    // process behind.
    if (!saiu) p.Kill();
    Assert.True(saiu, "o splash não fechou a tempo");
    Assert.Equal(0, p.ExitCode);
  }

  static Bitmap Quadro(string argumentos)
  {
    string png = Path.GetTempFileName();
    Termina(Iniciar("--quadro \"" + png + "\" 0.5 " + argumentos), 15000);
    Bitmap quadro;
    // The loaded image is copied into a new Bitmap so the lock on the file is released before
    // File.Delete runs.
    using (Bitmap lido = new Bitmap(png)) quadro = new Bitmap(lido);
    File.Delete(png);
    return quadro;
  }

  // A barra começa em x 160 e tem 640 px em PROG 1: verde até PROG, o trilho escuro depois.
  // Em T 0.5 o brilho que corre pela barra fica antes de x 290.
  static void BarraEm(Bitmap b, double prog)
  {
    // For example, prog 0.25 gives fim = 160 + 160 = 320. Pixels 290 to 317 must be green and 323
    // to 799 the dark track. The two pixels on each side of the edge are not checked.
    int fim = 160 + (int)(640 * prog);
    for (int x = 290; x < 800; x++)
    {
      Color c = b.GetPixel(x, 551);
      if (x < fim - 2) Assert.True(c.G >= 120 && c.G > c.R + 40, "sem verde em x " + x + ": " + c);
      if (x > fim + 2) Assert.Equal(Color.FromArgb(34, 44, 38).ToArgb(), c.ToArgb());
    }
  }

  [Fact]
  public void QuadroTemOTamanhoABarraEORotuloDoModo()
  {
    using (Bitmap instalar = Quadro("instalar 0.25"))
    using (Bitmap atualizar = Quadro("atualizar"))
    {
      Assert.Equal(new Size(960, 660), instalar.Size);
      BarraEm(instalar, 0.25);
      BarraEm(atualizar, 0.5);
      bool diferem = false;
      // Rows 456 to 507 across the full width are expected to hold the mode label, and a single
      // differing pixel is enough to pass.
      for (int y = 456; y < 508; y++)
        for (int x = 0; x < 960; x++)
          diferem |= instalar.GetPixel(x, y) != atualizar.GetPixel(x, y);
      Assert.True(diferem, "instalar e atualizar dão o mesmo rótulo");
    }
  }

  [Fact]
  public void DemoFechaSozinhaDepoisDaAnimacao()
  {
    Process p = Iniciar("--demo instalar");
    // A false result here means the demo was still running after 6 s. Termina then gives it
    // another 6 s to close by itself.
    Assert.False(p.WaitForExit(6000), "a demo fechou cedo demais");
    Termina(p, 6000);
  }

  [Fact]
  public void FechaQuandoOSinalAparece()
  {
    string sinal = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".fim");
    Process p = Iniciar("atualizar 0 \"" + sinal + "\"");
    Assert.False(p.WaitForExit(2000), "fechou sem o sinal");
    File.WriteAllText(sinal, "");
    Termina(p, 3000);
    File.Delete(sinal);
  }

  [Fact]
  public void FechaQuandoOProcessoPaiTermina()
  {
    Process pai = Process.Start("sleep", "3");
    Process p = Iniciar("instalar " + pai.Id);
    Assert.False(p.WaitForExit(1500), "fechou com o pai ainda vivo");
    pai.WaitForExit();
    Termina(p, 3000);
    // Um PID que já não existe fecha logo.
    Termina(Iniciar("instalar " + pai.Id), 3000);
  }
}
