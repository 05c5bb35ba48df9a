/*
 * Builds a faction reputation window, fills it with one coloured card per faction, and reports
 * fast-travel clicks through an event. _Ready creates the fixed layout and the _rows and _travel
 * controls, so it must run before Open. Open rebuilds every card from a fresh list, sets the
 * cooldown footer and shows the panel. Row turns one FactionRep into a card with a tier-coloured
 * score, a progress bar, the next-tier line and, at tier 3 or above, a travel button.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Zenratro.Client.UI;

/// <summary>
/// From and Next bound the current tier's points; a Next of zero or less marks the top tier.
/// </summary>
public sealed record FactionRep(string Key, string Name, Color Color, string Heraldry, int Points, int Tier, string TierName, int From, int Next, string NextReward, string Representative, string City, string Rival);

/// <summary>
/// Panel reputacji frakcji: co każde terytorium daje, ile już masz, do którego poziomu brakuje i skok do nich.
/// </summary>
public partial class ReputationPanel : PanelContainer
{
    VBoxContainer _rows;
    Label _travel;

    /// <summary>
    /// Raised with the faction's Key when its travel button is pressed.
    /// </summary>
    public event Action<string> TravelRequested;

    public override void _Ready()
    {
        AddThemeStyleboxOverride("panel", Ui.PanelStyle());
        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 8);
        AddChild(root);

        var head = new HBoxContainer();
        var title = Ui.Label("⚑ Reputacja frakcji", 17, CraftUi.Gold);
        title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        head.AddChild(title);
        var close = new Button { Text = "×", FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(28, 26) };
        close.Pressed += () => Visible = false;
        head.AddChild(close);
        root.AddChild(head);

        var info = Ui.Label("Punkty dają zadania od ludzi frakcji, zlecenia dzienne, dary i polowania (z polowań do 200 dziennie). Straż Garum i Bractwo Wybrzeża są wrogami – zysk u jednych to strata u drugich.", 12, CraftUi.Dim);
        info.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        root.AddChild(info);

        var scroll = new ScrollContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _rows = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _rows.AddThemeConstantOverride("separation", 10);
        scroll.AddChild(_rows);
        root.AddChild(scroll);

        _travel = Ui.Label("", 12, CraftUi.Dim);
        root.AddChild(_travel);
    }

    public void Open(List<FactionRep> factions, int travelWaitMin)
    {
        // QueueFree deletes at the end of the frame, so the old cards leave the screen together
        // with the rebuild and are never shown twice.
        foreach (var child in _rows.GetChildren())
            child.QueueFree();

        foreach (var f in factions)
            _rows.AddChild(Row(f, travelWaitMin));

        // Any positive wait switches the footer to the countdown and also disables every travel
        // button built above.
        _travel.Text = travelWaitMin > 0
            ? $"Szybka podróż dostępna za {travelWaitMin} min."
            : "Szybka podróż: ze świątyni, do miasta frakcji, w której jesteś Honorowany (raz na godzinę).";
        Visible = true;
    }

    Control Row(FactionRep f, int wait)
    {
        var panel = new PanelContainer();
        var box = UiTheme.Box(new Color(f.Color, 0.16f), new Color(f.Color, 0.80f), 8, 1, 8);
        box.BorderWidthLeft = 5;
        panel.AddThemeStyleboxOverride("panel", box);

        var body = new VBoxContainer();
        body.AddThemeConstantOverride("separation", 4);
        panel.AddChild(body);

        var header = new HBoxContainer();
        var name = Ui.Label(f.Name, 15, Colors.White);
        name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        header.AddChild(name);
        // Score colour follows tier: 3 and up gold, 1–2 green, below that dim.
        header.AddChild(Ui.Label(f.TierName + " · " + f.Points + " pkt", 14, f.Tier >= 3 ? CraftUi.Gold : f.Tier >= 1 ? CraftUi.Green : CraftUi.Dim));
        body.AddChild(header);

        // An empty Rival string drops the enemies sentence entirely.
        var story = Ui.Label($"Herb: {f.Heraldry}. Przedstawiciel: {f.Representative}." + (f.Rival != "" ? $" Wrogowie: {f.Rival}." : ""), 12, CraftUi.Dim);
        story.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        body.AddChild(story);

        var bar = Ui.Bar(f.Color.Lightened(0.15f));
        // The bar spans only the current tier, so points are clamped into it. With From 100 and
        // Next 250, 300 points fill it to 250 and 80 points sit at 100. Math.Clamp needs From no
        // greater than Next.
        if (f.Next > 0)
        {
            bar.MinValue = f.From;
            bar.MaxValue = f.Next;
            bar.Value = Math.Clamp(f.Points, f.From, f.Next);
        }
        else
        {
            // At the top tier the bar is simply drawn full.
            bar.MaxValue = 1;
            bar.Value = 1;
        }
        body.AddChild(bar);

        // The remaining points are Next minus Points, so Next 250 with 180 points shows 70.
        var next = Ui.Label(f.Next > 0
            ? $"Do następnego poziomu: {f.Next - f.Points} pkt – {f.NextReward}."
            : "Najwyższy poziom reputacji.", 12, new Color(1, 1, 1, 0.78f));
        next.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        body.AddChild(next);

        if (f.Tier >= 3)
        {
            // The button is disabled while the cooldown runs. Its handler captures f.Key, so each
            // card reports its own faction.
            var go = new Button { Text = "Podróż: " + f.City, FocusMode = Control.FocusModeEnum.None, Disabled = wait > 0, TooltipText = "Działa w świątyni, raz na godzinę" };
            var btn = Ui.Compact(go, 5);
            btn.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
            btn.Pressed += () => TravelRequested?.Invoke(f.Key);
            body.AddChild(btn);
        }
        return panel;
    }
}
