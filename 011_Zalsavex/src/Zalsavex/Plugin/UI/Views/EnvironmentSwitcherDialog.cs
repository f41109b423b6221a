/*
 * Builds a code-only WPF modal dialog where the user picks a settings preset and two Revit flags,
 * then writes them through SettingsFiles.ApplyAll. The constructor lays out the controls and ends
 * with InitializeDefaults, which reads the given settings file to preselect the preset whose API
 * and hive endpoints match, plus both flags. Each switch applies the choice, sets the switched
 * flag and rebuilds the "Discovered settings" table in place from what SettingsFiles.Find returns.
 * Once any switch has happened, closing the dialog by Switch & Close, Cancel or the title bar
 * makes ShowDialog return true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Settings;
using System.Text.RegularExpressions;
using WpfButton = System.Windows.Controls.Button;
using WpfGrid = System.Windows.Controls.Grid;

namespace Zalsavex.Plugin.UI.Views;

/// <summary>
/// Modal dialog for switching the active settings preset.
/// </summary>
public sealed partial class EnvironmentSwitcherDialog : Window
{
    private readonly ComboBox environmentCombo;
    private readonly CheckBox publishRoomsCheckBox;
    private readonly CheckBox nativeGeometryExportCheckBox;
    private readonly Expander discoveredSettingsExpander;
    /// <summary>
    /// Set after the first successful switch and never reset, so a later Cancel or title-bar close
    /// still reports true.
    /// </summary>
    private bool switched;

    /// <summary>
    /// Creates a switcher for the specified settings file.
    /// </summary>
    /// <param name="settingPath">Path to the settings file to update.</param>
    public EnvironmentSwitcherDialog(string settingPath)
    {
        settingPath.ThrowIfNullOrWhiteSpace(nameof(settingPath));

        this.Title = "Zalsavex Environment Switcher";
        this.Width = 500d;
        this.MinHeight = 180d;
        // Width stays fixed at 500 while the height follows the content, never below 180, so
        // opening the expander grows the window.
        this.SizeToContent = SizeToContent.Height;
        this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this.ResizeMode = ResizeMode.NoResize;
        this.ShowInTaskbar = false;

        this.environmentCombo = new ComboBox
        {
            Margin = new Thickness(0d, 0d, 0d, 12d),
            DisplayMemberPath = nameof(SettingsPreset.DisplayName),
            ItemsSource = SettingsPresets.All
        };
        this.publishRoomsCheckBox = new CheckBox
        {
            Margin = new Thickness(0d, 0d, 0d, 12d),
            Content = "Publish rooms (Revit)"
        };
        this.nativeGeometryExportCheckBox = new CheckBox
        {
            Margin = new Thickness(0d, 0d, 0d, 12d),
            Content = "Native geometry export (Revit)"
        };
        // This single Expander instance stays in the layout; RefreshDiscoveredSettings copies new
        // content into it rather than replacing it.
        this.discoveredSettingsExpander = CreateDiscoveredSettingsExpander();

        var switchButton = new WpfButton { Content = "Switch", MinWidth = 88d, Height = 28d, Margin = new Thickness(0d, 0d, 8d, 0d) };
        switchButton.Click += (_, _) => OnSwitchClicked(false);

        // IsDefault lets Enter trigger Switch & Close, and IsCancel on the Cancel button lets
        // Escape trigger Cancel.
        var switchCloseButton = new WpfButton { Content = "Switch & Close", MinWidth = 112d, Height = 28d, Margin = new Thickness(0d, 0d, 8d, 0d), IsDefault = true };
        switchCloseButton.Click += (_, _) => OnSwitchClicked(true);

        var cancelButton = new WpfButton { Content = "Cancel", MinWidth = 88d, Height = 28d, IsCancel = true };
        cancelButton.Click += (_, _) => OnCancelClicked();

        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        buttons.Children.Add(switchButton);
        buttons.Children.Add(switchCloseButton);
        buttons.Children.Add(cancelButton);

        var layout = new StackPanel { Margin = new Thickness(16d) };
        layout.Children.Add(new TextBlock { Text = "Environment", Margin = new Thickness(0d, 0d, 0d, 4d) });
        layout.Children.Add(this.environmentCombo);
        layout.Children.Add(this.publishRoomsCheckBox);
        layout.Children.Add(this.nativeGeometryExportCheckBox);
        layout.Children.Add(this.discoveredSettingsExpander);
        layout.Children.Add(buttons);
        this.Content = layout;

        // Covers closing through the title bar after a Switch, so the caller still sees true;
        // without a switch the result stays unset and ShowDialog returns false.
        this.Closing += (_, _) =>
        {
            if (this.switched)
            {
                this.DialogResult = true;
            }

            return;

        };
        // Runs last because it sets selections on controls that must already exist.
        this.InitializeDefaults(settingPath);
    }

    /// <summary>
    /// Shows the settings switcher modally.
    /// </summary>
    /// <param name="settingPath">Settings file to display.</param>
    /// <param name="ownerHandle">Optional native owner window handle.</param>
    public static bool? ShowModal(string settingPath, IntPtr ownerHandle = default)
    {
        // The dialog asks for CenterOwner, but with no owner handle there is nothing to center on,
        // so the screen is used instead.
        var dialog = new EnvironmentSwitcherDialog(settingPath);

        if (ownerHandle != IntPtr.Zero)
        {
            // Attaching the native handle as owner places the WPF dialog over the host
            // application's window.
            new System.Windows.Interop.WindowInteropHelper(dialog).Owner = ownerHandle;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        return dialog.ShowDialog();
    }

    private void InitializeDefaults(string settingPath)
    {
        // A missing or unreadable file gives null, which falls back to the first preset and lets
        // the flag resolvers run with no current file.
        SettingsFileInfo? current = TryLoad(settingPath);
        SettingsPreset? matchedPreset = current is null
            ? null
            : MatchPreset(current.EnvironmentOptions);

        // A file whose endpoints match no preset also lands on the first preset.
        this.environmentCombo.SelectedItem = matchedPreset ?? SettingsPresets.All[0];
        this.publishRoomsCheckBox.IsChecked = ResolvePublishRooms(current);
        this.nativeGeometryExportCheckBox.IsChecked = ResolveNativeGeometryExport(current);
    }

    private void OnSwitchClicked(bool closeAfterSwitch)
    {
        // With no preset selected nothing is written and switched stays false.
        if (this.environmentCombo.SelectedItem is not SettingsPreset preset)
        {
            return;
        }

        // IsChecked is a nullable bool, so an indeterminate box counts as false.
        bool publishRooms = this.publishRoomsCheckBox.IsChecked == true;
        bool nativeGeometryExport = this.nativeGeometryExportCheckBox.IsChecked == true;

        // The path given to the constructor is used only to read defaults; ApplyAll receives just
        // the preset and the two flags.
        SettingsFiles.ApplyAll(
            preset,
            publishRooms,
            nativeGeometryExport: nativeGeometryExport);

        this.switched = true;
        // Keeps the table current when the dialog stays open after the plain Switch button.
        this.RefreshDiscoveredSettings();

        if (closeAfterSwitch)
        {
            this.DialogResult = true;
            this.Close();
        }
    }

    private void OnCancelClicked()
    {
        // A Cancel after an earlier Switch still reports true, since files were already changed.
        this.DialogResult = this.switched;
        this.Close();
    }

    private void RefreshDiscoveredSettings()
    {
        // Builds a fresh expander only to borrow its parts, so the header count updates, for
        // example to "Discovered settings (3)", and the section collapses again.
        Expander replacement = CreateDiscoveredSettingsExpander();
        this.discoveredSettingsExpander.Header = replacement.Header;
        this.discoveredSettingsExpander.Content = replacement.Content;
        this.discoveredSettingsExpander.IsExpanded = replacement.IsExpanded;
    }

    private static Expander CreateDiscoveredSettingsExpander()
    {
        // Discovery failures come back as an empty list, which shows "No settings files found."
        // instead of a table.
        IReadOnlyList<SettingsFileInfo> infos = TryFindAll();
        UIElement detailsContent = infos.Count == 0
            ? new TextBlock
            {
                Text = "No settings files found.",
                Opacity = 0.7d
            }
            : CreateDiscoveredSettingsTable(infos);

        // Caps the table at 180 pixels; longer lists scroll instead of stretching the window.
        var scrollViewer = new ScrollViewer
        {
            MaxHeight = 180d,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            Content = detailsContent
        };

        return new Expander
        {
            Header = $"Discovered settings ({infos.Count})",
            Margin = new Thickness(0d, 0d, 0d, 16d),
            IsExpanded = false,
            Content = scrollViewer
        };
    }

    private static WpfGrid CreateDiscoveredSettingsTable(IReadOnlyList<SettingsFileInfo> infos)
    {
        var table = new WpfGrid
        {
            Margin = new Thickness(0d, 4d, 0d, 0d),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };

        // Five auto-sized columns, matching the five headers added below.
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AddTableHeaderCell(table, 0, "Host");
        AddTableHeaderCell(table, 1, "Version");
        AddTableHeaderCell(table, 2, "Environment");
        AddTableHeaderCell(table, 3, "Rooms");
        AddTableHeaderCell(table, 4, "Native");

        // Row 0 holds the headers, so data rows start at 1.
        int row = 1;
        // Sorts by host name, then version text, then environment label, all case-insensitive; a
        // path with no recognised version sorts as an empty string, ahead of the rest.
        foreach (SettingsFileInfo info in infos
            .OrderBy(info => info.Host.ToString(), StringComparer.OrdinalIgnoreCase)
            .ThenBy(info => TryGetHostVersion(info.Location) ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(info => FormatEnvironmentLabel(info.EnvironmentOptions), StringComparer.OrdinalIgnoreCase))
        {
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AddTableCell(table, row, 0, info.Host.ToString());
            // The dash marks a location where no version pattern matched.
            AddTableCell(table, row, 1, TryGetHostVersion(info.Location) ?? "—");
            AddTableCell(table, row, 2, FormatEnvironmentLabel(info.EnvironmentOptions));
            // The Rooms and Native columns apply only to Revit files; a null flag there shows
            // "no".
            AddTableCell(
                table,
                row,
                3,
                info.Host == SettingsHost.Revit
                    ? (info.PublishRoomBoundaries == true ? "yes" : "no")
                    : "—");
            AddTableCell(
                table,
                row,
                4,
                info.Host == SettingsHost.Revit
                    ? (info.NativeGeometryExport == true ? "yes" : "no")
                    : "—");
            row++;
        }

        return table;
    }

    private static void AddTableHeaderCell(WpfGrid table, int column, string text)
    {
        var cell = new TextBlock
        {
            Text = text,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Margin = new Thickness(0d, 0d, 16d, 6d)
        };
        WpfGrid.SetRow(cell, 0);
        WpfGrid.SetColumn(cell, column);
        table.Children.Add(cell);
    }

    private static void AddTableCell(WpfGrid table, int row, int column, string text)
    {
        var cell = new TextBlock
        {
            Text = text,
            Margin = new Thickness(0d, 0d, 16d, 4d),
            TextWrapping = System.Windows.TextWrapping.NoWrap
        };
        WpfGrid.SetRow(cell, row);
        WpfGrid.SetColumn(cell, column);
        table.Children.Add(cell);
    }

    /// <summary>
    /// Any exception from discovery yields an empty list, so the dialog still opens.
    /// </summary>
    private static IReadOnlyList<SettingsFileInfo> TryFindAll()
    {
        try
        {
            return SettingsFiles.Find();
        }
        catch (Exception)
        {
            return Array.Empty<SettingsFileInfo>();
        }
    }

    /// <summary>
    /// Labels drop the leading "Zalsavex " prefix, so "Zalsavex Staging" shows as "Staging"; presets
    /// without that prefix keep their full name.
    /// </summary>
    private static string FormatEnvironmentLabel(SettingsEnvironmentOptions options)
    {
        // Settings whose endpoints match no preset are labelled "Unknown".
        SettingsPreset? preset = MatchPreset(options);
        if (preset is null)
        {
            return "Unknown";
        }

        if (preset.DisplayName.StartsWith("Zalsavex ", StringComparison.Ordinal))
        {
            return preset.DisplayName.Substring("Zalsavex ".Length);
        }

        return preset.DisplayName;
    }

    /// <summary>
    /// Reads a host version from folder names in the path; the first pattern that matches wins, so
    /// an Addins year takes precedence.
    /// </summary>
    private static string? TryGetHostVersion(string location)
    {
        // The patterns look for backslashes, so forward slashes are first turned into the platform
        // separator, which on Windows is a backslash.
        string normalized = location.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

        // For example "...\Addins\2024\Zalsavex\settings.json" gives "2024".
        Match revitAddinsMatch = Regex.Match(normalized, @"\\Addins\\(\d{4})\\", RegexOptions.IgnoreCase);
        if (revitAddinsMatch.Success)
        {
            return revitAddinsMatch.Groups[1].Value;
        }

        // Matches folder names such as "Revit2023" or "RevitPlugin2023", giving "2023".
        Match revitPluginMatch = Regex.Match(normalized, @"Revit(?:Plugin)?(\d{4})", RegexOptions.IgnoreCase);
        if (revitPluginMatch.Success)
        {
            return revitPluginMatch.Groups[1].Value;
        }

        // Takes one digit only, so "RhinoPlugin8" gives "8".
        Match rhinoPluginMatch = Regex.Match(normalized, @"Rhino(?:Plugin)?(\d)", RegexOptions.IgnoreCase);
        return rhinoPluginMatch.Success ? rhinoPluginMatch.Groups[1].Value : null;
    }

    private static SettingsFileInfo? TryLoad(string settingPath)
    {
        // Checking existence first returns null for a missing file without raising an exception.
        if (!File.Exists(settingPath))
        {
            return null;
        }

        try
        {
            return SettingsFiles.Load(settingPath);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Presets are tried in list order, so when two share the same endpoints the earlier one is
    /// returned.
    /// </summary>
    private static SettingsPreset? MatchPreset(SettingsEnvironmentOptions options)
    {
        foreach (SettingsPreset preset in SettingsPresets.All)
        {
            if (SameEnvironment(preset.Options, options))
            {
                return preset;
            }
        }

        return null;
    }

    /// <summary>
    /// A Revit file supplies its own flag, null counting as false; for a file from another host, or
    /// no file at all, the value comes from ResolvePublishRoomsFromRevitFiles, given that file's
    /// environment or null.
    /// </summary>
    private static bool ResolvePublishRooms(SettingsFileInfo? current)
    {
        if (current is not null)
        {
            if (current.Host != SettingsHost.Revit)
            {
                return ResolvePublishRoomsFromRevitFiles(current.EnvironmentOptions);
            }

            return current.PublishRoomBoundaries == true;
        }

        return ResolvePublishRoomsFromRevitFiles(null);
    }

    /// <summary>
    /// Follows the same rules as ResolvePublishRooms, for the native geometry export flag.
    /// </summary>
    private static bool ResolveNativeGeometryExport(SettingsFileInfo? current)
    {
        if (current is not null)
        {
            if (current.Host != SettingsHost.Revit)
            {
                return ResolveNativeGeometryExportFromRevitFiles(current.EnvironmentOptions);
            }

            return current.NativeGeometryExport == true;
        }

        return ResolveNativeGeometryExportFromRevitFiles(null);
    }

    /// <summary>
    /// Only the API and hive endpoints decide a match, compared case-insensitively; two null
    /// endpoints count as equal.
    /// </summary>
    private static bool SameEnvironment(SettingsEnvironmentOptions left, SettingsEnvironmentOptions right)
    {
        return string.Equals(left.ApiEndpoint, right.ApiEndpoint, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.HiveEndpoint, right.HiveEndpoint, StringComparison.OrdinalIgnoreCase);
    }
}
