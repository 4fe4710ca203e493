/*
 * Converts materials that use Unity's Standard shader, in place, to the shader loaded below,
 * copying the normal map, emission map and emission colour into its properties and remembering
 * each material so a repeated call returns it untouched.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace EvriNia.Modules
{
    // Moves materials authored with Unity's Standard shader onto the game's own (hopoo) shader.
    internal static class Materials
    {
        /// <summary>
        /// Loaded once when the class is first used; if this yields nothing, every conversion
        /// returns its material unchanged.
        /// </summary>
        internal static Shader hotpoo = LegacyResourcesAPI.Load<Shader>("Shaders/Deferred/HGStandard");

        private static readonly HashSet<Material> converted = new HashSet<Material>();

        // Converts in place and returns the same material; other shaders are left alone.
        internal static Material ConvertDefaultShaderToHopoo(Material material)
        {
            if (!material || !hotpoo || converted.Contains(material)) return material;
            if (!material.shader || !material.shader.name.StartsWith("Standard")) return material;
            // Read before the swap, since HasProperty afterwards checks the new shader.
            Texture normal = material.HasProperty("_BumpMap") ? material.GetTexture("_BumpMap") : null;
            Texture emission = material.HasProperty("_EmissionMap") ? material.GetTexture("_EmissionMap") : null;
            Color emissionColor = material.HasProperty("_EmissionColor") ? material.GetColor("_EmissionColor") : Color.black;
            material.shader = hotpoo;
            if (normal) material.SetTexture("_NormalTex", normal);
            if (emission) material.SetTexture("_EmTex", emission);
            // Set even without an emission property, so such a material gets black.
            material.SetColor("_EmColor", emissionColor);
            converted.Add(material);
            return material;
        }
    }
}
