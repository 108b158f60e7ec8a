/*
 * Builds a fixed-size dialog that edits the game settings stored under the game root and the
 * launcher preferences passed in. The constructor loads the settings and adds the saved resolution
 * to the display-mode list if it is missing. It then lays out labelled rows top to bottom, using
 * _nextRowTop as a running cursor, puts Save and Cancel below the last row, and fills the controls
 * from the loaded values. Save copies each control back, writes both stores and closes with
 * DialogResult.OK. Cancel closes without writing.
 */
using MuGuard.Core.Settings;

namespace MuGuard.Launcher;

/// <summary>
/// Client settings and launcher preferences.
/// </summary>
internal sealed class SettingsForm : Form
{
    private const int WindowWidth = 420;
    private const int EdgeGap = 24;
    private const int RowHeight = 40;
    private const int LabelWidth = 130;
    private const int ButtonWidth = 110;
    private const int ButtonHeight = 34;

    private readonly string _gameRoot;
    private readonly GameSettings _settings;
    private readonly LauncherPreferences _preferences;
    private readonly IReadOnlyList<Size> _resolutions;
    private readonly ComboBox _resolution = CreateComboBox();
    private readonly ThemedCheckBox _windowed = new("Play in a window");
    private readonly ThemedCheckBox _vsync = new("Vertical sync (VSync)");
    private readonly ComboBox _interface = CreateComboBox();
    private readonly ComboBox _font = CreateComboBox();
    private readonly ThemedSlider _sound = new(GameSettings.MaximumVolume);
    private readonly ThemedSlider _music = new(GameSettings.MaximumVolume);
    private readonly ThemedCheckBox _closeAfterPlay = new("Close the launcher after PLAY");
    /// <summary>
    /// Each AddRow advances this by RowHeight. The eight rows starting at 24 end at 24 + 8 × 40 =
    /// 344, and the buttons go 12 pixels lower at 356.
    /// </summary>
    private int _nextRowTop = EdgeGap;

    public SettingsForm(string gameRoot, LauncherPreferences preferences)
    {
        _gameRoot = gameRoot;
        _preferences = preferences;
        _settings = GameSettings.Load(gameRoot);
        // Keeps the saved resolution selectable even when the display does not report it, so
        // ShowSettings finds its index.
        _resolutions = WithCurrent(DisplayModes.GetResolutions(), new Size(_settings.Width, _settings.Height));

        Theme.Apply(this);
        Text = "Settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;

        AddRow("Resolution", _resolution);
        AddRow(string.Empty, _windowed);
        AddRow(string.Empty, _vsync);
        AddRow("Interface", _interface);
        AddRow("Font", _font);
        AddRow("Sound volume", _sound);
        AddRow("Music volume", _music);
        AddRow(string.Empty, _closeAfterPlay);

        // Laid out from the right edge.
        var save = new ThemedButton("Save", false);
        var cancel = new ThemedButton("Cancel", false);
        var top = _nextRowTop + 12;
        // Cancel spans 286 to 396, leaving the 24-pixel edge; save spans 164 to 274, leaving a
        // 12-pixel gap before cancel.
        cancel.SetBounds(WindowWidth - ButtonWidth - EdgeGap, top, ButtonWidth, ButtonHeight);
        save.SetBounds(WindowWidth - 2 * ButtonWidth - 12 - EdgeGap, top, ButtonWidth, ButtonHeight);
        save.Click += (_, _) => Save();
        cancel.Click += (_, _) => Close();
        Controls.AddRange([save, cancel]);

        // With eight rows this gives a client height of 356 + 34 + 24 = 414.
        ClientSize = new Size(WindowWidth, top + ButtonHeight + EdgeGap);
        ShowSettings();
    }

    /// <summary>
    /// Owner-drawn so items use the theme colours; DropDownList allows only listed values to be
    /// chosen.
    /// </summary>
    internal static ComboBox CreateComboBox()
    {
        var comboBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.Panel,
            ForeColor = Theme.Text,
            DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = 22
        };
        comboBox.DrawItem += DrawComboBoxItem;
        return comboBox;
    }

    private static void DrawComboBoxItem(object? sender, DrawItemEventArgs e)
    {
        if (sender is not ComboBox comboBox || e.Index < 0)
        {
            return;
        }
        // The closed box's edit area is drawn in plain panel colours even when selected; only the
        // highlighted item in the open list gets the gold background.
        var selected = e.State.HasFlag(DrawItemState.Selected)
            && !e.State.HasFlag(DrawItemState.ComboBoxEdit);
        using (var back = new SolidBrush(selected ? Theme.GoldDark : Theme.Panel))
        {
            e.Graphics.FillRectangle(back, e.Bounds);
            var text = comboBox.Items[e.Index]?.ToString() ?? string.Empty;
            TextRenderer.DrawText(e.Graphics, text, comboBox.Font, e.Bounds,
                selected ? Theme.GoldLight : Theme.Text, TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// Returns the list unchanged when it already holds the current size, so its order is kept.
    /// Otherwise it appends the size and sorts by width then height. Example: 1280×720 and
    /// 1920×1080 plus a saved 1600×900 become 1280×720, 1600×900, 1920×1080.
    /// </summary>
    private static IReadOnlyList<Size> WithCurrent(IReadOnlyList<Size> resolutions, Size current)
        => resolutions.Contains(current)
            ? resolutions
            : resolutions.Append(current).OrderBy(s => s.Width).ThenBy(s => s.Height).ToArray();

    /// <summary>
    /// An empty label adds no caption, but the control still starts at the control column so check
    /// boxes line up with the inputs. Every control is 420 − 154 − 24 = 242 pixels wide.
    /// </summary>
    private void AddRow(string label, Control control)
    {
        var controlLeft = EdgeGap + LabelWidth;
        var controlWidth = WindowWidth - controlLeft - EdgeGap;

        if (label.Length > 0)
        {
            var caption = new Label
            {
                Text = label,
                AutoSize = false,
                BackColor = Color.Transparent,
                ForeColor = Theme.TextDim,
                TextAlign = ContentAlignment.MiddleLeft
            };
            caption.SetBounds(EdgeGap, _nextRowTop, LabelWidth, 28);
            Controls.Add(caption);
        }
        control.SetBounds(controlLeft, _nextRowTop, controlWidth, 28);
        Controls.Add(control);
        _nextRowTop += RowHeight;
    }

    private void ShowSettings()
    {
        foreach (var resolution in _resolutions)
        {
            _resolution.Items.Add($"{resolution.Width} × {resolution.Height}");
        }
        // Items were added in _resolutions order and WithCurrent guarantees the saved size is
        // among them, so this index is found.
        _resolution.SelectedIndex = _resolutions.ToList().IndexOf(new Size(_settings.Width, _settings.Height));
        _windowed.Checked = _settings.Windowed;
        _vsync.Checked = _settings.VSync;

        _interface.Items.AddRange(["Modern", "Classic"]);
        // Index 0 is Modern and 1 is Classic, matching the AddRange order that Save reads back.
        _interface.SelectedIndex = _settings.ModernInterface ? 0 : 1;
        foreach (var (_, name) in GameSettings.Fonts)
        {
            _font.Items.Add(name);
        }
        var fontIndex = GameSettings.Fonts.ToList().FindIndex(f =>
            string.Equals(f.Name, _settings.Font, StringComparison.OrdinalIgnoreCase));
        // A saved font name not in GameSettings.Fonts selects the first font, and Save would then
        // write that font's name.
        _font.SelectedIndex = Math.Max(fontIndex, 0);

        _sound.Value = _settings.SoundVolume;
        _music.Value = _settings.MusicVolume;
        _closeAfterPlay.Checked = _preferences.CloseAfterPlay;
    }

    private void Save()
    {
        // The clamped index, so an unselected list still gives a valid value.
        var resolution = _resolutions[Math.Max(_resolution.SelectedIndex, 0)];
        _settings.Width = resolution.Width;
        _settings.Height = resolution.Height;
        _settings.Windowed = _windowed.Checked;
        _settings.VSync = _vsync.Checked;
        _settings.ModernInterface = _interface.SelectedIndex == 0;
        _settings.Font = GameSettings.Fonts[Math.Max(_font.SelectedIndex, 0)].Name;
        _settings.SoundVolume = _sound.Value;
        _settings.MusicVolume = _music.Value;
        _preferences.CloseAfterPlay = _closeAfterPlay.Checked;

        try
        {
            // Game settings are written first, so if saving the preferences fails the game
            // settings stay written while the dialog stays open showing the error.
            _settings.Save(_gameRoot);
            _preferences.Save();
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Couldn't save the settings: " + ex.Message, "Settings",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
