/*
 * Registers one furniture piece per Beds entry, each made by copying a vanilla rug prefab with
 * Jotunn's CustomPiece. Register removes itself from PrefabManager.OnVanillaPrefabsAvailable
 * before its work, so it adds the pieces only once. Each copy is scaled, given its own materials
 * and recoloured textures by Dye, and gets a CompanionBed holding its species and the reach
 * HalfSize computes from the scaled collider. Dye reads each texture back from the GPU through a
 * temporary render texture, then Recoloured maps every pixel's luma, relative to the texture's
 * average, onto the bed colour.
 */
using System;
using System.Collections.Generic;
using BondedCompanion.Care;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace BondedCompanion.Prefabs
{
    // One warmth bed per species, built by copying a vanilla rug, scaled to the animal and dyed
    // its own colour.

    // Registered once the vanilla prefabs exist.
    internal static class BedPrefabs
    {
        /// <summary>
        /// Cached shader property id used for every texture lookup and assignment.
        /// </summary>
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");

        /// <summary>
        /// Species, rug prefab to copy, uniform scale, dye colour and build cost. Two beds may copy
        /// the same rug, since each gets its own materials.
        /// </summary>
        private static readonly Bed[] Beds =
        {
            new Bed("Boar", "rug_straw", 1.3f, new Color(0.45f, 0.62f, 0.25f),
                new RequirementConfig("Wood", 4, 0, true), new RequirementConfig("Dandelion", 6, 0, true)),
            new Bed("Wolf", "jute_carpet_blue", 0.9f, new Color(0.7f, 0.85f, 1f),
                new RequirementConfig("FineWood", 2, 0, true), new RequirementConfig("Feathers", 6, 0, true)),
            new Bed("Lox", "rug_straw", 2.8f, new Color(0.9f, 0.68f, 0.25f),
                new RequirementConfig("Wood", 4, 0, true), new RequirementConfig("Barley", 10, 0, true), new RequirementConfig("Flax", 10, 0, true)),
            new Bed("Asksvin", "jute_carpet", 1f, new Color(0.9f, 0.35f, 0.1f),
                new RequirementConfig("Blackwood", 4, 0, true), new RequirementConfig("JuteRed", 4, 0, true)),
            new Bed("Moose", "jute_carpet", 1.6f, new Color(0.55f, 0.15f, 0.32f),
                new RequirementConfig("Frostwood", 4, 0, true), new RequirementConfig("NornThread", 4, 0, true)),
        };

        /// <summary>
        /// For example, "Boar" gives "bondedcompanion_bed_boar", which is the prefab name and the
        /// base of the "$piece_" name and description tokens.
        /// </summary>
        public static string PrefabName(string species) => "bondedcompanion_bed_" + species.ToLowerInvariant();

        public static void Register()
        {
            // Removing the handler first keeps a second raise of the event from adding the pieces
            // twice.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;

            foreach (var bed in Beds)
            {
                var piece = new PieceConfig
                {
                    Name = "$piece_" + PrefabName(bed.Species),
                    Description = "$piece_" + PrefabName(bed.Species) + "_description",
                    PieceTable = "Hammer",
                    Category = "Furniture",
                    CraftingStation = "piece_workbench",
                    Requirements = bed.Requirements,
                };
                var customPiece = new CustomPiece(PrefabName(bed.Species), bed.Rug, piece);
                var prefab = customPiece.PiecePrefab;

                // Unity's bool conversion catches a missing rug; that bed is skipped and the
                // others still register.
                if (!prefab)
                {
                    BondedCompanionPlugin._log.LogWarning($"Couldn't make the {bed.Species} bed: there's no {bed.Rug} to copy.");
                    continue;
                }

                // Scaling comes before HalfSize, so the collider size read there includes the
                // bed's scale.
                prefab.transform.localScale = Vector3.one * bed.Scale;
                Dye(prefab, bed.Colour);

                var companionBed = prefab.AddComponent<CompanionBed>();
                companionBed.Species = bed.Species;
                companionBed.HalfSize = HalfSize(prefab);

                PieceManager.Instance.AddPiece(customPiece);
            }
        }

        // The vanilla materials and textures are shared with the rest of the game, so the bed is
        // given its own copies, with the texture recoloured.
        private static void Dye(GameObject prefab, Color colour)
        {
            // Headless has no GPU, so the texture copy cannot be made, and nothing would see it.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                return;
            }

            // Keyed by the original texture, so its recoloured copy is reused for later materials
            // within this prefab.
            var copies = new Dictionary<Texture, Texture2D>();

            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;

                for (var i = 0; i < materials.Length; i++)
                {
                    var texture = materials[i] != null && materials[i].HasProperty(MainTex) ? materials[i].GetTexture(MainTex) : null;

                    if (texture == null)
                    {
                        continue;
                    }

                    // Each texture is recoloured once, however many materials share it.
                    if (!copies.TryGetValue(texture, out var copy))
                    {
                        copy = Recoloured(texture, colour);
                        copies[texture] = copy;
                    }

                    // Each of the bed's materials is copied before the texture is replaced, without
                    // changing anything the rest of the game is using.
                    materials[i] = new Material(materials[i]) { name = materials[i].name + "_bondedcompanion" };
                    materials[i].SetTexture(MainTex, copy);
                }

                // sharedMaterials returns an array, so the edits only take effect once it is
                // assigned back.
                renderer.sharedMaterials = materials;
            }
        }

        // A readable copy, with every pixel's lightness carried over onto the colour.
        private static Texture2D Recoloured(Texture source, Color colour)
        {
            // Blitting into a temporary render texture makes the pixels readable even when the
            // source texture is not readable on the CPU.
            var temporary = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(source, temporary);

            // The active render texture is saved here and restored after the read, so other
            // rendering is left as it was.
            var previous = RenderTexture.active;
            RenderTexture.active = temporary;

            var copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true)
            {
                name = source.name + "_bondedcompanion",
                wrapMode = source.wrapMode,
                filterMode = source.filterMode,
                anisoLevel = source.anisoLevel,
            };

            // ReadPixels reads from the active render texture, which is why it was switched above.
            copy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temporary);

            var pixels = copy.GetPixels32();
            var reference = AverageLightness(pixels);

            // Each pixel keeps its lightness relative to the texture's average, so the weave still
            // shows through the new colour.
            for (var i = 0; i < pixels.Length; i++)
            {
                var pixel = pixels[i];
                // For example, lightness 0.6 over a reference of 0.4 gives 1.5; with the Boar red
                // of 0.45 that is 0.675 × 255 = 172.
                var multiplier = Lightness(pixel) / reference;
                pixels[i] = new Color32(Scale(multiplier, colour.r), Scale(multiplier, colour.g), Scale(multiplier, colour.b), pixel.a);
            }

            copy.SetPixels32(pixels);
            // Rebuilds the mipmaps for the new pixels; the second argument releases the CPU-side
            // pixel copy afterwards.
            copy.Apply(true, true);

            return copy;
        }

        /// <summary>
        /// Luma with the Rec. 601 weights, from 0 for black to 1 for white.
        /// </summary>
        private static float Lightness(Color32 pixel) => (0.299f * pixel.r + 0.587f * pixel.g + 0.114f * pixel.b) / 255f;

        // Unlit pixels do not count, or the black of the weave would drag the light value down.
        private static float AverageLightness(Color32[] pixels)
        {
            var total = 0f;
            var lit = 0;

            foreach (var pixel in pixels)
            {
                var light = Lightness(pixel);

                // A pixel counts only above alpha 25 of 255 and above lightness 0.04.
                if (pixel.a > 25 && light > 0.04f)
                {
                    total += light;
                    lit++;
                }
            }

            // The 0.05 floor caps the multiplier at 20 for very dark textures. With no counted
            // pixels the reference is 1, so each pixel's multiplier is just its own lightness.
            return lit > 0 ? Mathf.Max(total / lit, 0.05f) : 1f;
        }

        /// <summary>
        /// Clamped because multipliers above 1 can leave the byte range: 2 × 0.9 × 255 = 459
        /// becomes 255.
        /// </summary>
        private static byte Scale(float light, float channel) => (byte)Mathf.Clamp(Mathf.RoundToInt(light * channel * 255), 0, 255);

        // How far from the bed's middle the warmth reaches, to the shorter side of its footprint,
        // so a little bed is warmed a little less far than a big one.
        private static float HalfSize(GameObject prefab)
        {
            // Uses the first BoxCollider in the hierarchy; without one the reach is 0.
            var box = prefab.GetComponentInChildren<BoxCollider>(true);

            if (box == null)
            {
                return 0f;
            }

            // lossyScale includes the scale set in Register, so a 2 × 3 footprint at 1.3 becomes
            // 2.6 × 3.9, giving a reach of 1.3.
            var size = Vector3.Scale(box.size, box.transform.lossyScale);

            return Mathf.Min(size.x, size.z) * 0.5f;
        }

        private readonly struct Bed
        {
            /// <summary>
            /// params lets each entry list any number of requirements inline.
            /// </summary>
            public Bed(string species, string rug, float scale, Color colour, params RequirementConfig[] requirements)
            {
                Species = species;
                Rug = rug;
                Scale = scale;
                Colour = colour;
                Requirements = requirements;
            }

            public string Species { get; }
            public string Rug { get; }
            public float Scale { get; }
            public Color Colour { get; }
            public RequirementConfig[] Requirements { get; }
        }
    }
}
