/*
 * Defines a plain enum of nine page values, Servers through ServerInfo.
 */
using SolnoMex.Models;

namespace SolnoMex.ViewModels
{
    public enum Page
    {
        Servers,
        Favorites,
        History,
        Direct,
        Mods,
        Filters,
        Settings,
        Launch,
        ServerInfo
    }
}
