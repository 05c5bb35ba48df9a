/*
 * Checks a server for a newer Windows client build, downloads and unpacks it on a background task,
 * then hands installation to a PowerShell script that runs after the game exits. Check moves
 * Current through Checking to UpToDate or Failed, or through Downloading to Ready or Error.
 * Received and Total expose download progress for code polling from the game thread. Apply uses
 * the folder found by a successful Check, so it belongs after Current reaches Ready.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using Godot;

namespace Zenratro.Client;

public partial class Main : Node2D
{
}

public sealed class Updater
{
    public enum State
    {
        Idle,
        Checking,
        UpToDate,
        Failed,
        Downloading,
        Ready,
        Error
    }

    public long LocalVersion { get; }
    public long RemoteVersion { get; private set; }
    /// <summary>
    /// Volatile because the background task writes the state while the game thread reads it.
    /// </summary>
    public volatile State Current = State.Idle;
    public long Received;
    public long Total;
    public string Message = "";
    private string _extracted = "";

    public Updater()
    {
        LocalVersion = ReadLocalVersion();
    }

    /// <summary>
    /// A missing or unparsable version file gives LocalVersion 0, which turns updating off.
    /// </summary>
    public bool Enabled => OS.HasFeature("template") && OS.GetName() == "Windows" && LocalVersion > 0;

    public static long ReadLocalVersion()
    {
        ConfigFile cfg = new();
        if (cfg.Load("res://wersja.cfg") != Error.Ok)
        {
            return 0;
        }
        // Any non-numeric value also falls back to 0.
        return long.TryParse(cfg.GetValue("klient", "wersja", "0").ToString(), out long v) ? v : 0;
    }

    public void Check(string host, int port)
    {
        // A running check, an active download or a prepared update turn repeated calls into
        // no-ops; UpToDate, Failed and Error allow a retry.
        if (!Enabled || Current is State.Checking or State.Downloading or State.Ready)
        {
            return;
        }
        Current = State.Checking;
        string baseUrl = $"http://{host}:{port}/klient/";
        _ = Task.Run(async () =>
        {
            try
            {
                using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(6) };
                string txt = (await http.GetStringAsync(baseUrl + "wersja.txt")).Trim();
                // Unparsable text, an equal version or an older one all count as up to date rather
                // than failure; remote 12 against local 12 gives UpToDate.
                if (!long.TryParse(txt, out long remote) || remote <= LocalVersion)
                {
                    Current = State.UpToDate;
                    return;
                }
                RemoteVersion = remote;
                Received = 0;
                Current = State.Downloading;

                string work = Path.Combine(Path.GetTempPath(), "ZenratroAktualizacja");
                // Clearing the folder first keeps files from an earlier attempt out of the new
                // extraction.
                if (Directory.Exists(work))
                {
                    Directory.Delete(work, true);
                }
                Directory.CreateDirectory(work);
                string zip = Path.Combine(work, "Zenratro-Windows.zip");
                // A separate client with a long timeout is used because the 6-second one would cut
                // off a large download; reading headers first lets Received grow while the body
                // streams.
                using (HttpClient big = new() { Timeout = TimeSpan.FromMinutes(30) })
                {
                    using HttpResponseMessage resp = await big.GetAsync(baseUrl + "Zenratro-Windows.zip",
                        HttpCompletionOption.ResponseHeadersRead);
                    resp.EnsureSuccessStatusCode();
                    // Without a Content-Length header Total stays 0, progress is unknown and the
                    // size check below is skipped.
                    Total = resp.Content.Headers.ContentLength ?? 0;
                    await using Stream src = await resp.Content.ReadAsStreamAsync();
                    await using FileStream dst = File.Create(zip);
                    byte[] buf = new byte[81920];
                    int n;
                    while ((n = await src.ReadAsync(buf)) > 0)
                    {
                        await dst.WriteAsync(buf.AsMemory(0, n));
                        Received += n;
                    }
                    // With Total 1000 and a stream ending at 700 bytes this throws, and the state
                    // becomes Error.
                    if (Total > 0 && Received != Total)
                    {
                        throw new IOException("przerwane pobieranie");
                    }
                }
                string extractTo = Path.Combine(work, "nowa");
                ZipFile.ExtractToDirectory(zip, extractTo, true);
                // zip niekoniecznie ma katalog Zenratro/ w środku — liczy się, gdzie leży Zenratro.exe
                _extracted = Directory.Exists(Path.Combine(extractTo, "Zenratro"))
                    ? Path.Combine(extractTo, "Zenratro")
                    : extractTo;
                if (!File.Exists(Path.Combine(_extracted, "Zenratro.exe")))
                {
                    throw new IOException("w paczce brak Zenratro.exe");
                }
                Current = State.Ready;
            }
            catch (Exception ex)
            {
                Message = ex.Message;
                // Errors before Downloading become Failed; errors while downloading or extracting
                // become Error.
                Current = Current == State.Downloading ? State.Error : State.Failed;
            }
        });
    }

    // skrypt PowerShell czeka aż proces zniknie, kopiuje robocopym nowe pliki i odpala klienta
    public bool Apply()
    {
        // Wraps a path in PowerShell single quotes, doubling inner quotes: it's becomes 'it''s'.
        static string Q(string s) => "'" + s.Replace("'", "''") + "'";

        try
        {
            string exeDir = Path.GetDirectoryName(OS.GetExecutablePath()) ?? "";
            string script = Path.Combine(Path.GetTempPath(), "ZenratroAktualizacja", "aktualizuj.ps1");
            // The script waits for this process id to disappear, so the game must quit after Apply
            // returns true; robocopy /E copies subfolders and retries locked files ten times a
            // second apart.
            string body =
                "$ErrorActionPreference = 'SilentlyContinue'\n" +
                "$src = " + Q(_extracted) + "\n" +
                "$dst = " + Q(exeDir) + "\n" +
                "while (Get-Process -Id " + OS.GetProcessId() + " -ErrorAction SilentlyContinue) { Start-Sleep -Milliseconds 300 }\n" +
                "Start-Sleep -Milliseconds 500\n" +
                "robocopy $src $dst /E /R:10 /W:1 /NFL /NDL /NJH /NJS | Out-Null\n" +
                "Start-Process -FilePath (Join-Path $dst 'Zenratro.exe') -WorkingDirectory $dst";
            // The byte order mark makes Windows PowerShell read non-ASCII paths as UTF-8.
            File.WriteAllText(script, body, new System.Text.UTF8Encoding(true));
            long pid = OS.CreateProcess("powershell.exe", new[]
            {
                "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-File", script
            });
            // A positive id only means PowerShell started; the copy result is never reported back.
            return pid > 0;
        }
        catch (Exception ex)
        {
            Message = ex.Message;
            Current = State.Error;
            return false;
        }
    }
}
