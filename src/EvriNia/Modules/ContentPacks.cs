/*
 * Registers itself with ContentManager and, when the game builds content, copies each Content list
 * into the output pack as an array. Static loading and finalizing have nothing to do and report
 * completion at once.
 */
using System.Collections;
using RoR2;

namespace EvriNia.Modules
{
    // Hands everything Content collected to the game as this plug-in's content pack.
    internal class ContentPacks : IContentPackProvider
    {
        public string identifier => HenryPlugin.MODUID;

        public void Initialize()
        {
            // Initialize must run before the game collects providers, or this pack is never
            // requested.
            ContentManager.collectContentPackProviders += (addContentPackProvider) => addContentPackProvider(this);
        }

        // Everything was already collected while the survivor was set up.
        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack pack = args.output;
            pack.identifier = identifier;
            // ToArray takes each list as it stands now, so anything added to Content after this
            // point is not in the pack.
            pack.bodyPrefabs.Add(Content.bodyPrefabs.ToArray());
            pack.masterPrefabs.Add(Content.masterPrefabs.ToArray());
            pack.projectilePrefabs.Add(Content.projectilePrefabs.ToArray());
            pack.survivorDefs.Add(Content.survivorDefs.ToArray());
            pack.skillFamilies.Add(Content.skillFamilies.ToArray());
            pack.skillDefs.Add(Content.skillDefs.ToArray());
            pack.entityStateTypes.Add(Content.entityStates.ToArray());
            pack.buffDefs.Add(Content.buffDefs.ToArray());
            pack.effectDefs.Add(Content.effectDefs.ToArray());
            pack.networkSoundEventDefs.Add(Content.networkSoundEventDefs.ToArray());
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }
}
