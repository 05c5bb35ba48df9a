/*
 * Drives the chat box, hotkeys, aiming and the battle list for the Main node. Chat text is escaped
 * and coloured into either the main log or a per-partner private log. Tab index 0 is always the
 * main log, and tab i+1 is always _pmTabs[i]. Hotkeys either send text, spells or backpack items
 * at once or enter an aiming state held in _aimWords/_aimSlot. Later map or battle-list clicks
 * build Cast or Chat packets from that state and then call EndAim to clear it.
 */
using System;
using System.Linq;
using Godot;
using Zenratro.Client.Audio;
using Zenratro.Client.Net;
using Zenratro.Client.UI;
using Zenratro.Client.World;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;

namespace Zenratro.Client;

public partial class Main : Node2D
{
	/// <summary>
	/// Event lines also go to the notice stack and audio, then get a coloured line below. A Private
	/// line arriving here becomes a warning notice plus a red line in the main log, and the method
	/// returns early.
	/// </summary>
	private void AddChatLine(ChatChannel channel, string name, string text)
	{
		string time = DateTime.Now.ToString("HH:mm");
		// Replacing "[" with "[lb]" makes the BBCode label print a literal bracket, so chat text
		// cannot add tags. Notices and audio still get the raw text.
		string body = text.Replace("[", "[lb]"); // w czacie nie ma tagów formatowania
		if (channel == ChatChannel.Event)
		{
			_notices?.Push(text);
			_audio?.OnSystemText(text); // rozpoznane wydarzenia i dźwięk
		}
		if (channel == ChatChannel.Private)
		{
			_pmNotices?.Push("⚠ " + text, new Color("ff7a66")); // "nie ma gracza o tym nicku" itp.
			_chatLog!.AppendText($"[color=#8a8f98]{time}[/color] [color=#ff5a4a]{body}[/color]\n");
			return;
		}
		if (channel == ChatChannel.Event)
			_chatLog!.AppendText($"[color=#8a8f98]{time}[/color] [color=#7fc8ff]{body}[/color]\n");
		else if (channel == ChatChannel.Guild)
			_chatLog!.AppendText($"[color=#8a8f98]{time}[/color] [color=#e0a8ff][Gildia] {name.Replace("[", "[lb]")}:[/color] [color=#f0dcff]{body}[/color]\n");
		else if (channel == ChatChannel.Party)
			_chatLog!.AppendText($"[color=#8a8f98]{time}[/color] [color=#7ee08a][Drużyna] {name.Replace("[", "[lb]")}:[/color] [color=#c8f5cc]{body}[/color]\n");
		else
			_chatLog!.AppendText($"[color=#8a8f98]{time}[/color] [color=#f5e663]{name.Replace("[", "[lb]")}:[/color] {body}\n");
	}

	/// <summary>Log jak główny: zaznaczanie, kopiowanie po puszczeniu myszy, menu pod prawym przyciskiem.</summary>
	private RichTextLabel NewChatLog()
	{
		// FocusMode None keeps keyboard focus in the chat input. With deselect-on-focus-loss off,
		// a selection survives while the popup menu is open.
		var log = new RichTextLabel
		{
			BbcodeEnabled = true, ScrollFollowing = true, FocusMode = Control.FocusModeEnum.None,
			SelectionEnabled = true, DeselectOnFocusLossEnabled = false,
		};
		// Releasing the left button copies any non-empty selection. Pressing the right button
		// opens the copy menu at the cursor.
		log.GuiInput += e =>
		{
			// Zaznaczenie kopiuje się po puszczeniu lewego przycisku, jak w przeglądarce.
			if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } up
					&& log.GetSelectedText() is { Length: > 0 } sel)
				CopyChat(sel);
			if (e is InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true } rb)
				ShowChatMenu(log, rb.GlobalPosition);
		};
		log.AddThemeFontSizeOverride("normal_font_size", 13);
		log.AddThemeFontSizeOverride("bold_font_size", 13);
		log.AddThemeConstantOverride("line_separation", -1);
		// Pełna wysokość strefy czatu.
		log.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		return log;
	}

	private void CopyChat(string text)
	{
		// Every appended line ends in "\n", so the trailing newline is cut before copying.
		DisplayServer.ClipboardSet(text.TrimEnd('\n'));
		_notices?.Push("Skopiowano do schowka.");
	}

	/// <summary>Kopiuj zaznaczone/cały czat, odznacz.</summary>
	private void ShowChatMenu(RichTextLabel log, Vector2 at)
	{
		var menu = new PopupMenu();
		// The selection is read once, when the menu opens. Item 0 copies that captured text even
		// if the selection changes later.
		string sel = log.GetSelectedText();
		menu.AddItem("Kopiuj zaznaczone", 0);
		menu.SetItemDisabled(0, sel.Length == 0);
		menu.AddItem("Kopiuj cały czat", 1);
		menu.AddItem("Odznacz", 2);
		menu.IdPressed += id =>
		{
			if (id == 0 && sel.Length > 0) CopyChat(sel);
			else if (id == 1) CopyChat(log.GetParsedText());
			else if (id == 2) log.Deselect();
		};
		// Each right-click builds a new menu, which frees itself once hidden.
		menu.PopupHide += menu.QueueFree;
		AddChild(menu);
		menu.Popup(new Rect2I((Vector2I)at, Vector2I.Zero));
	}

	// Czaty jako zakładki u góry dymka: Główny, prywatne.
	// Samodzielnie rysowany X, jasny, żeby był widoczny na brązowym tle.
	private Texture2D TabCloseIcon()
	{
		// The icon is built only on the first call and cached in _tabCloseIcon.
		if (_tabCloseIcon != null) return _tabCloseIcon;
		var img = Image.CreateEmpty(10, 10, false, Godot.Image.Format.Rgba8);
		// Two diagonals are drawn for i = 1..8 at (i,i) and (9-i,i). For example, i=1 sets (1,1)
		// and (8,1). A half-transparent pixel to the right of each one thickens the stroke.
		for (int i = 1; i < 9; i++)
			foreach (var (x, y) in new[] { (i, i), (9 - i, i) })
			{
				img.SetPixel(x, y, new Color(.9f, .85f, .8f));
				if (x + 1 < 10) img.SetPixel(x + 1, y, new Color(.9f, .85f, .8f, .55f)); // grubsze kreski
			}
		return _tabCloseIcon = ImageTexture.CreateFromImage(img);
	}
	/// <summary>
	/// The name match ignores case. A result of -1 means the tab is not open; otherwise the tab-bar
	/// index is this value + 1.
	/// </summary>
	private int PrivateTabIndex(string name) => _pmTabs.FindIndex(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
	/// <summary>Zwraca panel karty i zostawia go otwarty; focus decyduje, czy skacze na wierzch (potwierdzenia nie).</summary>
	private RichTextLabel OpenPrivateTab(string name, bool focus)
	{
		// The trimmed, PlainName-normalised name is what gets stored, and later Private packets
		// are addressed to it.
		name = PlainName(name.Trim());
		int i = PrivateTabIndex(name);
		if (i < 0)
		{
		    // The list entry and the tab header are appended together, which keeps _pmTabs[i]
		    // aligned with tab i+1. The close icon therefore goes on i+1, and the main tab never
		    // gets one.
		    var log = NewChatLog();
			log.Visible = false;
			_chatLogs!.AddChild(log);
			_pmTabs.Add((name, log));
			_chatTabs!.AddTab(name);
			i = _pmTabs.Count - 1;
			_chatTabs.SetTabButtonIcon(i + 1, TabCloseIcon());
			log.AppendText("[color=#8a8f98]Rozmowa prywatna z: " + name.Replace("[", "[lb]") + ". Tylko wy to widzicie.[/color]\n");
		}
		if (focus)
		{
			// SelectChatTab is called explicitly so that log visibility and the input placeholder
			// follow the new current tab.
			_chatTabs!.CurrentTab = i + 1;
			SelectChatTab(i + 1);
			_hud!.Visible = true;
			_chatInput!.GrabFocus();
		}
		return _pmTabs[i].Log;
	}
	private void SelectChatTab(int tab)
	{
		// Exactly one log is visible: the main log for tab 0, otherwise the matching private log.
		_chatLog!.Visible = tab == 0;
		for (int i = 0; i < _pmTabs.Count; i++)
			_pmTabs[i].Log.Visible = i + 1 == tab;
		if (tab > 0)
		{
			// Resetting the title removes the "● " unread marker added by AddPrivateLine.
			_chatTabs!.SetTabTitle(tab, _pmTabs[tab - 1].Name); // bez kropki z nagłówka
			_chatInput!.PlaceholderText = "Prywatnie do: " + _pmTabs[tab - 1].Name;
		}
		else _chatInput!.PlaceholderText = "Enter – napisz wiadomość";
	}
	private void ClosePrivateTab(int tab)
	{
		// Tab 0 (main) and out-of-range indices are ignored, so the main log can never be closed.
		if (tab <= 0 || tab > _pmTabs.Count) return;
		_pmTabs[tab - 1].Log.QueueFree();
		// The list and the tab bar are both shortened, which keeps the one-off index mapping
		// intact.
		_pmTabs.RemoveAt(tab - 1);
		_chatTabs!.RemoveTab(tab);
		// CurrentTab is clamped to TabCount-1 so the selection never points past the last tab.
		_chatTabs.CurrentTab = Math.Min(_chatTabs.CurrentTab, _chatTabs.TabCount - 1);
		SelectChatTab(_chatTabs.CurrentTab);
	}
	/// <summary>Wiadomość do jej karty; w tym samym oknie, jak na zakładce Główny.</summary>
	private void AddPrivateLine(string partner, string from, string text)
	{
	    var log = OpenPrivateTab(partner, false); // nie rujnuje rozpisanej wiadomości
		string time = DateTime.Now.ToString("HH:mm"), body = text.Replace("[", "[lb]");
		// An empty sender marks a system line, shown grey in that conversation.
		if (from.Length == 0)
		{
			log.AppendText($"[color=#8a8f98]{time} {body}[/color]\n");
			return;
		}
		// Unlike the tab lookup, this name comparison is case-sensitive.
		bool mine = _world.Me is { } me && PlainName(me.Name) == from;
		log.AppendText($"[color=#8a8f98]{time}[/color] [color={(mine ? "#9fd3ff" : "#ff9fd8")}]{from.Replace("[", "[lb]")}:[/color] {body}\n");
		if (!mine)
		{
			// OpenPrivateTab above guarantees the tab exists under the trimmed plain name, so ti is
			// at least 1. The unread dot is added only when that tab is not the one shown.
			int ti = PrivateTabIndex(PlainName(partner.Trim())) + 1;
			if (_chatTabs!.CurrentTab != ti) _chatTabs.SetTabTitle(ti, "● " + _pmTabs[ti - 1].Name);
			// Long previews are cut. A 200-character message shows its first 117 characters plus
			// "…".
			string shown = text.Length > 120 ? text[..117] + "…" : text;
			_pmNotices?.Push("✉ " + from + ": " + shown);
			_audio?.OnPrivateMessage();
		}
	}
	private void OnChatSubmitted(string text)
	{
		int tab = _chatTabs!.CurrentTab;
		// On a private tab, any non-blank text goes out as a Private packet to that partner, and
		// slash commands are not interpreted. On the main tab, "/fps" and "/lag" toggle the
		// readout locally and are never sent.
		if (!string.IsNullOrWhiteSpace(text) && tab > 0 && tab <= _pmTabs.Count)
			_net?.Send(new PacketWriter(ClientOp.PrivateMessage).Str(_pmTabs[tab - 1].Name).Str(text));
		else
		{
			string trimmed = text.Trim();
			if (trimmed == "/fps" || trimmed == "/lag")
				ToggleFps();
			else if (!string.IsNullOrWhiteSpace(text))
				_net?.Send(new PacketWriter(ClientOp.Say).Str(text));
		}
		// The input is cleared and unfocused after every submit, including a blank one.
		_chatInput!.Clear();
		_chatInput!.ReleaseFocus();
	}

	private void ToggleFps()
	{
		// A second call frees the label, which also stops UpdateFps from doing work.
		if (_fpsLabel is not null)
		{
			_fpsLabel.QueueFree();
			_fpsLabel = null;
			return;
		}
	    _fpsLabel = new Label { Position = new Vector2(FieldL + 8f, 8f), MouseFilter = Control.MouseFilterEnum.Ignore };
		_fpsLabel.AddThemeFontSizeOverride("font_size", 13);
		_fpsLabel.AddThemeColorOverride("font_outline_color", Colors.Black);
		_fpsLabel.AddThemeConstantOverride("outline_size", 4);
		_hud!.AddChild(_fpsLabel);
	}

	private void UpdateFps(double delta)
	{
		if (_fpsLabel is null) return;
		// The GC pause total is cumulative. Its difference from the previous frame's value is the
		// pause time spent during this frame.
		double gc = GC.GetTotalPauseDuration().TotalMilliseconds;
		double gcNow = gc - _gcPauseLast;
		_gcPauseLast = gc;
		// The worst frame in the current window is remembered together with the GC pause from that
		// same frame.
		if (delta * 1000 > _fpsWorst) { _fpsWorst = delta * 1000;  _gcWorst = gcNow; }
		double now = Time.GetTicksMsec();
		// Every 2000 ms the window's worst values are published and reset. For example, a 150 ms
		// frame stays shown for about two seconds and tints the label, since it exceeds 100 ms.
		if (now >= _fpsResetAt) { _fpsWorstShown = _fpsWorst;  _gcWorstShown = _gcWorst;  _fpsWorst = 0;  _gcWorst = 0;  _fpsResetAt = now + 2000; }
		var me = _world.Me;
		_fpsLabel.Position = new Vector2(FieldL + 8f, 8f);
		_fpsLabel.Text = $"FPS {Engine.GetFramesPerSecond():0}  ·  najdłuższa klatka {_fpsWorstShown:0} ms"
			+ (_gcWorstShown >= 1 ? $" (GC {_gcWorstShown:0} ms)" : "") + (me is null ? "" : $"  ·  pozycja {me.X}, {me.Y}");
		_fpsLabel.Modulate = _fpsWorstShown > 100 ? new Color(1f, .5f, .4f) : Colors.White;
	}

	// Skrót: tekst do czatu, czar albo przedmiot z plecaka; aim – przez celownik.
	private void RunHotkey(string action, bool aim)
	{
		_spellSentAt = Entity.Now;   // a rejection line within 1.5 s cancels the cooldown bar
		// The prefixes are five or six characters long, and each slice drops exactly its prefix.
		if (action.StartsWith("text:"))
		{
			string text = action[5..];
			// Typed text can be spell words, so it gets the same cooldown check.
			if (SpellTired(text)) return;
			_net?.Send(new PacketWriter(ClientOp.Say).Str(text));
		}
		else if (action.StartsWith("spell:"))
		{
			if (SpellTired(action[6..])) return;
			if (aim) StartAim(action[6..], -1);
			else _net?.Send(new PacketWriter(ClientOp.Say).Str(action[6..]));
		}
		else if (action.StartsWith("item:"))
		{
			if (GameData.Default.ItemsByKey.GetValueOrDefault(action[5..]) is not { } def)
				return;
			// The first backpack slot holding this item id with a non-zero count is used.
			int slot = Array.FindIndex(_world.Backpack, s => s.Id == def.Id && s.Count > 0);
			if (slot < 0)
			{
				AddChatLine(ChatChannel.Event, "", "Nie masz w plecaku: " + def.Name + ".");
				return;
			}
			// All runes share the single cooldown key RuneKey.
			if (def.Rune != null && SpellTired(RuneKey))
				return;
			// Only runes and potions enter aiming. Other items are used at once even when aim is
			// requested.
			if (aim && (def.Rune != null || IsPotion(def)))
				StartAim(null, slot);
			else
			{
				_audio!.OnUseItem(def);
				_net?.Send(new PacketWriter(ClientOp.Inventory).U8(1).U16((ushort)slot));
			}
		}
	}

	/// <summary>
	/// Aiming holds while either field is set. EndAim resets both, plus the cursor and the area
	/// overlay.
	/// </summary>
	private bool Aiming => _aimWords != null || _aimSlot >= 0;

	private void StartAim(string? words, int slot)
	{
		_aimWords = words;
		_aimSlot = slot;
		Input.SetDefaultCursorShape(Input.CursorShape.Cross);
		// The prompt names the spell, or the item in the slot, and falls back to "runa".
		string name = words != null
			? GameData.Default.Spells.GetValueOrDefault(words)?.Name ?? words
			: slot >= 0 && slot < _world.Backpack.Length ? GameData.Default.Item(_world.Backpack[slot].Id)?.Name ?? "runa" : "runa";
		bool potion = words == null && slot >= 0 && slot < _world.Backpack.Length
			&& GameData.Default.Item(_world.Backpack[slot].Id) is { } pd && IsPotion(pd);
		AddChatLine(ChatChannel.Event, "", potion ? name + ": kliknij swoją postać albo innego gracza (prawy przycisk albo Esc – anuluj)."
			: name + ": wskaż cel na mapie (prawy przycisk albo Esc – anuluj).");
	}

	/// <summary>Mikstura: od razu leczy zdrowie albo manę.</summary>
	private static bool IsPotion(ItemDef d) => d.InstantHp > 0 || d.InstantMana > 0;

	/// <summary>Celownik trzyma miksturę z plecaka.</summary>
	private bool PotionAim => _aimSlot >= 0 && _aimSlot < _world.Backpack.Length
		&& GameData.Default.Item(_world.Backpack[_aimSlot].Id) is { } d && IsPotion(d);

	private void EndAim()
	{
		_aimWords = null;
		_aimSlot = -1;
		_overlay!.AimArea = null;
		Input.SetDefaultCursorShape(Input.CursorShape.Arrow);
	}

	/// <summary>Cel: pole klikniętej postaci albo potwora, inaczej płytka pod kursorem.</summary>
	private (int X, int Y) AimTile(Vector2 mouse)
	{
		// A player or monster under the cursor takes priority over the bare tile.
		var pl = _renderer!.EntityAt(mouse);
		return pl?.Kind is EntityKind.Player or EntityKind.Monster
			? (pl.X, pl.Y) : _renderer.TileAt(mouse);
	}

	/// <summary>Pole czaru obszarowego na czerwono; inne crosshairy: punkt celu.</summary>
	private (int X, int Y)[] AimTiles()
	{
		var spell = _aimWords != null ? GameData.Default.Spells.GetValueOrDefault(_aimWords)
			: _aimSlot >= 0 && _aimSlot < _world.Backpack.Length
				? GameData.Default.Item(_world.Backpack[_aimSlot].Id)?.Rune is { } r ? GameData.Default.Spells.GetValueOrDefault(r) : null
				: null;
		// Area spells return their offset pattern. Everything else, including unknown spells,
		// marks only the single centre tile (0,0).
		return spell?.Shape == "area" ? spell.AreaOffsets() : new[] { (0, 0) };
	}

	private void AimClick(Vector2 mouse)
	{
		_spellSentAt = Entity.Now;
		var (x, y) = AimTile(mouse);
		var w = new PacketWriter(ClientOp.CastAt);
		// Heal aim is checked first. Only a clicked player is passed on; anything else passes
		// null, which casts on oneself.
		if (IsHealAim())
		{
			var pl = _renderer!.EntityAt(mouse);
			HealAimAt(pl?.Kind == EntityKind.Player ? pl : null);
			return;
		}
		if (PotionAim)
		{
			// bez postaci pod kursorem: gracz stojący na klikniętej płytce
			var target = _renderer!.EntityAt(mouse) is { Kind: EntityKind.Player } p ? p : null;
			if (target is null)
			{
				var (mx, my) = _renderer.TileAt(mouse);
				target = _world.Entities.Values.FirstOrDefault(e => e.Kind == EntityKind.Player && e.X == mx && e.Y == my && _world.OnMyFloor(e));
			}
			if (target is null) { AddChatLine(ChatChannel.Event, "", "Kliknij postać: swoją albo innego gracza."); return; }
			// The CastAt packet is byte 1 followed by the slot and the target coordinates. Byte 0
			// would instead be followed by spell words.
			_net?.Send(w.U8(1).U16((ushort)_aimSlot).U16((ushort)target.X).U16((ushort)target.Y));
			if (GameData.Default.Item(_world.Backpack[_aimSlot].Id) is { } d) _audio!.OnUseItem(d);
			EndAim();
			return;
		}
		if (_aimWords != null) _net?.Send(w.U8(0).Str(_aimWords).U16((ushort)x).U16((ushort)y));
		else _net?.Send(w.U8(1).U16((ushort)_aimSlot).U16((ushort)x).U16((ushort)y));
		EndAim();
	}

	/// <summary>Celownik czaru leczącego, który można rzucić na innego gracza.</summary>
	private bool IsHealAim() => _aimWords != null
		&& GameData.Default.Spells.GetValueOrDefault(_aimWords) is { } s
		&& (s.Shape == "ally" || (s.Shape == "self" && s.Heal && Rules.HealsOthers(_world.Stats.Vocation)));

	/// <summary>Leczenie z celownika: słowa czaru z nickiem celu.</summary>
	private void HealAimAt(Entity? pl)
	{
		if (_aimWords == null) return;
		// The target's name is appended only when the target is another player. A null target or
		// oneself sends the bare words.
		string words = pl != null && pl.Id != _world.MyId ? _aimWords + " " + PlainName(pl.Name) : _aimWords;
		_net?.Send(new PacketWriter(ClientOp.Say).Str(words));
		EndAim();
	}

	/// <summary>Czar jeszcze się odnawia: komunikat zamiast wysyłki; serwer i tak pilnuje.</summary>
	private bool SpellTired(string text)
	{
		// The lookup tries an exact match first, then any spell whose words start the text
		// followed by a space. For example, text "ab cd" matches spell words "ab", and "ab"
		// becomes the cooldown key.
		string words = text.Trim().ToLowerInvariant();
		var spell = GameData.Default.Spells.GetValueOrDefault(words)
			?? GameData.Default.Spells.Values.FirstOrDefault(s => words.StartsWith(s.Words + " "));
		string key = words == RuneKey ? RuneKey : spell?.Words ?? words;
		// A SpellLeft value of zero or less means the spell is ready, so nothing is blocked.
		if (_world.SpellLeft(key) <= 0) return false;
		_notices?.Push("Jesteś zmęczony, musisz odpocząć.");
		return true;
	}

	private void Attack(int id) => _net?.Send(new PacketWriter(ClientOp.Attack).I32(id));

	/// <summary>Dekoracyjne stworzenia nie biorą udziału w walce.</summary>
	private static bool IsDecor(Entity e) => e.Kind == EntityKind.Monster
		&& GameData.Default.Monster(e.Look) is { } m && m.Decor;

	private void RefreshBattle()
	{
		// With no own player or a hidden HUD, the list is emptied.
		if (_world.Me is not { } me || !_hud!.Visible)
		{
			_battle!.SetEntities([], 0, 0);
			return;
		}
		// Zasięg jak widoczna część mapy (rozmiar okna).
		float sqm = Entity.TileSize * Zoom;
		// These are half-extents in tiles of the visible field. For example, a 1024-pixel-wide
		// field at Zoom 1 gives 1024/32/2 = 16 tiles either side.
		int hx = (int)Math.Ceiling((_hud.Size.X - FieldL - FieldR) / sqm / 2);
		int hy = (int)Math.Ceiling((_hud.Size.Y - BottomH) / sqm / 2);
		var list = _world.Entities.Values
			.Where(e => e.Id != _world.MyId && e.Kind is EntityKind.Player or EntityKind.Monster
				&& !IsDecor(e) && _world.OnMyFloor(e)
				&& Math.Abs(e.X - me.X) <= hx && Math.Abs(e.Y - me.Y) <= hy)
			.OrderBy(e => Math.Max(Math.Abs(e.X - me.X), Math.Abs(e.Y - me.Y)))
			.ThenBy(e => e.Id)
			.ToList();
		_battle!.SetEntities(list, _world.TargetId, _followPlayerId);
	}

	private void BattleClick(Entity e)
	{
		// Potwór: czar z celownika albo atak.
		if (e.Kind == EntityKind.Monster)
		{
			// A non-heal aim fires at the clicked monster's tile. Otherwise the click starts an
			// attack.
			if (Aiming && !IsHealAim())
			{
				var wc = new PacketWriter(ClientOp.CastAt);
				if (_aimWords != null) _net?.Send(wc.U8(0).Str(_aimWords).U16((ushort)e.X).U16((ushort)e.Y));
				else _net?.Send(wc.U8(1).U16((ushort)_aimSlot).U16((ushort)e.X).U16((ushort)e.Y));
				EndAim();
				return;
			}
			Attack(e.Id);
			return;
		}
		// For players, a heal aim takes precedence over a potion aim. With neither active, only a
		// hint is shown.
		if (IsHealAim()) { HealAimAt(e); return; }
		if (PotionAim)
		{
			_net?.Send(new PacketWriter(ClientOp.CastAt).U8(1).U16((ushort)_aimSlot).U16((ushort)e.X).U16((ushort)e.Y));
			EndAim();
			return;
		}
		AddChatLine(ChatChannel.Event, "", PlainName(e.Name) + ": by go uleczyć, użyj czaru leczącego z krzyżykiem i kliknij go tutaj albo na mapie.");
	}

	/// <summary>Prawy klik: potwór – atak, gracz – menu gracza.</summary>
	private void BattleRightClick(Entity e)
	{
		if (e.Kind == EntityKind.Monster)
		{
			Attack(e.Id);
			return;
		}
		_playerMenuName = PlainName(e.Name);
		_playerMenuId = e.Id;
		_playerMenu!.Title = _playerMenuName;
		// The player menu pops up at the current mouse position, remembering the clicked player's
		// name and id.
		_playerMenu.Position = (Vector2I)GetViewport().GetMousePosition();
		_playerMenu.Popup();
	}

	private void TargetNext()
	{
		if (_world.Me is not { } me) return;
		// Candidates are monsters within 8 tiles (Chebyshev) on the player's floor, nearest first
		// by Manhattan distance, then by id.
		var mobs = _world.Entities.Values
			.Where(e => e.Kind == EntityKind.Monster && !IsDecor(e) && _world.OnMyFloor(e)
				&& Math.Max(Math.Abs(e.X - me.X), Math.Abs(e.Y - me.Y)) <= 8)
			.OrderBy(e => Math.Abs(e.X - me.X) + Math.Abs(e.Y - me.Y))
			.ThenBy(e => e.Id)
			.ToList();
		if (mobs.Count == 0) return;
		// When the current target is not in the list, idx is -1 and (−1+1) % n selects the nearest
		// monster. From the last monster it wraps back to the first.
		int idx = mobs.FindIndex(e => e.Id == _world.TargetId);
		Attack(mobs[(idx + 1) % mobs.Count].Id);
	}
}
