/*
 * Shows a fixed-size dialog that reports an update's progress by polling a caller-supplied state
 * dictionary. After the form is shown, a 500 ms timer calls RefreshProgress, which maps the
 * "stage" entry to heading and detail text, a heading colour and a progress bar style, and also
 * shows the time since the form was constructed. For non-terminal stages, a stale "updatedAt"
 * stamp replaces the text with a waiting message. The form closes itself about 2.5 seconds after
 * it first sees "complete". If reading the state fails, a waiting message is shown instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

internal sealed class UpdateProgressForm : Form
{
    private readonly Label phase = new Label();
    private readonly Label detail = new Label();
    private readonly Label elapsed = new Label();
    private readonly ProgressBar bar = new ProgressBar();
    private readonly Timer timer = new Timer();
    /// <summary>
    /// Captured when the form is constructed, so the elapsed time also counts any delay before the
    /// form is shown.
    /// </summary>
    private readonly DateTime started = DateTime.UtcNow;
    /// <summary>
    /// The returned dictionary must contain "stage". If that key is missing, RefreshProgress
    /// throws, and its catch shows the waiting message.
    /// </summary>
    private readonly Func<Dictionary<string,object>> read;
    /// <summary>
    /// Stays null until the first "complete" poll and is set only once, so later polls don't
    /// restart the close delay.
    /// </summary>
    private DateTime? completedAt;

    internal UpdateProgressForm(string version, Func<Dictionary<string,object>> read)
    {
        this.read = read;
        Text = "EvviTro güncelleniyor";
        ClientSize = new Size(490, 272);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(246, 249, 254);
        Font = new Font("Segoe UI", 10);
        ForeColor = Color.FromArgb(23, 64, 107);
        // If icon extraction fails, the error is ignored and the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName); } catch {}
        Label title = new Label { Text = "EvviTro " + version, Location = new Point(28, 24), Size = new Size(430, 35), Font = new Font("Segoe UI Semibold", 19) };
        phase.SetBounds(29, 78, 430, 25); phase.Font = new Font("Segoe UI Semibold", 11);
        detail.SetBounds(29, 111, 430, 48); detail.Font = new Font("Segoe UI", 9); detail.ForeColor = Color.FromArgb(66, 92, 119);
        bar.SetBounds(29, 174, 430, 15); bar.Style = ProgressBarStyle.Marquee; bar.MarqueeAnimationSpeed = 28;
        elapsed.SetBounds(29, 211, 430, 38); elapsed.Font = new Font("Segoe UI", 9); elapsed.ForeColor = Color.FromArgb(80, 104, 130);
        Controls.AddRange(new Control[] { title, phase, detail, bar, elapsed });
        phase.Text = "Kurulum hazırlanıyor";
        detail.Text = "Güncelleme boyunca bu pencereden durumu izleyebilirsin.";
        timer.Interval = 500;
        timer.Tick += (sender, e) => RefreshProgress();
        // The timer starts only once the form is shown. The immediate refresh fills the labels
        // without waiting for the first 500 ms tick.
        Shown += delegate { timer.Start(); RefreshProgress(); };
        FormClosed += delegate { timer.Stop(); timer.Dispose(); };
    }

    internal void RefreshProgress()
    {
        try
        {
            Dictionary<string,object> state = read();
            // A null stage value becomes an empty string, which matches no branch and falls
            // through to the final fallback text.
            string stage = Convert.ToString(state["stage"]);
            bool terminal = AlreFen.TerminalProgress(stage);
            // Stages are compared exactly. If a failure stage has no "exitCode", the text just
            // ends after the code label.
            if (stage == "preparing") { phase.Text = "Kurulum hazırlanıyor"; detail.Text = "Önceki sürüm kaldırılıyor ve yeni dosyalar hazırlanıyor."; }
            else if (stage == "configuring") { phase.Text = "Dosyalar yerleştirildi"; detail.Text = "Windows erişim izinleri ve uygulama ayarları düzenleniyor."; }
            else if (stage == "service") { phase.Text = "Windows hizmeti hazırlanıyor"; detail.Text = "Kurulum hizmeti başlatılıyor ve çalışması doğrulanıyor."; }
            else if (stage == "finalizing") { phase.Text = "Kurulum tamamlanıyor"; detail.Text = "Kısayollar ve son kurulum kontrolleri hazırlanıyor."; }
            else if (stage == "reopening") { phase.Text = "EvviTro yeniden açılıyor"; detail.Text = "Yeni sürüm hazır. Kendi Windows oturumunda başlatılıyor."; }
            else if (stage == "complete") { phase.Text = "Güncelleme tamamlandı"; detail.Text = "EvviTro yeniden açıldı. Bu pencere otomatik kapanacak."; if (!completedAt.HasValue) completedAt = DateTime.UtcNow; }
            else if (stage == "failed") { phase.Text = "Kurulum tamamlanamadı"; detail.Text = "Güncelleme hata ile sonlandı. Hata kodu: " + Convert.ToString(state.ContainsKey("exitCode") ? state["exitCode"] : null); }
            else if (stage == "service-incomplete") { phase.Text = "Son hizmet kontrolü tamamlanamadı"; detail.Text = "Yeni sürümün dosyaları yerleştirildi. Windows hizmeti doğrulanamadı. Hata kodu: " + Convert.ToString(state.ContainsKey("exitCode") ? state["exitCode"] : null); }
            else if (stage == "incomplete") { phase.Text = "Son kurulum kontrolleri tamamlanamadı"; detail.Text = "Yeni sürümün dosyaları yerleştirildi; kurucu hata bildirdi. Hata kodu: " + Convert.ToString(state.ContainsKey("exitCode") ? state["exitCode"] : null); }
            else if (stage == "reopen-incomplete") { phase.Text = "Kurulum tamamlandı"; detail.Text = "Yeni sürüm doğrulandı; otomatik açılış doğrulanamadı. Masaüstü kısayolundan açabilirsin."; }
            else if (stage == "reboot") { phase.Text = "Windows yeniden başlatılmalı"; detail.Text = "Kurucu tamamlandı. Değişikliklerin uygulanması için Windows’u yeniden başlatın."; }
            else { phase.Text = "Sonuç kontrol edilmeli"; detail.Text = "Kurulum veya yeniden açılış henüz doğrulanamadı. EvviTro sürümünü kontrol et."; }
            // Red for "failed", green for "complete", and the default blue for every other stage.
            phase.ForeColor = stage == "failed" ? Color.FromArgb(180, 35, 50) : stage == "complete" ? Color.FromArgb(23, 109, 89) : Color.FromArgb(23, 64, 107);
            // Whether a stage is terminal comes from AlreFen.TerminalProgress. A terminal stage
            // gets a static bar, which is full only for "complete" and empty otherwise.
            if (terminal) { bar.Style = ProgressBarStyle.Continuous; bar.Value = stage == "complete" ? 100 : 0; }
            else bar.Style = ProgressBarStyle.Marquee;
            // For example, 75 seconds after construction this shows 01:15.
            elapsed.Text = "Geçen süre · " + (DateTime.UtcNow - started).ToString(@"mm\:ss") + "\nPencereyi kapatmak kurulumu durdurmaz.";
            DateTime stamp;
            // Applies only when the stage is not terminal and "updatedAt" parses. If the stamp is
            // 25 seconds old, the stage text set above is replaced. A missing or unparseable stamp
            // leaves the stage text unchanged.
            if (!terminal && state.ContainsKey("updatedAt") && DateTime.TryParse(Convert.ToString(state["updatedAt"]), out stamp) && (DateTime.UtcNow - stamp.ToUniversalTime()).TotalSeconds > 20)
            {
                phase.Text = "Durum bilgisi bekleniyor"; detail.Text = "Güncellemeden yeni durum alınamıyor. Tamamlandı olarak kabul edilmedi.";
            }
            // Polling every 500 ms means the close happens on the first tick at least 2.5 seconds
            // after completedAt, roughly the fifth tick.
            if (completedAt.HasValue && (DateTime.UtcNow - completedAt.Value).TotalSeconds >= 2.5) Close();
        }
        catch
        {
            // Any exception in the try block lands here, including a failed read or a missing key.
            // The bar and heading colour keep their previous state.
            phase.Text = "Durum bilgisi bekleniyor"; detail.Text = "Kurulumdan güncel bilgi bekleniyor. Tamamlandı olarak kabul edilmedi.";
        }
    }
}
