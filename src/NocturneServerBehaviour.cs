using Unity.Entities;
using UnityEngine;

namespace NocturneMod;

// Drives the server-side ticks once per frame.
public sealed class NocturneServerBehaviour : MonoBehaviour
{
    /// <summary>
    /// The cleanups guard themselves: the persisted kit scan once per Server world, the legacy buff
    /// cleanup once per process.
    /// </summary>
    private void Update()
    {
        Plugin.TickPendingItemBuffs("behaviour");
        Plugin.TickNocturneSummons();
        foreach (World world in World.All)
            if (world.Name == "Server" && world.IsCreated)
            {
                Plugin.RemovePersistedBossKits(world.EntityManager);
                Plugin.CleanupLegacyChampionBuffs(world.EntityManager);
                break;
            }
    }
}
