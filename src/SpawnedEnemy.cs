namespace RE3DotNet_CC;

public class SpawnedEnemy
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public object? GameObject { get; set; }
    public object? EnemyController { get; set; }
    public DateTime SpawnTime { get; set; }
    public DateTime LastSeen { get; set; }
    public string PlayerName { get; set; } = "";
    
    /// <summary>
    /// DateTime.MinValue marks a monster not yet activated.
    /// </summary>
    public DateTime ActivationTime { get; set; } = DateTime.MinValue; // Quand le monstre a été activé (spawned dans le jeu)
    public bool IsInactive { get; set; } = true; // Si le monstre est en attente d'activation
    
    public float LastX { get; set; } = 0;
    public float LastY { get; set; } = 0;
    public float LastZ { get; set; } = 0;
    /// <summary>
    /// LastX, LastY and LastZ start at 0, so they hold a real position only once this flag is true.
    /// </summary>
    public bool HasLastPosition { get; set; } = false;
    
    // Timer nettoyage monstres morts
    public DateTime? DeadMarkedTime { get; set; } = null; // Quand marqué mort (null = vivant)
}
