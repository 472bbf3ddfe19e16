/*
 * Stores a preset file path passed to Configure on a clickable UI element.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public sealed class PresetLocationOpener : MonoBehaviour, IPointerClickHandler
{
    private string filePath;

    public void Configure(string path)
    {
        filePath = path;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
    }
}
