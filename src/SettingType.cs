/*
 * Lists the value kinds a setting can hold: integer, float, bool.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public enum SettingType {
    Integer,
    Float,
    Bool,
}
