using HarmonyLib;
using ProjectM;
using ProjectM.Scripting;
using Unity.Collections;
using Unity.Entities;

namespace NocturneMod;

// Runs the rune procs for the damage events that the server's damage system applied this frame.
[HarmonyPatch(typeof(DealDamageSystem), nameof(DealDamageSystem.OnUpdate))]
internal static class RuneDamageHook
{
    private static void Postfix(DealDamageSystem __instance)
    {
        ServerScriptMapper mapper = __instance.World.GetExistingSystemManaged<ServerScriptMapper>();
        if (mapper == null)
            return;
        EntityManager entityManager = __instance.EntityManager;
        ServerGameManager serverGameManager = mapper.GetServerGameManager();
        NativeArray<DealDamageEvent> events = entityManager.CreateEntityQuery(ComponentType.ReadOnly<DealDamageEvent>()).ToComponentDataArray<DealDamageEvent>(Allocator.Temp);
        try
        {
            foreach (DealDamageEvent damage in events)
            {
                // The plug-in's own bonus hits come back here as events too; they are not processed again.
                Entity player = Plugin.FindRuneOwner(damage.SpellSource, entityManager);
                if (player != Entity.Null && !Plugin.ConsumeBonusDamageEvent(player, damage.Target))
                    Plugin.ProcessRuneHit(player, damage.Target, entityManager, serverGameManager);
                Plugin.ProcessRuneDamageTaken(damage.Target, entityManager, serverGameManager);
            }
        }
        finally
        {
            events.Dispose();
        }
    }
}
