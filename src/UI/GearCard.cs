/*
 * Builds and refreshes one gear slot card on the pet screen. The constructor lays the card out
 * once: slot title, a worn row with icon, name and unequip button, an effect text, a caption and a
 * fixed grid of sixteen option icons. Show reads the slot's worn prefab from the pet's ZDO and
 * rewrites every widget in place, so repeated calls only overwrite values. Effect describes the
 * worn item from the pet's current state, while Tooltip describes each option from its prefab.
 * Both share the Locked, WithYou, AtHome, Section, Resists and CharmText helpers.
 */
using System.Globalization;
using System.Text;
using BondedCompanion.Care;
using BondedCompanion.Companion;
using BondedCompanion.Gear;
using BondedCompanion.Prefabs;
using BondedCompanion.Roles;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BondedCompanion.UI
{
    /// <summary>
    /// One wearing slot on the pet's screen: what is there now, which items could go there, and what the choice does.
    /// </summary>
    internal sealed class GearCard
    {
        /// <summary>
        /// The card is sized to this fixed height in the constructor, whatever its content.
        /// </summary>
        public const float CardHeight = 296f;

        private const float OptionSize = 28f;
        private const float OptionGap = 3f;
        private const int OptionsPerRow = 8;

        /// <summary>Two rows of options.</summary>
        private const int MaxOptions = 2 * OptionsPerRow;

        /// <summary>
        /// Highest armour quality: the worn armour's quality is shown out of this number, and
        /// option tooltips use it for their upgraded values.
        /// </summary>
        private const int MaxQuality = 4;

        private readonly GearSlot _slot;
        private readonly ScreenParts.ItemIcon _worn;
        private readonly Text _name;
        private readonly Button _unequip;
        private readonly Text _effect;
        /// <summary>
        /// Allocated once; Show hides icons beyond the available choices instead of destroying
        /// them.
        /// </summary>
        private readonly ScreenParts.ItemIcon[] _options = new ScreenParts.ItemIcon[MaxOptions];

        public GearCard(Transform parent, GearSlot slot, float width, UnityAction unequip)
        {
            _slot = slot;

            GameObject card = ScreenParts.Group(parent, "Gear_" + slot, true, 6f, true, 10);
            ScreenParts.Size(card, width, CardHeight);

            // The title token comes from the slot's enum name in lower case; for example, Collar
            // gives $bondedcompanion_slot_collar.
            ScreenParts.Size(ScreenParts.Label(card.transform, "$bondedcompanion_slot_" + slot.ToString().ToLowerInvariant(),
                    20, Jotunn.Managers.GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft, true).gameObject,
                -1f, 24f);

            GameObject wornRow = ScreenParts.Group(card.transform, "Worn", false, 8f, false, 0);
            ScreenParts.Size(wornRow, -1f, 40f);

            _worn = new ScreenParts.ItemIcon(wornRow.transform, 40f);
            _name = ScreenParts.Label(wornRow.transform, "", 16, Jotunn.Managers.GUIManager.Instance.ValheimBeige, TextAnchor.MiddleLeft, false);
            ScreenParts.Size(_name.gameObject, -1f, -1f, 1f, -1f);
            // The button runs the action the caller passed in; Show only switches whether it can
            // be pressed.
            _unequip = ScreenParts.Button(wornRow.transform, "$bondedcompanion_screen_unequip", unequip, 84f, 30f);

            _effect = ScreenParts.Label(card.transform, "", 14, Jotunn.Managers.GUIManager.Instance.ValheimBeige, TextAnchor.UpperLeft, false);
            ScreenParts.Size(_effect.gameObject, -1f, 96f);

            ScreenParts.Size(ScreenParts.Label(card.transform, "$bondedcompanion_screen_gear", 13,
                ScreenParts.Dim, TextAnchor.LowerLeft, false).gameObject, -1f, 18f);

            // Every variant that fits the slot is shown as an item icon, eight to a row.
            GameObject options = new GameObject("Options", typeof(RectTransform), typeof(GridLayoutGroup));
            options.transform.SetParent(card.transform, false);
            GridLayoutGroup grid = options.GetComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(OptionSize, OptionSize);
            grid.spacing = new Vector2(OptionGap, OptionGap);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = OptionsPerRow;
            // The grid is exactly two rows tall, 2 × 28 + 3 = 59, which matches the sixteen icons
            // MaxOptions allows.
            ScreenParts.Size(options, -1f, 2f * OptionSize + OptionGap);

            for (int i = 0; i < MaxOptions; i++)
            {
                _options[i] = new ScreenParts.ItemIcon(options.transform, OptionSize);
            }
        }

        public void Show(ZDO zdo)
        {
            string name = CompanionText.Name(zdo);
            string prefab = PetGear.Get(zdo, _slot);
            // A prefab that resolves to no ItemDrop is shown as an empty slot, and the unequip
            // button is disabled.
            ItemDrop drop = Drop(prefab);

            if (drop != null)
            {
                _worn.Show(drop, true, false, Tooltip(zdo, drop, prefab));
                _name.text = Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
                _effect.text = Effect(zdo, name);
            }
            else
            {
                _worn.ShowSprite(null);
                _name.text = Localization.instance.Localize("<color=#999999>$bondedcompanion_screen_empty</color>");

                // The prompt token is chosen per slot, so Trinket gives
                // $bondedcompanion_screen_prompt_trinket, and it receives the pet's name as its
                // argument.
                string hint = Localization.instance.Localize("<color=" + ScreenParts.Hex(ScreenParts.Prompt) + ">$bondedcompanion_screen_prompt_" + _slot.ToString().ToLowerInvariant() + "</color>", name);
                _effect.text = hint;
            }

            _unequip.interactable = drop != null;

            // Choices are shown in GearPrefabs order; any beyond sixteen are not shown, and a
            // choice whose item cannot be found keeps its icon hidden.
            var choices = GearPrefabs.Options(_slot);
            for (int i = 0; i < MaxOptions; i++)
            {
                ItemDrop d = i < choices.Count ? Drop(choices[i]) : null;

                _options[i].GameObject.SetActive(d != null);
                if (d != null)
                {
                    // The third flag marks the option whose prefab matches the one currently worn.
                    _options[i].Show(d, ScreenParts.Known(d), choices[i] == prefab, Tooltip(zdo, d, choices[i]));
                }
            }
        }

        private string Effect(ZDO zdo, string name)
        {
            switch (_slot)
            {
                case GearSlot.Collar:
                    PetRole role = PetGear.Role(zdo);
                    // A collar's text depends on where the pet is: the home job while kept at
                    // home, otherwise the perks it gives the owner. Either way the locked notice
                    // comes first when perks are not unlocked.
                    return Locked(zdo) + (CompanionZdo.IsHome(zdo) ? AtHome(zdo, role) : WithYou(zdo, role));

                case GearSlot.Armour:
                    // Armour shows its value, an optional resistance line, and its quality out of
                    // MaxQuality, for example "2 / 4".
                    return Localization.instance.Localize("$bondedcompanion_screen_armour_effect",
                            ScreenParts.Whole(PetGear.Armour(zdo)))
                        + Resists(PetGear.Resistance(zdo))
                        + "\n" + Localization.instance.Localize("$item_quality") + ": "
                        + PetGear.Quality(zdo, GearSlot.Armour).ToString(CultureInfo.InvariantCulture)
                        + " / " + MaxQuality.ToString(CultureInfo.InvariantCulture);

                case GearSlot.Trinket:
                    return Localization.instance.Localize("$bondedcompanion_screen_light_effect", name);

                case GearSlot.Charm:
                    // The worn charm is read again from the ZDO and passed with worn set, so the
                    // pet's current adrenaline is shown.
                    return CharmText(zdo, PetGear.Get(zdo, GearSlot.Charm), worn: true);
            }

            return "";
        }

        /// <summary>
        /// What a charm does. An item without one of the mod's charm effects is described by its adrenaline: the pet's current level when worn, otherwise the maximum, followed by the item's own status effect tooltip.
        /// </summary>
        private static string CharmText(ZDO zdo, string prefab, bool worn)
        {
            // Strength, bond and saddlebags charms have fixed texts, and every other named charm
            // is described by its resistance. Only PetCharm.None goes on to the adrenaline text.
            switch (GearPrefabs.CharmOf(prefab))
            {
                case PetCharm.Strength:
                    return Localization.instance.Localize("$bondedcompanion_charm_strength_effect",
                        ScreenParts.Whole(10f));

                case PetCharm.Bond:
                    return Localization.instance.Localize("$bondedcompanion_charm_bond_effect",
                        ScreenParts.Whole(25f));

                case PetCharm.Saddlebags:
                    return Localization.instance.Localize("$bondedcompanion_charm_saddlebags_effect");

                case PetCharm.None:
                    break;

                default:
                    // TrimStart drops the leading line break that Resists adds, since the
                    // resistance line is the whole text here.
                    return Resists(GearPrefabs.CharmResistanceOf(prefab)).TrimStart('\n');
            }

            GameObject asset = PetGear.ItemPrefab(prefab);
            ItemDrop.ItemData.SharedData item =
                asset != null && asset.TryGetComponent(out ItemDrop drop)
                    ? drop.m_itemData.m_shared : null;

            // An item without a full-adrenaline status effect has nothing more to describe, so the
            // text is empty.
            if (item?.m_fullAdrenalineSE == null)
            {
                return "";
            }

            // If the pet is wearing it, adrenaline of 37.8 against an m_maxAdrenaline of 60 reads
            // "37 / 60": the current value is floored and the maximum rounded.
            string burst = Mathf.RoundToInt(item.m_maxAdrenaline).ToString(CultureInfo.InvariantCulture);
            StringBuilder text = new StringBuilder();

            text.Append(worn
                ? Localization.instance.Localize("$bondedcompanion_charm_adrenaline") + ": "
                    + Mathf.FloorToInt(PetCharms.Adrenaline(zdo)).ToString(CultureInfo.InvariantCulture) + " / " + burst
                : Localization.instance.Localize("$bondedcompanion_charm_adrenaline_hint", burst)).Append('\n');

            // The burst section is the status effect's own tooltip, localized and trimmed of
            // surrounding whitespace.
            text.Append(Localization.instance.Localize("$bondedcompanion_charm_burst_label")).Append(":\n")
                .Append(Localization.instance.Localize(item.m_fullAdrenalineSE.GetTooltipString()).Trim());
            return text.ToString();
        }

        private static string Resists((HitData.DamageType damage, float fraction) resistance)
        {
            // A damage type equal to the enum's default value yields an empty string. Otherwise a
            // fraction of 0.15 is passed to ScreenParts.Whole as 15.
            return resistance.damage == default(HitData.DamageType) ? ""
                : "\n" + Localization.instance.Localize("$bondedcompanion_screen_resist_effect",
                    PetGear.DamageNames(resistance.damage), ScreenParts.Whole(resistance.fraction * 100f));
        }

        private static string Locked(ZDO zdo)
        {
            // Shown in the prompt colour and ending in a line break, so the role text that follows
            // starts on its own line.
            return !Care.Bond.PerksUnlocked(zdo)
                ? "<color=" + ScreenParts.Hex(ScreenParts.Prompt) + ">"
                    + Localization.instance.Localize("$bondedcompanion_screen_perks_locked",
                        Care.Bond.PerksLevel.ToString(CultureInfo.InvariantCulture)) + "</color>\n"
                : "";
        }

        /// <summary>
        /// What the role does for the owner, as a bulleted list with one number per line.
        /// </summary>
        public static string WithYou(ZDO zdo, PetRole role)
        {
            // Section splits the localized result at its line breaks, so each line of a role's
            // text becomes one bullet. Scouts get either the trophies line or the dots line,
            // depending on RolePerks.ShowsTrophies.
            string lines = role switch
            {
                PetRole.Hunter => Localization.instance.Localize("$bondedcompanion_perks_hunter", ScreenParts.Whole(RolePerks.HunterDamage(zdo))),
                PetRole.Healer => Localization.instance.Localize("$bondedcompanion_perks_healer", ScreenParts.Whole(RolePerks.HealerShare(zdo)), ScreenParts.Whole(RolePerks.HealerRange(zdo)), ScreenParts.OneDecimal(RolePerks.HealerHeal(zdo))),
                PetRole.Forager => Localization.instance.Localize("$bondedcompanion_perks_forager", ScreenParts.Whole(RolePerks.ForagerRange(zdo)), ScreenParts.Whole(RolePerks.ForagerChance(zdo))),
                PetRole.Scout => Localization.instance.Localize("$bondedcompanion_perks_scout", ScreenParts.Whole(RolePerks.ScoutRange(zdo)), ScreenParts.Whole(RolePerks.ScoutSpeed(zdo)), RolePerks.ShowsTrophies(zdo) ? Localization.instance.Localize("$bondedcompanion_perks_scout_trophies") : Localization.instance.Localize("$bondedcompanion_perks_scout_dots", RolePerks.ScoutTrophyLevel.ToString(CultureInfo.InvariantCulture))),
                PetRole.Hauler => Localization.instance.Localize("$bondedcompanion_perks_hauler", ScreenParts.Whole(RolePerks.HaulerCarry(zdo))),
                _ => "",
            };

            return Section("$bondedcompanion_screen_with_you", lines);
        }

        /// <summary>The role's job while the pet is kept at home, with its ranges.</summary>
        public static string AtHome(ZDO zdo, PetRole role)
        {
            // A pet with no role has no home job, so nothing is shown.
            if (role == PetRole.None)
            {
                return "";
            }

            return Section("$bondedcompanion_screen_at_home",
                Localization.instance.Localize("$bondedcompanion_job_" + role.ToString().ToLowerInvariant(),
                    ScreenParts.Whole(HomeJobs.Range(zdo)),
                    ScreenParts.Whole(HomeJobs.LookoutRange(zdo))));
        }

        /// <summary>
        /// A heading over a bulleted list, or nothing at all when there are no lines to show.
        /// </summary>
        private static string Section(string heading, string lines)
        {
            if (lines.Length == 0)
            {
                return "";
            }

            var text = new StringBuilder();
            text.Append("<b>").Append(Localization.instance.Localize(heading)).Append(":</b>");

            // The lines "a\nb" become the heading followed by "\n  • a\n  • b".
            foreach (string bullet in lines.Split('\n'))
            {
                text.Append("\n  • ").Append(bullet);
            }

            return text.ToString();
        }

        /// <summary>
        /// Describes a choice from its prefab alone, so an option shows its own role, armour or
        /// charm rather than whatever is worn.
        /// </summary>
        private string Tooltip(ZDO zdo, ItemDrop drop, string prefab)
        {
            string detail;

            switch (_slot)
            {
                case GearSlot.Collar:
                    PetRole role = GearPrefabs.RoleOf(prefab);
                    // Unlike Effect, the collar tooltip lists both the perks and the home job for
                    // that collar's role, regardless of where the pet is now.
                    detail = Locked(zdo) + WithYou(zdo, role) + "\n" + AtHome(zdo, role);
                    break;

                case GearSlot.Armour:
                    // The first values are at quality 1. The upgrade line gives the armour and the
                    // resistance percentage at MaxQuality, so a fraction of 0.2 shows as 20.
                    detail = Localization.instance.Localize("$bondedcompanion_screen_armour_effect",
                            ScreenParts.Whole(GearPrefabs.ArmourOf(prefab, 1)))
                        + Resists(GearPrefabs.ResistanceOf(prefab, 1))
                        + "\n" + Localization.instance.Localize("$bondedcompanion_screen_armour_upgrades",
                            ScreenParts.Whole(GearPrefabs.ArmourOf(prefab, MaxQuality)),
                            ScreenParts.Whole(GearPrefabs.ResistanceOf(prefab, MaxQuality).factor * 100f));
                    break;

                case GearSlot.Charm:
                    // This charm's own effect rather than the one that is worn.
                    detail = CharmText(zdo, prefab, worn: false);
                    break;

                default:
                    // Trinkets, and any slot not listed, use the light text with the pet's name.
                    detail = Localization.instance.Localize("$bondedcompanion_screen_light_effect", CompanionText.Name(zdo));
                    break;
            }

            string recipe = ScreenParts.Recipe(drop);
            // The recipe paragraph is added only when ScreenParts.Recipe returns text; the
            // WhoWears line and the dim use hint always close the tooltip.
            return (recipe.Length > 0 ? detail + "\n\n" + recipe : detail)
                + "\n\n" + WhoWears.LineFor(prefab)
                + "\n<color=" + ScreenParts.Hex(ScreenParts.Dim) + ">"
                + Localization.instance.Localize("$bondedcompanion_screen_use_hint") + "</color>";
        }

        private static ItemDrop Drop(string prefab)
        {
            // A name with no asset, or an asset without an ItemDrop, gives null, which Show treats
            // as nothing to display.
            GameObject asset = PetGear.ItemPrefab(prefab);
            return asset != null ? asset.GetComponent<ItemDrop>() : null;
        }
    }
}
