using UnityEngine;

/// <summary>
/// Values are compared with the LOD settings, so order matters if they are stored.
/// </summary>
public enum LODShadowType { 
    Blob,
    Variable,
    Realtime,
}

public enum LODHeadlightDetail {
    None,
    PlayerPixel,
    AIPixel,
    PlayerCookie,
    AICookie,
}
