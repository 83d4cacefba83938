using System.Collections.Generic;

namespace SolnoMex.Models
{
    /// <summary>
    /// Préférences utilisateur du launcher.
    /// Toutes les valeurs sont sérialisables JSON sans traitement spécial.
    /// </summary>
    public sealed class LauncherSettings
    {
        /// <summary>Pseudo joueur. Apparaît dans le chat ingame et la liste joueurs serveur.</summary>
        public string Nick { get; set; }
        /// <summary>
        /// This default is evaluated per new instance; a deserialized value replaces it when the
        /// JSON contains the property.
        /// </summary>
        public string Language { get; set; } = NameSource.A();
        /// <summary>
        /// The same per-instance default rule applies here: a stored value wins after
        /// deserialization.
        /// </summary>
        public string Theme { get; set; } = NameSource.BE();

        /// <summary>Dernière adresse :port du serveur saisie.</summary>
        public string LastServerAddr { get; set; }

        /// <summary>Chemin Steam détecté automatiquement (HKCU:SOFTWARE\Valve\Steam).</summary>
        public string SteamPath { get; set; }

        /// <summary>Chemin DayZ détecté ou saisi manuellement si non standard.</summary>
        public string GamePath { get; set; }

        /// <summary>Dossier workshop Steam DayZ.</summary>
        public string WorkshopPath { get; set; }

        /// <summary>"Lancement administrateur (recommandé PvP)".</summary>
        public bool RunAsAdmin { get; set; }

        /// <summary>"Pas de BattlEye". Désactive l'anti-triche, exclusif PvP.</summary>
        public bool SkipBattlEye { get; set; }

        /// <summary>"Fenêtré" — sans ça DayZ démarre en plein écran exclusif.</summary>
        public bool WindowMode { get; set; }

        /// <summary>NoSplash — désactive l'écran noir/logo DayZ au démarrage.</summary>
        public bool NoSplash { get; set; } = true;

        /// <summary>"Pas d'intro" du menu.</summary>
        public bool SkipIntro { get; set; }

        /// <summary>"Pause jeu à la perte de focus". Désactivé par défaut.</summary>
        public bool NoPause { get; set; }

        /// <summary>"Verbose logs DayZ" — pour debug crash / freeze.</summary>
        public string Logs { get; set; } = NameSource.BS();

        /// <summary>"file patching" — autorise le hot-reload des fichiers scripts.</summary>
        public bool FilePatching { get; set; }

        /// <summary>"Les nouvelles erreurs sont pénalisantes" — pour devBuild serveur.</summary>
        public bool NewErrorsAreWarnings { get; set; }

        /// <summary>
        /// Mot de passe serveur saisi par l'utilisateur.
        /// </summary>
        public string? ServerPassword { get; set; }

        /// <summary>
        /// Dossier personnalisé pour les profils DZ (config + loadouts perso). Vide = par défaut.
        /// Permet de pointer vers un cloud (Google Drive, OneDrive...) pour synchroniser entre PC.
        /// </summary>
        public string? ProfilesPath { get; set; }

        /// <summary>Inline args supplémentaires passés tels quels au cmdline DayZ. Méthode advanced.</summary>
        public string? ExtraArgs { get; set; }

        /// <summary>
        /// Dernière liste de mods workshop locaux (snapshot). Persisté pour affichage offline.
        /// </summary>
        public List<WorkshopMod>? CachedMods { get; set; }

        /// <summary>Date UTC ISO8601 du dernier refresh.</summary>
        public string? CachedModsUtc { get; set; }
    }
}
