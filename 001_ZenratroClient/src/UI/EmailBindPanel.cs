/*
 * Collects an e-mail address and password, checks them locally and hands them out through the
 * Submit event; the caller answers through SetResult, which drives the panel's states. Ask opens
 * the panel in a plain state with the repeat field hidden. SetResult with status 2 reveals the
 * repeat field, and with status 1 clears the passwords and closes the panel after three seconds.
 * AutoFill fills and sends in one step, setting a flag so that a status-2 reply is answered
 * automatically by copying the password into the repeat field and sending again.
 */
using Godot;
using Zenratro.Shared;

namespace Zenratro.Client.UI;

/// <summary>
/// Okno zakładania / weryfikacji konta e-mail. Wpisany e-mail i hasło są
/// przekazywane dalej przez zdarzenie Submit; przy nowym koncie trzeba
/// powtórzyć hasło.
/// </summary>
public partial class EmailBindPanel : PanelContainer
{
    private readonly Label _text, _result, _repeatLabel;
    private readonly LineEdit _email, _password, _repeat;
    private readonly Button _save;
    /// <summary>Dane przyszły z AutoFill – gdy konto okaże się nowe, hasło
    /// zostanie powtórzone samo.</summary>
    private bool _auto;

    /// <summary>e-mail, hasło, powtórzone hasło (puste, gdy pole jest ukryte).</summary>
    public event System.Action<string, string, string>? Submit;

    public EmailBindPanel()
    {
        // Hidden until Ask or AutoFill shows it; the offsets give a 500 by 380 box around the
        // parent's centre.
        Visible = false;
        SetAnchorsPreset(LayoutPreset.Center);
        OffsetLeft   = -250f;
        OffsetRight  =  250f;
        OffsetTop    = -190f;
        OffsetBottom =  190f;
        var box = UiTheme.Glass();
        box.ContentMarginLeft = box.ContentMarginRight = 20f;
        box.ContentMarginTop = box.ContentMarginBottom = 16f;
        AddThemeStyleboxOverride("panel", box);

        var all = new VBoxContainer();
        all.AddThemeConstantOverride("separation", 6);
        AddChild(all);

        var head = Ui.Label("Konto e-mail", 22, UiTheme.Accent);
        head.AddThemeFontOverride("font", UiTheme.Heading);
        all.AddChild(head);
        _text = Ui.Label("", 13, new Color(1, 1, 1, 0.8f));
        _text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _text.CustomMinimumSize = new Vector2(440, 0);
        all.AddChild(_text);

        all.AddChild(Ui.Label("E-mail", 13));
        _email = new LineEdit { PlaceholderText = "np. ktos@mail.example", MaxLength = 100 };
        all.AddChild(_email);
        all.AddChild(Ui.Label("Hasło konta", 13));
        _password = new LineEdit { Secret = true, MaxLength = GameConstants.MaxPasswordLength };
        all.AddChild(_password);
        _repeatLabel = Ui.Label("Powtórz hasło (nowe konto)", 13);
        all.AddChild(_repeatLabel);
        _repeat = new LineEdit { Secret = true, MaxLength = GameConstants.MaxPasswordLength };
        all.AddChild(_repeat);
        // Enter przechodzi dalej (i na końcu zapisuje).
        _email.TextSubmitted    += _ => _password.GrabFocus();
        // Enter in the password field moves on only while the repeat field is shown; otherwise it
        // submits straight away.
        _password.TextSubmitted += _ => { if (_repeat.Visible) _repeat.GrabFocus(); else Send(); };
        _repeat.TextSubmitted   += _ => Send();

        _result = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart,
                              CustomMinimumSize = new Vector2(440, 0) };
        all.AddChild(_result);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        _save = new Button { Text = "Zapisz", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _save.Pressed += Send;
        row.AddChild(_save);
        var later = new Button { Text = "Później" };
        // Only hides the panel; the typed values stay until the next Ask clears the passwords.
        later.Pressed += () => Visible = false;
        row.AddChild(later);
        all.AddChild(row);
    }

    /// <summary>Otwarcie panelu; text = wyjaśnienie, dlaczego trzeba
    /// założyć / zweryfikować konto.</summary>
    public void Ask(string text)
    {
        _text.Text = text;
        _result.Text = "";
        // Each opening starts without the repeat step, so the first Submit carries an empty third
        // argument until a status-2 reply asks for it, and without the AutoFill flag of an earlier
        // opening, so the user types the repeat.
        _auto = false;
        _repeatLabel.Visible = _repeat.Visible = false;
        _repeat.Text = _password.Text = "";
        _save.Disabled = false;
        Visible = true;
        _email.GrabFocus();
    }

    private void Send()
    {
        // A disabled Save button also blocks Enter and the automatic resend, so no second Submit
        // goes out while one is waiting or after success.
        if (_save.Disabled) return;
        string email = _email.Text.Trim(), pass = _password.Text;
        // The local check only requires an '@' in the trimmed text; anything else is left to the
        // receiver.
        if (!email.Contains('@'))
        { SetResult(0, "Podaj poprawny adres e-mail."); return; }
        if (pass.Length == 0) { SetResult(0, "Wpisz hasło."); return; }
        // The password rule is checked only once the repeat field is visible, that is after a
        // status-2 reply.
        if (_repeat.Visible)
        {
            var why = GameConstants.PasswordProblem(pass);
            if (why != null) { SetResult(2, why); return; }
        }
        // Save stays disabled until SetResult re-enables it for status 0 or 2.
        _save.Disabled = true;
        _result.RemoveThemeColorOverride("font_color");
        _result.Text = "Zapisuję…";
        // The repeat text is passed on as typed, and the empty string means no repeat step was
        // shown.
        Submit?.Invoke(email, pass, _repeat.Visible ? _repeat.Text : "");
    }

    /// <summary>0 = błąd, 1 = gotowe (czyści hasła i po 3 s zamyka panel),
    /// 2 = trzeba powtórzyć hasło (nowe konto lub uwaga do hasła).</summary>
    public void SetResult(int status, string message)
    {
        _save.Disabled = status == 1;
        _result.Text = message;
        _result.AddThemeColorOverride("font_color",
            status == 2 ? new Color("f0c060")
            : status == 1 ? new Color("8fe08a") : new Color("ff7a6b"));
        if (status == 2)
        {
            _repeatLabel.Visible = _repeat.Visible = true;
            _repeat.Text = "";
            _repeat.GrabFocus();
            // Example: AutoFill sends with an empty repeat; a status-2 reply copies the password,
            // clears the flag and sends again. If that password then fails the rule, Send calls
            // SetResult(2) itself, and with the flag already cleared the user must type it.
            if (_auto)                       // dane z AutoFill: powtórz samo
            {
                _auto = false;
                _repeat.Text = _password.Text;
                Send();
            }
        }
        if (status == 1)
        {
            _password.Text = _repeat.Text = "";
            // The timer hides the panel only; it does not reset the result text or Save.
            GetTree().CreateTimer(3.0).Timeout += () => Visible = false;
        }
    }

    /// <summary>Wypełnia pola podanymi danymi i od razu je wysyła.</summary>
    public void AutoFill(string email, string password)
    {
        _email.Text = email;
        _password.Text = password;
        _auto = true;
        Send();
    }

    public string Email => _email.Text.Trim();
}
