/*
 * Builds the tray icon and its context menu, which control transparency: an opacity slider, an
 * enable toggle, foreground-only mode, a per-process blocklist submenu, reset, hotkey change,
 * language, about and exit. Menu actions write the new value both to TransparencyEngine and to
 * SettingsManager.CurrentAppSettings, then save. Blocklist changes also reset and reapply
 * transparency. Init must run before SetMenuEnabled, SetEnabled or UpdateHotkeyTexts can reach the
 * menu or tooltip, and they check the null fields until then. A one-second timer reapplies
 * transparency, and a setup helper sets WinForms visual styles, text rendering and DPI mode.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

static class TrayController
{
  /// <summary>
  /// Both stay null until Init runs, so the methods below check them before use.
  /// </summary>
  static NotifyIcon? _tray;
  static ToolStripLabel? _opacityLabel;
  /// <summary>
  /// SetEnabled finds the Enabled item by this name through Items.Find, so no field holds a
  /// reference to it.
  /// </summary>
  const string _enabledItemName = "enabledItem";

  public static void Init(Action changeHotkey)
  {
    // The icon is read from an embedded manifest resource in the assembly that contains
    // TrayController.
    _tray = new NotifyIcon()
    {
      Icon = new Icon(typeof(TrayController), "velbeRo.assets.velbeRo.ico"),
      Visible = true,
      Text = "velbeRo"
    };

    var menu = new ContextMenuStrip();
    _opacityLabel = new ToolStripLabel();
    // This runs before any other item is built, so the label and tooltip show the current opacity
    // from the first time the menu opens.
    UpdateOpacityTexts();

    // A minimum of 80 keeps the lowest setting at 80/255 of full opacity, which shows as 31%
    // because UpdateOpacityTexts truncates the percentage.
    var slider = new OpacitySlider
    {
      Minimum = 80,
      Maximum = 255,
      Value = TransparencyEngine.Opacity,
      Width = 128
    };
    // ValueChanged fires on every step of a drag, so each step applies the value, persists it and
    // saves the settings.
    slider.ValueChanged += (_, _) =>
      {
        TransparencyEngine.Opacity = (byte)slider.Value;
        SettingsManager.CurrentAppSettings.Opacity = TransparencyEngine.Opacity;
        SettingsManager.Save();
        UpdateOpacityTexts();
      };

    var enabledItem = new ToolStripMenuItem(LocalizationManager.Get("Enabled"))
    {
      Name = _enabledItemName,
      Checked = TransparencyEngine.Enabled,
      CheckOnClick = true
    };
    // With CheckOnClick, Checked has already flipped when Click is raised, so the handler passes
    // the new state.
    enabledItem.Click += (_, _) => SetEnabled(enabledItem.Checked);

    var foregroundOnlyItem = new ToolStripMenuItem(LocalizationManager.Get("ForegroundOnly"))
    {
      Checked = TransparencyEngine.ForegroundOnly,
      CheckOnClick = true
    };
    // Checked already holds the toggled value here, for the same CheckOnClick reason as the
    // Enabled item.
    foregroundOnlyItem.Click += (_, _) =>
      {
        TransparencyEngine.ForegroundOnly = foregroundOnlyItem.Checked;
        SettingsManager.CurrentAppSettings.ForegroundOnly = TransparencyEngine.ForegroundOnly;
        SettingsManager.Save();
      };

    var blockedProcessesMenu = BuildBlockedProcessesMenu();

    // The language submenu calls back into ChangeLanguage with the chosen language.
    var languageMenu = LanguageMenu.Build(ChangeLanguage);

    menu.Items.Add(_opacityLabel);
    menu.Items.Add(new ToolStripControlHost(slider));
    menu.Items.Add(new ToolStripSeparator());
    menu.Items.Add(enabledItem);
    menu.Items.Add(foregroundOnlyItem);
    menu.Items.Add(blockedProcessesMenu);
    menu.Items.Add(new ToolStripSeparator());
    menu.Items.Add(LocalizationManager.Get("ResetTransparency"), null, (_, _) => TransparencyEngine.ResetAll());
    menu.Items.Add(new ToolStripSeparator());
    menu.Items.Add(LocalizationManager.Get("ChangeHotkey"), null, (_, _) => changeHotkey());
    // Refreshes the label and tooltip after the menu is filled, so the tooltip shows the current
    // hotkey text.
    UpdateHotkeyTexts();
    menu.Items.Add(languageMenu);
    menu.Items.Add(new ToolStripSeparator());
    menu.Items.Add(LocalizationManager.Get("About"), null, (_, _) =>
      {
        // If the assembly has no version, the localized "Unknown" string is shown instead.
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? LocalizationManager.Get("Unknown");
        MessageBox.Show(
          "velbeRo\n" +
          $"{LocalizationManager.Get("AboutVersion")} {version}\n" +
          "Copyright © 2026 Jane Example\n\n" +
          $"{LocalizationManager.Get("AboutDescription")}\n\n" +
          $"{LocalizationManager.Get("AboutHotkey")}: {CurrentHotkeyText}",
          LocalizationManager.Get("About"),
          MessageBoxButtons.OK,
          MessageBoxIcon.Information);
      });
    menu.Items.Add(new ToolStripSeparator());
    menu.Items.Add(LocalizationManager.Get("Exit"), null, (_, _) =>
      {
        // Saves first, then calls ResetAll while the process is still running, and only then ends
        // the message loop.
        SettingsManager.Save();
        TransparencyEngine.ResetAll();
        Application.Exit();
      });

    _tray.ContextMenuStrip = menu;
  }

  /// <summary>
  /// Turns the whole context menu on or off. Nothing happens if Init has not run or the menu is
  /// already disposed.
  /// </summary>
  public static void SetMenuEnabled(bool enabled)
  {
    var menu = _tray?.ContextMenuStrip;
    if (menu is not null && !menu.IsDisposed)
      menu.Enabled = enabled;
  }

  static void ChangeLanguage(string language)
  {
    // Choosing the language that is already active does nothing, so the app does not restart for
    // it.
    if (SettingsManager.CurrentAppSettings.Language == language)
      return;

    // Only a copy gets the new language, so when TrySave fails this method leaves
    // CurrentAppSettings unchanged.
    var settings = SettingsManager.CurrentAppSettings.Copy();
    settings.Language = language;
    if (!SettingsManager.TrySave(settings, out var error))
    {
      MessageBox.Show(
        LocalizationManager.Get("LanguageSaveFailed", error),
        "velbeRo",
        MessageBoxButtons.OK,
        MessageBoxIcon.Warning);
      return;
    }

    // Restarting the app rebuilds every menu text in the newly saved language.
    Application.Restart();
  }

  static ToolStripMenuItem BuildBlockedProcessesMenu()
  {
    var menu = new ToolStripMenuItem(LocalizationManager.Get("BlockedProcesses"));
    RefreshBlockedProcessesMenu(menu);
    return menu;
  }

  /// <summary>
  /// Rebuilds the submenu from scratch. It holds one checkable item per entry, with the name in
  /// Tag, then a separator and the Add, Remove and Reset commands. The Tag lets
  /// CollectBlockedProcesses tell entry items from command items.
  /// </summary>
  static void RefreshBlockedProcessesMenu(ToolStripMenuItem menu)
  {
    menu.DropDownItems.Clear();

    var settings = SettingsManager.CurrentAppSettings;
    // A null BlockedProcesses list means the app falls back to Rules.DefaultBlockedProcesses.
    var entries = NormalizeBlockedProcesses(settings.BlockedProcesses ?? Rules.DefaultBlockedProcesses);
    if (entries.Count == 0)
    {
      menu.DropDownItems.Add(new ToolStripMenuItem(LocalizationManager.Get("None"))
      {
        Enabled = false
      });
    }
    else
    {
      foreach (var entry in entries)
      {
        var item = new ToolStripMenuItem(entry.Name)
        {
          Checked = entry.IsBlocked,
          CheckOnClick = true,
          Tag = entry.Name
        };
        // The handler reads the new blocklist from the menu's checkmarks, not from the settings.
        // No rebuild is needed because CheckOnClick has already updated this item.
        item.Click += (_, _) =>
          {
            var currentSettings = SettingsManager.CurrentAppSettings;
            currentSettings.BlockedProcesses = CollectBlockedProcesses(menu);
            SettingsManager.Save();
            TransparencyEngine.ResetAll();
            TransparencyEngine.Apply();
          };
        menu.DropDownItems.Add(item);
      }
    }

    menu.DropDownItems.Add(new ToolStripSeparator());

    var addItem = new ToolStripMenuItem(LocalizationManager.Get("BlockedProcessesAdd"));
    addItem.Click += (_, _) =>
      {
        var processName = PromptForProcessName();
        if (processName is null)
          return;

        var currentSettings = SettingsManager.CurrentAppSettings;
        var values = CollectBlockedProcesses(menu);
        // Names match without regard to case, so adding "NOTEPAD" when "notepad" is listed
        // re-checks the existing entry instead of adding a duplicate.
        var existing = values.FirstOrDefault(entry => entry.Name.Equals(processName, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
          existing.IsBlocked = true;
        else
          values.Add(new BlockedProcessItem { Name = processName, IsBlocked = true });

        currentSettings.BlockedProcesses = NormalizeBlockedProcesses(values);
        SettingsManager.Save();
        TransparencyEngine.ResetAll();
        TransparencyEngine.Apply();
        RefreshBlockedProcessesMenu(menu);
      };
    menu.DropDownItems.Add(addItem);

    var removeItem = new ToolStripMenuItem(LocalizationManager.Get("BlockedProcessesRemove"))
    {
      Enabled = entries.Count > 0
    };
    removeItem.Click += (_, _) =>
      {
        // entries is captured when the menu is built. Add, Remove and Reset each rebuild the menu,
        // so this list keeps the same names the menu shows.
        var processName = PromptForProcessToRemove(entries.Select(item => item.Name).ToList());
        if (processName is null)
          return;

        var currentSettings = SettingsManager.CurrentAppSettings;
        // Removing an entry drops it from the list entirely, while unchecking it keeps it as a
        // non-blocked entry.
        var values = CollectBlockedProcesses(menu)
          .Where(item => !item.Name.Equals(processName, StringComparison.OrdinalIgnoreCase))
          .ToList();

        currentSettings.BlockedProcesses = values;
        SettingsManager.Save();
        TransparencyEngine.ResetAll();
        TransparencyEngine.Apply();
        RefreshBlockedProcessesMenu(menu);
      };
    menu.DropDownItems.Add(removeItem);

    var resetItem = new ToolStripMenuItem(LocalizationManager.Get("BlockedProcessesReset"));
    resetItem.Click += (_, _) =>
      {
        var currentSettings = SettingsManager.CurrentAppSettings;
        // Clearing the list to null makes the next refresh show Rules.DefaultBlockedProcesses
        // again.
        currentSettings.BlockedProcesses = null;
        SettingsManager.Save();
        TransparencyEngine.ResetAll();
        TransparencyEngine.Apply();
        RefreshBlockedProcessesMenu(menu);
      };
    menu.DropDownItems.Add(resetItem);
  }

  static string? PromptForProcessName()
  {
    // The modal dialog is built in code, and the using declaration disposes it after the text box
    // has been read.
    using var form = new Form
    {
      Text = LocalizationManager.Get("BlockedProcessTitle"),
      FormBorderStyle = FormBorderStyle.FixedDialog,
      StartPosition = FormStartPosition.CenterScreen,
      MinimizeBox = false,
      MaximizeBox = false,
      ShowInTaskbar = false,
      AutoSize = true,
      AutoSizeMode = AutoSizeMode.GrowAndShrink
    };

    var label = new Label
    {
      Text = LocalizationManager.Get("BlockedProcessPrompt"),
      AutoSize = true,
      Padding = new Padding(8, 8, 8, 4)
    };
    var textBox = new TextBox
    {
      Margin = new Padding(8, 0, 8, 8),
      Dock = DockStyle.Fill
    };
    var okButton = new Button
    {
      Text = LocalizationManager.Get("OK"),
      DialogResult = DialogResult.OK,
      AutoSize = true
    };
    var cancelButton = new Button
    {
      Text = LocalizationManager.Get("Cancel"),
      DialogResult = DialogResult.Cancel,
      AutoSize = true
    };
    var buttonPanel = new FlowLayoutPanel
    {
      FlowDirection = FlowDirection.LeftToRight,
      WrapContents = false,
      AutoSize = true,
      Padding = new Padding(8, 0, 8, 8),
      Anchor = AnchorStyles.None
    };
    buttonPanel.Controls.Add(okButton);
    buttonPanel.Controls.Add(cancelButton);
    var panel = new TableLayoutPanel
    {
      ColumnCount = 1,
      RowCount = 3,
      AutoSize = true,
      Dock = DockStyle.Fill
    };
    panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    panel.Controls.Add(label, 0, 0);
    panel.Controls.Add(textBox, 0, 1);
    panel.Controls.Add(buttonPanel, 0, 2);
    form.Controls.Add(panel);
    // Enter confirms the dialog and Esc cancels it.
    form.AcceptButton = okButton;
    form.CancelButton = cancelButton;

    if (form.ShowDialog() != DialogResult.OK)
      return null;

    // Trims whitespace and then surrounding quotes. For example, "C:\Apps\notepad.exe" typed with
    // quotes becomes C:\Apps\notepad.exe, and the next step reduces it to notepad.
    var raw = textBox.Text.Trim().Trim('"', '\'');
    if (string.IsNullOrWhiteSpace(raw))
      return null;

    // Reduces a path or file name to the bare name. Input ending in a separator, such as C:\Apps\,
    // gives an empty name, and the method then returns null.
    var candidate = Path.GetFileNameWithoutExtension(Path.GetFileName(raw));
    if (string.IsNullOrWhiteSpace(candidate))
      return null;

    return candidate;
  }

  /// <summary>
  /// When the list is empty, returns null without showing a dialog. Otherwise a drop-down list
  /// offers only the given names, with the first one selected.
  /// </summary>
  static string? PromptForProcessToRemove(List<string> blockedProcessesList)
  {
    if (blockedProcessesList.Count == 0)
      return null;

    using var form = new Form
    {
      Text = LocalizationManager.Get("BlockedProcessRemoveTitle"),
      FormBorderStyle = FormBorderStyle.FixedDialog,
      StartPosition = FormStartPosition.CenterScreen,
      MinimizeBox = false,
      MaximizeBox = false,
      ShowInTaskbar = false,
      AutoSize = true,
      AutoSizeMode = AutoSizeMode.GrowAndShrink
    };

    var label = new Label
    {
      Text = LocalizationManager.Get("BlockedProcessRemovePrompt"),
      AutoSize = true,
      Padding = new Padding(8, 8, 8, 4)
    };
    var comboBox = new ComboBox
    {
      DropDownStyle = ComboBoxStyle.DropDownList,
      Margin = new Padding(8, 0, 8, 8),
      Dock = DockStyle.Fill
    };
    comboBox.Items.AddRange(blockedProcessesList.Cast<object>().ToArray());
    comboBox.SelectedIndex = 0;

    var okButton = new Button
    {
      Text = LocalizationManager.Get("OK"),
      DialogResult = DialogResult.OK,
      AutoSize = true
    };
    var cancelButton = new Button
    {
      Text = LocalizationManager.Get("Cancel"),
      DialogResult = DialogResult.Cancel,
      AutoSize = true
    };
    var buttonPanel = new FlowLayoutPanel
    {
      FlowDirection = FlowDirection.LeftToRight,
      WrapContents = false,
      AutoSize = true,
      Padding = new Padding(8, 0, 8, 8),
      Anchor = AnchorStyles.None
    };
    buttonPanel.Controls.Add(okButton);
    buttonPanel.Controls.Add(cancelButton);
    var panel = new TableLayoutPanel
    {
      ColumnCount = 1,
      RowCount = 3,
      AutoSize = true,
      Dock = DockStyle.Fill
    };
    panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    panel.Controls.Add(label, 0, 0);
    panel.Controls.Add(comboBox, 0, 1);
    panel.Controls.Add(buttonPanel, 0, 2);
    form.Controls.Add(panel);
    form.AcceptButton = okButton;
    form.CancelButton = cancelButton;

    return form.ShowDialog() == DialogResult.OK
      ? comboBox.SelectedItem as string
      : null;
  }

  /// <summary>
  /// Only entry items carry a string Tag; the Add, Remove and Reset items have none, so they are
  /// skipped. The result is normalized like any other list.
  /// </summary>
  static List<BlockedProcessItem> CollectBlockedProcesses(ToolStripMenuItem menu)
  {
    return NormalizeBlockedProcesses(menu.DropDownItems
      .OfType<ToolStripMenuItem>()
      .Where(item => item.Tag is string)
      .Select(item => new BlockedProcessItem
      {
        Name = (string)item.Tag!,
        IsBlocked = item.Checked
      }));
  }

  /// <summary>
  /// Keeps the engine flag, the menu checkmark and the saved setting in step. It is called from the
  /// menu click, where the item is already checked, and it is public so it can also be called from
  /// elsewhere.
  /// </summary>
  public static void SetEnabled(bool enabled)
  {
    TransparencyEngine.Enabled = enabled;

    if (_tray?.ContextMenuStrip is not null)
    {
      // Searching all children finds the item by its name anywhere in the menu tree.
      var items = _tray.ContextMenuStrip.Items.Find(_enabledItemName, true);
      if (items.Length > 0 && items[0] is ToolStripMenuItem menuItem)
        menuItem.Checked = enabled;
    }

    SettingsManager.CurrentAppSettings.Enabled = enabled;
    SettingsManager.Save();

    if (!enabled)
      TransparencyEngine.ResetAll();
    else
      TransparencyEngine.Apply();
  }

  /// <summary>
  /// Formats the modifiers and key as stored in the current settings.
  /// </summary>
  static string CurrentHotkeyText => HotkeySettings.Format(
    SettingsManager.CurrentAppSettings.HotkeyModifiers,
    SettingsManager.CurrentAppSettings.HotkeyKey);

  /// <summary>
  /// The hotkey only appears in the tooltip that UpdateOpacityTexts builds, so this method just
  /// reuses it.
  /// </summary>
  public static void UpdateHotkeyTexts()
  {
    UpdateOpacityTexts();
  }

  static void UpdateOpacityTexts()
  {
    // The cast truncates, so for example an opacity of 200 gives 200/255×100 = 78.4, shown as 78%.
    var percent = (int)(TransparencyEngine.Opacity / 255.0 * 100);
    if (_opacityLabel is not null)
      _opacityLabel.Text = $"{LocalizationManager.Get("Opacity")}: {percent}%";

    var tip = $"velbeRo | {CurrentHotkeyText}\n{LocalizationManager.Get("Opacity")}: {percent}%";
    // The tooltip is cut to its first 63 characters when it runs longer.
    if (_tray is not null)
      _tray.Text = tip.Length <= 63 ? tip : tip[..63];
  }

  /// <summary>Deduplicates case-insensitively and sorts process blocklist entries.</summary>
  internal static List<BlockedProcessItem> NormalizeBlockedProcesses(IEnumerable<BlockedProcessItem> source)
  {
    // Keys ignore case, so the first spelling seen is kept. IsBlocked is ORed across duplicates:
    // "Notepad" (not blocked) and " notepad" (blocked) become a single blocked "Notepad". Names
    // are trimmed and blank ones are skipped, and new objects are created so the input items are
    // never changed.
    var unique = new Dictionary<string, BlockedProcessItem>(StringComparer.OrdinalIgnoreCase);
    foreach (var item in source)
    {
      var name = item.Name?.Trim();
      if (string.IsNullOrWhiteSpace(name))
        continue;

      if (unique.TryGetValue(name, out var existing))
        existing.IsBlocked |= item.IsBlocked;
      else
        unique[name] = new BlockedProcessItem { Name = name, IsBlocked = item.IsBlocked };
    }
    return unique.Values
      .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
      .ToList();
  }
}

static class WindowTracker
{
  /// <summary>
  /// A WinForms timer raises Tick on the UI thread's message loop, once every 1000 ms.
  /// </summary>
  static readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
  static bool _started;

  public static void Start()
  {
    // The guard stops a second call from attaching a duplicate Tick handler.
    if (_started)
      return;

    _started = true;
    _timer.Tick += (_, _) => TransparencyEngine.Apply();
    _timer.Start();
  }
}

static class ApplicationConfiguration
{
  /// <summary>
  /// Must run before any window is created, because SetCompatibleTextRenderingDefault is only
  /// allowed before the first window exists.
  /// </summary>
  public static void Initialize()
  {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    Application.SetHighDpiMode(HighDpiMode.SystemAware);
  }
}
