/*
 * Arranges the side panels and bag windows into up to four columns and fits the game field and
 * pixel zoom around them. Columns 0 and 3 are always on, 1 and 2 only when their extra-side flags
 * are set, and docks in a disabled column fall back to the nearest always-on column. Dragging or
 * the context menu changes a dock's Col and Order, then LayoutDocks places the panels top to
 * bottom using those values. Interface settings go through a ConfigFile held in _uiCfg, and the
 * open bags are also reported to the server as a packet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zenratro.Client.Net;
using Zenratro.Client.UI;
using Zenratro.Client.World;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;
using static Godot.Key;

namespace Zenratro.Client;

public partial class Main : Node2D
{
    private void SendOpenBags()
    {
        // Clears _bagsSendAt before the early return, so the value is reset even when nothing is
        // sent.
        _bagsSendAt = 0;
        if (_net == null || _world.Me == null) return;
        var bags = new List<(int Link, int Col, int Ord)>();
        foreach (var w in _bags)
        {
            var d = _docks.Find(x => x.Panel == w);
            if (d == null) continue;
            // The order byte is the dock's position among all docks sharing its effective column,
            // including hidden ones. Clamping keeps a missing dock (-1) or a very long column
            // within one byte.
            int idx = _docks.Where(o => EffCol(o) == EffCol(d)).OrderBy(o => o.Order).ToList().IndexOf(d);
            // The stored Col is sent, not EffCol, so a bag in a disabled column keeps its chosen
            // column for the next restore.
            bags.Add((w.Link, d.Col, Math.Clamp(idx, 0, 255)));
        }
        // The count byte and the entries are both capped at 40, so the count always matches the
        // entries written: 4 bytes each (U16 link, U8 column, U8 order).
        var pw = new PacketWriter(ClientOp.OpenBags, 64).U8((byte)Math.Min(bags.Count, 40));
        foreach (var (link, col, ord) in bags.Take(40)) pw.U16((ushort)link).U8((byte)col).U8((byte)ord);
        _net.Send(pw);
    }

    /// Pierwsze użycie plecaka = sygnał do otwarcia; potem tylko utrzymujemy okno przy życiu.
    private void RefreshBags()
    {
        // The check runs only until equipment slot 14 first holds an item. After that, _bagsOpened
        // stops any further automatic opening.
        if (!_bagsOpened && !_world.Equipment[(int)EquipSlot.Backpack].IsEmpty)
        {
            _bagsOpened = true;
            if (_savedBags == null) OpenBag(-1, null);
            else {
                // _restoringBags stays true only while the saved bags reopen in column order, then
                // order. Links that are already open are skipped, so duplicate saved entries never
                // open twice.
                _restoringBags = true;
                foreach (var (link, col, ord) in _savedBags.OrderBy(b => b.Col).ThenBy(b => b.Ord))
                    if (_bags.All(b => b.Link != link)) OpenBag(link, null, col, ord);
                _restoringBags = false;
            }
        }
        // Iterates over a copy because Close can change _bags during the loop.
        foreach (var w in _bags.ToArray())
            if (!w.Refresh(_world)) w.Close();
    }

    private void DragDock(DockWin d, Vector2 m)
    {
        var p = d.Panel;
        // The first call of a drag sets up the drag state. Later calls only move the ghost and the
        // drop marker.
        if (_dragDock == null)
        {
            _dragDock = d; _dragDockOffset = m - p.GlobalPosition;
            _dragGhost ??= new TextureRect { MouseFilter = Control.MouseFilterEnum.Ignore, ZIndex = 60,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale };
            _dropMarker ??= new ColorRect { MouseFilter = Control.MouseFilterEnum.Ignore, ZIndex = 60, Color = UiTheme.Accent };
            if (_dragGhost.GetParent() == null) { _hud.AddChild(_dragGhost); _hud.AddChild(_dropMarker); }
            var view = GetViewport();
            var img = view.GetTexture().GetImage();
            var sz = view.GetVisibleRect().Size;
            // k converts visible-rect units to texture pixels. For example, a 1920-pixel texture
            // over a 960-wide visible rect gives k.X = 2, so a panel at x 100 is cut from pixel
            // 200.
            var k = new Vector2(img.GetWidth() / sz.X, img.GetHeight() / sz.Y);
            // The panel rectangle is clipped to the image. A panel entirely off screen gives an
            // empty region, and the ghost then has no texture.
            var cut = new Rect2I((Vector2I)(p.GlobalPosition * k), (Vector2I)(p.Size * k))
                .Intersection(new Rect2I(0, 0, img.GetWidth(), img.GetHeight()));
            _dragGhost.Texture = cut.Size.X > 0 && cut.Size.Y > 0 ? ImageTexture.CreateFromImage(img.GetRegion(cut)) : null;
            _dragGhost.Size = p.Size;
            _dragGhost.Modulate = new Color(1, 1, 1, 0.9f);
            _dragGhost.Visible = _dropMarker.Visible = true;
            p.Modulate = new Color(1, 1, 1, 0.35f);
        }
        _dragGhost.Position = m - _dragDockOffset;
        var (col, others, index) = DropSlot(d, m);
        // The marker sits 4 px above the dock it would go before, 2 px below the last dock when
        // dropped at the end, or 4 px above the column top when the column is empty.
        float markerY = index < others.Count ? others[index].Panel.GlobalPosition.Y - 4
                      : others.Count > 0 ? others[^1].Panel.GlobalPosition.Y + others[^1].Panel.Size.Y + 2
                      : ColTop(col) - 4;
        var (x, w) = ColSpan(col);
        _dropMarker.Position = new Vector2(x, markerY);
        _dropMarker.Size = new Vector2(w, 3);
    }

    /// Miejsce zrzutu: kolumna najbliżej x kursora, a w niej pozycja wg środków pasków.
    private (int Col, List<DockWin> Others, int Index) DropSlot(DockWin d, Vector2 m)
    {
        // MinBy never sees an empty set because columns 0 and 3 are always on. It picks the
        // enabled column whose centre is closest to the cursor's x.
        int col = Enumerable.Range(0, 4).Where(ColOn)
            .MinBy(c => { var (x0, w) = ColSpan(c); return Math.Abs(x0 + w / 2f - m.X); });
        var others = _docks.Where(o => o != d && EffCol(o) == col && o.IsOn()).OrderBy(o => o.Order).ToList();
        // Index is the first dock whose vertical middle is below the cursor. For example, with
        // docks at Y 100 (height 200, middle 200) and Y 306 (height 100, middle 356), a cursor at
        // y 250 gives index 1. If none match, the dock goes at the end.
        int index = others.FindIndex(o => m.Y < o.Panel.GlobalPosition.Y + o.Panel.Size.Y / 2);
        return (col, others, index < 0 ? others.Count : index);
    }

    private bool ColOn(int c) => c is 0 or 3 || (c == 1 && _extraLeft) || (c == 2 && _extraRight);
    /// <summary>
    /// A dock in disabled column 1 shows in 0, and one in disabled 2 shows in 3.
    /// </summary>
    private int EffCol(DockWin d) => ColOn(d.Col) ? d.Col : (d.Col > 1 ? 3 : 0); // wyłączona → domyślna

    /// Granice kolumn (x, szerokość): dwie przy lewej krawędzi, dwie przy prawej.
    private (float X, float W) ColSpan(int c) => c switch
    {
        0 => (6, 188),
        1 => (205, 189),
        2 => (_hud.Size.X - RightW - ExtraW + 6, 189),
        _ => (_hud.Size.X - RightW + 10, 192),
    };
    /// <summary>
    /// Columns 1 and 2 start near the top. Columns 0 and 3 start 6 px below _inventory and
    /// _panelToggles respectively.
    /// </summary>
    private float ColTop(int c) => c switch
    {
        0 => _inventory.OffsetTop + _inventory.Size.Y + 6,
        3 => _panelToggles.OffsetTop + _panelToggles.Size.Y + 6,
        _ => 8,
    };
    /// Preferowana kolumna, jeśli się w niej zmieści; inaczej pierwsza włączona z wystarczającym miejscem.
    private int RoomyCol(int preferred, float h, int[]? order = null)
    {
        // Falls back through columns 1, 2, 0, 3 unless an order is given. If no enabled column has
        // room, the preferred column is returned anyway.
        if (ColFree(preferred) >= h) return preferred;
        foreach (var c in order ?? new[] { 1, 2, 0, 3 })
            if (c != preferred && ColOn(c) && ColFree(c) >= h) return c;
        return preferred;
    }
    /// Ile miejsca ta kolumna ma JESZCZE na paski zajmujące co najwyżej swoją preferowaną wysokość – używane przy
    /// automatycznym usadzaniu nowych pasków, żeby dużo okien nie nachodziło na siebie.
    private float ColFree(int col)
    {
        // Returns 0 until the HUD nodes exist, so RoomyCol then only keeps its preferred column.
        if (_hud == null || _inventory == null || _panelToggles == null) return 0;
        float used = 0;
        foreach (var d in _docks.Where(d => EffCol(d) == col && d.IsOn()))
        {
            float f = d.H >= 0 ? d.H : (d.Pref?.Invoke() ?? -1);  // ile chce (to usadzanie, nie aktualne panele)
            // Each dock counts its fixed H, or else its Pref value, with a minimum of 40, plus a 6
            // px gap. A dock with neither counts 62 + 6. For example, a Pref of 30 uses 46 px.
            used += (f >= 0 ? Math.Max(40, f) : 62) + 6;
        }
        return _hud.Size.Y - BottomH - 6 - ColTop(col) - used;
    }

    private void DropDock(DockWin d, Vector2 m)
    {
        _dragDock = null;
        d.Panel.Modulate = Colors.White;
        if (_dragGhost != null) { _dragGhost.Visible = false; _dragGhost.Texture = null; }
        if (_dropMarker != null) _dropMarker.Visible = false;
        var (col, others, index) = DropSlot(d, m);
        d.Col = col;
        // The list excludes d, so inserting at the DropSlot index and renumbering gives the column
        // contiguous orders 0..n-1.
        others.Insert(index, d);
        for (int i = 0; i < others.Count; i++) others[i].Order = i;
        // The column is written into the current _uiCfg before SaveUiCfg rebuilds the file.
        // SaveUiCfg copies only the pack, bag, cialo and quiver column keys from it.
        if (d.Dynamic) _uiCfg.SetValue("okna", d.Id + "_pasek", d.Col);
        SaveUiCfg();
        if (d.Panel is BagWindow) BagsChanged();  // plecak po zrzucie, nie w trakcie przeciągania
    }

    private void ShowDockMenu(DockWin d)
    {
        _menuDock = d;
        _dockMenu.Clear();
        for (int col = 0; col < 4; col++)
            if (ColOn(col) && col != EffCol(d)) _dockMenu.AddItem("Przenieś na " + ColNames[col], 10 + col);
        _dockMenu.AddItem("Przesuń wyżej", 2);
        _dockMenu.AddItem("Przesuń niżej", 3);
        _dockMenu.AddItem("Domyślna wysokość", 4);
        _dockMenu.AddItem("Zamknij okno", 5);
        // Adds the window's screen position, because the popup is placed in screen coordinates
        // while the mouse position is viewport-relative.
        _dockMenu.Position = (Vector2I)GetViewport().GetMousePosition() + DisplayServer.WindowGetPosition();
        _dockMenu.ResetSize();
        _dockMenu.Popup();
    }

    private void OnDockMenu(long id)
    {
        var d = _menuDock;
        if (d == null) return;
        var col = _docks.Where(o => EffCol(o) == EffCol(d)).OrderBy(o => o.Order).ToList();
        int my = col.IndexOf(d);
        switch (id)
        {
            // Appends d to the target column: one past the highest Order there, or 0 if the column
            // is empty (DefaultIfEmpty(-1)).
            case >= 10 and < 14: d.Col = (int)id - 10; d.Order = _docks.Where(o => EffCol(o) == d.Col && o != d).Select(o => o.Order).DefaultIfEmpty(-1).Max() + 1; break;
            // Up and down swap Order values with the neighbour in the list of all docks sharing
            // the effective column. At either end of the list, the guard makes the id do nothing.
            case 2 when my > 0: (col[my].Order, col[my - 1].Order) = (col[my - 1].Order, col[my].Order); break;
            case 3 when my < col.Count - 1: (col[my].Order, col[my + 1].Order) = (col[my + 1].Order, col[my].Order); break;
            case 4: d.H = -1; break;  // powrót do preferowanej wysokości
            case 5: d.SetOn(false); break;
        }
        if (d.Dynamic) _uiCfg.SetValue("okna", d.Id + "_pasek", d.Col);
        SaveUiCfg();
        if (d.Panel is BagWindow) BagsChanged();
    }

    /// Układa włączone paski od góry do dołu. Z daną wysokością dostają ją (minimum 40 px, przy braku miejsca
    /// proporcjonalnie pomniejszoną), bez niej dzielą pozostałe miejsce według wag.
    /// Zwraca Y pod ostatnim paskiem.
    private float LayoutDocks(int col, float y, float bottom)
    {
        var all = _docks.Where(d => EffCol(d) == col).OrderBy(d => d.Order).ToList();
        var on = all.Where(d => d.IsOn()).ToList();
        foreach (var off in all.Where(d => !d.IsOn()))   // wyłączone/usunięte wieloinstancyjne: ukryte
        { off.Panel.Visible = off.Handle.Visible = off.Grip.Visible = false; }

        // Each enabled dock reserves 6 px for its handle strip below it.
        float avail = Math.Max(0, bottom - y - on.Count * 6);
        var pinned = on.Where(d => DockHeight(d) >= 0).ToList();
        var rest = on.Where(d => DockHeight(d) < 0).ToList();
        float pinH = pinned.Sum(DockHeight);
        float scale = 1;
        // Example: 582 px available, one dock with DockHeight 600 and two without. 600 + 124 exceeds 582,
        // so scale = (582 − 124) / 600 ≈ 0.76, giving about 458 px. The 124 px left is split by
        // weight, 62 each. The scale never drops below 0.15, and each scaled dock still gets at
        // least 40 px.
        if (pinH + rest.Count * 62f > avail && pinH > 0)   // miejsca nie wystarcza – proporcjonalnie, ale żaden mniejszy niż min
            scale = Math.Max(0.15f, (avail - rest.Count * 62f) / pinH);
        float restBudget = Math.Max(0, avail - pinH * scale);
        float restWeights = rest.Sum(d => d.Weight);
        foreach (var d in on)
        {
            float dh = DockHeight(d);
            // Weights are divided by at least 0.01, so zero total weight cannot divide by zero.
            float h = dh >= 0 ? Math.Max(40, dh * scale) : Math.Max(62, restBudget * d.Weight / Math.Max(0.01f, restWeights));
            d.Panel.Visible = d.Grip.Visible = true;
            PlaceSide(d.Panel, col, y, y + h);
            PlaceSide(d.Grip, col, y, y + 18);
            // The grip covers the top 18 px of the panel but stops 90 px short of its right edge.
            d.Grip.OffsetRight -= 90;
            y += h;
            PlaceSide(d.Handle, col, y - 1, y + 6);
            d.Handle.Visible = true;
            y += 6;
        }
        return y;
    }

    private void PlaceSide(Control c, int col, float top, float bottom)
    {
        // Right columns are anchored to the HUD's right edge, so offsets are negative. For
        // example, with a 1280-wide HUD, column 3 spans x 1078, giving offsets -202 to -10.
        bool right = col >= 2;  // 2 i 3 (prawe)
        c.AnchorLeft = c.AnchorRight = right ? 1 : 0;
        c.AnchorTop = c.AnchorBottom = 0;
        var (cx, cw) = ColSpan(col);
        float x = right ? cx - _hud.Size.X : cx;
        c.OffsetLeft = x;
        c.OffsetRight = x + cw;
        c.OffsetTop = top;
        c.OffsetBottom = bottom;
    }

    private static void Place(Control h, float y, bool visible = true)
    {
        h.Visible = visible;
        // The handle strip spans from 1 px above y to 6 px below it, matching the 6 px gap
        // LayoutDocks leaves.
        h.OffsetTop = y - 1;
        h.OffsetBottom = y + 6;
    }

    private void ApplyBottomH()
    {
        // Records the BottomH and side flags that the layout was last applied with.
        _appliedBottomH = BottomH;
        _appliedSides = (_extraLeft, _extraRight);
        float fl = FieldL, fr = FieldR;
        // Left offsets are FieldL. Right-anchored edges take -FieldR, so the controls span only
        // the game field between the side panels.
        if (_darkness != null) { _darkness.OffsetLeft = fl; _darkness.OffsetRight = -fr; }
        if (_dropZone != null) { _dropZone.OffsetLeft = fl; _dropZone.OffsetRight = -fr; }
        if (_leftBg != null) _leftBg.OffsetRight = fl;
        if (_rightBg != null) _rightBg.OffsetLeft = -fr;
        if (_gameFrame != null) { _gameFrame.OffsetLeft = fl - 1; _gameFrame.OffsetRight = -fr + 1; }
        // Powiadomienia: wycentrowane w (zmiennym) polu gry, z zapasem na panele boczne.
        if (_notices != null) { _notices.OffsetLeft = fl + 60; _notices.OffsetRight = -fr - 60; }
        if (_pmNotices != null) { _pmNotices.OffsetLeft = fl + 60; _pmNotices.OffsetRight = -fr - 60; }
        if (_banner != null) { _banner.OffsetLeft = fl; _banner.OffsetRight = -fr; }
        if (_storage != null) _storage.OffsetLeft = fl + 8;
        if (_hotkeyDock != null) { _hotkeyDock.OffsetLeft = fl; _hotkeyDock.OffsetRight = -fr; }
        if (_hChat != null) { _hChat.OffsetLeft = fl; _hChat.OffsetRight = -fr; }
        if (_extraSep != null) { _extraSep[0].Visible = _extraLeft; _extraSep[1].Visible = _extraRight; }
        // Bottom edges are offsets from the bottom anchor, so -BottomH ends them at the top of the
        // bottom area.
        if (_darkness != null) _darkness.OffsetBottom = -BottomH;
        if (_dropZone != null) _dropZone.OffsetBottom = -BottomH;
        if (_leftBg != null) _leftBg.OffsetBottom = -BottomH;
        if (_rightBg != null) _rightBg.OffsetBottom = -BottomH;
        if (_bottomBg != null) _bottomBg.OffsetTop = -BottomH;
        if (_gameFrame != null) _gameFrame.OffsetBottom = -BottomH + 1;
        if (_notices != null) { _notices.OffsetTop = -BottomH - HotkeyDockH - 110; _notices.OffsetBottom = -BottomH - HotkeyDockH - 4; }
        if (_pmNotices != null) { _pmNotices.OffsetTop = -BottomH / 2f - 90; _pmNotices.OffsetBottom = -BottomH / 2f - 30; }
        if (_hotkeyDock != null)
        {
            _hotkeyDock.OffsetTop = -BottomH - HotkeyDockH;
            _hotkeyDock.OffsetBottom = -BottomH - 4;
        }
        if (_bottomBox != null) _bottomBox.OffsetTop = -BottomH + 6;
        if (_hChat != null) { _hChat.OffsetTop = -BottomH - 3; _hChat.OffsetBottom = -BottomH + 5; }
    }

    private void LoadUiCfg()
    {
        var cfg = _uiCfg;
        // If loading fails, every field keeps its current value.
        if (cfg.Load(UiCfgPath) != Godot.Error.Ok) return;
        _uiTrackOn = (bool)cfg.GetValue("ui", "cele_widoczne", true);
        _uiBattleOn = (bool)cfg.GetValue("ui", "walka_widoczna", true);
        _extraLeft = (bool)cfg.GetValue("ui", "pasek_lewy2", false);
        _extraRight = (bool)cfg.GetValue("ui", "pasek_prawy2", false);
        _battle?.SetFilters((bool)cfg.GetValue("ui", "walka_gracze", true), (bool)cfg.GetValue("ui", "walka_potwory", true));
        // BottomH is clamped to MinBottomH..MaxBottomH. The hotkey cell index and action button
        // are clamped too, so a hand-edited file cannot pick out-of-range values.
        BottomH = Math.Clamp((int)cfg.GetValue("ui", "czat", DefaultBottomH), MinBottomH, MaxBottomH);
        _uiStatusH = (int)cfg.GetValue("ui", "tabela", -1);
        _uiVipH = (int)cfg.GetValue("ui", "vip", -1);
        _uiHuntH = (int)cfg.GetValue("ui", "analizator", -1);
        _uiVipOn = (bool)cfg.GetValue("ui", "vip_widoczny", true);
        _uiHuntOn = (bool)cfg.GetValue("ui", "analizator_widoczny", true);
        _uiCellIndex = Math.Clamp((int)cfg.GetValue("ui", "skroty_rozmiar", 0), 0, HotkeyBar.CellSizes.Length - 1);
        _uiShowKeys = (bool)cfg.GetValue("ui", "skroty_klawisze", true);
        _uiActionButton = Math.Clamp((int)cfg.GetValue("ui", "przycisk_akcji", 0), 0, 2);
        _minimap?.SetViewHeight((int)cfg.GetValue("ui", "minimapa", 142));
    }

    private void SaveUiCfg()
    {
        // A fresh ConfigFile is built and then replaces _uiCfg. Keys that are not written or
        // copied here are not kept in _uiCfg after the save.
        var cfg = new Godot.ConfigFile();
        cfg.SetValue("ui", "czat", BottomH);
        cfg.SetValue("ui", "tabela", _uiStatusH);
        cfg.SetValue("ui", "vip", _uiVipH);
        cfg.SetValue("ui", "analizator", _uiHuntH);
        cfg.SetValue("ui", "vip_widoczny", _uiVipOn);
        cfg.SetValue("ui", "analizator_widoczny", _uiHuntOn);
        cfg.SetValue("ui", "skroty_rozmiar", _uiCellIndex);
        cfg.SetValue("ui", "skroty_klawisze", _uiShowKeys);
        cfg.SetValue("ui", "przycisk_akcji", _uiActionButton);
        cfg.SetValue("ui", "cele_widoczne", _uiTrackOn);
        cfg.SetValue("ui", "walka_widoczna", _uiBattleOn);
        if (_battle != null) { cfg.SetValue("ui", "walka_gracze", _battle.ShowPlayers); cfg.SetValue("ui", "walka_potwory", _battle.ShowMonsters); }
        cfg.SetValue("ui", "pasek_lewy2", _extraLeft);
        cfg.SetValue("ui", "pasek_prawy2", _extraRight);
        // Writes into the old _uiCfg so the copy loop below carries quiver_pasek into the new
        // file.
        if (_quiverDock != null) _uiCfg.SetValue("okna", "quiver_pasek", _quiverDock.Col);
        cfg.SetValue("okna", "quiver_otwarty", _quiverDock != null);
        foreach (var key in new[] { "pack", "bag", "cialo", "quiver" })
            if (_uiCfg.HasSectionKey("okna", key + "_pasek"))
                cfg.SetValue("okna", key + "_pasek", _uiCfg.GetValue("okna", key + "_pasek"));
        foreach (var d in _docks)
        {
            // Docks with Dynamic set are skipped here, so this loop never saves their order or
            // height.
            if (d.Dynamic) continue;  // wieloinstancyjne (plecaki) — osobny zapis
            cfg.SetValue("okna", d.Id + "_pasek", d.Col);
            cfg.SetValue("okna", d.Id + "_kolejnosc", d.Order);
            cfg.SetValue("okna", d.Id + "_wysokosc", d.H);
        }
        cfg.SetValue("ui", "minimapa", _minimap?.ViewHeight ?? 142);
        cfg.Save(UiCfgPath);
        _uiCfg = cfg;
    }

    private void UpdatePixelZoom()
    {
        var winSize = GetWindow().Size;
        var vis = GetViewport().GetVisibleRect().Size;
        if (vis.X <= 0 || vis.Y <= 0 || winSize.X <= 0) return;
        // phys is window pixels per visible unit. For example, a 1920×1080 window over a 960×540
        // visible rect gives phys = 2 and target = 4.
        float phys = Math.Min((float)winSize.X / vis.X, (float)winSize.Y / vis.Y);
        float target = Math.Max(1f, MathF.Round(2f * phys));
        float gameW = vis.X - LeftW - RightW;   // zoom wg głównego panelu
        float fieldW = vis.X - FieldL - FieldR;  // pole gry po włączeniu pasków 2
        // When the field is narrower than vis.X − 412, target shrinks in proportion. Example:
        // gameW = 548 and fieldW = 360 give target ≈ 2.63 and zoom ≈ 1.31.
        if (fieldW < gameW && gameW > 0)
            target *= fieldW / gameW;
        float zoom = target / phys;
        Entity.PixelSnap = target;

        // Niecałkowity zoom: shader wygładzający i filtrowanie liniowe.
        bool aa = Math.Abs(target - MathF.Round(target)) > 0.01f;
        // The material and filter change only when the integer/non-integer state flips, and the
        // ShaderMaterial is created once and reused.
        if (aa != (_renderer.Material != null))
        {
            _renderer.Material = aa ? (_pixelAaMat ??= new ShaderMaterial { Shader = new Shader { Code = PixelAaShader } }) : null;
            _renderer.TextureFilter = aa ? CanvasItem.TextureFilterEnum.Linear : CanvasItem.TextureFilterEnum.ParentNode;
        }

        // Zoom changes smaller than 0.0001 are ignored. Entity.PixelSnap and the material are
        // still updated above.
        if (Math.Abs(zoom - Zoom) < 0.0001f) return;
        Zoom = zoom;
        _camera.Zoom = new Vector2(zoom, zoom);
        _renderer.Zoom = zoom;
    }
}
