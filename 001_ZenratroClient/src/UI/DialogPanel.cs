/*
 * Builds a conversation window that ShowDialog fills with one row per option: a plain button, a
 * button with a quest marker, a button with a synced quantity slider and total, or a
 * money-transfer row. Rows are kept in order in _rows and _qty, so an option's index is also its
 * row and slider index. SetPage shows ten rows at a time, and TryChooseByKey maps digit keys onto
 * the visible page. Every choice goes out through OptionChosen, and Close hides the panel and
 * raises Closed.
 */
using Godot;
using System.Collections.Generic;
using Zenratro.Shared.Game;

namespace Zenratro.Client.UI;

/// <summary>Okienko dialogu NPC ze stroną opcji (po 10, klawisze 1-9/0). Panel-only.</summary>
public partial class DialogPanel : PanelContainer
{
    /// <summary>
    /// Arguments are the option index, a quantity, and the trimmed recipient name. The name is
    /// empty except for transfer rows.
    /// </summary>
    public event System.Action<int, int, string>? OptionChosen; // (index, qty, odbiorca)
    public event System.Action? Closed;
    /// <summary>
    /// Zero after Close. Otherwise it holds the id passed to the last ShowDialog.
    /// </summary>
    public int NpcId { get; private set; }

    private readonly Label _name = Ui.Label("", 18, new Color("8fd3ff"));
    private readonly Label _text = Ui.Label("", 15);
    private readonly VBoxContainer _options = new();
    /// <summary>
    /// Holds one entry per option in option order. The entry is null when the row has no slider, so
    /// TryChooseByKey can look it up by option index.
    /// </summary>
    private readonly List<HSlider> _qty = new();
    /// <summary>
    /// Only option rows go in here. The page navigation and the close button are not added, so they
    /// stay visible on every page.
    /// </summary>
    private readonly List<Control> _rows = new(); // wiersz opcji = paginacja
    private int _optionCount, _page;
    /// <summary>
    /// Stays null unless the current dialog has more than ten options. PageUp and PageDown use it
    /// as the switch for whether paging is active.
    /// </summary>
    private HBoxContainer? _nav;
    private Button? _prev, _next;
    private Label? _pageLabel;

    public override void _Ready()
    {
        AddThemeStyleboxOverride("panel", Ui.PanelStyle(0.93f));
        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 10);
        AddChild(root);
        root.AddChild(_name);
        _text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _text.CustomMinimumSize = new Vector2(680, 0);
        root.AddChild(_text);
        _options.AddThemeConstantOverride("separation", 4);
        root.AddChild(_options);
        // Hidden until ShowDialog fills it in.
        Visible = false;
    }

    /// <summary>qtys[i].kind: 1 = przelew (buduje wiersz przelewu), 2 = cena w odznakach; max ≥ 2 = suwak ilości (kup/sprzedaj).</summary>
    public void ShowDialog(int npcId, string name, string text,
        IReadOnlyList<string> options, IReadOnlyList<(int max, int cur, int unit, int kind)>? qtys = null,
        IReadOnlyList<int>? marks = null /* 0 brak, 1 ! do wzięcia, 2 ? do oddania, 3 w toku */)
    {
        // The old dialog's rows are dropped here. Indices must restart at zero, because every
        // option below adds exactly one entry to _qty and _rows.
        _qty.Clear();
        NpcId = npcId;
        _name.Text = name;
        _text.Text = text;
        // QueueFree only frees the old controls at the end of the frame. _rows and _qty are
        // cleared separately so they stop referring to them at once.
        foreach (var c in _options.GetChildren()) c.QueueFree();
        _rows.Clear();
        _page = 0;
        for (int i = 0; i < options.Count; i++)
        {
            // A copy of the loop variable, so each handler reports its own option index.
            int idx = i;
            var b = new Button { Text = $"{Num(i)}. {options[i]}", Alignment = HorizontalAlignment.Left,
                FocusMode = Control.FocusModeEnum.None, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            int max, cur, unit, kind;
            // With no quantity data, an option falls back to max 0 and kind 0. It becomes a plain
            // button that reports a quantity of 0.
            if (qtys != null && i < qtys.Count) (max, cur, unit, kind) = qtys[i]; else { max = 0; cur = 1; unit = 0; kind = 0; }
            if (kind == 1)
            {
                // Wiersz przelewu: komu (imię) + kwota + „Przelej".
                var row = new VBoxContainer();
                row.AddChild(b);
                var prow = new HBoxContainer();
                prow.AddThemeConstantOverride("separation", 8);
                var who = new LineEdit { PlaceholderText = "Imię odbiorcy", CustomMinimumSize = new Vector2(220, 0) };
                // The amount range is at least 1..1, even when the account limit is 0 or negative.
                var amount = new SpinBox { MinValue = 1, MaxValue = System.Math.Max(1, max), Step = 1, Value = 1,
                    CustomMinimumSize = new Vector2(150, 0), Suffix = "zł" };
                // The button is disabled when the limit is below 1, which matches the "(konto
                // puste)" note beside it.
                var send = new Button { Text = "Przelej", FocusMode = Control.FocusModeEnum.None, Disabled = max < 1 };
                send.Pressed += () =>
                {
                    // Apply commits any text still being typed into the box, so Value holds the
                    // entered number before it is reported.
                    amount.Apply();
                    OptionChosen?.Invoke(idx, (int)amount.Value, who.Text.Trim());
                };
                // Pressing Enter in the name field fires the send button's Pressed handler, the
                // same as clicking it, and like a click does nothing while the button is disabled.
                who.TextSubmitted += _ => { if (!send.Disabled) send.EmitSignal(BaseButton.SignalName.Pressed); };
                prow.AddChild(Ui.Label("Komu:", 14));
                prow.AddChild(who);
                prow.AddChild(Ui.Label("Kwota:", 14));
                prow.AddChild(amount);
                prow.AddChild(send);
                prow.AddChild(Ui.Label(max < 1 ? "(konto puste)" : $"(na koncie {max} zł)", 12, new Color("b9a98a")));
                row.AddChild(prow);
                // On a transfer row the option button only moves focus to the name field. The
                // choice is reported only through the send button.
                b.Pressed += () => who.GrabFocus();
                // Transfer rows have no slider, so a null entry keeps _qty aligned with the option
                // index.
                _qty.Add(null);
                AddRow(row);
                continue;
            }
            // A marker is only read for rows that are not transfers. Values missing past the end
            // of marks count as 0, meaning no marker.
            int mark = marks != null && i < marks.Count ? marks[i] : 0;
            if (max <= 1) // bez suwaka (np. kup 1 / sklep zamknięty)
            {
                _qty.Add(null);
                // znacznik zadania (!, ? lub przygaszony ! w toku) po prawej stronie wiersza
                b.Pressed += () => OptionChosen?.Invoke(idx, max, "");
                if (mark == 0) AddRow(b);
                else
                {
                    var row = new HBoxContainer();
                    row.AddThemeConstantOverride("separation", 6);
                    b.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                    row.AddChild(b);
                    // Mark 2 shows "?". Marks 1 and 3 both show "!", and mark 3 is told apart only
                    // by the dimmed colour below.
                    var qm = new Label { Text = mark == 2 ? "?" : "!", CustomMinimumSize = new Vector2(22, 0),
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                        MouseFilter = Control.MouseFilterEnum.Ignore,
                        TooltipText = mark == 1 ? "Zadanie do wzięcia" : mark == 2 ? "Zadanie do oddania" : "Zadanie w toku" };
                    qm.AddThemeFontOverride("font", UiTheme.Bold);
                    qm.AddThemeFontSizeOverride("font_size", 22);
                    qm.AddThemeColorOverride("font_color", mark == 3 ? new Color(0.85f, 0.8f, 0.7f, 0.55f) : new Color("ffd23f"));
                    qm.AddThemeColorOverride("font_outline_color", new Color(0.15f, 0.08f, 0, 1));
                    qm.AddThemeConstantOverride("outline_size", 5);
                    row.AddChild(qm);
                    AddRow(row);
                }
                continue;
            }
            // Wiersz z suwakiem: opcja + suwak + pole liczbowe + „= suma".
            var row2 = new HBoxContainer();
            row2.AddThemeConstantOverride("separation", 8);
            b.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            b.CustomMinimumSize = new Vector2(320, 0);
            row2.AddChild(b);
            // The starting value is clamped into 1..max. For example, cur 0 with max 8 starts at
            // 1, and cur 20 starts at 8.
            var slider = new HSlider { MinValue = 1, MaxValue = max, Step = 1, Value = System.Math.Clamp(cur, 1, max),
                CustomMinimumSize = new Vector2(150, 0), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, FocusMode = Control.FocusModeEnum.None,
                TooltipText = "Ilość sztuk" };
            // Suwak w motywie wioski: złoto na ciepłej mahoniowej szynie (zamiast niebieskiego).
            var sliderBg = new StyleBoxFlat { BgColor = new Color(0.16f, 0.13f, 0.10f, 1f), ContentMarginTop = 3, ContentMarginBottom = 3 };
            sliderBg.SetCornerRadiusAll(3); sliderBg.SetBorderWidthAll(1); sliderBg.BorderColor = new Color("6b5432");
            var sliderFill = new StyleBoxFlat { BgColor = new Color("c9a04e"), ContentMarginTop = 3, ContentMarginBottom = 3 };
            sliderFill.SetCornerRadiusAll(3);
            slider.AddThemeStyleboxOverride("slider", sliderBg);
            slider.AddThemeStyleboxOverride("grabber_area", sliderFill);
            slider.AddThemeStyleboxOverride("grabber_area_highlight", sliderFill);
            var spin = new SpinBox { MinValue = 1, MaxValue = max, Step = 1, Value = slider.Value, CustomMinimumSize = new Vector2(84, 0) };
            var sum = Ui.Label("", 13, new Color("f2d16b"));
            sum.CustomMinimumSize = new Vector2(96, 0);
            sum.VerticalAlignment = VerticalAlignment.Center;
            void Refresh()
            {
                // The product is taken as long so a large count times unit price cannot overflow
                // int. For example, 5 × 12 shows "= 60 zł", or "= 60 odznak" when kind is 2.
                sum.Text = kind == 2 ? $"= {(long)slider.Value * unit} odznak" : $"= {(long)slider.Value * unit} zł";
            }
            // The inequality checks stop the slider and spin box from echoing changes back to each
            // other. Only the slider refreshes the total, and spin changes reach it through the
            // slider.
            slider.ValueChanged += v => { if ((int)spin.Value != (int)v) spin.Value = v; Refresh(); };
            spin.ValueChanged += v => { if ((int)slider.Value != (int)v) slider.Value = v; };
            Refresh();
            row2.AddChild(slider);
            row2.AddChild(spin);
            row2.AddChild(sum);
            _qty.Add(slider);
            // spin.Apply pushes any uncommitted typed amount into the slider first, so the
            // reported quantity matches what is shown.
            b.Pressed += () => { spin.Apply(); OptionChosen?.Invoke(idx, (int)slider.Value, ""); };
            AddRow(row2);
        }
        // Paginacja przy >10 opcjach: Page Up/Page Down zmieniają stronę tylko przy włączonej paginacji.
        _nav = null;
        // The navigation bar goes after all the rows and before the close button.
        if (options.Count > Rules.DialogOptionsPerPage)
        {
            _nav = new HBoxContainer();
            _nav.AddThemeConstantOverride("separation", 8);
            _prev = new Button { Text = "« Poprzednie", FocusMode = Control.FocusModeEnum.None, TooltipText = "Poprzednia strona (Page Up)" };
            _next = new Button { Text = "Następne »", FocusMode = Control.FocusModeEnum.None, TooltipText = "Następna strona (Page Down)" };
            _pageLabel = Ui.Label("", 13, new Color("b9a98a"));
            _pageLabel.HorizontalAlignment = HorizontalAlignment.Center;
            _pageLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            _prev.Pressed += () => SetPage(_page - 1);
            _next.Pressed += () => SetPage(_page + 1);
            _nav.AddChild(_prev);
            _nav.AddChild(_pageLabel);
            _nav.AddChild(_next);
            _options.AddChild(_nav);
        }
        var bye = new Button { Text = options.Count == 0 ? "Zamknij" : "Zamknij rozmowę (Esc)",
            FocusMode = Control.FocusModeEnum.None };
        bye.Pressed += Close;
        _options.AddChild(bye);
        _optionCount = options.Count;
        // No resize here, because ShowDialog resizes once itself right below.
        SetPage(0, resize: false);
        Visible = true;
        ResetSize();
        // The first ResetSize works from the current layout. The deferred call runs again after
        // the new controls have been laid out, so the panel shrinks or grows to fit them.
        CallDeferred(Control.MethodName.ResetSize); // po ułożeniu kontrolek
    }

    /// <summary>Dodaje wiersz opcji (zarządzany przez paginację).</summary>
    private void AddRow(Control c) { _options.AddChild(c); _rows.Add(c); }

    /// <summary>
    /// This is ceiling division with a minimum of one page. For example, 23 options give (23+9)/10
    /// = 3 pages, and 0 options give 1 page.
    /// </summary>
    private int Pages => System.Math.Max(1, (_optionCount + Rules.DialogOptionsPerPage - 1) / Rules.DialogOptionsPerPage);

    /// <summary>
    /// Maps an option index to its digit key label. Indices 0..8 become 1..9, index 9 becomes 0,
    /// and index 10 starts over at 1.
    /// </summary>
    private static int Num(int i) => (i % 10 + 1) % 10;

    /// <summary>Pokazuje stronę opcji; resize=false pomija przeliczenie rozmiaru panelu.</summary>
    private void SetPage(int page, bool resize = true)
    {
        // Out-of-range requests, such as Prev on page 0, are clamped rather than rejected.
        _page = System.Math.Clamp(page, 0, Pages - 1);
        for (int i = 0; i < _rows.Count; i++)
            _rows[i].Visible = i / Rules.DialogOptionsPerPage == _page;
        if (_nav != null)
        {
            // _prev, _next and _pageLabel are only touched when _nav exists, and ShowDialog
            // creates all four together.
            _prev.Disabled = _page == 0;
            _next.Disabled = _page >= Pages - 1;
            _pageLabel.Text = $"Strona {_page + 1} z {Pages}";
        }
        if (resize)
        {
            ResetSize();
            CallDeferred(Control.MethodName.ResetSize);
        }
    }

    /// <summary>Obsługa klawiszy 1..9,0 + paginacja (Page Up, Page Down) przy >10 opcjach. Zwraca true, jeśli obsłużono.</summary>
    public bool TryChooseByKey(Key key)
    {
        // Returns false while the panel is hidden, so the caller can handle the key elsewhere.
        if (!Visible) return false;
        if (key == Key.Pageup && _nav != null) { SetPage(_page - 1); return true; }
        if (key == Key.Pagedown && _nav != null) { SetPage(_page + 1); return true; }
        // Key0 picks slot 9, the tenth row, and Key1..Key9 pick slots 0..8. Any other key gives a
        // slot outside 0..9.
        int slot = key == Key.Key0 ? 9 : key >= Key.Key1 && key <= Key.Key9 ? (int)key - (int)Key.Key1 : -1;
        if (key >= Key.Kp0 && key <= Key.Kp9) return false; // klawiatura numeryczna — tylko dokładne cyfry
        if (slot < 0 || slot >= 10) return false;
        // The slot is relative to the visible page. On page 1, key 3 selects option 12.
        int i = _page * Rules.DialogOptionsPerPage + slot;
        if (i >= _optionCount) return false;
        // Reports the slider's current value. A row without a slider presses its own option
        // button, so it reports what a click reports; a transfer row then only focuses its name
        // field and is sent by its send button.
        if (i < _qty.Count && _qty[i] != null) OptionChosen?.Invoke(i, (int)_qty[i].Value, "");
        else (_rows[i] as Button ?? _rows[i].GetChild<Button>(0)).EmitSignal(BaseButton.SignalName.Pressed);
        return true;
    }

    public void Close()
    {
        Visible = false;
        // Clears NpcId before raising Closed, so handlers see 0.
        NpcId = 0;
        Closed?.Invoke();
    }
}
