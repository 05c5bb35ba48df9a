// Plain stand-in of the Godot API for building and running the client without the engine:
// the GUI controls the client uses. Each keeps its properties, measures a plain minimum size
// (text by the theme font size, style box margins) and raises its C# events on the input or call
// that raises them in Godot (a click releases a button, Enter submits a line edit, ...).
namespace Godot;

public enum HorizontalAlignment : long { Left = 0, Center = 1, Right = 2, Fill = 3 }

public enum VerticalAlignment : long { Top = 0, Center = 1, Bottom = 2, Fill = 3 }

public class ButtonGroup : Resource
{
    internal readonly List<BaseButton> Buttons = new();
}

public class BaseButton : Control
{
    public class SignalName
    {
        public static readonly StringName Pressed = "pressed";
    }

    public delegate void ToggledEventHandler(bool toggledOn);

    public event Action? Pressed;
    public event ToggledEventHandler? Toggled;

    private bool _pressed;
    private bool _toggleMode;
    private ButtonGroup? _group;
    private bool _hovering;
    private bool _pressAttempt;
    private bool _pressingInside;

    public BaseButton()
    {
        FocusMode = FocusModeEnum.All;
    }

    public bool Disabled { get; set; }

    public bool ToggleMode
    {
        get => _toggleMode;
        set
        {
            if (!value) ButtonPressed = false;
            _toggleMode = value;
        }
    }

    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            bool prev = _pressed;
            SetPressedNoSignal(value);
            if (_pressed == prev) return;
            if (value) UnpressGroup();
            Toggled?.Invoke(_pressed);
        }
    }

    public ButtonGroup? ButtonGroup
    {
        get => _group;
        set
        {
            _group?.Buttons.Remove(this);
            _group = value;
            _group?.Buttons.Add(this);
        }
    }

    public void SetPressedNoSignal(bool pressed)
    {
        if (!_toggleMode) return;
        _pressed = pressed;
    }

    private void UnpressGroup()
    {
        if (_group == null) return;
        if (_toggleMode) _pressed = true;
        foreach (var b in _group.Buttons.ToArray())
            if (b != this) b.ButtonPressed = false;
    }

    internal override void OnNotification(int what)
    {
        base.OnNotification(what);
        if (what == NotificationMouseEnter) _hovering = true;
        else if (what == NotificationMouseExit) _hovering = false;
    }

    /// <summary>Godot's BaseButton.gui_input: a left click released inside presses (toggles) the button.</summary>
    internal override void OnGuiInput(InputEvent ev)
    {
        if (Disabled) return;
        // Only the left mouse button is handled in this stub. Godot's BaseButton also presses a
        // focused button from the ui_accept action and from its shortcut.
        if (ev is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            if (mb.Pressed && _hovering) { _pressAttempt = true; _pressingInside = true; }
            if (_pressAttempt && _pressingInside && !mb.Pressed)
            {
                if (_toggleMode)
                {
                    _pressed = !_pressed;
                    UnpressGroup();
                    Toggled?.Invoke(_pressed);
                }
                Pressed?.Invoke();
            }
            if (!mb.Pressed)
            {
                if (!HasPoint(mb.Position)) _hovering = false;
                _pressAttempt = false;
                _pressingInside = false;
            }
        }
        else if (ev is InputEventMouseMotion mm && _pressAttempt)
            _pressingInside = HasPoint(mm.Position);
    }
}

public class Button : BaseButton
{
    private string _text = "";
    private Texture2D? _icon;

    public string Text { get => _text; set { _text = value ?? ""; MinimumSizeChanged(); } }

    public Texture2D? Icon { get => _icon; set { _icon = value; MinimumSizeChanged(); } }

    public bool Flat { get; set; }

    public bool ExpandIcon { get; set; }

    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;

    public HorizontalAlignment IconAlignment { get; set; }

    public VerticalAlignment VerticalIconAlignment { get; set; } = VerticalAlignment.Center;

    public TextServer.AutowrapMode AutowrapMode { get; set; }

    /// <summary>Text, icon (unless expanded) and the normal style box's margins.</summary>
    internal override Vector2 GetMinimumSize()
    {
        var size = _text.Length > 0 ? TextSize(_text) : Vector2.Zero;
        if (AutowrapMode != TextServer.AutowrapMode.Off) size.X = 0;
        if (_icon != null && !ExpandIcon)
        {
            size.X += _icon.GetWidth() + (_text.Length > 0 ? ThemeConstant("h_separation", 4) : 0);
            size.Y = Math.Max(size.Y, _icon.GetHeight());
        }
        size += ExtraMinimumSize();
        return size + StyleMinSize("normal");
    }

    internal virtual Vector2 ExtraMinimumSize() => Vector2.Zero;
}

public class CheckBox : Button
{
    public CheckBox()
    {
        ToggleMode = true;
        Alignment = HorizontalAlignment.Left;
    }

    /// <summary>The check icon (16 px) and its separation.</summary>
    internal override Vector2 ExtraMinimumSize() => new(16 + ThemeConstant("h_separation", 4), 16);
}

public class LinkButton : BaseButton
{
    private string _text = "";

    public string Text { get => _text; set { _text = value ?? ""; MinimumSizeChanged(); } }

    internal override Vector2 GetMinimumSize() => TextSize(_text);
}

public class Label : Control
{
    private string _text = "";

    public Label()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
    }

    public string Text { get => _text; set { _text = value ?? ""; MinimumSizeChanged(); } }

    public TextServer.AutowrapMode AutowrapMode { get; set; }

    public bool ClipText { get; set; }

    public HorizontalAlignment HorizontalAlignment { get; set; }

    public VerticalAlignment VerticalAlignment { get; set; }

    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }

    /// <summary>Godot's Label minimum: the text's size; 1 px wide when wrapping or clipping (wrapped height at the current width).</summary>
    internal override Vector2 GetMinimumSize()
    {
        var style = StyleMinSize("normal");
        var text = TextSize(_text);
        bool clip = ClipText || TextOverrunBehavior != TextServer.OverrunBehavior.NoTrimming;
        if (AutowrapMode != TextServer.AutowrapMode.Off)
        {
            float lineH = ThemeFont().GetHeight(ThemeFontSize());
            float h = clip ? 1 : WrappedLines(_text, Size.X - style.X) * lineH;
            return new Vector2(1, h) + style;
        }
        if (clip) text.X = 1;
        return text + style;
    }
}

public class LineEdit : Control
{
    public delegate void TextChangedEventHandler(string newText);
    public delegate void TextSubmittedEventHandler(string newText);

    public event TextChangedEventHandler? TextChanged;
    public event TextSubmittedEventHandler? TextSubmitted;

    private string _text = "";

    public LineEdit()
    {
        FocusMode = FocusModeEnum.All;
    }

    public string Text
    {
        get => _text;
        set
        {
            value ??= "";
            _text = MaxLength > 0 && value.Length > MaxLength ? value[..MaxLength] : value;
        }
    }

    public string PlaceholderText { get; set; } = "";

    public int MaxLength { get; set; }

    public bool Secret { get; set; }

    public bool ClearButtonEnabled { get; set; }

    public void Clear()
    {
        _text = "";
        TextChanged?.Invoke(_text);
    }

    /// <summary>
    /// This is always false because this stub keeps no selection. Godot's LineEdit tracks the
    /// selected range and reports whether one exists.
    /// </summary>
    public bool HasSelection() => false;

    /// <summary>Four em wide, one line high, plus the normal style box.</summary>
    internal override Vector2 GetMinimumSize()
    {
        var em = ThemeFont().GetStringSize("M", fontSize: ThemeFontSize());
        return new Vector2(4 * em.X, em.Y) + StyleMinSize("normal");
    }

    /// <summary>Enter submits the text; Escape gives up the focus.</summary>
    internal override void OnGuiInput(InputEvent ev)
    {
        // Key events in this stub never edit Text, so typed characters are not inserted and typing
        // raises no TextChanged. Godot's LineEdit inserts the typed characters and emits
        // text_changed for them.
        if (ev is not InputEventKey { Pressed: true } k) return;
        if (k.Keycode is Key.Enter or Key.KpEnter)
        {
            TextSubmitted?.Invoke(_text);
            AcceptEvent();
        }
        else if (k.Keycode == Key.Escape)
        {
            MessageQueue.Push(ReleaseFocus);
            AcceptEvent();
        }
    }
}

public class RichTextLabel : Control
{
    private string _text = "";

    public RichTextLabel()
    {
        ClipContents = true;
    }

    /// <summary>The text as written (BBCode included), with what AppendText added.</summary>
    public string Text { get => _text; set { _text = value ?? ""; MinimumSizeChanged(); } }

    public bool BbcodeEnabled { get; set; }

    public bool FitContent { get; set; }

    public bool ScrollActive { get; set; } = true;

    public bool ScrollFollowing { get; set; }

    public bool SelectionEnabled { get; set; }

    public bool DeselectOnFocusLossEnabled { get; set; } = true;

    public void AppendText(string bbcode)
    {
        _text += bbcode;
        MinimumSizeChanged();
    }

    public void Clear()
    {
        _text = "";
        MinimumSizeChanged();
    }

    /// <summary>
    /// The regex drops every bracketed tag, including [lb] and [rb]. Godot turns those two into
    /// literal brackets in the parsed text.
    /// </summary>
    public string GetParsedText() => BbcodeEnabled ? System.Text.RegularExpressions.Regex.Replace(_text, @"\[/?[a-zA-Z_]+[^\]]*\]", "") : _text;

    /// <summary>
    /// Selection and scrolling do nothing in this stub. No text is ever selected, so this gives an
    /// empty string, and Deselect and ScrollToLine have empty bodies, unlike Godot's RichTextLabel.
    /// </summary>
    public string GetSelectedText() => "";

    public void Deselect() { }

    public void ScrollToLine(int line) { }

    /// <summary>With FitContent, the height of the wrapped text at the current width.</summary>
    internal override Vector2 GetMinimumSize()
    {
        var style = StyleMinSize("normal");
        if (!FitContent) return style;
        float lineH = ThemeFont("normal_font").GetHeight(ThemeFontSize("normal_font_size"));
        return new Vector2(0, WrappedLines(GetParsedText(), Size.X - style.X, "normal_font", "normal_font_size") * lineH) + style;
    }
}

public class ItemList : Control
{
    public delegate void ItemSelectedEventHandler(long index);

    public event ItemSelectedEventHandler? ItemSelected;

    private sealed class Item
    {
        public string Text = "";
        public Texture2D? Icon;
        public bool Selectable = true;
        public bool Selected;
        public Color FgColor;
        public Color IconModulate = Colors.White;
        public string Tooltip = "";
    }

    private readonly List<Item> _items = new();

    public ItemList()
    {
        FocusMode = FocusModeEnum.All;
        ClipContents = true;
    }

    public Vector2I FixedIconSize { get; set; }

    public int AddItem(string text, Texture2D? icon = null, bool selectable = true)
    {
        _items.Add(new Item { Text = text, Icon = icon, Selectable = selectable });
        return _items.Count - 1;
    }

    public void Clear() => _items.Clear();

    public void Select(int idx, bool single = true)
    {
        if (idx < 0 || idx >= _items.Count) return;
        if (single) foreach (var it in _items) it.Selected = false;
        _items[idx].Selected = true;
    }

    public void SetItemCustomFgColor(int idx, Color customFgColor) => _items[idx].FgColor = customFgColor;
    public void SetItemIcon(int idx, Texture2D icon) => _items[idx].Icon = icon;
    public void SetItemIconModulate(int idx, Color modulate) => _items[idx].IconModulate = modulate;
    public void SetItemTooltip(int idx, string tooltip) => _items[idx].Tooltip = tooltip;

    internal override Vector2 GetMinimumSize() => StyleMinSize("panel");

    private float RowHeight() => Math.Max(ThemeFont().GetHeight(ThemeFontSize()), FixedIconSize.Y) + ThemeConstant("v_separation", 4);

    /// <summary>A left click on a row selects it and raises ItemSelected.</summary>
    internal override void OnGuiInput(InputEvent ev)
    {
        if (ev is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mb) return;
        int idx = (int)MathF.Floor((mb.Position.Y - StyleOffset("panel").Y) / RowHeight());
        if (idx < 0 || idx >= _items.Count || !_items[idx].Selectable) return;
        Select(idx);
        ItemSelected?.Invoke(idx);
    }
}

public class TabBar : Control
{
    public enum CloseButtonDisplayPolicy : long { ShowNever = 0, ShowActiveOnly = 1, ShowAlways = 2, Max = 3 }

    public delegate void TabChangedEventHandler(long tab);
    public delegate void TabButtonPressedEventHandler(long tab);

    public event TabChangedEventHandler? TabChanged;
    public event TabButtonPressedEventHandler? TabButtonPressed;

    private sealed class Tab
    {
        public string Title = "";
        public Texture2D? Icon;
        public Texture2D? ButtonIcon;
    }

    private readonly List<Tab> _tabs = new();
    private int _current;

    public TabBar()
    {
        FocusMode = FocusModeEnum.All;
    }

    public bool ClipTabs { get; set; } = true;

    public CloseButtonDisplayPolicy TabCloseDisplayPolicy { get; set; }

    public int TabCount => _tabs.Count;

    public int CurrentTab
    {
        get => _current;
        set
        {
            if (value < 0 || value >= _tabs.Count || value == _current) return;
            _current = value;
            TabChanged?.Invoke(value);
        }
    }

    public void AddTab(string title = "", Texture2D? icon = null)
    {
        _tabs.Add(new Tab { Title = title, Icon = icon });
        MinimumSizeChanged();
        if (_tabs.Count == 1 && IsInsideTree()) TabChanged?.Invoke(0);
    }

    public void RemoveTab(int tabIdx)
    {
        if (tabIdx < 0 || tabIdx >= _tabs.Count) return;
        _tabs.RemoveAt(tabIdx);
        bool changing = _current == tabIdx && _tabs.Count > 0;
        if (_current >= tabIdx && _current > 0) _current--;
        MinimumSizeChanged();
        if (changing && IsInsideTree()) TabChanged?.Invoke(_current);
    }

    public void SetTabTitle(int tabIdx, string title) { _tabs[tabIdx].Title = title; MinimumSizeChanged(); }

    public void SetTabButtonIcon(int tabIdx, Texture2D icon) { _tabs[tabIdx].ButtonIcon = icon; MinimumSizeChanged(); }

    private float TabWidth(int i, out float buttonWidth)
    {
        var t = _tabs[i];
        float w = TextSize(t.Title).X + StyleMinSize(i == _current ? "tab_selected" : "tab_unselected").X;
        if (t.Icon != null) w += t.Icon.GetWidth() + ThemeConstant("h_separation", 4);
        buttonWidth = t.ButtonIcon != null ? t.ButtonIcon.GetWidth() + ThemeConstant("h_separation", 4) : 0;
        return w + buttonWidth;
    }

    internal override Vector2 GetMinimumSize()
    {
        float h = TextSize("A").Y + StyleMinSize("tab_selected").Y, sum = 0, max = 0;
        for (int i = 0; i < _tabs.Count; i++)
        {
            float w = TabWidth(i, out _);
            sum += w;
            max = Math.Max(max, w);
            if (_tabs[i].Icon != null) h = Math.Max(h, _tabs[i].Icon!.GetHeight());
        }
        return new Vector2(ClipTabs ? max : sum, _tabs.Count == 0 ? 0 : h);
    }

    /// <summary>A left press on a tab selects it; on its button (at the tab's right end) raises TabButtonPressed.</summary>
    internal override void OnGuiInput(InputEvent ev)
    {
        if (ev is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mb) return;
        float x = 0;
        for (int i = 0; i < _tabs.Count; i++)
        {
            float w = TabWidth(i, out float bw);
            if (mb.Position.X >= x && mb.Position.X < x + w)
            {
                if (bw > 0 && mb.Position.X >= x + w - bw) TabButtonPressed?.Invoke(i);
                else CurrentTab = i;
                return;
            }
            x += w;
        }
    }
}

public class PopupMenu : Popup
{
    public delegate void IdPressedEventHandler(long id);

    public event IdPressedEventHandler? IdPressed;

    private sealed class Item
    {
        public string Label = "";
        public int Id;
        public bool RadioCheckable;
        public bool Checked;
        public bool Disabled;
    }

    private readonly List<Item> _items = new();

    /// <summary>
    /// The accel argument is ignored in this stub, so no accelerator is stored, shown or triggered.
    /// Godot assigns it to the item.
    /// </summary>
    public void AddItem(string label, int id = -1, Key accel = Key.None)
        => _items.Add(new Item { Label = label, Id = id == -1 ? _items.Count : id });

    public void AddRadioCheckItem(string label, int id = -1, Key accel = Key.None)
        => _items.Add(new Item { Label = label, Id = id == -1 ? _items.Count : id, RadioCheckable = true });

    public void Clear(bool freeSubmenus = false) => _items.Clear();

    public int GetItemIndex(int id) => _items.FindIndex(i => i.Id == id);

    public void SetItemChecked(int index, bool @checked) => _items[index].Checked = @checked;

    public void SetItemDisabled(int index, bool disabled) => _items[index].Disabled = disabled;

    internal int ItemCount => _items.Count;

    internal string ItemLabel(int index) => _items[index].Label;

    private Vector2 PanelMinSize() => ThemeDB.GetDefaultTheme().GetStylebox("panel", "PopupMenu")?.GetMinimumSize() ?? Vector2.Zero;

    private float ItemHeight() => ThemeDB.FallbackFont.GetHeight(FontSize()) + 4;

    private static int FontSize() => ThemeDB.GetDefaultTheme().DefaultFontSize > 0 ? ThemeDB.GetDefaultTheme().DefaultFontSize : 16;

    /// <summary>The widest label (with the check column) by the items' total height, plus the panel's margins.</summary>
    public override Vector2 GetContentsMinimumSize()
    {
        float w = 0;
        foreach (var it in _items) w = Math.Max(w, ThemeDB.FallbackFont.GetStringSize(it.Label, fontSize: FontSize()).X);
        if (_items.Any(i => i.RadioCheckable)) w += 16 + 4;
        return new Vector2(w, _items.Count * ItemHeight()) + PanelMinSize();
    }

    /// <summary>A left release over an enabled item hides the menu and raises IdPressed.</summary>
    internal override void PopupInput(InputEvent ev)
    {
        base.PopupInput(ev);
        if (ev is not InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left } mb) return;
        float top = (ThemeDB.GetDefaultTheme().GetStylebox("panel", "PopupMenu")?.ContentMarginTop ?? 0) is var t && t > 0 ? t : 0;
        int idx = (int)MathF.Floor((mb.Position.Y - top) / ItemHeight());
        if (idx < 0 || idx >= _items.Count || _items[idx].Disabled) return;
        Visible = false;
        IdPressed?.Invoke(_items[idx].Id);
    }
}

public class OptionButton : Button
{
    public delegate void ItemSelectedEventHandler(long index);

    public event ItemSelectedEventHandler? ItemSelected;

    private readonly PopupMenu _popup = new();
    private int _selected = -1;

    public OptionButton()
    {
        Alignment = HorizontalAlignment.Left;
        _popup.IdPressed += id => Select(_popup.GetItemIndex((int)id), true);
        Pressed += ShowPopup;
    }

    public int Selected
    {
        get => _selected;
        set => Select(value, false);
    }

    public void AddItem(string label, int id = -1)
    {
        _popup.AddItem(label, id);
        if (_popup.ItemCount == 1) Select(0, false);
        MinimumSizeChanged();
    }

    private void Select(int idx, bool emit)
    {
        if (idx == _selected || idx >= _popup.ItemCount) return;
        _selected = idx;
        Text = idx >= 0 ? _popup.ItemLabel(idx) : "";
        if (IsInsideTree() && emit) ItemSelected?.Invoke(idx);
    }

    /// <summary>The item list opens below the button.</summary>
    private void ShowPopup()
    {
        if (!IsInsideTree()) return;
        if (_popup.GetParent() == null) AddChild(_popup);
        var r = GetGlobalRect();
        _popup.Popup(new Rect2I(new Vector2I((int)r.Position.X, (int)r.End.Y), new Vector2I((int)r.Size.X, 0)));
    }

    /// <summary>The widest item's text (and the arrow), not only the selected one's.</summary>
    internal override Vector2 ExtraMinimumSize()
    {
        float w = 0;
        for (int i = 0; i < _popup.ItemCount; i++) w = Math.Max(w, TextSize(_popup.ItemLabel(i)).X);
        return new Vector2(Math.Max(0, w - TextSize(Text).X) + 16 + ThemeConstant("h_separation", 4), 0);
    }
}

public class Range : Control
{
    public delegate void ValueChangedEventHandler(double value);

    public event ValueChangedEventHandler? ValueChanged;

    private double _min;
    private double _max = 100;
    private double _step = 1;
    private double _value;

    public double MinValue
    {
        get => _min;
        set { _min = value; if (_max < _min) _max = _min; Value = _value; }
    }

    public double MaxValue
    {
        get => _max;
        set { _max = Math.Max(value, _min); Value = _value; }
    }

    public double Step
    {
        get => _step;
        set { _step = value; Value = _value; }
    }

    /// <summary>Rounded to the step and clamped; raises ValueChanged when it changes (also when set in code, as Godot does).</summary>
    public double Value
    {
        get => _value;
        set
        {
            if (_step > 0) value = Math.Round((value - _min) / _step) * _step + _min;
            value = Math.Clamp(value, _min, _max);
            if (value == _value) return;
            _value = value;
            ValueChanged?.Invoke(value);
        }
    }
}

public class HSlider : Range
{
    public HSlider()
    {
        FocusMode = FocusModeEnum.All;
        SizeFlagsVertical = SizeFlags.ShrinkBegin;
    }

    internal override Vector2 GetMinimumSize() => new(StyleMinSize("slider").X, Math.Max(StyleMinSize("slider").Y, 16));

    /// <summary>A left press or drag sets the value at the mouse's place along the slider.</summary>
    internal override void OnGuiInput(InputEvent ev)
    {
        bool set = ev is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }
            || ev is InputEventMouseMotion mm && (mm.ButtonMask & MouseButtonMask.Left) != 0;
        if (!set || Size.X <= 0) return;
        var pos = ((InputEventMouse)ev).Position;
        // The ratio spans the full width in this stub. Godot's slider leaves out the grabber's
        // width when mapping the mouse to a value, and it also steps the value from the keyboard
        // and the mouse wheel, which this stub does not.
        Value = MinValue + Math.Clamp(pos.X / Size.X, 0, 1) * (MaxValue - MinValue);
        AcceptEvent();
    }
}

public class SpinBox : Range
{
    public SpinBox()
    {
        FocusMode = FocusModeEnum.All;
    }

    public string Prefix { get; set; } = "";

    public string Suffix { get; set; } = "";

    /// <summary>Applies the typed text; nothing is typed here, so the value stays.</summary>
    public void Apply() { }

    internal override Vector2 GetMinimumSize()
    {
        var em = ThemeFont().GetStringSize("M", fontSize: ThemeFontSize());
        return new Vector2(4 * em.X + 16, em.Y) + StyleMinSize("normal");
    }

    /// <summary>A left press on the arrows (the right 16 px) steps the value up (upper half) or down.</summary>
    internal override void OnGuiInput(InputEvent ev)
    {
        if (ev is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mb || mb.Position.X < Size.X - 16) return;
        Value += mb.Position.Y < Size.Y / 2 ? Step : -Step;
        AcceptEvent();
    }
}

public class ProgressBar : Range
{
    public ProgressBar()
    {
        SizeFlagsVertical = SizeFlags.ShrinkBegin;
        Step = 0.01;
    }

    public bool ShowPercentage { get; set; } = true;

    internal override Vector2 GetMinimumSize()
    {
        var bg = StyleMinSize("background");
        if (!ShowPercentage) return new Vector2(Math.Max(bg.X, 1), Math.Max(bg.Y, 1));
        return new Vector2(bg.X, bg.Y + TextSize("100%").Y);
    }
}

public class ColorPicker : VBoxContainer
{
    public enum PickerShapeType : long { HsvRectangle = 0, HsvWheel = 1, VhsCircle = 2, OkhslCircle = 3, None = 4 }

    public delegate void ColorChangedEventHandler(Color color);

    /// <summary>Emitted when the user picks a colour (never by setting Color; nothing is picked here).</summary>
#pragma warning disable CS0067
    public event ColorChangedEventHandler? ColorChanged;
#pragma warning restore CS0067

    public Color Color { get; set; } = Colors.White;
    public bool EditAlpha { get; set; } = true;
    public bool EditIntensity { get; set; } = true;
    public PickerShapeType PickerShape { get; set; }
    public bool CanAddSwatches { get; set; } = true;
    public bool SamplerVisible { get; set; } = true;
    public bool ColorModesVisible { get; set; } = true;
    public bool SlidersVisible { get; set; } = true;
    public bool HexVisible { get; set; } = true;
    public bool PresetsVisible { get; set; } = true;

    /// <summary>The picker area (256 px with its hue bar), as Godot's default theme sizes it.</summary>
    internal override Vector2 GetMinimumSize() => new(290, 290);
}

public class ColorRect : Control
{
    public Color Color { get; set; } = Colors.White;
}

public class TextureRect : Control
{
    public enum ExpandModeEnum : long { KeepSize = 0, IgnoreSize = 1, FitWidth = 2, FitWidthProportional = 3, FitHeight = 4, FitHeightProportional = 5 }

    public enum StretchModeEnum : long { Scale = 0, Tile = 1, Keep = 2, KeepCentered = 3, KeepAspect = 4, KeepAspectCentered = 5, KeepAspectCovered = 6 }

    private Texture2D? _texture;
    private ExpandModeEnum _expandMode;

    public TextureRect()
    {
        MouseFilter = MouseFilterEnum.Pass;
    }

    public Texture2D? Texture { get => _texture; set { _texture = value; MinimumSizeChanged(); } }

    public ExpandModeEnum ExpandMode { get => _expandMode; set { _expandMode = value; MinimumSizeChanged(); } }

    public StretchModeEnum StretchMode { get; set; }

    internal override Vector2 GetMinimumSize()
        => _texture == null || _expandMode == ExpandModeEnum.IgnoreSize ? Vector2.Zero : _texture.GetSize();
}

public class Panel : Control
{
}

public class Separator : Control
{
}

public class HSeparator : Separator
{
    internal override Vector2 GetMinimumSize() => new(3, ThemeConstant("separation", 4));
}

public class VSeparator : Separator
{
    internal override Vector2 GetMinimumSize() => new(ThemeConstant("separation", 4), 3);
}
