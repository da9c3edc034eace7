// Stand-in for Minimap, a type of the game: the map's mode and pins (kept in a list); the large map is centred
// on a point and maps screen positions to the world by its zoom.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
    }

    public static Minimap instance;

    public MapMode m_mode = MapMode.Small;
    public Texture2D m_mapTexture;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    // World metres per screen pixel on the large map.
    public float m_largeZoom = 4f;
    public Vector3 m_mapCenter = Vector3.zero;
    public float m_pinClickRadius = 32f;
    public readonly List<PinData> m_pins = new List<PinData>();

    public void Awake()
    {
        instance = this;
        m_mapTexture = new Texture2D(m_textureSize, m_textureSize);
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode mode) => m_mode = mode;

    public void ShowPointOnMap(Vector3 point)
    {
        SetMapMode(MapMode.Large);
        m_mapCenter = point;
    }

    public Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        Vector3 offset = new Vector3(mousePos.x - Screen.width / 2f, 0f, mousePos.y - Screen.height / 2f);
        return m_mapCenter + offset * m_largeZoom;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        PinData pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    public PinData GetClosestPin(Vector3 pos, float radius)
    {
        PinData closest = null;
        float best = radius;
        foreach (PinData pin in m_pins)
        {
            float distance = Utils.DistanceXZ(pos, pin.m_pos);
            if (distance < best)
            {
                best = distance;
                closest = pin;
            }
        }
        return closest;
    }

    // A double click on the large map drops a pin there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapDblClick()
    {
        AddPin(ScreenToWorldPoint(Input.mousePosition), PinType.Icon0, "", true, false);
    }

    // A click on a pin ticks it off (or back on).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
        PinData pin = GetClosestPin(ScreenToWorldPoint(Input.mousePosition), m_pinClickRadius);
        if (pin != null)
            pin.m_checked = !pin.m_checked;
    }

    // A right click takes the nearest pin off the map.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapRightClick()
    {
        PinData pin = GetClosestPin(ScreenToWorldPoint(Input.mousePosition), m_pinClickRadius);
        if (pin != null)
            RemovePin(pin);
    }
}
