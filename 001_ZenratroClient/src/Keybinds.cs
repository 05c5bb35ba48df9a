/*
 * Keeps a static table of key codes per action, seeded from the fixed catalogue's defaults,
 * changed through Set, queried from key events and held-key polling, and stored in a config file.
 * Load should run first: it resets to defaults and then lays saved codes over them. Each Set
 * writes the whole table back to the file.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using K = Godot.Key;

namespace Zenratro.Client;

/// <summary>
/// Skróty klawiszowe akcji. Zmiany trzymamy w <c>user://sterowanie.cfg</c> (sekcje <c>klawisze</c>
/// per akcja CSV kodów z maską modyfikatorów + <c>opcje</c>).
/// </summary>
public static class Keybinds
{
	/// <summary>Maska Ctrl w kodach.</summary>
	const Key C = (Key)KeyModifierMask.MaskCtrl;
	/// <summary>Akcje — stały katalog z domyślnymi skrótami.</summary>
	public static readonly Def[] All =
	[
		// RUCH (the actions Main asks for come first: ActionFor gives the first action bound to a key)
		new("move_n", "Idź na północ",   "Ruch", [K.W, K.Up]),
		new("move_e", "Idź na wschód",   "Ruch", [K.D, K.Right]),
		new("move_s", "Idź na południe", "Ruch", [K.S, K.Down]),
		new("move_w", "Idź na zachód",   "Ruch", [K.A, K.Left]),
		new("move_nw", "Idź na północny zachód", "Ruch", [K.Kp7]),
		new("move_ne", "Idź na północny wschód", "Ruch", [K.Kp9]),
		new("move_sw", "Idź na południowy zachód", "Ruch", [K.Kp1]),
		new("move_se", "Idź na południowy wschód", "Ruch", [K.Kp3]),

		// GRA
		new("chat", "Mów (czat)", "Gra",
			[K.Enter]),
		new("target", "Zmiana celu", "Gra", [K.Tab]),
		new("loot", "Zabierz łup", "Gra", [K.E]),

		// OKNA
		new("settings", "Ustawienia", "Okna", [C | K.K]),
		new("logout", "Wyloguj", "Okna", [C | K.Q, C | K.L]),
		new("vip", "Lista VIP", "Okna", []),
		new("hunt", "Analizator polowania", "Okna", []),
		new("track", "Śledzone stworzenia", "Okna", []),
		new("battle", "Walka", "Okna", []),
		new("quests", "Zadania", "Okna", []),
		new("bestiary", "Bestiariusz", "Okna", []),
		new("achievements", "Osiągnięcia", "Okna", []),
		new("outfit", "Wygląd", "Okna", []),
		new("recipes", "Receptury", "Okna", []),
		new("reputation", "Reputacja", "Okna", []),
		new("talents", "Talenty", "Okna", []),
		new("weekly", "Wyzwania", "Okna", []),
		new("news", "Co nowego", "Okna", []),

		// PANEL
		new("next_field", "Kolejne pole",   "Panel", [K.Tab]),
		new("prev_field", "Poprzednie pole", "Panel", [(Key)KeyModifierMask.MaskShift | K.Tab, K.F5]),
		new("potwierdz", "Potwierdź",     "Panel", [K.S, K.Kp8, K.Kp2]),
		new("powrot", "Powrót",         "Panel", [K.Space, K.Backspace]),
		new("bacz", "Baczność",         "Panel", [K.Q, K.Delete]),
		new("uciekaj", "Codo przodu (ucieczka)", "Panel", [K.Tab, K.F5]),
		new("duzy", "Duży krok",        "Panel", [K.X, K.Kp4, (Key)KeyModifierMask.MaskShift | K.R, K.Delete]),
		new("zastoj", "Zastój",         "Panel", [K.Key2, K.Down]),
		new("bron", "Główna broda",    "Panel", [K.F3]),

		// WALKA
		new("walka_glowna", "Uderzenie", "Walka", [K.Space, K.Enter]),

		// STRUNY
		new("strun_1", "Filar numer raz", "Struny", [K.F1]),
		new("strun_2", "Filar numer dwa", "Struny", [K.F2]),
		new("strun_3", "Filar numer trzy", "Struny", [K.F3]),
		new("strun_4", "Filar numer cztery", "Struny", [K.F4]),

		// OKO
		new("oko_menu", "Maly guziczek",  "Oko", [K.F]),
		new("weryfikuj", "Zdejmij arkusze", "Oko", [K.C, C | K.A, C | K.S, C | K.I]),
		new("nasluch", "Skrajac podsłuch", "Oko", [K.G, C | K.E]),
		new("zwiadowac", "Zwiadowac",      "Oko", [K.V])
	];

	/// <summary>
	/// ResetDefaults keeps only the first Slots entries of Defaults, so the fourth default of
	/// "duzy" and of "weryfikuj" is never bound.
	/// </summary>
	public sealed record Def(string Id, string Name, string Group, Key[] Defaults);

	/// <summary>Do ilu skrótów na akcję.</summary>
	public const int Slots = 3;

	const string Path = "user://sterowanie.cfg";
	/// <summary>
	/// Maps an action Id to an array of Slots codes, where 0 marks an empty slot. A code is a Key
	/// value, possibly ORed with modifier mask bits.
	/// </summary>
	static readonly Dictionary<string, long[]> _binds = [];

	/// <summary>Opcja autoloot — domyślnie wyłączona.</summary>
	public static bool AutoLoot { get; set; }
	/// <summary>
	/// For a stored id this returns the table's own array, so writing to it changes the binding. An
	/// unknown id gets a fresh zeroed array that is not stored.
	/// </summary>
	public static long[] Get(string id) => _binds.TryGetValue(id, out var c) ? c : new long[Slots];

	/// <summary>Przypisz kod do slotu akcji; ten sam kod znika z pozostałych slotów.</summary>
	public static void Set(string id, int slot, long code) {
		// Any slot in any action holding the same code is cleared, so a code ends up in at most
		// one slot. Zero is skipped so that clearing a slot leaves other empty slots alone.
		if (code != 0) foreach (var (act, cs) in _binds) for (int q = 0; q < cs.Length; q++)
		{
			if (cs[q] != code) continue;
			if (act != id || q != slot) cs[q] = 0;
		}
		// Saving on every call keeps the file in step with the table.
		Get(id)[slot] = code; _binds[id] = Get(id); Save();
	}

	/// <summary>Która akcja jest przypisana danemu klawiszowi (null gdy żadna).</summary>
	public static string? ActionFor(InputEventKey k) {
		// A code bound with Shift (Shift+Tab) matches first; otherwise Shift is masked out, so
		// Shift+X gives the same code as X. Ctrl and Alt bits stay.
		long full = (long)k.GetKeycodeWithModifiers(), code = full & ~(long)KeyModifierMask.MaskShift;
		// When several actions share a code, whichever one the dictionary yields first is
		// returned.
		foreach (var (act, cs) in _binds) if (cs.Contains(full)) return act;
		foreach (var (act, cs) in _binds) if (cs.Contains(code)) return act;
		return null;
	}

	/// <summary>Czy którykolwiek skrót przypisany do akcji jest fizycznie trzymany.</summary>
	public static bool Held(string id, System.Func<Key, bool>? skip = null) {
		foreach (long c in Get(id)) {
			if (c == 0) continue;
			// CodeMask strips the modifier bits: for C | K.A, need is A and ctrl is true.
			Key need = (Key)(c & (long)KeyModifierMask.CodeMask);
			bool ctrl = (c & (long)KeyModifierMask.MaskCtrl) != 0, alt = (c & (long)KeyModifierMask.MaskAlt) != 0;
			// Only the required modifiers are checked. Extra held modifiers, and the Shift bit, do
			// not block a match.
			if (ctrl && !Input.IsKeyPressed(Key.Ctrl)) continue;
			if (alt && !Input.IsKeyPressed(Key.Alt)) continue;
			// The caller's skip predicate can exclude a base key even when it is pressed.
			if (Input.IsKeyPressed(need) && (skip == null || !skip(need))) return true;
		}
		return false;
	}

	/// <summary>Krótka etykieta skrótu — „—” dla 0.</summary>
	public static string Label(long code) {
		if (code == 0) return "—";
		string s = OS.GetKeycodeString((Key)code);
		// Shortens the engine's key name, for example a keypad name beginning "Kp " becomes "Num
		// ".
		return s.Replace("Ctrl", "CTRL").Replace("Kp ", "Num ").Replace("Up", "↑").Replace("Down", "↓").Replace("Left", "←").Replace("Right", "→");
	}

	public static void ResetDefaults()
	{
		_binds.Clear();
		foreach (var d in All)
		{
			long[] cs = new long[Slots];
			// Action defaults with fewer than Slots keys leave the remaining slots at 0.
			for (int i = 0; i < System.Math.Min(Slots, d.Defaults.Length); i++) cs[i] = (long)d.Defaults[i];
			_binds[d.Id] = cs;
		}
	}

	public static void Load()
	{
		// Defaults come first, so actions missing from the file keep them. If loading fails,
		// AutoLoot is left unchanged.
		ResetDefaults();
		var f = new ConfigFile(); if (f.Load(Path) != Error.Ok) return;
		AutoLoot = (bool)f.GetValue("opcje", "autoloot", false);
		// Only catalogue ids are read, so other keys in the file are ignored.
		foreach (var d in All) if (f.HasSectionKey("klawisze", d.Id))
		{
			var parts = ((string)f.GetValue("klawisze", d.Id, "")).Split(',');
			long[] cs = new long[Slots];
			// An unparsable part leaves 0: "65,,x" gives 65, 0, 0.
			for (int i = 0; i < Slots && i < parts.Length; i++) long.TryParse(parts[i], out cs[i]);
			_binds[d.Id] = cs;
		}
	}

	public static void Save()
	{
		var f = new ConfigFile(); f.SetValue("opcje", "autoloot", AutoLoot);
		// Writes all Slots codes, zeros included, as comma-separated text.
		foreach (var (id, cs) in _binds) f.SetValue("klawisze", id, string.Join(',', cs));
		f.Save(Path);
	}
}
