// Stand-in for the Wwise Unity integration (the Ak* types) that the game ships, which no registry
// serves here. The sound engine keeps each emitter's per-listener volume.
using System.Collections.Generic;
using UnityEngine;

public enum AKRESULT { AK_Success = 1, AK_Fail = 2 }

public class AkGameObj : MonoBehaviour { }

public class AkAudioListener : MonoBehaviour
{
    public static readonly DefaultListenerList DefaultListeners = new DefaultListenerList();

    public class DefaultListenerList
    {
        public List<AkAudioListener> ListenerList { get; } = new List<AkAudioListener>();
    }

    void OnEnable() => DefaultListeners.ListenerList.Add(this);
    void OnDisable() => DefaultListeners.ListenerList.Remove(this);
}

public static class AkSoundEngine
{
    public static readonly Dictionary<(GameObject emitter, GameObject listener), float> OutputBusVolumes = new Dictionary<(GameObject, GameObject), float>();

    public static AKRESULT SetGameObjectOutputBusVolume(GameObject emitter, GameObject listener, float controlValue)
    {
        if (!emitter || !emitter.GetComponent<AkGameObj>()) return AKRESULT.AK_Fail;
        OutputBusVolumes[(emitter, listener)] = controlValue;
        return AKRESULT.AK_Success;
    }
}
