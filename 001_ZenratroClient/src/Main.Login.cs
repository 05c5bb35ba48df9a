/*
 * Handles the login side of the main game node: switching between the login and account-creation
 * forms, checking what the player typed, keeping login settings and driving the self-updater.
 * Connect checks the form, stores the name, password and code in the _pending fields and starts a
 * background connect task. PollConnect waits for that task, then sends the account or legacy login
 * packet built from those fields and clears the secrets. ProcessPackets drains incoming packets
 * only after _connectTask has been cleared, and sends the player back to the login form when the
 * connection drops. LoadFixedServer must run before LoadSettings, because the _fixedServer flag it
 * sets stops a saved host from replacing the fixed one.
 */
using Godot;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Zenratro.Client.Net;
using Zenratro.Client.UI;
using Zenratro.Shared;
using Zenratro.Shared.Protocol;

namespace Zenratro.Client;

/// <summary>Główny węzeł gry: logowanie, wybór postaci, połączenie z serwerem, obsługa pakietów i sterowanie.</summary>
public partial class Main : Node2D
{
    /// <summary>
    /// Switching modes hides and clears the authenticator code field, the repeated password and any
    /// error, so nothing typed in one mode is carried into the other. In login mode with a
    /// remembered e-mail, focus goes straight to the password.
    /// </summary>
    private void SetCreateMode(bool create)
    {
        _createMode = create;
        ShowCodeField(false);
        _repeatLabel!.Visible = _repeatEdit!.Visible = create;
        _createButton!.Visible = create;
        _loginButton!.Visible = !create;
        _repeatEdit.Text = "";
        _loginError!.Text = "";
        _modeSwitch!.Text = create ? "Masz już konto? Zaloguj się" : "Nie masz konta? Załóż nowe";
        _nameLabel!.Text = create ? "E-mail" : "E-mail (stara postać: jej nazwa)";
        _modeHint!.Text = create
            ? "Konto zakładasz na adres e-mail. Hasło: co najmniej 8 znaków, w tym mała i duża litera, cyfra i znak specjalny. Po założeniu konta utworzysz na nim postać (nazwa będzie widoczna dla innych graczy).\nF11 – pełny ekran."
            : "Logujesz się adresem e-mail i hasłem konta. Masz starą postać bez konta? Wpisz jej nazwę i hasło – gra poprosi o przypisanie e-maila.\nF11 – pełny ekran.";
        if (_nameEdit!.Text.Length > 0 && !create) _passwordEdit!.GrabFocus(); else _nameEdit.GrabFocus();
    }

    private void PollUpdater()
    {
        // After an update has been installed or has failed, _updateApplied stays set and this
        // method does nothing from then on.
        if (!_updater.Enabled || _updateApplied) return;
        double now = Time.GetTicksMsec();
        switch (_updater.Current)
        {
            case Updater.State.Failed:
                // serwer może wstać później – ponów sprawdzenie co jakiś czas, gdy gracz jest na ekranie logowania
                if (_login!.Visible && now >= _updateRetryAt)
                {
                    // While _updateRetryAt is still 0 or less, this branch only arms the timer and
                    // does not call Check. After that, a new check runs every 30000 ms, and only
                    // while the login screen is visible.
                    if (_updateRetryAt > 0) _updater.Check(_hostEdit!.Text.Trim(), _port);
                    _updateRetryAt = now + 30000;
                }
                break;
            case Updater.State.Downloading:
                _updateLabel!.Visible = true;
                // Integer division gives whole megabytes, and the percentage is computed on the
                // byte counts so it is not rounded down to zero. For example, 5,767,168 of
                // 20,971,520 bytes shows 27% (5 z 20 MB).
                long mb = _updater.Received / 1048576, mbTotal = _updater.Total / 1048576;
                _updateLabel.Text = _updater.Total > 0
                    ? $"Pobieram nową wersję gry… {_updater.Received * 100 / _updater.Total}% ({mb} z {mbTotal} MB)"
                    : $"Pobieram nową wersję gry… {mb} MB";
                break;
            case Updater.State.Ready:
                _updateLabel!.Visible = true;
                _updateLabel.Text = "Instaluję aktualizację – gra uruchomi się ponownie za chwilę.";
                // The flag is set before Apply so nothing else sees the update as still pending.
                // If Apply fails, the flag is reset, the state stays Ready, and the next poll
                // calls Apply again.
                _updateApplied = true;
                if (_updater.Apply()) GetTree().Quit(0); else { _updateApplied = false; }
                break;
            case Updater.State.Error:
                _updateLabel!.Visible = true;
                _updateLabel.Text = "Nie udało się zaktualizować gry (" + _updater.Message + "). Spróbuj uruchomić ją ponownie.";
                _updateApplied = true;   // nie blokuj logowania – gracz zagra na dotychczasowej wersji
                break;
        }
    }

    /// <summary>Stałe połączenie, z którym gra startuje (tryb serwera dedykowanego): plik `serwer.txt`
    /// obok gry albo — dla wbudowanej binarki — `serwer.cfg` z zasobów, w formacie `host:port` / `host=…`.</summary>
    private void LoadFixedServer()
    {
        string? address = null;
        // The fixed server is read only in an exported build. A serwer.txt file next to the
        // executable takes priority, and any error while reading it is swallowed so that the
        // packaged serwer.cfg is used instead.
        if (OS.HasFeature("template"))
        {
            var file = Path.Combine(Path.GetDirectoryName(OS.GetExecutablePath()) ?? "", "serwer.txt");
            try { if (File.Exists(file)) address = File.ReadAllText(file).Trim(); } catch { }
            if (string.IsNullOrEmpty(address))
            {
                var cfg = new ConfigFile();
                if (cfg.Load("res://serwer.cfg") == Error.Ok)
                    address = $"{cfg.GetValue("serwer", "host", "")}:{cfg.GetValue("serwer", "port", GameConstants.DefaultPort)}";
            }
        }
        if (string.IsNullOrEmpty(address) || address!.StartsWith(':')) return;
        int colon = address.LastIndexOf(':');
        // The last colon splits off the port, so "host:7400" gives the host "host" and the port
        // 7400. If the part after the colon is not a number, the whole string becomes the host and
        // _port is left unchanged.
        if (colon > 0 && int.TryParse(address[(colon + 1)..], out int port)) { _port = port; address = address[..colon]; }
        _hostEdit!.Text = address;
        _fixedServer = true;
        // Hiding the host field stops the player from pointing the client at another server.
        _hostLabel!.Visible = _hostEdit.Visible = false;
    }

    /// <summary>Pokazuje lub ukrywa pole na kod z aplikacji uwierzytelniającej (i czyści je).</summary>
    private void ShowCodeField(bool show)
    {
        // Returning early when the field is already in the requested state keeps a code the player
        // is typing from being wiped by a repeated call.
        if (_codeEdit == null || _codeEdit.Visible == show) return;
        _codeLabel!.Visible = _codeEdit.Visible = show;
        _codeEdit.Text = "";
    }

    private void ShowLogin(string? error)
    {
        // The minimap is saved with force before the game view is hidden, so returning to login
        // does not lose map progress.
        _minimap?.Save(force: true);
        CloseAllCorpses();                     // okna ciał są dzieckiem węzła gry – inaczej zostają przy ekranie logowania
        _login!.Visible = true;
        _loginForm!.Visible = true;
        _charSelect!.Visible = false;
        _emailBind!.Visible = false;
        _hud!.Visible = false;
        _death!.Visible = false;
        _loginError!.Text = error ?? "";
        _loginButton!.Disabled = false;   // gdyby wracano na ekran logowania w trakcie oczekiwania na odpowiedź
        _createButton!.Disabled = false;
        // Focus goes to the password when a login name is already filled in, for example from the
        // settings or from the command line.
        if (_nameEdit!.Text.Length > 0) _passwordEdit!.GrabFocus(); else _nameEdit.GrabFocus();
    }

    private void LoadSettings()
    {
        Keybinds.Load();
        var cfg = new ConfigFile();
        // When there is no settings file or it cannot be loaded, all fields keep their current
        // values.
        if (cfg.Load(SettingsPath) != Error.Ok) return;
        _nameEdit!.Text = (string)cfg.GetValue("login", "name", "");
        _lastCharacter = (string)cfg.GetValue("login", "last", "");
        // A fixed server overrides the saved host, so this depends on LoadFixedServer having run
        // first.
        if (!_fixedServer) _hostEdit!.Text = (string)cfg.GetValue("login", "host", "127.0.0.1");
    }

    private void SaveSettings()
    {
        var cfg = new ConfigFile();
        // Only the trimmed name, the host and the last character are stored; the password is never
        // written. Each save replaces the whole file.
        cfg.SetValue("login", "name", _nameEdit!.Text.Trim());
        cfg.SetValue("login", "host", _hostEdit!.Text.Trim());
        cfg.SetValue("login", "last", _lastCharacter);
        cfg.Save(SettingsPath);
    }

    private void ParseArgs(out bool autologin)
    {
        autologin = false;
        foreach (var arg in OS.GetCmdlineUserArgs())
        {
            string key = arg, value = "";
            // The argument is split at the first '=' only, so "--name=a=b" gives the value "a=b".
            // Arguments are applied in order, so a later argument overrides an earlier one, and
            // unknown keys are ignored.
            if (arg.Contains('=')) { key = arg[..arg.IndexOf('=')]; value = arg[(arg.IndexOf('=') + 1)..]; }
            switch (key)
            {
                case "--name": _nameEdit!.Text = value; break;
                case "--password": _passwordEdit!.Text = value; break;
                case "--create": _pendingCreate = true; break;
                case "--charselect": _charSelectTest = int.Parse(value); break;
                case "--bindemail": _bindEmailTest = value; break;
                case "--code": _codeTest = value; break;
                case "--newchar": _newCharTest = value; break;
                case "--pm-notice": _pmNoticeTest = value; break;
                // Unlike the other options, this one changes the form and moves focus right away.
                case "--create-screen": SetCreateMode(true); break;
                case "--host": _hostEdit!.Text = value; break;
                case "--port": _port = int.Parse(value); break;
                case "--autologin": autologin = true; break;
                case "--walk": _autoWalk = value.ToUpperInvariant(); break;
                case "--say": _autoSay = value; break;
                case "--aimtest": _aimTest = value; break;
                case "--autofight": _autoFight = true; break;
                case "--open-corpse": _autoOpenCorpse = true; break;
                case "--push": var p = value.Split(','); _autoPush = (int.Parse(p[0]), int.Parse(p[1])); break;
                case "--fake-corpses": _fakeCorpses = int.Parse(value); _autoOpenCorpse = true; break;
                case "--furs": _openFurs = true; break;     // test okna skupu skór z podglądem postaci
                case "--outfits": _openOutfits = true; break;   // test okna wyboru ubioru
                case "--fxdemo": _fxDemo = true; break;       // test efektów magicznych w świecie
                case "--hotkeys": _showHotkeys = true; break;   // test okna skrótów klawiszy w panelu opcji
                case "--questlog": _showQuestLog = true; break; // test okna dziennika zadań
                case "--banner": _bannerTest = true; break;     // test ogłoszeń systemowych
                case "--minimap-pan": var q = value.Split(','); _minimapPanTest = new Vector2(float.Parse(q[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(q[1], System.Globalization.CultureInfo.InvariantCulture)); break; // test przesunięcia mapy
                case "--pm": _openPm = value; break;    // test okna rozmowy prywatnej
                case "--market-item": _autoMarketItem = ushort.Parse(value); break;
                case "--cast": _autoCast = value; break;
                case "--drag":   // przeciąganie przedmiotu z ekwipunku, kolejka po `;` (indeks→slot)
                    // Each entry separated by ';' becomes one queued pair. For example, "0,3;2,5"
                    // enqueues (0,3) and then (2,5).
                    foreach (var d in value.Split(';')) { var v = d.Split(','); _autoDrags.Enqueue((int.Parse(v[0]), int.Parse(v[1]))); }
                    break;
                case "--count": _autoCount = int.Parse(value); break;
                case "--press":
                    foreach (var k in value.Split(',')) _autoPress.Enqueue(OS.FindKeycodeFromString(k));
                    break;
                case "--talk":
                    var steps = value.Split(':');
                    _autoTalk = steps[0];
                    // The text before ':' becomes _autoTalk, and the numbers after it are queued
                    // in order. For example, "X:1,2" sets "X" and queues 1 and then 2.
                    if (steps.Length > 1) foreach (var o in steps[1].Split(',')) _autoTalkOptions!.Enqueue(int.Parse(o));
                    break;
                case "--uiclick":   // x,y[;r?x,y]… – klikanie w panelu (r? = kliknięcie prawym)
                    foreach (var c in value.Split(';'))
                    {
                        // A leading 'r' marks a right click and is stripped before parsing. For
                        // example, "r10,20" queues a right click at (10,20).
                        bool right = c.StartsWith('r'); var v = c.TrimStart('r').Split(',');
                        _uiClicks.Enqueue((new Vector2(float.Parse(v[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(v[1], System.Globalization.CultureInfo.InvariantCulture)), right));
                    }
                    break;
                case "--dockdrag": _dockDragTest = value.Split(',').Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray(); break;
                case "--click": var xy = value.Split(','); _autoClick = (int.Parse(xy[0]), int.Parse(xy[1])); break; // x,y (relatywnie do gry)
                case "--screenshot": _screenshotPath = value; break;
                case "--screenshot-after": _screenshotDelay = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture); break;
                // _quitAt is an absolute tick count in milliseconds. For example,
                // "--quit-after=2.5" sets it to the current ticks plus 2500.
                case "--quit-after": _quitAt = Time.GetTicksMsec() + double.Parse(value, System.Globalization.CultureInfo.InvariantCulture) * 1000; break;
            }
        }
    }

    private void Connect(bool create)
    {
        // Both buttons stay disabled from the start of a login attempt until ShowLogin enables
        // them again, so this blocks a second attempt.
        if (_loginButton!.Disabled) return;                                                  // logowanie już trwa
        if (_updater.Current is Updater.State.Checking or Updater.State.Downloading or Updater.State.Ready)
        { _loginError!.Text = _updater.Current == Updater.State.Checking ? "Sprawdzam aktualizacje, chwileczkę…" : "Trwa aktualizacja gry…"; return; }
        var login = _nameEdit!.Text.Trim();
        // An "@" in the login, or creating while in create mode, selects the account path. A name
        // without "@" in login mode goes through the legacy character login.
        bool accountEmail = login.Contains('@') || (create && _createMode);
        if (create && _createMode && !login.Contains('@')) { _loginError!.Text = "Podaj adres e-mail – na niego zakładasz konto."; return; }
        if (login.Length < 3) { _loginError!.Text = "Wpisz adres e-mail (albo nazwę starej postaci)."; return; }
        // Password strength is checked only when creating an account, so existing passwords that
        // are weaker still work for logging in.
        if (create && accountEmail && GameConstants.PasswordProblem(_passwordEdit!.Text) is { } problem)
        { _loginError!.Text = problem; return; }
        if (_passwordEdit!.Text.Length == 0) { _loginError!.Text = "Wpisz hasło."; return; }
        // kod z aplikacji jest potrzebny tylko do zwykłego logowania na konto; w pozostałych trybach czyścimy pole
        _pendingCode = accountEmail && !create && _codeEdit!.Visible ? _codeEdit.Text.Trim() : "";
        if (accountEmail && !create && _codeEdit!.Visible && _pendingCode.Length == 0)
        { _loginError!.Text = "Wpisz kod z aplikacji uwierzytelniającej."; _codeEdit.GrabFocus(); return; }
        if (create && _createMode && _repeatEdit!.Text != _passwordEdit!.Text)
        { _loginError!.Text = "Hasła się różnią – wpisz to samo hasło dwa razy."; _repeatEdit.Text = ""; _repeatEdit.GrabFocus(); return; }
        _loginButton.Disabled = true;
        _createButton!.Disabled = true;
        _loginError!.Text = create && accountEmail ? "Zakładam konto…" : create ? "Tworzenie postaci..." : "Łączenie...";
        _pendingAccount = accountEmail;
        _net?.Dispose();              // wcześniejsze połączenie zostaje zamknięte
        _net = new NetClient();
        _pendingName = login;
        _host = _hostEdit!.Text.Trim();
        _pendingPassword = _passwordEdit.Text;
        _pendingCreate = create;
        SaveSettings();
        // The connection, host and port are copied into locals, so the background task uses the
        // values from this moment even if the fields change later.
        var net = _net;
        string host = _hostEdit.Text.Trim();
        int port = _port;
        // The connection runs on the thread pool so the frame is not blocked. PollConnect collects
        // the result.
        _connectTask = Task.Run(() => net.ConnectAsync(host, port));
    }

    private void PollConnect()
    {
        var task = _connectTask;
        if (task == null || !task.IsCompleted) return;
        // Clearing the task here is what lets ProcessPackets start reading packets.
        _connectTask = null;
        // A missing _net counts as a failed connection too, because there is nothing left to send
        // the login on; so does a connect cancelled by its 5 s timeout.
        if (!task.IsCompletedSuccessfully || _net == null)
        {
            var error = task.Exception?.InnerException?.Message ?? "nieznany błąd";
            _net?.Dispose();   // socket, który nie zdążył połączyć – bez tego zostaje do końca sesji gry
            _net = null;
            GD.Print("Brak połączenia z serwerem: " + error);
            ShowLogin(ServerDownText);
            return;
        }
        if (_pendingAccount)
        {
            var acc = new PacketWriter(_pendingCreate ? ClientOp.CreateAccount : ClientOp.AccountLogin, 64)
                .U16(GameConstants.ProtocolVersion).Str(_pendingName!).Str(_pendingPassword!);
            // The authenticator code is added only for an account login, and only when one was
            // entered; account creation never carries it.
            if (!_pendingCreate && _pendingCode!.Length > 0) acc.Str(_pendingCode);
            _net.Send(acc);
            _pendingCode = "";
        }
        else
        {
            _net.Send(new PacketWriter(ClientOp.Login, 64)
                .U16(GameConstants.ProtocolVersion).Str(_pendingName!).Str(_pendingPassword!).U8((byte)(_pendingCreate ? 1 : 0)));
        }
        // The password is cleared after sending, so it is kept only from Connect to this point.
        _pendingPassword = "";
    }

    private void ProcessPackets()
    {
        if (_net == null || _connectTask != null) return;
        // A limit of 500 packets per call keeps a burst from stalling a frame; any packets left
        // over are handled on the next call.
        int budget = 500;
        // _net and _connectTask are checked again on every pass because handling a packet can
        // close the connection or start a new connect.
        while (budget-- > 0 && _net != null && _connectTask == null && _net.Incoming.TryDequeue(out var packet))
        {
            try { HandlePacket(packet); }
            catch (ProtocolException ex) { GD.PushWarning("Uszkodzony pakiet: " + ex.Message); }
        }
        // The disconnect is handled only once the queue is empty, so the packets received last are
        // still processed first.
        if (_net != null && _connectTask == null && !_net.Connected && _net.Incoming.IsEmpty)
        {
            string reason = _net.DisconnectReason;
            _net.Dispose();
            _net = null;
            if (!_login!.Visible) ShowLogin("Rozłączono: " + reason);
            else if (_loginButton!.Disabled || _charSelect!.Visible) ShowLogin(reason);   // rozłączenie w trakcie logowania / wyboru postaci
        }
    }
}
