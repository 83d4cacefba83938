using System.Windows;

namespace SolnoMex.Services;

/// <summary>
/// Swaps the colour dictionary (Themes/Dark.xaml or Themes/Light.xaml) merged into the
/// application's resources; the view reads its brushes as DynamicResource, so a swap recolours it.
/// </summary>
public static class ThemeService
{
    public const string Dark = "Dark", Light = "Light";

    /// <summary>The theme shown now; Dark until a theme is applied.</summary>
    public static string Active { get; private set; } = Dark;

    /// <summary>A theme it does not know shows the dark one.</summary>
    public static void Apply(string theme)
    {
        Active = theme == Light ? Light : Dark;
        var merged = Application.Current.Resources.MergedDictionaries;
        merged.Clear();
        merged.Add(new ResourceDictionary { Source = new Uri($"Themes/{Active}.xaml", UriKind.Relative) });
    }
}
