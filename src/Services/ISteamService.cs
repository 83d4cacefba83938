using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SolnoMex.Models;

namespace SolnoMex.Services
{
    /// <summary>
    /// Abstraction over the Steam integration.
    /// </summary>
    public interface ISteamService : System.IDisposable
    {
        /// <summary>
        /// Initializes the Steam integration.
        /// </summary>
        bool Initialize();

        /// <summary>
        /// Reports whether initialization succeeded; callers should check it before requesting mods
        /// or unsubscribing.
        /// </summary>
        bool IsReady { get; }

        /// <summary>The Steam ID of the logged-in user.</summary>
        ulong SteamId { get; }

        /// <summary>
        /// Ensures the given mods are available locally and returns their local content paths.
        /// </summary>
        Task<IReadOnlyList<string>> EnsureModsAsync(
            IReadOnlyList<WorkshopMod> mods,
            IProgress<ModProgress> progress,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Removes the user's subscription to the given workshop item and reports whether the
        /// request was accepted.
        /// </summary>
        bool UnsubscribeMod(ulong publishedFileId);
    }
}
