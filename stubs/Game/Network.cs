// Stand-in for the game's network layer: ZNet, ZDOMan and ZDO (the networked object data), ZNetView and
// ZNetScene, which creates the objects that ZDOs name and removes those that left the player's area.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer;
    public float m_serverPing;

    protected void Awake() => instance = this;
    public bool IsServer() => m_isServer;
    public float GetServerPing() => m_isServer ? 0f : m_serverPing;
}

public class ZDO
{
    private readonly int m_prefab;
    internal int m_tempRemoveEarmark;

    internal ZDO(int prefab) => m_prefab = prefab;

    public bool Created { get; set; }
    public int GetPrefab() => m_prefab;
}

public class ZDOMan
{
    private readonly List<ZDO> m_objects = new List<ZDO>();

    public ZDOMan() => instance = this;

    public static ZDOMan instance { get; private set; }
    public int NrOfObjects() => m_objects.Count;

    public ZDO CreateNewZDO(int prefab)
    {
        ZDO zdo = new ZDO(prefab);
        m_objects.Add(zdo);
        return zdo;
    }
}

public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;

    public ZDO GetZDO() => m_zdo;
    protected void OnDestroy() => m_zdo = null;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private int m_removeStamp;

    protected void Awake() => instance = this;

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public int NrOfInstances() => m_instances.Count;

    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) throw new ArgumentException("The Object you want to instantiate is null.");
        // Unlike the game's ZNetScene, which instantiates the prefab, this stub makes an empty
        // object that only takes the "(Clone)" name Unity's Instantiate would give it, so none of
        // the prefab's components or children come along.
        GameObject instance = new GameObject(prefab.name + "(Clone)");
        ZNetView view = instance.AddComponent<ZNetView>();
        view.m_zdo = zdo;
        m_instances[zdo] = view;
        return instance;
    }

    // Destroys the instances whose ZDO is in neither list.
    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        int stamp = ++m_removeStamp;
        foreach (ZDO zdo in currentNearObjects) zdo.m_tempRemoveEarmark = stamp;
        foreach (ZDO zdo in currentDistantObjects) zdo.m_tempRemoveEarmark = stamp;

        List<ZNetView> removed = new List<ZNetView>();
        foreach (ZNetView view in m_instances.Values)
            if (view.GetZDO().m_tempRemoveEarmark != stamp) removed.Add(view);

        foreach (ZNetView view in removed)
        {
            m_instances.Remove(view.GetZDO());
            Destroy(view.gameObject);
        }
    }
}
