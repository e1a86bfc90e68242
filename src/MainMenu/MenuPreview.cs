/*
 * Shows the character's companion beside them on the select screen, and marks each world row with
 * the pets whose home is that world. PrepareAssets has to run before the game builds its asset
 * loader; if it runs later, the preview stays off for the session. AfterSetupPreview first clears
 * the old model. It then looks the pet's prefab up in a name index built once from the bundle
 * paths and loads it asynchronously. When the load returns, it builds an inert copy that Place
 * scales and stands on the ground facing the camera. AfterUpdateWorldList appends a count to each
 * row's label and adds or removes a tooltip it owns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BondedCompanion.Companion;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;

namespace BondedCompanion.MainMenu
{
    // The single pet the player has out shows up on the character select screen,
    // loaded from the game's bundles by path name (SoftReferenceableAssets is
    // how the game loads assets, and it keeps a list of every asset in every
    // bundle for exactly this), scaled to fit the preview spot.
    internal static class MenuPreview
    {
        /// <summary>
        /// Only bundle paths under this folder that also end in .prefab go into the name index,
        /// compared without regard to case.
        /// </summary>
        private const string CharactersFolder = "Assets/Characters/";

        /// <summary>
        /// Built on the first lookup and then kept for the session. Its keys are lowercase file
        /// names without the .prefab extension.
        /// </summary>
        private static Dictionary<string, AssetID> _creatures;
        /// <summary>
        /// Set only when PrepareAssets made the bundles loadable; while it is false,
        /// AfterSetupPreview returns at once.
        /// </summary>
        private static bool _assetsReady;
        /// <summary>
        /// The one preview copy on screen, if any; Clear destroys it.
        /// </summary>
        private static GameObject _pet;
        /// <summary>
        /// Raised by every preview request and every Clear. A load callback compares it with the
        /// value it captured and drops its prefab if the two differ.
        /// </summary>
        private static int _previewId;

        /// <summary>
        /// Prefabs already loaded, keyed by lowercase name, so the same species shown again calls
        /// back at once. A failed load is never stored, so it is tried again next time.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Loaded = new Dictionary<string, GameObject>();

        // The home indicator added to world rows, so a later refresh can take it
        // off once the pet that set it has gone or moved.
        private static readonly HashSet<UITooltip> OurTooltips = new HashSet<UITooltip>();

        public static void PrepareAssets()
        {
            // The game's static loader field is read by reflection. If it already exists, this
            // returns with _assetsReady still false, which keeps every later preview off.
            if (AccessTools.Field(typeof(Runtime), "s_assetLoader")?.GetValue(null) is not null)
            {
                BondedCompanionPlugin._log.LogWarning(
                    "The game's assets were indexed before this mod loaded, so the character select screen won't show your companion.");
                return;
            }

            // Lets every asset in the game's bundles be loaded by its id, which
            // the preview needs to fetch a pet's model.
            Runtime.MakeAllAssetsLoadable();

            _assetsReady = true;
        }

        // The preview camera pans to the character, so a fixed position never
        // matches. Place reads the camera and puts the pet where it appears to stand.
        private const float CharacterHeight = 1.9f;
        /// <summary>
        /// Together with CharacterHeight, this caps the pet at 1.3 × 1.9 ≈ 2.47 units tall;
        /// MaxLength caps its longer horizontal side at 2.2.
        /// </summary>
        private const float MaxHeight = 1.3f;
        private const float MaxLength = 2.2f;
        private const float ScreenX = 0.8f; // As a share of the camera's reach across, from the centre.

        // Per species: a size factor on top of the fitted size, and a lift off
        // the ground, for pets that didn't look right with the fit alone.
        private static readonly Dictionary<string, (float, float)> Looks = new Dictionary<string, (float, float)>
        {
            { "Lox", (1.4f, 0.4f) }, { "Asksvin", (1.4f, 0.4f) }, { "Moose", (1.2f, 0f) }, { "Wolf", (1f, 0.2f) },
        };

        /// <summary>
        /// Used by GroundAt: a surface further than this above or below the character's feet is not
        /// stood on.
        /// </summary>
        private const float MaxGroundGap = 1.5f; // The most a spot's ground may sit above or below the character's.

        // Put where it's in the camera's reach, turned back to face it, and on
        // the ground under the whole of its footprint, the highest point of
        // which is what it stands on.
        private const float TurnToCharacter = -35f; // Away from square on, since square on is side on to this camera.

        public static void AfterSetupPreview(FejdStartup menu)
        {
            // The earlier pet goes first, even when this character has none, so switching
            // characters never leaves the last one's pet standing.
            Clear();
            var character = menu.GetPreviewPlayer();
            var record = character != null ? CompanionRecord.Load(character) : null;
            if (!_assetsReady || record is null || string.IsNullOrEmpty(record.Prefab))
            {
                return;
            }

            // Captured before the asynchronous load, so the callback can tell whether a newer
            // request or a Clear came in since.
            var id = ++_previewId;
            LoadPrefab(record.Prefab, prefab =>
            {
                // Unity's equality treats a destroyed object as null, so this also catches a menu
                // that was torn down while the model loaded.
                if (id != _previewId || prefab == null || menu == null)
                {
                    return;
                }

                _pet = Spawn(prefab, menu);
            });
        }

        public static void Clear()
        {
            // Stale if a load came back late, so it won't end up in the new pet.
            _previewId++;
            // Raising the counter before destroying means a load still in flight finds its id
            // stale and spawns nothing.
            if (_pet != null)
            {
                UnityEngine.Object.Destroy(_pet);
                _pet = null;
            }
        }

        // Built without the game's objects having been activated, so behaviours that
        // wake on enable or start (spawners, effect emitters, UI the base game keeps
        // off) never see a live camera and spam errors. Everything is turned off or
        // stripped before it becomes active.
        private static GameObject Spawn(GameObject prefab, FejdStartup menu)
        {
            var pet = new GameObject("BondedCompanion_MenuPet");
            // The copy is created under an inactive parent, so none of its components wake before
            // Strip removes them.
            pet.SetActive(false);

            var model = UnityEngine.Object.Instantiate(prefab, pet.transform);
            Strip(model);
            // Zeroed so the parent's transform alone decides where the model stands, how it is
            // turned and how big it is.
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;

            // The animators play on their own, always, and without moving the model.
            foreach (var animator in model.GetComponentsInChildren<Animator>(true))
            {
                animator.updateMode = AnimatorUpdateMode.Normal;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.applyRootMotion = false;
            }

            // Animator derives from Behaviour rather than MonoBehaviour, so Strip left it in
            // place. Activating now wakes only the renderers and animators.
            pet.SetActive(true);

            // Measured while the parent is still at the origin with scale one, so the bounds are
            // the model's own size.
            var bounds = Measure(model);
            // A species not in the table leaves look at (0, 0). The size factor of 0 is read as 1,
            // and the lift as none. The match is on prefab.name, with case mattering.
            Looks.TryGetValue(prefab.name, out var look);
            // Length is the longer horizontal side and width the shorter one, whichever axis the
            // model was built along.
            Place(pet.transform, bounds.size.y, Mathf.Max(bounds.size.x, bounds.size.z), Mathf.Min(bounds.size.x, bounds.size.z), look.Item1 > 0 ? look.Item1 : 1f, look.Item2, menu);
            return pet;
        }

        private static void Place(Transform pet, float height, float length, float width, float size, float lift, FejdStartup menu)
        {
            // For example, a model 3 tall and 2 long gives min(2.47 / 3, 2.2 / 2) = min(0.823,
            // 1.1) = 0.823. The outer Min with 1 means small pets are never enlarged. The 0.01
            // floors guard against a flat model dividing by zero.
            var fit = Mathf.Min(1f, Mathf.Min(CharacterHeight * MaxHeight / Mathf.Max(height, 0.01f), MaxLength / Mathf.Max(length, 0.01f)));
            // The species factor can enlarge the pet only up to its real size. With fit 0.823 and
            // size 1.4, the scale is min(1, 1.152) = 1.
            var scale = Mathf.Min(1f, fit * size);
            pet.localScale = Vector3.one * scale;

            var character = menu.m_characterPreviewPoint;
            var marker = menu.m_cameraMarkerCharacter;
            var camera = menu.m_mainCamera != null ? menu.m_mainCamera.GetComponent<Camera>() : null;
            if (marker == null || camera == null)
            {
                // Without the camera, simply beside the character.
                pet.SetPositionAndRotation(character.position - character.right * 1.8f, character.rotation);
                return;
            }

            // 'Beside it' is worked out against where the camera is: the pet
            // keeps the character's distance from it, a given share of the way
            // across the picture, and faces the camera, turned away from
            // straight on (see TurnToCharacter).
            var distance = Vector3.Dot(character.position - marker.position, marker.forward);
            // Half the picture's height at one unit from the camera; multiplying by the aspect
            // gives half its width.
            var spread = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // The aspect falls back to 16:9 when the screen reports a height of zero.
            var aspect = Screen.height > 0 ? (float)Screen.width / Screen.height : 16f / 9f;
            // A point 0.6 of the half-width right of centre, one unit ahead; scaling by distance
            // below puts it at the character's depth. With a 60° field of view at 16:9, spread is
            // tan 30° ≈ 0.577, so the offset is about 0.6 × 0.577 × 1.78 ≈ 0.62 per unit of depth.
            var spot = new Vector3(0.6f * spread * aspect, 0f, 1f);
            var at = marker.position + marker.rotation * spot * distance;

            var toCamera = marker.position - at;
            // Flattened, so the pet turns only about the vertical axis and never tilts toward a
            // camera above it.
            toCamera.y = 0f;
            // If the camera sits almost straight above the spot, no horizontal direction is left,
            // so the character's own facing is used.
            var rotation = (toCamera.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toCamera) : character.rotation) * Quaternion.Euler(0f, TurnToCharacter, 0f);

            // Whichever ground the feet are on is wherever the ground is highest
            // over the patch they stand on, within reach of the character's, so a
            // bank or a step under one of the feet is followed, and one underneath
            // the mesh but with nothing near enough to stand on isn't.
            var forward = rotation * Vector3.forward * (length * scale * 0.5f);
            var side = rotation * Vector3.right * (width * scale * 0.5f);
            // Always replaced, since GroundAt returns a height for every sample.
            var ground = float.MinValue;
            foreach (var point in new[] { Vector3.zero, forward, -forward, side, -side })
            {
                ground = Mathf.Max(ground, GroundAt(at + point, character.position.y));
            }
            // The lift is added after the ground height and is not scaled with the pet.
            at.y = ground + lift;
            pet.SetPositionAndRotation(at, rotation);
        }

        // The ground under one point: the surface nearest the level of the
        // character's feet, within reach, falling back to that level if there's
        // nothing there.
        private static float GroundAt(Vector3 spot, float characterY)
        {
            // Starting with the tolerance as the best gap means a hit counts only within 1.5 of
            // the feet, and the closest one wins, whatever order RaycastAll returns them in. For
            // example, with the feet at 0, hits at 0.3 and 2.0 give 0.3; a hit at 2.0 alone gives
            // 0.
            var level = characterY;
            var near = MaxGroundGap;
            // The ray starts 20 above the spot and reaches 20 below it, tests every layer and
            // ignores triggers.
            foreach (var hit in Physics.RaycastAll(spot + Vector3.up * 20f, Vector3.down, 40f, ~0, QueryTriggerInteraction.Ignore))
            {
                var gap = Mathf.Abs(hit.point.y - characterY);
                if (gap < near)
                {
                    level = hit.point.y;
                    near = gap;
                }
            }
            return level;
        }

        // Its meshes' overall bounding box, axis-aligned, which is what's wanted
        // for sizing and standing on the ground.
        private static Bounds Measure(GameObject pet)
        {
            var any = false;
            var combined = new Bounds();
            foreach (var renderer in pet.GetComponentsInChildren<Renderer>(true))
            {
                // Particle and other renderers are skipped, so effect volumes don't inflate the
                // size used for fitting.
                if (renderer is not (SkinnedMeshRenderer or MeshRenderer))
                {
                    continue;
                }

                if (any)
                {
                    combined.Encapsulate(renderer.bounds);
                }
                else
                {
                    // The first renderer seeds the box, because a default Bounds would also
                    // include the origin.
                    combined = renderer.bounds;
                    any = true;
                }
            }
            // With no mesh at all, a 1 × 1.9 × 1 box stands in, so the fit leaves the pet at full
            // size.
            return any ? combined : new Bounds(Vector3.zero, new Vector3(1f, CharacterHeight, 1f));
        }

        // Activating this copy would enable its MonoBehaviours, whose Awake and
        // OnEnable lean on the world the preview doesn't have: spawners, emitters,
        // lights. Colliders and rigidbodies would collide with the character
        // preview sat a couple of metres away. The renderers are what's wanted, so
        // only the components that would act on the game world are removed.
        private static void Strip(GameObject pet)
        {
            var behaviours = pet.GetComponentsInChildren<MonoBehaviour>(true);
            for (var i = behaviours.Length - 1; i >= 0; i--)
            {
                // DestroyImmediate, rather than Destroy, removes them now. Destroy would wait
                // until the end of the frame, after Spawn has already activated the copy.
                UnityEngine.Object.DestroyImmediate(behaviours[i]);
            }

            foreach (var collider in pet.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
            foreach (var body in pet.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(body);
            }
        }

        private static void LoadPrefab(string name, Action<GameObject> done)
        {
            // Lowercased to match the keys Creatures stores.
            var key = name.ToLowerInvariant();
            if (Loaded.TryGetValue(key, out var cached) && cached != null)
            {
                done(cached);
                return;
            }

            if (!Creatures().TryGetValue(key, out var id))
            {
                BondedCompanionPlugin._log.LogWarning($"No model found for {name}, so the character select screen won't show it.");
                done(null);
                return;
            }

            var reference = new SoftReference<GameObject>(id);
            // The callback may run after this method returns. Every path through LoadPrefab calls
            // done exactly once, with null on failure.
            reference.LoadAsync((_, result) =>
            {
                var loaded = result == LoadResult.Succeeded ? reference.Asset : null;
                if (loaded != null)
                {
                    Loaded[key] = loaded;
                }
                else
                {
                    BondedCompanionPlugin._log.LogWarning($"Couldn't load the model for {name} ({result}).");
                }
                done(loaded);
            });
        }

        // Every asset in the game's bundles by its path, once, keeping only the
        // character models. The path's file name is how a pet is found from its
        // prefab name, since that's all the save keeps of it.
        private static Dictionary<string, AssetID> Creatures()
        {
            if (_creatures != null)
            {
                return _creatures;
            }

            _creatures = new Dictionary<string, AssetID>();
            // If two prefabs in different subfolders share a file name, the last one listed is the
            // one kept.
            foreach (var pair in Runtime.GetAllAssetPathsInBundleMappedToAssetID())
            {
                var path = pair.Key;
                if (!path.StartsWith(CharactersFolder, StringComparison.OrdinalIgnoreCase) || !path.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // For example, a path ending in "/Wolf.prefab" becomes the key "wolf".
                var file = path.Substring(path.LastIndexOf('/') + 1);
                _creatures[file.Substring(0, file.Length - ".prefab".Length).ToLowerInvariant()] = pair.Value;
            }
            return _creatures;
        }

        // Marks each world row with the pets whose home is that world. Run after
        // the game's own, so it adds to what the rows now show.
        public static void AfterUpdateWorldList(FejdStartup menu)
        {
            var character = menu.GetPreviewPlayer();
            // With no character, the roster is empty, so every row gets our tooltip taken off.
            var roster = character != null ? PetRoster.Read(character) : new List<CompanionRecord>();

            // Bounded by both lists, in case the game's world list and its rows differ in length.
            for (var i = 0; i < menu.m_worlds.Count && i < menu.m_worldListElements.Count; i++)
            {
                var names = new List<string>();
                foreach (var record in roster)
                {
                    if (record.HomeWorld == menu.m_worlds[i].m_uid)
                    {
                        // A pet with an empty name is listed by its prefab name, or "?" if that is
                        // empty too.
                        names.Add(record.Name.Length > 0 ? record.Name : Species(record.Prefab));
                    }
                }

                ShowHomePets(menu, menu.m_worldListElements[i], names);
            }
        }

        private static void ShowHomePets(FejdStartup menu, GameObject row, List<string> names)
        {
            var label = row.transform.Find("name")?.GetComponent<TMPro.TMP_Text>();
            var tooltip = row.GetComponent<UITooltip>();
            var ours = tooltip != null && OurTooltips.Contains(tooltip);

            // Taken off when none are home, so the row goes back to the game's
            // own note. That one has to be something ours put there: a tooltip
            // the game built on its own stays.
            if (names.Count == 0)
            {
                if (ours)
                {
                    OurTooltips.Remove(tooltip);
                    UnityEngine.Object.Destroy(tooltip);
                }
                return;
            }

            // The count is passed to the localized string; one home pet uses the singular key and
            // more than one the plural.
            var brag = Localization.instance.Localize(names.Count == 1 ? "$bondedcompanion_menu_pet" : "$bondedcompanion_menu_pets", names.Count.ToString(CultureInfo.InvariantCulture));
            if (label != null)
            {
                label.text += $" <color=#f29aa8>({brag})</color>";
            }

            // The prefab has to be one of the base game's, or hovering it does nothing.
            var prefab = TooltipPrefab(menu);
            if (prefab == null)
            {
                return;
            }

            // One of theirs isn't overwritten; one of ours is set again.
            if (tooltip != null && !ours)
            {
                return;
            }

            // Only a tooltip added here is recorded, so a later refresh can tell it from the
            // game's own.
            if (tooltip == null)
            {
                tooltip = row.AddComponent<UITooltip>();
                OurTooltips.Add(tooltip);
            }
            tooltip.m_tooltipPrefab = prefab;
            // The topic is the localized heading and the text is the pets' names, joined with
            // commas.
            tooltip.Set(Localization.instance.Localize("$bondedcompanion_menu_home_topic"), string.Join(", ", names), null, default);
        }

        // Borrowed from a tooltip the game already has on the menu, rather than
        // a prefab built from nothing.
        private static GameObject TooltipPrefab(FejdStartup menu)
        {
            // Inactive children are searched too, and the first tooltip with a prefab set is used.
            foreach (var tooltip in menu.GetComponentsInChildren<UITooltip>(true))
            {
                if (tooltip.m_tooltipPrefab != null)
                {
                    return tooltip.m_tooltipPrefab;
                }
            }
            return null;
        }

        private static string Species(string prefab) => prefab.Length > 0 ? prefab : "?";
    }
}
