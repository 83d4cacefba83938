// TEMPORARY signatures so the project compiles while the real classes are written; the helper
// that writes them deletes this file.
using SolnoMex.Models;
using SolnoMex.Mvvm;
namespace SolnoMex.Services
{
    public static class ThemeService
    {
        public const string Dark = "Dark", Light = "Light";
        public static string Active => throw new NotImplementedException();
        public static void Apply(string theme) => throw new NotImplementedException();
    }
}
