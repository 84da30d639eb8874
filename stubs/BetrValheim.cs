// Stand-in for BetrValheim's bee box (another mod): boxes form groups, a queen lives in some of them,
// and a box may be warm enough for its bees.
using System.Collections.Generic;
using UnityEngine;

namespace BetrValheim.Bees;

public class BeeBox : MonoBehaviour
{
    private static readonly List<BeeBox> Boxes = new List<BeeBox>();

    public string m_group = "";
    public bool m_queen;
    public bool m_warm = true;

    private void Awake()
    {
        Boxes.Add(this);
    }

    private void OnDestroy()
    {
        Boxes.Remove(this);
    }

    public string Group() => m_group;

    public static int Queens(object group)
    {
        var queens = 0;
        foreach (var box in Boxes)
        {
            if (box != null && box.m_queen && Equals(box.m_group, group)) queens++;
        }
        return queens;
    }

    public bool Warm() => m_warm;
}
