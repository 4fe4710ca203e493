// Stand-in for the game's masters, inventory and items (not the real library): only what the plug-in calls, written from its calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Unlike the game, which spawns the body across the network and only on the server, this stub
    /// creates it with a local Instantiate and no server check.
    /// </summary>
    public class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Neutral;
        public bool isBoss;
        CharacterBody body;
        public CharacterBody GetBody() => body;
        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        // Creates the body from bodyPrefab, ties it to this master and puts it on the master's team.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            var go = Instantiate(bodyPrefab, position, rotation);
            body = go.GetComponent<CharacterBody>();
            if (body) body.master = this;
            var tc = go.GetComponent<TeamComponent>();
            if (tc) tc.teamIndex = teamIndex;
            return body;
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public string displayName = "Player";
        public string GetDisplayName() => displayName;
    }

    public enum ItemIndex { None = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier }
    public enum ItemTag { Any, Scrap }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public ItemTier tier = ItemTier.NoTier;
        public bool hidden;
        public GameObject pickupModelPrefab; // the item's art is not here: stays empty unless given
        public ItemTag[] tags = new ItemTag[0];
        public bool ContainsTag(ItemTag t) => Array.IndexOf(tags, t) >= 0;
    }

    public static class ItemCatalog
    {
        static readonly List<ItemDef> defs = new List<ItemDef>();
        public static ItemDef GetItemDef(ItemIndex i) => i >= 0 && (int)i < defs.Count ? defs[(int)i] : null;
        public static void Register(ItemDef[] add)
        {
            foreach (var d in add)
                if (d && !defs.Contains(d)) { d.itemIndex = (ItemIndex)defs.Count; defs.Add(d); }
        }
        internal static ItemDef Make(string name, ItemTier tier)
        {
            var d = ScriptableObject.CreateInstance<ItemDef>(); d.name = name; d.tier = tier; Register(new[] { d }); return d;
        }
    }

    public class Inventory : NetworkBehaviour
    {
        public static event Action<Inventory, ItemIndex, int> onServerItemGiven;
        int[] stacks = new int[0];
        public int GetItemCount(ItemIndex i) => i >= 0 && (int)i < stacks.Length ? stacks[(int)i] : 0;
        public int GetItemCountEffective(ItemDef d) => d ? GetItemCount(d.itemIndex) : 0;

        public void GiveItem(ItemIndex i, int count = 1)
        {
            // Unlike the game, which gives items only on the server and otherwise just logs a
            // warning, this stub adds the stack on any peer.
            if (i < 0 || count <= 0) return;
            if ((int)i >= stacks.Length) Array.Resize(ref stacks, (int)i + 1);
            stacks[(int)i] += count;
            var body = GetComponent<CharacterMaster>()?.GetBody();
            if (body) body.MarkAllStatsDirty();
            onServerItemGiven?.Invoke(this, i, count);
        }
        public void GiveItem(ItemDef d, int count = 1) { if (d) GiveItem(d.itemIndex, count); }
    }
}
