using UnityEngine;

namespace EvriNia.Modules.Characters
{
    // The body's look and stats. Stats left out keep these defaults; the growth values are the
    // share of the base stat gained per level.
    public class BodyInfo
    {
        public string bodyName = "";
        public string bodyNameToken = "";
        public string subtitleNameToken = "";
        public Texture characterPortrait;
        public Color bodyColor = Color.white;
        public int sortPosition = 100;
        public GameObject crosshair;
        public GameObject podPrefab;

        public float maxHealth = 100f;
        public float healthRegen = 1f;
        public float armor = 0f;
        public float damage = 12f;
        public float attackSpeed = 1f;
        public float crit = 1f;
        public float moveSpeed = 7f;
        public float acceleration = 80f;
        public float jumpPower = 15f;
        public int jumpCount = 1;

        public float healthGrowth = 0.3f;
        public float regenGrowth = 0.2f;
        public float damageGrowth = 0.2f;
    }

    // A renderer of the model, found by the ChildLocator name of its object.
    public class CustomRendererInfo
    {
        public string childName;
    }
}
