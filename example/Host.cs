// The host's part and no more: loads the plug-in as BepInEx would, and plays Rei as the game would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using EntityStates;
using EvriNia;
using EvriNia.Survivors.Rei;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Rei.Example
{
    public class Host : IDisposable
    {
        public static HenryPlugin Plugin { get; private set; }
        public CharacterBody Rei, Target;
        public Stage Stage;
        readonly Dictionary<string, bool> held = new Dictionary<string, bool>();
        readonly Dictionary<string, string> seen = new Dictionary<string, string>();

        // BepInEx's part: the plug-in's object with its config folder and logger, so Awake runs. Then the game
        // collects the content packs. Once per process, as a game session loads a plug-in once.
        public static void Boot(string configDir)
        {
            if (Plugin) return;
            Paths.ConfigPath = configDir;
            Directory.CreateDirectory(configDir);
            EntityStateMachine.onStateEntered += (m, s) =>
            {
                var body = m.GetComponent<CharacterBody>();
                if (body && body.gameObject.activeInHierarchy)
                    Console.WriteLine($"[state] {body.name}/{m.customName} -> {s.GetType().Name}");
            };
            GlobalEventManager.onServerDamageDealt += r => Console.WriteLine(
                $"[damage] {(r.attackerBody ? r.attackerBody.name : "world")} -> {r.victimBody?.name}: {r.damageDealt:0.#}{(r.damageInfo.crit ? " crit" : "")}, health {r.victim.health:0.#}/{r.victim.fullHealth:0.#}");
            GlobalEventManager.onCharacterDeathGlobal += r => Console.WriteLine($"[death] {r.victimBody?.name}");
            Plugin = new GameObject("BepInEx_Manager").AddComponent<HenryPlugin>();
            ContentManager.LoadContent();
            var survivor = SurvivorCatalog.allSurvivorDefs.First(s => s.cachedName == "ReiBody");
            Console.WriteLine($"[survivor] {Language.GetString(survivor.displayNameToken)}: {Language.GetString(survivor.descriptionToken).Split('<')[0]}");
            foreach (var skill in survivor.bodyPrefab.GetComponents<GenericSkill>())
                Console.WriteLine($"[skills] {skill.skillName}: {string.Join(" | ", skill.skillFamily.variants.Select(v => Language.GetString(v.skillDef.skillNameToken)))}");
        }

        // The game's part: a ground, Rei from the catalogue with a player's master and input, an enemy in front.
        public static Host Spawn()
        {
            var ground = new GameObject("Ground") { layer = LayerIndex.world.intVal };
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
            var host = new Host();
            var run = new GameObject("Run").AddComponent<Run>(); // each scene a new run (its stopwatch from 0, no stage cleared)
            Run.RaiseRunStart(run);
            host.Stage = new GameObject("Stage").AddComponent<Stage>();
            var master = new GameObject("ReiMaster");
            master.AddComponent<PlayerCharacterMasterController>();
            master.AddComponent<Inventory>();
            var cm = master.AddComponent<CharacterMaster>();
            cm.teamIndex = TeamIndex.Player;
            cm.bodyPrefab = BodyCatalog.FindBodyPrefab("ReiBody");
            host.Rei = cm.SpawnBody(Vector3.zero, Quaternion.identity);
            var enemy = new GameObject("EnemyMaster").AddComponent<CharacterMaster>();
            enemy.teamIndex = TeamIndex.Monster;
            enemy.bodyPrefab = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Lemurian/LemurianBody.prefab").WaitForCompletion();
            host.Target = enemy.SpawnBody(new Vector3(0f, 0f, 4f), Quaternion.Euler(0f, 180f, 0f));
            host.roots.AddRange(new[] { ground, master, enemy.gameObject, host.Stage.gameObject, host.Rei.gameObject, host.Target.gameObject });
            host.roots.Add(run.gameObject);
            return host;
        }

        readonly List<GameObject> roots = new List<GameObject>();

        // Leaves the scene empty for the next spawn (tests spawn again in the same process).
        public void Dispose()
        {
            foreach (var go in roots) if (go) UnityEngine.Object.Destroy(go);
            HostLoop.Step();
        }

        public InputBankTest Input => Rei.GetComponent<InputBankTest>();

        // One frame: the held buttons go to the input bank, the engine steps, and what changed is printed.
        public void Frame()
        {
            var bank = Input;
            bank.skill1.PushState(Held("1")); bank.skill2.PushState(Held("2"));
            bank.skill3.PushState(Held("3")); bank.skill4.PushState(Held("4"));
            bank.jump.PushState(Held("jump")); bank.sprint.PushState(Held("sprint"));
            foreach (var k in held.Keys.ToList()) if (k.StartsWith("tap:")) { held.Remove(k); held.Remove(k.Substring(4)); }
            HostLoop.Step();
            foreach (var body in new[] { Rei, Target }.Where(b => b))
            {
                var buffs = new List<string>();
                for (int i = 0; BuffCatalog.GetBuffDef((BuffIndex)i); i++)
                    if (body.GetBuffCount((BuffIndex)i) > 0) buffs.Add(BuffCatalog.GetBuffDef((BuffIndex)i).name + "x" + body.GetBuffCount((BuffIndex)i));
                Report(body.name + " buffs", string.Join(", ", buffs));
                foreach (var s in body.GetComponents<GenericSkill>())
                    if (s.skillDef) Report(body.name + " " + s.skillName, $"{Language.GetString(s.skillDef.skillNameToken)} stock {s.stock}/{s.maxStock}");
            }
        }

        void Report(string key, string value)
        {
            if (seen.TryGetValue(key, out var old) && old == value) return;
            seen[key] = value;
            Console.WriteLine($"[{key}] {(value.Length > 0 ? value : "none")}");
        }

        bool Held(string key) => held.TryGetValue(key, out var on) && on;

        public void Stats()
        {
            Rei.RecalculateStats();
            Console.WriteLine($"[stats] move {Rei.moveSpeed:0.##} attack speed {Rei.attackSpeed:0.##} armor {Rei.armor:0.#} damage {Rei.damage:0.#} health {Rei.healthComponent.health:0.#}/{Rei.maxHealth:0.#} barrier {Rei.healthComponent.barrier:0.#}");
        }

        // The game's events: a new stage (Rei respawns there), teleporter, boss group, an item given, interactions.
        void Event(string[] w)
        {
            var interactor = Rei.GetComponent<Interactor>();
            switch (w[1])
            {
                case "stage": NextStage(w.Length > 2 ? w[2] : "stage"); break;
                case "tpcharge": TeleporterInteraction.RaiseBeginCharging(Prop<TeleporterInteraction>()); break;
                case "tpdone": TeleporterInteraction.RaiseCharged(Prop<TeleporterInteraction>()); break;
                case "boss": BossGroup.RaiseStartServer(Prop<BossGroup>()); break;
                case "bossdead": BossGroup.RaiseDefeatedServer(Prop<BossGroup>()); break;
                case "interact":
                    var it = w.Length > 2 && w[2] == "chest" ? (IInteractable)Prop<ChestBehavior>() : Prop<ShrineChanceBehavior>();
                    GlobalEventManager.RaiseInteraction(interactor, it, ((Component)it).gameObject); break;
                case "shrinefail": ShrineChanceBehavior.RaiseChancePurchase(true, interactor); break;
                case "item":
                    if (!Items.TryGetValue(w[2], out var def))
                    {
                        Items[w[2]] = def = ScriptableObject.CreateInstance<ItemDef>();
                        def.name = w[2]; def.tier = Enum.Parse<ItemTier>(w.Length > 3 ? w[3] : "Tier1");
                        ItemCatalog.Register(new[] { def });
                    }
                    Rei.master.inventory.GiveItem(def); break;
                default: Console.WriteLine("unknown event: " + w[1]); break;
            }
        }
        static readonly Dictionary<string, ItemDef> Items = new Dictionary<string, ItemDef>();

        T Prop<T>() where T : Component { var go = new GameObject(typeof(T).Name); roots.Add(go); return go.AddComponent<T>(); }

        // The run moves on: one more stage cleared (a loop every five), the new scene, and Rei's body spawned anew.
        void NextStage(string scene)
        {
            var run = Run.instance;
            run.stageClearCount++;
            run.loopClearCount = run.stageClearCount / 5;
            SceneCatalog.mostRecentSceneDef = ScriptableObject.CreateInstance<SceneDef>();
            SceneCatalog.mostRecentSceneDef.baseSceneName = scene;
            var master = Rei.master;
            UnityEngine.Object.Destroy(Rei.gameObject);
            Rei = master.SpawnBody(Vector3.zero, Quaternion.identity);
            roots.Add(Rei.gameObject);
        }

        // A setting changed as a config manager does in game: the entry's value (saved to the .cfg file).
        void Set(string name, string value)
        {
            var entry = (BepInEx.Configuration.ConfigEntryBase)typeof(ReiConfig).GetField(name).GetValue(null);
            entry.BoxedValue = Convert.ChangeType(value, entry.SettingType, CultureInfo.InvariantCulture);
            Console.WriteLine($"[config] {entry.Definition.Section} / {entry.Definition.Key} = {entry.BoxedValue}");
        }

        // A fresh enemy in front in place of the last one: plain, elite, champion or a boss.
        void NewTarget(string kind)
        {
            var master = Target.master;
            if (Target) UnityEngine.Object.Destroy(Target.gameObject);
            master.isBoss = kind == "boss";
            var ahead = Rei.characterDirection.forward;
            Target = master.SpawnBody(Rei.transform.position + ahead * 3f, Quaternion.LookRotation(-ahead));
            Target.isElite = kind == "elite";
            Target.isChampion = kind == "champion";
            roots.Add(Target.gameObject);
        }

        // A second player (not Rei) beside her, spawned on first use.
        CharacterBody ally;
        CharacterBody Ally()
        {
            if (ally) return ally;
            var master = new GameObject("AllyMaster");
            master.AddComponent<PlayerCharacterMasterController>().displayName = "Ally";
            master.AddComponent<Inventory>();
            var cm = master.AddComponent<CharacterMaster>();
            cm.teamIndex = TeamIndex.Player;
            cm.bodyPrefab = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion();
            ally = cm.SpawnBody(new Vector3(2f, 0f, 0f), Quaternion.identity);
            roots.AddRange(new[] { master, ally.gameObject });
            return ally;
        }

        // A hit outside the skills (an item's proc, an enemy's attack) from one body on another.
        static void Hit(CharacterBody victim, CharacterBody attacker, float damage) =>
            victim.healthComponent.TakeDamage(new DamageInfo { attacker = attacker.gameObject, damage = damage, position = victim.corePosition });

        // Commands: press/hold/release 1-4|jump|sprint, alt 1-4 (loadout), move x z, aim x y z, wait N, stats,
        // endstage, endrun, event stage [SCENE]|tpcharge|tpdone|boss|bossdead|item NAME [TIER]|interact [chest]|shrinefail,
        // set SETTING VALUE, target [elite|champion|boss], hit N [ally] (Rei or a second player hits the target), hurt N (the enemy hits Rei), cuereq CUE.
        public void Do(string command)
        {
            var w = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            Console.WriteLine("> " + command);
            float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
            switch (w[0])
            {
                case "press": held[w[1]] = true; held["tap:" + w[1]] = true; Frame(); break;
                case "hold": held[w[1]] = true; break;
                case "release": held[w[1]] = false; break;
                case "alt":
                    var skill = Rei.GetComponents<GenericSkill>()[int.Parse(w[1]) - 1];
                    skill.SetBaseSkill(skill.skillFamily.variants[w.Length > 2 ? int.Parse(w[2]) : 1].skillDef);
                    break;
                case "move": Input.moveVector = new Vector3(F(1), 0f, F(2)); break;
                case "aim": Input.aimDirection = new Vector3(F(1), F(2), F(3)).normalized; break;
                case "wait": for (int i = 0, n = w.Length > 1 ? int.Parse(w[1]) : 1; i < n; i++) Frame(); break;
                case "stats": Stats(); break;
                case "endstage": Stage.RaiseServerStageComplete(Stage); break;
                case "endrun": Run.RaiseServerGameOver(Run.instance, null); break;
                case "event": Event(w); break;
                case "set": Set(w[1], w[2]); break;
                case "target": NewTarget(w.Length > 1 ? w[1] : ""); break;
                case "hit": Hit(Target, w.Length > 2 ? Ally() : Rei, F(1)); break;
                case "hurt": Hit(Rei, Target, F(1)); break;
                case "cuereq": new ReiNet.CueReqMsg { body = Rei.GetComponent<NetworkIdentity>().netId, cue = (byte)Enum.Parse<ReiCue>(w[1]) }.Send(NetworkDestination.Server); break;
                default: Console.WriteLine("unknown command: " + command); break;
            }
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            Host.Boot(Path.Combine(AppContext.BaseDirectory, "config"));
            var host = Host.Spawn();
            var commands = args.Length > 0 ? args : new[] { "wait 360", "move 0 1", "wait 30", "move 0 0", "wait 300", "stats" };
            foreach (var c in commands) host.Do(c);
            return 0;
        }
    }
}
