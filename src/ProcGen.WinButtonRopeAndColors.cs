/*
 * Finishing pieces and tint helpers: CreateWinButton places the goal at the target height,
 * CreateRope assembles a new rope from the parts of an existing one, and the two color helpers
 * tint particle systems and renderers through property blocks, so shared materials are not edited.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public partial class ProcGen
{
    private void CreateWinButton(Vector3 position, M_Level level)
    {
        // A basic platform under the button; Spawn is called directly because no jump follows it.
        PathNode confirmFoundation = new BasicPlatform();
        confirmFoundation.Spawn(position, Quaternion.identity, level);

        // A primitive cube, which comes with a collider, 2.5 above the platform and tilted 45
        // degrees on x and z.
        GameObject winButton = GameObject.CreatePrimitive(PrimitiveType.Cube);
        
        winButton.transform.SetParent(level.transform);
        winButton.transform.position = position + new Vector3(0f, 2.5f, 0f);
        winButton.transform.rotation = Quaternion.Euler(45f, 0f, 45f);

        Material buttonMat = new Material(Shader.Find("Unlit/Color"));
        buttonMat.color = Color.white;
        
        winButton.GetComponent<MeshRenderer>().material = buttonMat;

        // The added handhold's active event calls the game manager's Win; the Handhold tag is
        // added below, reusing an existing tagger when there is one.
        CL_Handhold handhold = winButton.AddComponent<CL_Handhold>();
        handhold.activeEvent = new UnityEvent();
        handhold.activeEvent.AddListener(() => 
            {
                CL_GameManager.gMan.Win();
            }
        );

        ObjectTagger tagger = handhold.GetComponent<ObjectTagger>();
        if (tagger == null) tagger = handhold.gameObject.AddComponent<ObjectTagger>();
        tagger.AddTag("Handhold");
    }

    /// <summary>
    /// Builds a new rope at position from the first ENV_Rope under source, inactive ones included.
    /// Returns null when none is found or its mesh root has no nodes. The new rope copies the
    /// source's physics and audio settings but triples the node spacing.
    /// </summary>
    public static ENV_Rope CreateRope(GameObject source, int length, Vector3 position)
    {
        ENV_Rope foundRope = source.GetComponentInChildren<ENV_Rope>(true);
        if (foundRope == null || foundRope.meshRoot == null || foundRope.meshRoot.transform.childCount == 0)
        {
            return null;
        }

        // The rope root is not parented to anything.
        GameObject ropeRoot = new GameObject("Custom_ENV_Rope");
        ropeRoot.transform.position = position;

        ENV_Rope newRope = ropeRoot.AddComponent<ENV_Rope>();

        newRope.nodeDistance = foundRope.nodeDistance * 3;
        newRope.gravity = foundRope.gravity;
        newRope.drag = foundRope.drag;
        newRope.tightness = foundRope.tightness;
        newRope.tightMult = foundRope.tightMult;
        newRope.constraintIterations = foundRope.constraintIterations;
        newRope.targetRigidbodyGravity = foundRope.targetRigidbodyGravity;
        newRope.layerMask = foundRope.layerMask;
        newRope.grabVelocityTransfer = foundRope.grabVelocityTransfer;
        newRope.grabVelocityMult = foundRope.grabVelocityMult;
        newRope.swingAudio01 = foundRope.swingAudio01;
        newRope.swingAudio02 = foundRope.swingAudio02;
        newRope.swingAudioVolume = foundRope.swingAudioVolume;
        newRope.swingAudioVelocityMagnitude = foundRope.swingAudioVelocityMagnitude;
        newRope.swingAudioPitchMin = foundRope.swingAudioPitchMin;
        newRope.swingAudioPitchMax = foundRope.swingAudioPitchMax;

        GameObject newMeshRoot = new GameObject("MeshRoot");
        newMeshRoot.transform.SetParent(ropeRoot.transform);
        newMeshRoot.transform.position = position;
        newRope.meshRoot = newMeshRoot;

        int sourceNodeCount = foundRope.meshRoot.transform.childCount;

        // length − 1 node meshes are cloned, cycling through the source nodes: 4 source nodes and
        // length 7 give children 0, 1, 2, 3, 0, 1. All of them start at position, and a length of
        // 1 or less clones none.
        for (int i = 0; i < length - 1; i++)
        {
            Transform sourceNode = foundRope.meshRoot.transform.GetChild(i % sourceNodeCount);

            GameObject newNode = UnityEngine.Object.Instantiate(sourceNode.gameObject, newMeshRoot.transform);
            newNode.transform.position = position;
        }

        // The rope target gets a Rigidbody and sits length × spacing below the start: a source
        // spacing of 0.5 becomes 1.5, so length 7 puts it 10.5 down.
        GameObject targetObj = new GameObject("Target");
        targetObj.transform.SetParent(ropeRoot.transform);
        targetObj.transform.position = position + Vector3.down * (length * newRope.nodeDistance);
        targetObj.AddComponent<Rigidbody>();
        
        newRope.target = targetObj.transform;

        return newRope;
    }

    public static void SetTheFuckingColorOfThisParticleSystem(ParticleSystem ps, Color targetColor, bool includeChildren = true)
    {
        if (ps == null) return;

        // Sets start, trail and custom colors, the renderer property block, and particles already
        // alive, so existing and new particles all take the color; the lifetime and speed colors
        // multiply the start color, so they are set to white.
        ParticleSystem[] systems = includeChildren
            ? ps.GetComponentsInChildren<ParticleSystem>(true)
            : new[] { ps };

        foreach (var system in systems)
        {
            // One single-color MinMaxGradient is shared by the start and trail colors.
            var gradient = new ParticleSystem.MinMaxGradient(targetColor);

            var mainModule = system.main;
            mainModule.startColor = gradient;

            var colorOverLifetimeModule = system.colorOverLifetime;
            // Both modules are switched on even if they were off and set to white, so they no
            // longer change the tint.
            colorOverLifetimeModule.enabled = true;
            colorOverLifetimeModule.color = Color.white;

            var colorBySpeedModule = system.colorBySpeed;
            colorBySpeedModule.enabled = true;
            colorBySpeedModule.color = Color.white;

            var trailsModule = system.trails;
            // Trails and custom data are recolored only when they are already enabled.
            if (trailsModule.enabled)
            {
                trailsModule.colorOverLifetime = gradient;
                trailsModule.colorOverTrail = gradient;
            }

            var customDataModule = system.customData;
            if (customDataModule.enabled)
            {
                customDataModule.SetColor(ParticleSystemCustomData.Custom1, targetColor);
                customDataModule.SetColor(ParticleSystemCustomData.Custom2, targetColor);
            }

            var renderer = system.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                var propertyBlock = new MaterialPropertyBlock();
                // The existing block is read first so other overrides on the renderer are kept.
                renderer.GetPropertyBlock(propertyBlock);

                propertyBlock.SetColor("_Color", targetColor);
                propertyBlock.SetColor("_TintColor", targetColor);
                propertyBlock.SetColor("_BaseColor", targetColor);
                propertyBlock.SetColor("_EmissionColor", targetColor);

                renderer.SetPropertyBlock(propertyBlock);
            }

            // The buffer is sized to the live particle count, recolored and written back; with no
            // live particles, nothing changes.
            var particles = new ParticleSystem.Particle[system.particleCount];
            int count = system.GetParticles(particles);

            for (int i = 0; i < count; i++)
            {
                particles[i].startColor = targetColor;
            }
            system.SetParticles(particles, count);
        }
    }

    /// <summary>
    /// Tints every renderer, UI Graphic and CanvasRenderer on target and, when includeChildren is
    /// set, on all its descendants, inactive ones included. Each renderer gets every name in
    /// ColorPropertyNames set through a property block.
    /// </summary>
    public static void SetTheFuckingColorOfThisMesh(GameObject target, Color targetColor, bool includeChildren = true)
    {
        if (target == null) return;

        Transform[] transforms = includeChildren ? target.GetComponentsInChildren<Transform>(true) : new[] { target.transform };

        foreach (var t in transforms)
        {
            var obj = t.gameObject;

            var renderer = obj.GetComponent<Renderer>();
            if (renderer != null)
            {
                var propertyBlock = new MaterialPropertyBlock();
                // Reading the current block first keeps the renderer's other overrides.
                renderer.GetPropertyBlock(propertyBlock);
                
                foreach (var propName in ColorPropertyNames)
                {
                    propertyBlock.SetColor(propName, targetColor);
                }
                renderer.SetPropertyBlock(propertyBlock);
            }

            var graphic = obj.GetComponent<Graphic>();
            if (graphic != null)
            {
                graphic.color = targetColor;
            }

            var canvasRenderer = obj.GetComponent<CanvasRenderer>();
            if (canvasRenderer != null)
            {
                canvasRenderer.SetColor(targetColor);
            }
        }
    }
}
