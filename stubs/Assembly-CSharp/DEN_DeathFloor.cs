// Stand-in for the game's death floor (the mass rising under the player): its height, speeds and rubber band.
using UnityEngine;

public class DEN_DeathFloor : MonoBehaviour
{
    public static DEN_DeathFloor instance;
    public float rubberbandMult = 1f;
    public bool setCorruptionHeight;
    [SerializeField] float speed = 1f;
    [SerializeField] float speedMult = 1f;
    [SerializeField] float speedIncreaseMult = 1f;
    [SerializeField] bool rubberbandActive = true;
    [SerializeField] bool active = true;
    [SerializeField] bool visualActive = true;
    float updateSpeedMult = 1f;

    void Awake()
    {
        instance = this;
    }

    /// <summary>The game readies the floor here; the plug-in's patches run around it.</summary>
    void Start()
    {
    }

    /// <summary>While active, the floor rises at its speed, times its update speed multiplier.</summary>
    void Update()
    {
        if (active) transform.position += Vector3.up * speed * speedMult * updateSpeedMult * Time.deltaTime;
    }

    void LateUpdate()
    {
    }

    public void SetActive(bool b) => active = b;
    public void SetVisualActive(bool b) => visualActive = b;
    public bool IsActiveAndMoving() => active && speed * speedMult > 0f;

    public void SetHeight(float h) => transform.position = new Vector3(transform.position.x, h, transform.position.z);

    /// <summary>The console's form: the height relative to the player, 10 below without an argument.</summary>
    public void SetHeight(string[] args)
    {
        float offset = args != null && args.Length > 0 && float.TryParse(args[0], out float v) ? v : -10f;
        SetHeight(ENT_Player.playerObject.transform.position.y + offset);
    }

    public void SetHeightRelativeToTransform(float h, Transform t) => SetHeight(t.position.y + h);
    public void MoveToHeightOfTransform(Transform t) => SetHeight(t.position.y);

    public static float GetHeight() => instance.transform.position.y;
    public void SetUpdateSpeedMultiplier(float m) => updateSpeedMult = m;

    public void SetSpeed(float s) => speed = s;
    public float GetCurrentSpeed() => speed;
    public void SetSpeedMultiplier(float m) => speedMult = m;
    public float GetCurrentSpeedMult() => speedMult;
    public void SetSpeedIncreaseMultiplier(float m) => speedIncreaseMult = m;
    public void SetRubberbandActive(bool b) => rubberbandActive = b;
}
