// Stand-in for the game's items and their views: ItemDrop.ItemData with its tooltip text, UITooltip (the
// hover tooltip, one shared object at the mouse) and VisEquipment, which attaches an equipped item to the
// player's visual and puts the visual's renderers into the player's LODGroup.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, TwoHandedWeapon, TwoHandedWeaponLeft, Tool }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
        }

        public SharedData m_shared = new SharedData();

        public static string GetTooltip(ItemData item, int qualityLevel) =>
            $"{item.m_shared.m_name}\n{item.m_shared.m_itemType}, quality {qualityLevel}";
    }
}

public class UITooltip : MonoBehaviour
{
    private static UITooltip m_current;
    private static GameObject m_tooltip;
    public string m_topic = "";
    public string m_text = "";

    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
        if (m_current == this) UpdateTextElements();
    }

    // The pointer entered this element: it shows the shared tooltip.
    public void OnHoverStart()
    {
        m_current = this;
        if (m_tooltip == null) m_tooltip = CreateTooltip();
        m_tooltip.SetActive(true);
        UpdateTextElements();
    }

    private void LateUpdate()
    {
        if (m_current == this && m_tooltip != null) m_tooltip.transform.position = Input.mousePosition;
    }

    private void UpdateTextElements()
    {
        RectTransform panel = (RectTransform)m_tooltip.transform.GetChild(0);
        panel.GetChild(0).GetComponent<TMP_Text>().text = m_topic;
        panel.GetChild(1).GetChild(0).GetComponent<TMP_Text>().text = m_text;
        LayoutRebuilder.ForceRebuildLayoutImmediate(panel);
    }

    // Root, then the panel with its top-left corner at the root, holding the topic and the scrolled text.
    private static GameObject CreateTooltip()
    {
        GameObject root = new GameObject("Tooltip", typeof(RectTransform));
        RectTransform panel = AddChild(root.transform, "Bkg");
        panel.pivot = new Vector2(0f, 1f);
        AddChild(panel, "Topic", typeof(TextMeshProUGUI));
        AddChild(AddChild(panel, "Scroll", typeof(ScrollRect), typeof(LayoutElement)), "Text", typeof(TextMeshProUGUI));
        return root;
    }

    private static RectTransform AddChild(Transform parent, string name, params System.Type[] components)
    {
        RectTransform child = (RectTransform)new GameObject(name, components.Append(typeof(RectTransform)).ToArray()).transform;
        child.SetParent(parent);
        child.sizeDelta = new Vector2(400f, 0f);
        return child;
    }
}

public class VisEquipment : MonoBehaviour
{
    private GameObject m_visual;
    private LODGroup m_lodGroup;
    private GameObject m_rightItem;
    private GameObject m_rightItemInstance;

    // The visual is the first child, and the player's LODGroup sits on it.
    protected void Awake()
    {
        m_visual = transform.GetChild(0).gameObject;
        m_lodGroup = m_visual.GetComponent<LODGroup>();
    }

    public void SetRightItem(GameObject item) => m_rightItem = item;

    private void LateUpdate() => UpdateVisuals();

    private void UpdateVisuals()
    {
        if (m_rightItem == m_rightItemInstance) return;
        if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
        m_rightItemInstance = m_rightItem;
        if (m_rightItem != null) m_rightItem.transform.SetParent(m_visual.transform);
        UpdateLodgroup();
    }

    // LOD 0 gets every active renderer under the visual but those that their nearest LODGroup lists.
    private void UpdateLodgroup()
    {
        if (m_lodGroup == null) return;
        Renderer[] renderers = m_visual.GetComponentsInChildren<Renderer>().Where(renderer =>
        {
            LODGroup owner = renderer.GetComponentInParent<LODGroup>();
            return owner == m_lodGroup || !owner.GetLODs().Any(lod => lod.renderers.Contains(renderer));
        }).ToArray();
        LOD[] lods = m_lodGroup.GetLODs();
        lods[0].renderers = renderers;
        m_lodGroup.SetLODs(lods);
    }
}
