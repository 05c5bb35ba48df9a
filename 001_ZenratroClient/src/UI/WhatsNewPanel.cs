/*
 * Builds a scrollable modal once in _Ready, then Show refills its list with one card per entry and
 * makes the panel visible. Show must run after _Ready, since it uses the header and list created
 * there. The OK button and the Escape or Enter keys only hide the panel, and the cards stay until
 * the next Show replaces them.
 */
using System.Collections.Generic;
using Godot;

namespace Zenratro.Client.UI;

/// <summary>Cienki modal "Co nowego" (i reużyta historia aktualizacji).</summary>
public partial class WhatsNewPanel : PanelContainer
{
	/// <summary>
	/// Id 0, the default, drops the number from the date line.
	/// </summary>
	public sealed record Entry(string Date, string Title, List<string> Items, int Id = 0);

	private static readonly Color Gold = new("f2d16b");
	private static readonly Color Dim = new(1, 1, 1, 0.55f);

	private Label _header;
	private VBoxContainer _list;

	public override void _Ready()
	{
		AddThemeStyleboxOverride("panel", Ui.PanelStyle(0.98f));
		var root = new VBoxContainer();
		root.AddThemeConstantOverride("separation", 10);
		AddChild(root);

		_header = Ui.Label("✨ Co nowego", 20, Gold);
		_header.HorizontalAlignment = HorizontalAlignment.Center;
		root.AddChild(_header);

		root.AddChild(new HSeparator());

		var scroll = new ScrollContainer
		{
			SizeFlagsVertical = SizeFlags.ExpandFill,
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
			CustomMinimumSize = new Vector2(480, 280),
		};
		_list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
		_list.AddThemeConstantOverride("separation", 14);
		scroll.AddChild(_list);
		root.AddChild(scroll);

		// Because the button never takes keyboard focus, Enter reaches _UnhandledKeyInput instead
		// of pressing the button.
		var ok = new Button { Text = "OK", FocusMode = Control.FocusModeEnum.None,
			CustomMinimumSize = new Vector2(120, 34), SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
		ok.Pressed += () => Visible = false;
		root.AddChild(ok);
	}

	public void Show(List<Entry> entries, bool history = false)
	{
		_header.Text = history ? "📜 Historia aktualizacji" : "✨ Co nowego";
		// QueueFree deletes the old cards at the end of the frame, so repeated calls replace the
		// list instead of stacking on it.
		foreach (Node c in _list.GetChildren()) c.QueueFree();
		foreach (var e in entries)
		{
			var card = new VBoxContainer();
			card.AddThemeConstantOverride("separation", 5);
			// A date with exactly three hyphen-separated parts A-B-C is shown reversed as C.B.A,
			// and any other text is kept as given.
			string dateText = e.Date.Split('-') is { Length: 3 } p ? $"{p[2]}.{p[1]}.{p[0]}" : e.Date;
			string dateLine = e.Id > 0 ? $"Aktualizacja nr {e.Id} z dnia {dateText}" : "Aktualizacja z dnia " + dateText;
			card.AddChild(Ui.Label(dateLine, 12, Dim));
			var title = Ui.Label(e.Title, 16, Gold);
			title.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			card.AddChild(title);
			foreach (var it in e.Items)
			{
				var l = Ui.Label("• " + it, 14);
				l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
				l.CustomMinimumSize = new Vector2(460, 0);
				card.AddChild(l);
			}
			_list.AddChild(card);
		}
		Visible = true;
	}

	public override void _UnhandledKeyInput(InputEvent ev)
	{
		if (Visible && ev is InputEventKey k && k.Pressed && k.Keycode is Key.Escape or Key.Enter or Key.KpEnter)
		{
			Visible = false;
			// Marks the key as consumed, so no other node reacts to the same Escape or Enter
			// press.
			GetViewport().SetInputAsHandled();
		}
	}
}
