/*
 * Throttled to one pass per CheckInterval, walks every non-player character that has a valid
 * m_nview and keeps one light child in step with the trinket named in its PetGear data. Show reads
 * the TrinketTag on the existing child and stops when it names the same prefab. Otherwise it
 * destroys the child and clones the first Light object of the item prefab under the character. A
 * trinket whose prefab has no Light leaves the character with no child at all.
 */
using UnityEngine;

namespace BondedCompanion.Gear;

/// Companions wearing a light source carry a visible copy of it. The copy comes
/// from the item's prefab and is ours to tear down. Checked about once a second.
internal static class TrinketLight
{
    const string ChildName = "BondedCompanion_Trinket";
    const float CheckInterval = 1f;
    static float _nextCheck;

    public static void Update()
    {
        if (Time.time < _nextCheck)
        {
            return;
        }
        // Counted from now rather than from the previous deadline, so a long frame never causes
        // several checks in a row.
        _nextCheck = Time.time + CheckInterval;
        foreach (var character in Character.GetAllCharacters())
        {
            var nview = character.m_nview;
            if (nview == null || !nview.IsValid() || character.IsPlayer())
            {
                continue;
            }
            Show(character, PetGear.Get(nview.GetZDO(), GearSlot.Trinket));
        }
    }

    static void Show(Character character, string trinket)
    {
        var existing = character.transform.Find(ChildName);
        if (existing != null && existing.name == ChildName && existing.TryGetComponent(out TrinketTag tag) && tag.Prefab == trinket)
        {
            return;
        }
        if (existing != null)
        {
            // Destroy only takes effect at the end of the frame, so for the rest of this frame the
            // old and new children share ChildName; the next Find is a second away.
            Object.Destroy(existing.gameObject);
        }
        var item = PetGear.ItemPrefab(trinket);
        // Passing true also finds a Light on an inactive object, and SetActive(true) below
        // switches the clone on either way.
        var light = item != null ? item.GetComponentInChildren<Light>(true) : null;
        if (light == null)
        {
            return;
        }

        var child = Object.Instantiate(light.gameObject, character.transform, false);
        child.name = ChildName;
        // Placed at 90% of the character's height; a height of 2 puts the light 1.8 units above
        // the root.
        child.transform.localPosition = Vector3.up * (character.GetHeight() * 0.9f);
        child.transform.localRotation = Quaternion.identity;
        child.transform.localScale = Vector3.one;
        child.SetActive(true);
        child.AddComponent<TrinketTag>().Prefab = trinket;
    }

    private sealed class TrinketTag : MonoBehaviour
    {
        public string Prefab = "";
    }
}
