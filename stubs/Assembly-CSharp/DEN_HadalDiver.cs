// Stand-in for the game's hadal diver denizen: a creature of segments the player rides; its ride is the game's.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class DEN_HadalDiver : GameEntity
{
    public static DEN_HadalDiver instance;
    public UnityEvent exitEvent = new UnityEvent();
    public List<SegmentGroup> segmentGroups = new List<SegmentGroup>();
    public List<DEN_HadalDiver_Segment> segments = new List<DEN_HadalDiver_Segment>();
    public float noiseBlend;

    void Awake()
    {
        instance = this;
    }

    /// <summary>The segments of each group, length of them, built under the diver.</summary>
    void Start()
    {
        foreach (SegmentGroup group in segmentGroups)
            for (int i = 0; i < group.length && group.segmentPrefabs.Count > 0; i++)
                segments.Add(Instantiate(group.segmentPrefabs[i % group.segmentPrefabs.Count], transform));
    }

    /// <summary>The game's ride: these run its steps, which the stand-in leaves out.</summary>
    public void SnapSegmentsToFinalPosition()
    {
    }

    public void PullPlayerToTail()
    {
    }

    public void BeginDive()
    {
    }

    /// <summary>The player leaves the diver.</summary>
    public void ExitDiver() => exitEvent.Invoke();

    public void DestroyDiver() => Destroy(gameObject);

    [Serializable]
    public class SegmentGroup
    {
        public string id;
        public int length;
        public List<DEN_HadalDiver_Segment> segmentPrefabs = new List<DEN_HadalDiver_Segment>();
    }
}
