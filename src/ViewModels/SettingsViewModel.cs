/*
 * Exposes launcher settings to data binding as properties that read from and write straight into
 * the settings object held by a SettingsStore. Each plain setter hands Apply an update lambda and
 * a change check; Apply writes the field, saves the store and raises a notification for that
 * property. Language and theme live in the shared Loc and ThemeService state, so their setters
 * change that state first, then persist it and notify every property that depends on it.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using SolnoMex.Localization;
using SolnoMex.Models;
using SolnoMex.Mvvm;
using SolnoMex.Services;
using Microsoft.Win32;

namespace SolnoMex.ViewModels;

public sealed class SettingsViewModel : ObservableObject
{
    private readonly SettingsStore _store;
    private readonly RelayCommand _browseGamePath;
    /// <summary>
    /// Created on first read of RegenerateNickCommand through ??=, then reused.
    /// </summary>
    private RelayCommand? _regenerateNick;

    public SettingsViewModel(SettingsStore store)
    {
        _store = store;
        _browseGamePath = new RelayCommand(BrowseGamePath);
    }

    public RelayCommand BrowseGamePathCommand => _browseGamePath;

    public string Nick
    {
        get => _store.Settings.Nick ?? string.Empty;
        // The check compares against the stored value, not the getter's result, so assigning an
        // empty string while Nick is stored as null counts as a change and stores the empty
        // string.
        set => Apply(s => s.Nick = value, _store.Settings.Nick != value);
    }

    public string GamePath
    {
        get => _store.Settings.GamePath ?? string.Empty;
        set => Apply(s => s.GamePath = value, _store.Settings.GamePath != value);
    }

    public bool RunAsAdmin
    {
        get => _store.Settings.RunAsAdmin;
        set => Apply(s => s.RunAsAdmin = value, _store.Settings.RunAsAdmin != value);
    }

    public bool SkipBattlEye
    {
        get => _store.Settings.SkipBattlEye;
        set => Apply(s => s.SkipBattlEye = value, _store.Settings.SkipBattlEye != value);
    }

    public bool WindowMode
    {
        get => _store.Settings.WindowMode;
        set => Apply(s => s.WindowMode = value, _store.Settings.WindowMode != value);
    }

    public bool NoSplash
    {
        get => _store.Settings.NoSplash;
        set => Apply(s => s.NoSplash = value, _store.Settings.NoSplash != value);
    }

    public bool SkipIntro
    {
        get => _store.Settings.SkipIntro;
        set => Apply(s => s.SkipIntro = value, _store.Settings.SkipIntro != value);
    }

    public bool NoPause
    {
        get => _store.Settings.NoPause;
        set => Apply(s => s.NoPause = value, _store.Settings.NoPause != value);
    }

    public bool FilePatching
    {
        get => _store.Settings.FilePatching;
        set => Apply(s => s.FilePatching = value, _store.Settings.FilePatching != value);
    }

    public bool NewErrorsAreWarnings
    {
        get => _store.Settings.NewErrorsAreWarnings;
        set => Apply(s => s.NewErrorsAreWarnings = value, _store.Settings.NewErrorsAreWarnings != value);
    }

    public string Logs
    {
        // Shows DefaultLogDir while nothing is stored; writing that same text back stores it,
        // because null differs from it.
        get => _store.Settings.Logs ?? LaunchOptionsBuilder.DefaultLogDir;
        set => Apply(s => s.Logs = value, _store.Settings.Logs != value);
    }

    public string ServerPassword
    {
        get => _store.Settings.ServerPassword ?? string.Empty;
        set => Apply(s => s.ServerPassword = value, _store.Settings.ServerPassword != value);
    }

    public string ProfilesPath
    {
        get => _store.Settings.ProfilesPath ?? string.Empty;
        set => Apply(s => s.ProfilesPath = value, _store.Settings.ProfilesPath != value);
    }

    public string ExtraArgs
    {
        get => _store.Settings.ExtraArgs ?? string.Empty;
        set => Apply(s => s.ExtraArgs = value, _store.Settings.ExtraArgs != value);
    }

    public RelayCommand RegenerateNickCommand => _regenerateNick ??= new RelayCommand(RegenerateNick);

    public IReadOnlyList<LanguageOption> Languages => Loc.Options;

    public LanguageOption SelectedLanguage
    {
        // Falls back to the first option when no code matches the current language, so Options
        // must hold at least one entry.
        get => Loc.Options.FirstOrDefault(o => o.Code == Loc.Current.Language) ?? Loc.Options[0];
        set
        {
            // Null or the already active code does nothing, so no save or notifications happen.
            if (value is null || value.Code == Loc.Current.Language) return;
            SetLanguage(value.Code);
        }
    }

    public bool IsRussian
    {
        get => Loc.Current.Language == LanguageCatalog.Russian;
        set
        {
            // Only true acts; the false pushed to the other option of a pair is ignored, so one
            // switch never triggers a second one.
            if (value) SetLanguage(LanguageCatalog.Russian);
        }
    }

    public bool IsEnglish
    {
        get => Loc.Current.Language == LanguageCatalog.English;
        set
        {
            if (value) SetLanguage(LanguageCatalog.English);
        }
    }

    public bool IsDarkTheme
    {
        get => ThemeService.Active == ThemeService.Dark;
        set
        {
            if (value) SetTheme(ThemeService.Dark);
        }
    }

    public bool IsLightTheme
    {
        get => ThemeService.Active == ThemeService.Light;
        set
        {
            if (value) SetTheme(ThemeService.Light);
        }
    }

    private void SetLanguage(string code)
    {
        if (code == Loc.Current.Language) return;

        Loc.Current.Language = code;
        _store.Settings.Language = code;
        _store.Save();
        // Every property listed here reads Loc.Current.Language, so each must be re-read after the
        // switch.
        OnPropertyChanged(nameof(Languages));
        OnPropertyChanged(nameof(SelectedLanguage));
        OnPropertyChanged(nameof(IsRussian));
        OnPropertyChanged(nameof(IsEnglish));
    }

    private void SetTheme(string theme)
    {
        if (theme == ThemeService.Active) return;

        // The theme is applied before it is persisted, so if Apply throws, nothing is saved.
        ThemeService.Apply(theme);
        _store.Settings.Theme = theme;
        _store.Save();
        OnPropertyChanged(nameof(IsDarkTheme));
        OnPropertyChanged(nameof(IsLightTheme));
    }

    /// <summary>
    /// A notification with an empty property name tells WPF bindings to re-read every property of
    /// this object.
    /// </summary>
    public void Refresh() => OnPropertyChanged(string.Empty);

    private void BrowseGamePath()
    {
        var dialog = new OpenFolderDialog
        {
            Title = Loc.Current[LocKeys.Settings.GamePathDialogTitle],
        };
        // An empty or missing path fails the check, and the dialog opens at its default location.
        if (Directory.Exists(GamePath))
            dialog.InitialDirectory = GamePath;
        // ShowDialog returns a nullable bool, and cancelling yields false; assigning through
        // GamePath saves and notifies through Apply.
        if (dialog.ShowDialog() == true)
            GamePath = dialog.FolderName;
    }

    /// <summary>
    /// CallerMemberName supplies the calling property's name, e.g. "Nick" when called from the Nick
    /// setter, which becomes the notified property.
    /// </summary>
    private void Apply(Action<LauncherSettings> update, bool changed, [CallerMemberName] string? name = null)
    {
        if (!changed) return;
        update(_store.Settings);
        _store.Save();
        OnPropertyChanged(name);
    }

    /// <summary>
    /// Goes through the Nick setter, so the new name is saved and bound views update.
    /// </summary>
    private void RegenerateNick() => Nick = NicknameGenerator.Generate();
}
