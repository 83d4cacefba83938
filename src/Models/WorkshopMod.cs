namespace SolnoMex.Models
{
    /// <summary>A Steam Workshop item a server runs: its id and its title.</summary>
    public sealed class WorkshopMod
    {
        public ulong Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
