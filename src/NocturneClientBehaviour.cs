using UnityEngine;

namespace NocturneMod;

// Drives the UI pump once per frame.
public sealed class NocturneClientBehaviour : MonoBehaviour
{
    /// <summary>
    /// If the world probe already pumped this frame, Pump's frame guard makes this call do nothing.
    /// </summary>
    private void Update() => ClientBridge.Pump("behaviour");
}
