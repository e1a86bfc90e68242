/*
 * Works out a pet's charm effects from the prefab name kept in its charm gear slot: fixed factors
 * for strength and bond, and an extra inventory row. A base game trinket that has a
 * full-adrenaline effect makes AddAdrenaline grow a counter on the pet's ZDO by the configured
 * amount per hit. When the counter reaches the trinket's maximum, it is emptied and Burst applies
 * or restarts that effect, tops up saddle stamina and tells the local owner. The remaining helpers
 * read the pet's status effects to get armour, health regeneration and extra saddle stamina.
 */
using BepInEx.Configuration;
using BondedCompanion.Companion;
using BondedCompanion.Prefabs;
using UnityEngine;

namespace BondedCompanion.Gear
{
    // What the trinket in a pet's charm slot does on the pet itself: a few
    // charms scale its strength, bond or pack, and a vanilla trinket fills with
    // adrenaline as the pet fights and fires its burst on the pet.
    internal static class PetCharms
    {
        /// <summary>
        /// The counter is kept on the pet's ZDO, so it stays with the pet whichever machine owns
        /// it.
        /// </summary>
        private static readonly int AdrenalineKey = "bondedcompanion_adrenaline".GetStableHashCode();

        /// <summary>
        /// Set in BindConfig, which has to run before AddAdrenaline reads it.
        /// </summary>
        private static ConfigEntry<float> _adrenalinePerHit;

        public static void BindConfig(ConfigFile config)
        {
            // Marked admin-only, so the value shown is the server's.
            var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
            _adrenalinePerHit = config.Bind(
                "Gear",
                "Charm Adrenaline Per Hit",
                4f,
                new ConfigDescription(
                    "Adrenaline a pet wearing one of your trinkets gains each time it hits or is hit; the trinket fires its burst when it's full (50 to 100). (Synced with server)",
                    new AcceptableValueRange<float>(0.5f, 50f),
                    admin));
        }

        public static PetCharm Kind(ZDO zdo) => GearPrefabs.CharmOf(PetGear.Get(zdo, GearSlot.Charm));

        public static (HitData.DamageType type, float percent) Resistance(ZDO zdo) => GearPrefabs.CharmResistanceOf(PetGear.Get(zdo, GearSlot.Charm));

        /// <summary>
        /// A strength charm gives 1.10, so a factor of 10 becomes 11; any other charm, or none,
        /// gives 1.
        /// </summary>
        public static float StrengthFactor(ZDO zdo) => Kind(zdo) == PetCharm.Strength ? 1.10f : 1f;
        public static float BondFactor(ZDO zdo) => Kind(zdo) == PetCharm.Bond ? 1.25f : 1f;

        // Saddlebags give the pet one extra row.
        public static int ExtraRows(ZDO zdo) => zdo is not null && Kind(zdo) == PetCharm.Saddlebags ? 1 : 0;

        // The vanilla trinket worn in the charm slot, for its adrenaline
        // settings and burst; null when it isn't one or has no burst.
        public static ItemDrop.ItemData.SharedData Trinket(ZDO zdo)
        {
            var prefab = PetGear.Get(zdo, GearSlot.Charm);
            // Only a base game charm qualifies, and only if its item has a full-adrenaline status
            // effect.
            if (!GearPrefabs.IsVanillaCharm(prefab))
            {
                return null;
            }
            var source = PetGear.ItemPrefab(prefab);
            return source != null && source.TryGetComponent(out ItemDrop drop) && drop.m_itemData.m_shared.m_fullAdrenalineSE != null
                ? drop.m_itemData.m_shared
                : null;
        }

        public static float Adrenaline(ZDO zdo) => zdo.GetFloat(AdrenalineKey);

        // Adds a hit's adrenaline, on the machine that owns the pet. When the
        // trinket is full it's emptied and the burst fires.
        public static void AddAdrenaline(Character pet, float amount)
        {
            var nview = pet.m_nview;
            // Only the owning machine adds to the counter, so two machines never write it at once.
            // Zero and negative amounts are ignored.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || amount <= 0f)
            {
                return;
            }

            var zdo = nview.GetZDO();
            var trinket = CompanionZdo.IsCompanion(zdo) ? Trinket(zdo) : null;
            if (trinket is null)
            {
                return;
            }

            // For example, with the default of 4 per hit and a hit of amount 1, a counter at 44
            // becomes 48. If the trinket's maximum is 50, 48 is stored. From 48, the next such hit
            // makes 52, which reaches the maximum.
            var total = Adrenaline(zdo) + amount * _adrenalinePerHit.Value;
            if (total < trinket.m_maxAdrenaline)
            {
                zdo.Set(AdrenalineKey, total);
                return;
            }

            // The counter starts again from zero, and the amount past the maximum (2 in the
            // example) is not carried over.
            zdo.Set(AdrenalineKey, 0f);
            Burst(pet, zdo, trinket);
        }

        // One burst at a time: a second one while the first is still running
        // starts it over rather than adding another.
        private static void Burst(Character pet, ZDO zdo, ItemDrop.ItemData.SharedData trinket)
        {
            var seMan = pet.GetSEMan();
            var status = trinket.m_fullAdrenalineSE;
            // The running effect is found by the trinket effect's name hash.
            var running = seMan.GetStatusEffect(status.NameHash());
            if (running != null)
            {
                running.ResetTime();
            }
            else
            {
                seMan.AddStatusEffect(status);
            }

            // Only an SE_Stats effect with upfront stamina, on a pet that has a saddle, adds that
            // stamina, capped at the saddle's maximum.
            if (status is SE_Stats burst && burst.m_staminaUpFront > 0f && pet.TryGetComponent(out Tameable tameable) && tameable.m_saddle != null)
            {
                var sadle = tameable.m_saddle;
                sadle.SetStamina(Mathf.Min(sadle.GetMaxStamina(), sadle.GetStamina() + burst.m_staminaUpFront));
            }

            var owner = Player.m_localPlayer;
            // The message shows only where the local player owns this pet.
            if (owner != null && CompanionZdo.Owner(zdo) == owner.GetPlayerID())
            {
                owner.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$bondedcompanion_charm_burst", CompanionText.Name(zdo, null), trinket.m_name), 0, null);
            }
        }

        // The armour the pet's status effects add.
        public static float ExtraArmour(Character pet)
        {
            var extra = 0f;
            foreach (var status in pet.GetSEMan().GetStatusEffects())
            {
                // Each effect adds its armour to the running total, which starts at zero.
                status.ModifyArmorMods(ref extra);
            }
            return extra;
        }

        // The health regeneration factor from the pet's status effects.
        public static float HealthRegen(Character pet)
        {
            var factor = 1f;
            // The factor starts at 1 and each effect adjusts it, so no effects leaves regeneration
            // unchanged.
            pet.GetSEMan().ModifyHealthRegen(ref factor);
            return factor;
        }

        // The extra a stamina regeneration bonus on the pet gives its saddle,
        // on top of the saddle's own regeneration.
        public static void RegenerateMountStamina(Character pet, float seconds)
        {
            if (!pet.TryGetComponent(out Tameable tameable) || tameable.m_saddle == null)
            {
                return;
            }

            var factor = 1f;
            pet.GetSEMan().ModifyStaminaRegen(ref factor);
            var sadle = tameable.m_saddle;
            // Only the part above 1 is added. For example, a factor of 1.5 with a saddle regen of
            // 2 over 0.5 seconds adds 2 × 0.5 × 0.5 = 0.5 stamina, capped at the maximum.
            if (factor > 1f && sadle.GetStamina() < sadle.GetMaxStamina())
            {
                sadle.SetStamina(Mathf.Min(sadle.GetMaxStamina(), sadle.GetStamina() + sadle.m_staminaRegen * (factor - 1f) * seconds));
            }
        }
    }
}
