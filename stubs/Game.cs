// A plain stand-in for the game's classes that the plugin reads: the local player, its visible equipment and
// the melee weapon trail. The fields stay private, as in the game; a host fills them by name.
using UnityEngine;

#pragma warning disable 0169, 0649

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
}

public class VisEquipment : MonoBehaviour
{
    private GameObject m_rightItemInstance;
    private GameObject m_leftItemInstance;
    private GameObject m_rightBackItemInstance;
    private GameObject m_leftBackItemInstance;
    private int m_rightItemQuality;
    private int m_leftItemQuality;
    private int m_rightBackItemQuality;
    private int m_leftBackItemQuality;
}

public class MeleeWeaponTrail : MonoBehaviour
{
    private Color[] _colors;
}
