using RoR2;
using UnityEngine;

namespace EvriNia.Modules
{
    internal static class Skins
    {
        // A skin that shows the given renderers; callers add activations or replacements after.
        internal static SkinDef CreateSkinDef(string skinNameToken, Sprite skinIcon, CharacterModel.RendererInfo[] rendererInfos, GameObject root)
        {
            SkinDef skinDef = ScriptableObject.CreateInstance<SkinDef>();
            skinDef.name = skinNameToken;
            skinDef.nameToken = skinNameToken;
            skinDef.icon = skinIcon;
            skinDef.rootObject = root;
            // Copied, so a later edit of the caller's array does not change this skin.
            skinDef.rendererInfos = (CharacterModel.RendererInfo[])rendererInfos.Clone();
            skinDef.gameObjectActivations = new SkinDef.GameObjectActivation[0];
            return skinDef;
        }
    }
}
