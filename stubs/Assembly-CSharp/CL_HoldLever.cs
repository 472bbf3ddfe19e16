// Stand-in for the game's hold lever: its state and the angles it snaps to.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CL_HoldLever : MonoBehaviour
{
    public bool active;
    public bool canUse;
    public bool locked;
    public bool hasBeenPressed;
    public bool hasFinished;
    public float initialAngle;
    public List<SnapPoint> snapPoints = new List<SnapPoint>();

    [Serializable]
    public class SnapPoint
    {
        public bool isActive;
        public float angle;
        public float snapRange;
    }
}
