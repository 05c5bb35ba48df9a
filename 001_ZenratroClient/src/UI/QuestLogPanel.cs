/*
 * Shows the player's quest journal as a panel with a header and close button, a count summary and
 * a scrolling list. _Ready builds the fixed layout once, and SetEntries rebuilds the list from
 * scratch on every call. While the panel is visible, _Process raises RefreshRequested at most once
 * every 3000 ms; the event carries no data, so the list only changes when SetEntries is called.
 * Hiding the panel, with the close button or Escape, stops the polling.
 */
using Godot;
using System.Collections.Generic;

namespace Zenratro.Client.UI;

/// <summary>
/// Panel dziennika zadań: lista przyjętych / ukończonych zleceń z postępem w zadaniach,
/// źródłem i opisem.
/// </summary>
public partial class QuestLogPanel : PanelContainer
{
    private static readonly Color Gold = new("f2d16b");
    private static readonly Color Dim = new(1, 1, 1, 0.5f);
    private static readonly Color Green = new("8fd46a");

    /// <summary>
    /// Both are assigned only in _Ready, so calling SetEntries before the node is ready fails on a
    /// null reference.
    /// </summary>
    private VBoxContainer _list = null!;
    private Label _summary = null!;
    /// <summary>
    /// Compared with Time.GetTicksMsec, the milliseconds since engine start. Its starting value of
    /// 0 makes the first visible frame request data.
    /// </summary>
    private double _refreshAt;   // czas (ms) kolejnego odświeżenia

    public event System.Action? RefreshRequested;

    /// <summary>
    /// A line counts as finished when Have &gt;= Need, so a line with Need 0 always shows as
    /// finished.
    /// </summary>
    public sealed record Line(string Text, int Have, int Need);
    /// <summary>
    /// Done moves an entry into the completed section. Ready only changes how an active card looks:
    /// a green border and a "return to" text.
    /// </summary>
    public sealed record Entry(string Name, bool Done, bool Ready, string Npc, string Description, List<Line> Lines);

    public override void _Ready()
    {
        AddThemeStyleboxOverride("panel", Ui.PanelStyle(0.97f));
        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 8);
        AddChild(root);

        var header = new HBoxContainer();
        var title = Ui.Label("📜 Quest Log", 17, Gold);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        header.AddChild(title);
        var close = new Button { Text = "×", FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(28, 26) };
        // Hiding the panel also stops refreshes, because _Process returns early while the panel is
        // not visible.
        close.Pressed += () => Visible = false;
        header.AddChild(close);
        root.AddChild(header);

        _summary = Ui.Label("", 12, Dim);
        root.AddChild(_summary);

        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _list.AddThemeConstantOverride("separation", 10);
        scroll.AddChild(_list);
        root.AddChild(scroll);
    }

    public override void _Process(double delta)
    {
        if (!Visible) return;
        double now = Time.GetTicksMsec();
        if (now < _refreshAt) return;
        // The next deadline is set before the event is raised, so a throwing handler still waits 3
        // s before the next request. Example: at now=10000 the event fires, and frames return
        // early until 13000.
        _refreshAt = now + 3000;
        RefreshRequested?.Invoke();
    }

    public void Open()
    {
        Visible = true;
        // A deadline of 0 is already past, so the next frame requests data instead of waiting up
        // to three seconds.
        _refreshAt = 0;             // odśwież od razu
    }

    /// <summary>Buduje listę zadań.</summary>
    public void SetEntries(List<Entry> entries)
    {
        // QueueFree frees nodes at the end of the frame, so the old rows stay in _list until then,
        // next to the new ones.
        foreach (Node child in _list.GetChildren()) child.QueueFree();
        int active = 0, done = 0;
        foreach (var e in entries) { if (e.Done) done++; else active++; }
        _summary.Text = $"W toku: {active} · Zakończone: {done}";

        if (entries.Count == 0)
        {
            var empty = Ui.Label("Nie masz jeszcze żadnych zadań. Porozmawiaj z mieszkańcami Garum – chętnie powierzą ci jakąś robotę.", 13, Dim);
            empty.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _list.AddChild(empty);
            return;
        }

        // The heading is added once, before the first finished entry, and entries keep their given
        // order. An active entry listed after a finished one therefore appears below the heading.
        bool separatorAdded = false;
        foreach (var e in entries)
        {
            if (e.Done)
            {
                if (!separatorAdded)
                {
                    separatorAdded = true;
                    _list.AddChild(new HSeparator());
                    _list.AddChild(Ui.Label("Zakończone", 14, Gold));
                }
                var doneLabel = Ui.Label($"✔ {e.Name} (Zakończone)", 13, Dim);
                doneLabel.TooltipText = "Zleceniodawca: " + e.Npc;
                // Labels ignore the mouse by default. Pass lets this one receive hover so its
                // tooltip can show.
                doneLabel.MouseFilter = MouseFilterEnum.Pass;
                _list.AddChild(doneLabel);
                continue;
            }

            var card = new PanelContainer();
            // Only the left edge has a border, and it turns green when the quest is ready to hand
            // in.
            card.AddThemeStyleboxOverride("panel", new StyleBoxFlat
            {
                BgColor = new Color(1, 1, 1, 0.04f),
                BorderColor = e.Ready ? Green : new Color(1, 1, 1, 0.12f),
                BorderWidthLeft = 3,
                CornerRadiusTopRight = 6, CornerRadiusBottomRight = 6,
                ContentMarginLeft = 10, ContentMarginRight = 8, ContentMarginTop = 6, ContentMarginBottom = 6
            });
            var box = new VBoxContainer();
            box.AddThemeConstantOverride("separation", 4);
            card.AddChild(box);
            box.AddChild(Ui.Label(e.Name, 15, Gold));
            box.AddChild(Ui.Label(e.Ready ? $"Gotowe – wróć do: {e.Npc}" : $"Zleceniodawca: {e.Npc}", 12, e.Ready ? Green : Dim));
            if (e.Description.Length > 0)
            {
                var desc = Ui.Label(e.Description, 13);
                desc.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                desc.CustomMinimumSize = new Vector2(380, 0);
                box.AddChild(desc);
            }
            foreach (var l in e.Lines)
            {
                var row = new HBoxContainer();
                row.AddThemeConstantOverride("separation", 8);
                bool ok = l.Have >= l.Need;
                var text = Ui.Label((ok ? "✔ " : "• ") + l.Text, 13, ok ? Green : Colors.White);
                text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                row.AddChild(text);
                // Only multi-count tasks get a bar. Example: Have 3, Need 5 gives a gold bar and
                // "3/5". Have 1, Need 1 gives no bar and a green "zrobione".
                if (l.Need > 1)
                {
                    var bar = new ProgressBar { MinValue = 0, MaxValue = l.Need, Value = l.Have, ShowPercentage = false };
                    bar.CustomMinimumSize = new Vector2(90, 12);
                    bar.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                    bar.AddThemeStyleboxOverride("fill", new StyleBoxFlat { BgColor = ok ? Green : new Color("c9a34e") });
                    bar.AddThemeStyleboxOverride("background", new StyleBoxFlat { BgColor = new Color(0, 0, 0, 0.45f) });
                    row.AddChild(bar);
                }
                var prog = Ui.Label(l.Need > 1 ? $"{l.Have}/{l.Need}" : (ok ? "zrobione" : "do zrobienia"), 13, ok ? Green : Gold);
                // The fixed width keeps the progress column aligned across all rows.
                prog.CustomMinimumSize = new Vector2(72, 0);
                prog.HorizontalAlignment = HorizontalAlignment.Right;
                row.AddChild(prog);
                box.AddChild(row);
            }
            _list.AddChild(card);
        }
    }

    public override void _UnhandledKeyInput(InputEvent ev)
    {
        if (!Visible) return;
        if (ev is InputEventKey k && k.Pressed && k.Keycode == Key.Escape)
        {
            Visible = false;
            // Marking Escape as handled stops other nodes' unhandled-input handlers from also
            // reacting to this press.
            GetViewport().SetInputAsHandled();
        }
    }
}
