// The host's part and no more: loads the plug-in as BepInEx would, and plays Rei as the game would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using EntityStates;
using EvriNia;
using RoR2;
using UnityEngine;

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
            var run = new GameObject("Run").AddComponent<Run>();   // each scene is a fresh run on its first stage
            Run.RaiseRunStart(run);
            host.Stage = new GameObject("Stage").AddComponent<Stage>();
            var master = new GameObject("ReiMaster");
            master.AddComponent<PlayerCharacterMasterController>();
            master.AddComponent<Inventory>();
            var cm = master.AddComponent<CharacterMaster>();
            cm.teamIndex = TeamIndex.Player;
            cm.bodyPrefab = BodyCatalog.FindBodyPrefab("ReiBody");
            host.Rei = cm.SpawnBody(Vector3.up, Quaternion.identity);
            var enemy = new GameObject("EnemyMaster").AddComponent<CharacterMaster>();
            enemy.teamIndex = TeamIndex.Monster;
            enemy.bodyPrefab = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Lemurian/LemurianBody.prefab").WaitForCompletion();
            host.Target = enemy.SpawnBody(new Vector3(0f, 1f, 4f), Quaternion.Euler(0f, 180f, 0f));
            host.roots.AddRange(new[] { ground, run.gameObject, master, enemy.gameObject, host.Stage.gameObject, host.Rei.gameObject, host.Target.gameObject });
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

        // Commands: press/hold/release 1-4|jump|sprint, alt 1-4 (loadout), move x z, aim x y z, target x y z (place the
        // enemy), wait N, stats, endstage, endrun.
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
                case "target": Target.transform.position = new Vector3(F(1), F(2), F(3)); break;
                case "wait": for (int i = 0, n = w.Length > 1 ? int.Parse(w[1]) : 1; i < n; i++) Frame(); break;
                case "stats": Stats(); break;
                case "endstage": Stage.RaiseServerStageComplete(Stage); break;
                case "endrun": Run.RaiseServerGameOver(Run.instance, null); break;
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
