// Stand-in for the game's creatures and what hangs on them: Character and Player, Container, Tameable,
// Procreation (a tamed creature with a partner of its kind nearby makes offspring) and EnemyHud, which
// keeps one HUD object per character it shows.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public static List<Character> GetAllCharacters() => s_characters;
    protected void Awake() => s_characters.Add(this);
    protected void OnDestroy() => s_characters.Remove(this);
}

public class Player : Character
{
    public static Player m_localPlayer;
}

public class Container : MonoBehaviour { }

public class Tameable : MonoBehaviour
{
    public bool m_tamed;
}

public class Procreation : MonoBehaviour
{
    public ZNetView m_nview;
    public Tameable m_tameable;
    public GameObject m_myPrefab;
    public GameObject m_offspringPrefab;

    public void Procreate()
    {
        if (m_nview.GetZDO() == null || !m_tameable.m_tamed) return;
        bool partner = false;
        foreach (Procreation other in FindObjectsOfType<Procreation>())
            partner |= other != this && other.name.StartsWith(m_myPrefab.name);
        if (!partner) return;
        GameObject offspring = new GameObject(m_offspringPrefab.name + "(Clone)");
        offspring.transform.position = transform.position;
    }
}

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public GameObject m_gui;
    }

    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    // Creates the character's HUD on the first call and moves it along with the character after that.
    private void ShowHud(Character c, bool isMount)
    {
        if (!m_huds.TryGetValue(c, out HudData hud))
        {
            hud = new HudData { m_gui = new GameObject((isMount ? "MountHud " : "EnemyHud ") + c.name) };
            hud.m_gui.transform.SetParent(transform);
            m_huds[c] = hud;
        }
        hud.m_gui.transform.position = c.transform.position;
    }
}
