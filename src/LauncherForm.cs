/*
 * Runs a small window that, once shown, fetches a JSON manifest and compares the SHA-256 of the
 * installed game executable with the manifest's hash. When the hashes differ, it downloads and
 * installs the new build, then launches the game. UpdateAndStart drives this whole path and is
 * entered from the Shown event or the retry button, and the busy flag keeps two runs from
 * overlapping. A close request during a run is deferred: FormClosing cancels the shared token, and
 * UpdateAndStart calls Close again once its cleanup has finished.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class LauncherForm : Form
{
    /// <summary>
    /// Each request appends the current tick count as a query, so every manifest URL differs from
    /// the previous one.
    /// </summary>
    const string ManifestUrl = "https://updates.example/update.json";
    readonly string folder = AppDomain.CurrentDomain.BaseDirectory;
    readonly string game;
    readonly Label status = new Label();
    readonly Label details = new Label();
    readonly ProgressBar progress = new ProgressBar();
    readonly Button retry = new Button();
    readonly Button play = new Button();
    readonly Button cancel = new Button();
    /// <summary>
    /// One source serves the form's whole lifetime, and it is only cancelled by a deferred close,
    /// so a cancelled run always ends in closing.
    /// </summary>
    readonly CancellationTokenSource cancellation = new CancellationTokenSource();
    bool busy;
    bool closing;

    public LauncherForm()
    {
        game = Path.Combine(folder, "Chmatákov 2.exe");
        Text = "Chmatákov 2";
        ClientSize = new Size(490, 242);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.FromArgb(247, 235, 205);
        ForeColor = Color.FromArgb(65, 43, 23);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        var title = new Label { Text="Chmatákov 2", Font=new Font("Segoe UI", 22F, FontStyle.Bold), AutoSize=true, Location=new Point(22, 16) };
        status.SetBounds(24, 73, 442, 28);
        status.Text = "Kontroluji aktualizace…";
        progress.SetBounds(24, 109, 442, 20);
        details.SetBounds(24, 139, 442, 42);
        details.Font = new Font("Segoe UI", 9F);
        retry.Text = "Zkusit znovu"; retry.SetBounds(24, 193, 126, 32); retry.Visible = false; retry.Click += async (s,e) => await UpdateAndStart();
        play.Text = "Spustit stávající hru"; play.SetBounds(158, 193, 182, 32); play.Visible = false; play.Click += (s,e) => StartGame();
        cancel.Text = "Zavřít"; cancel.SetBounds(348, 193, 118, 32); cancel.Click += (s,e) => Close();
        Controls.AddRange(new Control[] { title, status, progress, details, retry, play, cancel });
        Shown += async (s,e) => await UpdateAndStart();
        // While busy, the first close is refused and turned into a cancellation. The closing flag
        // makes UpdateAndStart close the form after its finally block; when not busy, the close
        // simply proceeds.
        FormClosing += (s,e) => { if (busy) { e.Cancel = true; closing = true; cancel.Enabled=false; status.Text="Ruším stahování…"; cancellation.Cancel(); } };
    }

    /// <summary>
    /// Finds processes by file name without extension, then compares full module paths so a
    /// same-named program elsewhere doesn't count. A Win32Exception counts as running, an
    /// InvalidOperationException skips that process, and each process object is disposed.
    /// </summary>
    bool GameRunning()
    {
        string name = Path.GetFileNameWithoutExtension(game);
        foreach (Process process in Process.GetProcessesByName(name))
        using (process)
        {
            try { if (string.Equals(process.MainModule.FileName, game, StringComparison.OrdinalIgnoreCase)) return true; }
            catch (System.ComponentModel.Win32Exception) { return true; }
            catch (InvalidOperationException) { }
        }
        return false;
    }

    void StartGame()
    {
        try
        {
            // If the game is already running, no second copy starts, but the launcher still
            // closes.
            if (!GameRunning()) Process.Start(new ProcessStartInfo(game) { WorkingDirectory=folder, UseShellExecute=true });
            Close();
        }
        catch (Exception ex)
        {
            // Retry reruns the full update path, not just the launch.
            status.Text = "Hru se nepodařilo spustit."; details.Text = ex.Message; retry.Visible = true;
        }
    }

    async Task UpdateAndStart()
    {
        // Prevents a second run from the retry button or the Shown event while one is active.
        if (busy) return;
        if (GameRunning())
        {
            status.Text = "Hra už běží."; details.Text = "Před aktualizací ji prosím zavři."; retry.Visible = true; return;
        }
        busy = true; retry.Visible = play.Visible = false; progress.Style = ProgressBarStyle.Marquee;
        // Holds the download path until installation returns; the finally block deletes whatever
        // path is still set here.
        string temporary = null;
        bool ready = false;
        try
        {
            status.Text = "Kontroluji aktualizace…"; details.Text = "";
            var token = cancellation.Token;
            // With redirects disabled, a 3xx response fails EnsureSuccessStatusCode instead of
            // being followed.
            using (var noRedirect = new HttpClientHandler { AllowAutoRedirect=false })
            using (var client = new HttpClient(noRedirect) { Timeout = TimeSpan.FromMinutes(10) })
            {
                Manifest manifest = null;
                client.DefaultRequestHeaders.UserAgent.ParseAdd("ChmatakovLauncher/1.0");
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // Only the manifest request gets this 20-second limit; the download is bounded
                    // by the client's 10-minute timeout and the form token.
                    linked.CancelAfter(TimeSpan.FromSeconds(20));
                    using (var response = await client.GetAsync(ManifestUrl + "?t=" + DateTime.UtcNow.Ticks, linked.Token))
                    { response.EnsureSuccessStatusCode(); manifest = Manifest.Parse(await response.Content.ReadAsStringAsync()); }
                }

                // With no installed file, same stays false and the build is downloaded. Hash takes
                // no token, so cancellation is checked after it returns.
                bool same = false; if (File.Exists(game)) { status.Text="Ověřuji nainstalovanou hru…"; var installedHash = await Task.Run(Hash); token.ThrowIfCancellationRequested(); same = string.Equals(installedHash, manifest.sha256, StringComparison.OrdinalIgnoreCase); }
                if (!same)
                {
                    // A random name combined with FileMode.CreateNew ensures an existing file is
                    // never overwritten.
                    temporary = Path.Combine(folder, ".chmatakov-" + Guid.NewGuid().ToString("N") + ".download");
                    status.Text = "Stahuji verzi " + manifest.version + "…";
                    using (var response = await client.GetAsync(manifest.url, HttpCompletionOption.ResponseHeadersRead, token))
                    {
                        response.EnsureSuccessStatusCode();
                        long? length = response.Content.Headers.ContentLength;
                        // An unknown or zero Content-Length leaves the bar in marquee mode.
                        progress.Style = length.GetValueOrDefault() > 0 ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
                        using (var input = await response.Content.ReadAsStreamAsync())
                        using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true))
                        {
                            byte[] buffer=new byte[131072]; long complete=0; int read; var clock=Stopwatch.StartNew();
                            while ((read=await input.ReadAsync(buffer,0,buffer.Length,token))>0)
                            {
                                await output.WriteAsync(buffer,0,read,token); complete+=read;
                                // The display refreshes at most about every 100 ms. For example,
                                // 52,428,800 of 104,857,600 bytes gives 50 and "50.0 MB / 100.0
                                // MB".
                                if (clock.ElapsedMilliseconds>100) { if (length.GetValueOrDefault()>0) progress.Value=(int)Math.Min(100,complete*100/length.Value); details.Text=(complete/1048576.0).ToString("F1")+" MB"+(length.HasValue?" / "+(length.Value/1048576.0).ToString("F1")+" MB":""); clock.Restart(); }
                            }
                            await output.FlushAsync(token);
                            // Catches a body that ended before Content-Length was reached.
                            if (length.HasValue && complete!=length.Value) throw new IOException("Stahování není kompletní.");
                        }
                    }
                    token.ThrowIfCancellationRequested();
                    // Checked again because the game may have been started during a long download.
                    if (GameRunning()) throw new IOException("Hra mezitím začala běžet. Zavři ji a zkus aktualizaci znovu.");
                    status.Text="Ověřuji a instaluji aktualizaci…"; progress.Style=ProgressBarStyle.Marquee;
                    await Task.Run(()=>{ token.ThrowIfCancellationRequested(); UpdateFiles.Install(temporary, game, manifest.sha256); });
                    // Clearing the path keeps the finally block from deleting the file handed to
                    // Install.
                    temporary=null; ready=true;
                }
                else ready = true;
            }
        }
        catch (Exception ex)
        {
            if (!closing)
            {
                // HttpClient timeouts and the 20-second limit both surface as
                // OperationCanceledException. The messages are skipped when closing, because the
                // form is about to close.
                status.Text="Aktualizaci se nepodařilo dokončit."; details.Text=ex is OperationCanceledException?"Web neodpověděl včas. Zkus to znovu.":ex.Message;
                // Playing the existing build is offered only if an executable is present.
                retry.Visible=true; play.Visible=File.Exists(game);
            }
        }
        finally
        {
            if (temporary!=null) try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            busy=false; progress.Style=ProgressBarStyle.Continuous;
        }
        // Runs after cleanup, so a deferred close now succeeds because busy is false. The value of
        // ready is true only when the hashes matched or Install returned.
        if (closing) Close(); else if (ready) StartGame();
    }

    /// <summary>
    /// Wraps the hash of the game path as a parameterless method for Task.Run.
    /// </summary>
    string Hash()
    {
        return UpdateFiles.Hash(game);
    }
}
