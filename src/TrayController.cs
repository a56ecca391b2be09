/*
 * Builds the notification-area icon and its context menu, which hold every control for opacity,
 * on/off, foreground-only mode, the blocked-process list and language. Most handlers follow one
 * pattern: change TransparencyEngine, copy the value into SettingsManager.CurrentAppSettings, call
 * Save, then run ResetAll and/or Apply or restart the application. Init must run before SetEnabled
 * can sync the Enabled checkbox, because SetEnabled finds it through the static _tray. The
 * blocked-process submenu treats its own checked items as the working list and rebuilds itself
 * after each add, remove or reset.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;

internal static class TrayController
{
    /// <summary>
    /// Both stay null until Init runs, so UpdateOpacityTexts and SetEnabled check them before use.
    /// </summary>
    private static NotifyIcon? _tray;
    private static ToolStripLabel? _opacityLabel;
    /// <summary>
    /// Lets SetEnabled find the Enabled item with Items.Find when the toggle comes from the hotkey
    /// rather than the menu.
    /// </summary>
    private const string _enabledItemName = "enabledItem";

    public static void Init()
    {
        // The tooltip set here is replaced almost at once, when UpdateOpacityTexts runs below and
        // adds the opacity percentage.
        _tray = new NotifyIcon
        {
            Icon = new Icon(typeof(TrayController), "velbeRo.assets.velbeRo.ico"),
            Visible = true,
            Text = $"velbeRo | {LocalizationManager.Get("Hotkey")}"
        };

        var menu = new ContextMenuStrip();

        // Created before the first UpdateOpacityTexts call so that call can fill in its text.
        _opacityLabel = new ToolStripLabel();

        UpdateOpacityTexts();

        // The slider uses the same 0–255 byte scale as TransparencyEngine.Opacity, limited to
        // 80–255; at the lower bound the label shows 31% (80 / 255 × 100 = 31.4, truncated).
        var opacitySlider = new OpacitySlider
        {
            Minimum = 80,
            Maximum = 255,
            Value = TransparencyEngine.Opacity,
            Width = 128
        };

        // Every value change writes the settings file, so one drag across the slider saves once
        // per step.
        opacitySlider.ValueChanged += (_, _) =>
        {
            TransparencyEngine.Opacity = (byte)opacitySlider.Value;
            SettingsManager.CurrentAppSettings.Opacity = TransparencyEngine.Opacity;
            SettingsManager.Save();
            UpdateOpacityTexts();
        };

        // With CheckOnClick the item flips Checked before Click is raised, so the handler reads
        // the new state.
        var enabledItem = new ToolStripMenuItem(LocalizationManager.Get("Enabled"))
        {
            Name = _enabledItemName,
            Checked = TransparencyEngine.Enabled,
            CheckOnClick = true
        };

        enabledItem.Click += (_, _) =>
        {
            // Routed through SetEnabled so the menu and the hotkey share one path for saving and
            // applying or resetting.
            SetEnabled(enabledItem.Checked);
        };

        var foregroundOnlyItem = new ToolStripMenuItem(LocalizationManager.Get("ForegroundOnly"))
        {
            Checked = TransparencyEngine.ForegroundOnly,
            CheckOnClick = true
        };

        foregroundOnlyItem.Click += (_, _) =>
        {
            TransparencyEngine.ForegroundOnly = foregroundOnlyItem.Checked;
            SettingsManager.CurrentAppSettings.ForegroundOnly = TransparencyEngine.ForegroundOnly;
            SettingsManager.Save();
        };

        var blockListMenu = BuildBlockedProcessesMenu();

        var languageMenu = new ToolStripMenuItem(LocalizationManager.Get("Language"));

        // Sorted by display name for the menu, while the language code is what gets stored.
        foreach (var language in LocalizationManager.GetSupportedLanguages()
            .Select(languageCode => new
            {
                Code = languageCode,
                Name = LocalizationManager.GetLanguageDisplayName(languageCode)
            })
            .OrderBy(language => language.Name))
        {
            var languageItem = new ToolStripMenuItem(language.Name)
            {
                Checked = SettingsManager.CurrentAppSettings.Language == language.Code,
                CheckOnClick = true
            };

            // Most menu texts are fetched only once, while Init builds the menu, so the new
            // language takes effect through a restart after saving.
            languageItem.Click += (_, _) =>
            {
                SettingsManager.CurrentAppSettings.Language = language.Code;
                SettingsManager.Save();
                Application.Restart();
            };

            languageMenu.DropDownItems.Add(languageItem);
        }

        // A null Language setting means the system default, so this item is checked only when no
        // language was picked.
        var systemDefaultLanguageItem = new ToolStripMenuItem(LocalizationManager.Get("SystemDefault"))
        {
            Checked = SettingsManager.CurrentAppSettings.Language is null,
            CheckOnClick = true
        };

        systemDefaultLanguageItem.Click += (_, _) =>
        {
            SettingsManager.CurrentAppSettings.Language = null;
            SettingsManager.Save();
            Application.Restart();
        };

        // Inserted after the sorted loop so it stays at the top, above a separator, instead of
        // being sorted in among the languages.
        languageMenu.DropDownItems.Insert(0, systemDefaultLanguageItem);
        languageMenu.DropDownItems.Insert(1, new ToolStripSeparator());

        menu.Items.Add(_opacityLabel);
        menu.Items.Add(new ToolStripControlHost(opacitySlider));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(enabledItem);
        menu.Items.Add(foregroundOnlyItem);
        menu.Items.Add(blockListMenu);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(LocalizationManager.Get("ResetTransparency"), null, (_, _) =>
        {
            TransparencyEngine.ResetAll();
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(languageMenu);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(LocalizationManager.Get("About"), null, (_, _) =>
        {
            // Falls back to the localized "Unknown" when the assembly has no version.
            string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? LocalizationManager.Get("Unknown");
            MessageBox.Show(
                "velbeRo\n" +
                $"{LocalizationManager.Get("AboutVersion")} {version}\n" +
                "Copyright © 2026 Alex Sample\n\n" +
                $"{LocalizationManager.Get("AboutDescription")}\n\n" +
                $"{LocalizationManager.Get("AboutHotkey")}: {LocalizationManager.Get("Hotkey")}",
                LocalizationManager.Get("About"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        });
        menu.Items.Add(new ToolStripSeparator());
        // Saves and runs ResetAll before Application.Exit, which then raises ApplicationExit and
        // the disposal below.
        menu.Items.Add(LocalizationManager.Get("Exit"), null, (_, _) =>
        {
            SettingsManager.Save();
            TransparencyEngine.ResetAll();
            Application.Exit();
        });

        _tray.ContextMenuStrip = menu;

        // Left undisposed, the icon stays in the tray after exit, and Mono's finalizers touch the
        // closed display at shutdown.
        Application.ApplicationExit += (_, _) =>
        {
            menu.Dispose();
            _tray.Dispose();
        };
    }

    /// <summary>
    /// The submenu item is created once; RefreshBlockedProcessesMenu refills its drop-down in
    /// place, so its slot in the main menu never changes.
    /// </summary>
    private static ToolStripMenuItem BuildBlockedProcessesMenu()
    {
        var menu = new ToolStripMenuItem(LocalizationManager.Get("BlockedProcesses"));
        RefreshBlockedProcessesMenu(menu);
        return menu;
    }

    private static void RefreshBlockedProcessesMenu(ToolStripMenuItem menu)
    {
        // Clearing first drops the old items and their handlers, so repeated refreshes never
        // duplicate entries.
        menu.DropDownItems.Clear();

        // A null setting means the user has no list of their own, so the defaults are shown; the
        // reset item relies on this by setting null.
        var currentBlockedProcesses = SettingsManager.CurrentAppSettings.BlockedProcesses ?? [.. Rules.DefaultBlockedProcesses];

        // Trimmed, de-duplicated and sorted, e.g. "Foo" and " foo " become one "Foo" entry.
        var entries = NormalizeBlockedProcesses(currentBlockedProcesses);
        if (entries.Count == 0)
        {
            // This placeholder has no Tag, so the Tag filters in the handlers below never mistake
            // it for a process.
            menu.DropDownItems.Add(new ToolStripMenuItem(LocalizationManager.Get("None")) { Enabled = false });
        }
        else
        {
            foreach (var blockedProcess in entries)
            {
                // Tag holds the bare name so handlers can rebuild the full list from the items'
                // Tag and Checked values alone.
                var processItem = new ToolStripMenuItem(blockedProcess.Name)
                {
                    Checked = blockedProcess.IsBlocked,
                    CheckOnClick = true,
                    Tag = blockedProcess.Name
                };

                processItem.Click += (_, _) =>
                {
                    // By now the clicked item already shows its new check state, so scanning all
                    // tagged items gives the complete updated list.
                    var changed = NormalizeBlockedProcesses(menu.DropDownItems
                        .OfType<ToolStripMenuItem>()
                        .Where(item => item.Tag is string)
                        .Select(item => new BlockedProcessItem
                        {
                            Name = (string)item.Tag!,
                            IsBlocked = item.Checked
                        }));

                    SettingsManager.CurrentAppSettings.BlockedProcesses = changed;
                    SettingsManager.Save();
                    // ResetAll then Apply makes windows that were just unblocked or blocked get
                    // re-evaluated at once.
                    TransparencyEngine.ResetAll();
                    TransparencyEngine.Apply();
                };

                menu.DropDownItems.Add(processItem);
            }
        }

        menu.DropDownItems.Add(new ToolStripSeparator());

        var addItem = new ToolStripMenuItem(LocalizationManager.Get("BlockedProcessesAdd"));
        addItem.Click += (_, _) =>
        {
            // Null means the dialog was cancelled or the input held no usable name.
            var processName = PromptForProcessName();
            if (processName is null)
            {
                return;
            }

            // Read from the menu items rather than settings so the current check states are
            // carried into the new list.
            var blockedProcesses = NormalizeBlockedProcesses(menu.DropDownItems
                .OfType<ToolStripMenuItem>()
                .Where(item => item.Tag is string)
                .Select(item => new BlockedProcessItem
                {
                    Name = (string)item.Tag!,
                    IsBlocked = item.Checked
                }));

            // Matching ignores case, so adding a name that is already listed re-checks it instead
            // of adding a duplicate; e.g. an unchecked "Notepad" plus input "notepad.exe" gives
            // "notepad", which matches and sets IsBlocked.
            var existing = blockedProcesses.FirstOrDefault(entry => entry.Name.Equals(processName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.IsBlocked = true;
            }
            else
            {
                blockedProcesses.Add(new BlockedProcessItem
                {
                    Name = processName,
                    IsBlocked = true
                });
            }

            // Normalizing again sorts a newly added name into its place.
            SettingsManager.CurrentAppSettings.BlockedProcesses = NormalizeBlockedProcesses(blockedProcesses);
            SettingsManager.Save();
            TransparencyEngine.ResetAll();
            TransparencyEngine.Apply();
            // Rebuilt so the new entry shows up as a checked item with its own handler.
            RefreshBlockedProcessesMenu(menu);
        };
        menu.DropDownItems.Add(addItem);

        var removeItem = new ToolStripMenuItem(LocalizationManager.Get("BlockedProcessesRemove"));
        removeItem.Click += (_, _) =>
        {
            // entries comes from this build of the menu; adds, removes and resets all rebuild it
            // and check toggles keep the names, so it matches the visible items.
            var processName = PromptForProcessToRemove(entries.Select(item => item.Name).ToList());
            if (processName is null)
            {
                return;
            }

            var blockedProcesses = NormalizeBlockedProcesses(menu.DropDownItems
                .OfType<ToolStripMenuItem>()
                .Where(item => item.Tag is string)
                .Select(item => new BlockedProcessItem
                {
                    Name = (string)item.Tag!,
                    IsBlocked = item.Checked
                }));

            // Removal ignores case and drops the entry whether it was checked or not.
            var updated = blockedProcesses
                .Where(item => !item.Name.Equals(processName, StringComparison.OrdinalIgnoreCase))
                .ToList();

            SettingsManager.CurrentAppSettings.BlockedProcesses = updated;
            SettingsManager.Save();
            TransparencyEngine.ResetAll();
            TransparencyEngine.Apply();

            RefreshBlockedProcessesMenu(menu);
        };

        // Disabled with an empty list; the dialog itself also returns null for an empty list.
        removeItem.Enabled = entries.Count > 0;
        menu.DropDownItems.Add(removeItem);

        var resetItem = new ToolStripMenuItem(LocalizationManager.Get("BlockedProcessesReset"));
        resetItem.Click += (_, _) =>
        {
            // Setting null, not an empty list, brings back the defaults on the next refresh.
            SettingsManager.CurrentAppSettings.BlockedProcesses = null;
            SettingsManager.Save();
            TransparencyEngine.ResetAll();
            TransparencyEngine.Apply();
            RefreshBlockedProcessesMenu(menu);
        };

        menu.DropDownItems.Add(resetItem);
    }

    /// <summary>
    /// Shows a modal text-entry dialog and reduces the input to a bare process name, or returns
    /// null. The using disposes the form and its controls when the method returns, after
    /// textBox.Text has been read.
    /// </summary>
    private static string? PromptForProcessName()
    {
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

        var buttonsPanel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(8, 0, 8, 8),
            Anchor = AnchorStyles.None
        };

        buttonsPanel.Controls.Add(okButton);
        buttonsPanel.Controls.Add(cancelButton);

        var layout = new TableLayoutPanel
        {
            ColumnCount = 1,
            RowCount = 3,
            AutoSize = true,
            Dock = DockStyle.Fill
        };

        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.Controls.Add(label, 0, 0);
        layout.Controls.Add(textBox, 0, 1);
        layout.Controls.Add(buttonsPanel, 0, 2);

        form.Controls.Add(layout);
        // Enter triggers OK and Esc triggers Cancel.
        form.AcceptButton = okButton;
        form.CancelButton = cancelButton;

        var result = form.ShowDialog();
        if (result != DialogResult.OK)
        {
            return null;
        }

        // Strips surrounding whitespace and then quotes, so a pasted quoted path works:
        // "\"C:\\Apps\\Tool.exe\"" becomes C:\Apps\Tool.exe here.
        var input = textBox.Text.Trim().Trim('"', '\'');
        if (string.IsNullOrWhiteSpace(input))
        {
            return null;
        }

        // Keeps only the file name without its last extension: C:\Apps\Tool.exe gives "Tool", a
        // plain "notepad" stays as is, and "my.app.exe" gives "my.app".
        var processName = System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetFileName(input));

        // Input ending in a path separator leaves an empty name here, which counts as a cancel.
        if (string.IsNullOrWhiteSpace(processName))
        {
            return null;
        }

        return processName;
    }


    /// <summary>
    /// Lets the user pick one listed name from a drop-down and returns it, or null on cancel.
    /// </summary>
    private static string? PromptForProcessToRemove(List<string> blockedProcessesList)
    {
        // Needed because setting SelectedIndex to 0 on an empty combo box would throw.
        if (blockedProcessesList.Count == 0)
        {
            return null;
        }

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
        // Preselecting the first entry means OK always returns a name.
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

        var buttonsPanel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(8, 0, 8, 8),
            Anchor = AnchorStyles.None
        };

        buttonsPanel.Controls.Add(okButton);
        buttonsPanel.Controls.Add(cancelButton);

        var layout = new TableLayoutPanel
        {
            ColumnCount = 1,
            RowCount = 3,
            AutoSize = true,
            Dock = DockStyle.Fill
        };

        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.Controls.Add(label, 0, 0);
        layout.Controls.Add(comboBox, 0, 1);
        layout.Controls.Add(buttonsPanel, 0, 2);

        form.Controls.Add(layout);
        form.AcceptButton = okButton;
        form.CancelButton = cancelButton;

        var result = form.ShowDialog();
        if (result != DialogResult.OK)
        {
            return null;
        }

        return comboBox.SelectedItem as string;
    }

    /// <summary>
    /// Shared by the Enabled menu item and the global hotkey in MainForm. It changes the engine
    /// state, syncs the checkbox, saves, and then either resets every window or applies
    /// transparency right away.
    /// </summary>
    public static void SetEnabled(bool enabled)
    {
        TransparencyEngine.Enabled = enabled;

        // When the call comes from the menu the checkbox has already flipped; from the hotkey it
        // has not. Before Init, _tray is null and the sync is skipped.
        if (_tray?.ContextMenuStrip is not null)
        {
            // Searches nested items by Name, so the lookup still works if the item moves into a
            // submenu.
            var found = _tray.ContextMenuStrip.Items.Find(_enabledItemName, true);
            if (found.Length > 0 && found[0] is ToolStripMenuItem enabledItem)
            {
                enabledItem.Checked = enabled;
            }
        }

        SettingsManager.CurrentAppSettings.Enabled = enabled;
        SettingsManager.Save();

        if (!enabled)
        {
            TransparencyEngine.ResetAll();
        }
        else
        {
            TransparencyEngine.Apply();
        }
    }

    private static void UpdateOpacityTexts()
    {
        // The percentage is truncated: 128 gives 128 / 255 × 100 = 50.2, shown as 50%, and 255
        // gives 100%.
        var opacityPercent = (int)(TransparencyEngine.Opacity / 255.0 * 100);
        if (_opacityLabel is not null)
        {
            _opacityLabel.Text = $"{LocalizationManager.Get("Opacity")}: {opacityPercent}%";
        }

        if (_tray is not null)
        {
            _tray.Text = $"velbeRo | {LocalizationManager.Get("Hotkey")}\n{LocalizationManager.Get("Opacity")}: {opacityPercent}%";
        }
    }

    /// <summary>
    /// Trims names, drops null or blank ones, and merges names that differ only in case, keeping
    /// the first spelling and blocking the entry if any duplicate was blocked. It builds new items,
    /// so the caller's objects are left unchanged. Example: "Foo" unblocked, " foo " blocked and ""
    /// give one blocked "Foo".
    /// </summary>
    internal static List<BlockedProcessItem> NormalizeBlockedProcesses(IEnumerable<BlockedProcessItem> source)
    {
        var normalized = new Dictionary<string, BlockedProcessItem>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in source)
        {
            var key = item.Name?.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            if (normalized.TryGetValue(key, out var existing))
            {
                existing.IsBlocked = existing.IsBlocked || item.IsBlocked;
                continue;
            }

            normalized[key] = new BlockedProcessItem
            {
                Name = key,
                IsBlocked = item.IsBlocked
            };
        }

        // Sorted ignoring case so the menu order does not depend on the order in which entries
        // were added.
        return normalized.Values.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
