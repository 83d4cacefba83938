using System.IO;
using System.Text.Json.Serialization;
using SolnoMex.Mvvm;

namespace SolnoMex.Models
{
    /// <summary>
    /// Mod installé localement. Deux provenances possibles :
    /// <list type="bullet">
    /// <item><description><see cref="SourceWorkshop"/> — détecté dans le dossier workshop Steam.</description></item>
    /// <item><description><see cref="SourceLocal"/> — ajouté manuellement par l'utilisateur.</description></item>
    /// </list>
    /// </summary>
    public sealed class LocalMod : ObservableObject
    {
        /// <summary>
        /// Source is compared by exact, case-sensitive string equality, so persisted JSON must hold
        /// these values verbatim.
        /// </summary>
        public const string SourceLocal = "local";
        public const string SourceWorkshop = "workshop";

        /// <summary>
        /// Chemin absolu vers le dossier du mod.
        /// </summary>
        public string Path { get; set; } = string.Empty;

        /// <summary>
        /// Nom affiché dans l'UI. Par défaut le nom de dossier.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>"workshop" ou "local".</summary>
        public string Source { get; set; } = SourceLocal;

        /// <summary>True si le mod vient du workshop.</summary>
        [JsonIgnore]
        public bool IsWorkshop => Source == SourceWorkshop;

        /// <summary>
        /// ID Steam du mod, dérivé du nom de dossier. 0 si non workshop ou non numérique.
        /// </summary>
        [JsonIgnore]
        public ulong WorkshopId =>
            IsWorkshop && ulong.TryParse(System.IO.Path.GetFileName(Path.TrimEnd('\\', '/')), out var id)
            ? id : 0UL;

        /// <summary>
        /// UI state : true quand on doit confirmer la suppression. Pas persisté.
        /// </summary>
        [JsonIgnore]
        public bool ConfirmingDelete
        {
            get => _confirmingDelete;
            set => SetProperty(ref _confirmingDelete, value);
        }
        private bool _confirmingDelete;

        /// <summary>
        /// True → DayZ charge ce module au lancement (case cochée). False → désactivé.
        /// </summary>
        public bool Enabled
        {
            get => _enabled;
            set => SetProperty(ref _enabled, value);
        }
        /// <summary>
        /// New mods start enabled, and that includes mods built by FromFolder.
        /// </summary>
        private bool _enabled = true;

        /// <summary>
        /// Taille du dossier du mod sur disque, en octets. <c>-1</c> = pas encore calculé.
        /// <see cref="SizeLabel"/> en format humain.
        /// </summary>
        [JsonIgnore]
        public long SizeBytes
        {
            get => _sizeBytes;
            // SizeLabel is computed from _sizeBytes, so its change is raised only when the size
            // actually changes.
            set { if (SetProperty(ref _sizeBytes, value)) OnPropertyChanged(nameof(SizeLabel)); }
        }
        /// <summary>
        /// -1 marks "not computed yet"; any negative value gives an empty label.
        /// </summary>
        private long _sizeBytes = -1;

        /// <summary>
        /// Taille humainement lisible. Vide tant que non calculée.
        /// </summary>
        [JsonIgnore]
        public string SizeLabel
        {
            get
            {
                // Thresholds run from largest to smallest. 1024 gives "1 KB", 5,242,880 gives "5
                // MB" and 1,610,612,736 gives "1.5 GB"; only GB keeps a decimal.
                if (_sizeBytes < 0) return string.Empty;
                if (_sizeBytes >= 1024L * 1024 * 1024) return $"{_sizeBytes / (1024.0 * 1024 * 1024):F1} GB";
                if (_sizeBytes >= 1024L * 1024)        return $"{_sizeBytes / (1024.0 * 1024):F0} MB";
                if (_sizeBytes >= 1024L)               return $"{_sizeBytes / 1024.0:F0} KB";
                // Values under 1024 are shown as raw bytes, so 0 gives "0 B".
                return $"{_sizeBytes} B";
            }
        }

        /// <summary>True si le dossier existe.</summary>
        [JsonIgnore]
        public bool Exists => !string.IsNullOrWhiteSpace(Path) && Directory.Exists(Path);

        public static LocalMod FromFolder(string path)
        {
            // Without trimming, a trailing separator would make GetFileName return an empty
            // string. This also keeps Path consistent with the WorkshopId parsing.
            var trimmed = path.TrimEnd('\\', '/');
            var name = System.IO.Path.GetFileName(trimmed);
            // For a root like "C:\", the file name comes back empty, so the trimmed path itself
            // becomes the name.
            return new LocalMod
            {
                Path   = trimmed,
                Name   = string.IsNullOrEmpty(name) ? trimmed : name,
                Source = SourceLocal
            };
        }
    }
}
