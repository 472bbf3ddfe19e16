// Stand-in for the game's timer component.
using UnityEngine;
using UnityEngine.Events;

public class UT_Timer : MonoBehaviour
{
    public float time = 1f;
    public bool runOnAwake;
    public UnityEvent endEvent = new UnityEvent();
    [SerializeField] float elapsed;
    [SerializeField] bool running;

    void Awake()
    {
        if (runOnAwake) Play(true);
    }

    /// <summary>Starts the timer, from the start when reset is set.</summary>
    public void Play(bool reset)
    {
        if (reset) elapsed = 0f;
        running = true;
    }

    /// <summary>When the time has run, the end event fires once.</summary>
    void Update()
    {
        if (!running) return;
        elapsed += Time.deltaTime;
        if (elapsed < time) return;
        running = false;
        endEvent.Invoke();
    }
}
