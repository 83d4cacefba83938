// TEMPORARY signatures so the project compiles while the real classes are written; the helper
// that writes them deletes this file.
using SolnoMex.Models;
using SolnoMex.Mvvm;
namespace SolnoMex.Services
{
    public sealed class UpdateService
    {
        public Task<UpdateInfo?> CheckAsync(CancellationToken ct = default) => throw new NotImplementedException();
        public Task DownloadAndApplyAsync(UpdateInfo update, IProgress<double> progress, CancellationToken ct = default) => throw new NotImplementedException();
    }
}
