// Stand-in for the game's classes that the mod only names: a slow-update base class, smoke, and
// the UI namespace it imports.
using UnityEngine;

/// <summary>A script that the game updates now and then rather than every frame; here each frame.</summary>
public class SlowUpdate : MonoBehaviour
{
    public virtual void Awake() { }
    public virtual void OnDestroy() { }
    public virtual void SUpdate() { }
    private void Update() => SUpdate();
}

public class Smoke : MonoBehaviour { }
public class SmokeSpawner : MonoBehaviour { }

namespace Valheim.UI
{
    /// <summary>The game's UI namespace holds its menus; none is used here.</summary>
    public class RadialMenu : MonoBehaviour { }
}
