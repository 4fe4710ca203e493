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
    public partial class Host : IDisposable
    {
        public static HenryPlugin Plugin { get; private set; }
        public CharacterBody Rei, Target;
        public Stage Stage;
        readonly Dictionary<string, bool> held = new Dictionary<string, bool>();
        readonly Dictionary<string, string> seen = new Dictionary<string, string> { ["trial"] = "", ["strike"] = "" };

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
            var cfg = Plugin.Config.ConfigFilePath;
            Console.WriteLine($"[config] {File.ReadAllLines(cfg).Count(l => !l.StartsWith("#") && l.Contains(" = "))} settings bound, saved to {cfg}");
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
            var run = new GameObject("Run").AddComponent<Run>();   // each scene is a fresh run, its stopwatch at 0
            Run.RaiseRunStart(run);
            host.Stage = new GameObject("Stage").AddComponent<Stage>();
            // The stage's scene as the game loads it: a stage scene def and a ground node graph over the floor.
            var scene = ScriptableObject.CreateInstance<SceneDef>();
            scene.baseSceneName = "golemplains"; scene.sceneType = SceneType.Stage;
            SceneCatalog.mostRecentSceneDef = scene;
            var nodes = host.Stage.gameObject.AddComponent<SceneInfo>().groundNodes = ScriptableObject.CreateInstance<RoR2.Navigation.NodeGraph>();
            for (int x = -100; x <= 100; x += 5) for (int z = -100; z <= 100; z += 5) nodes.nodePositions.Add(new Vector3(x, 0f, z));
            host.Rei = host.Player("ReiMaster", BodyCatalog.FindBodyPrefab("ReiBody"), Vector3.zero);
            host.Target = host.Monster(new Vector3(0f, 0f, 4f));
            host.roots.AddRange(new[] { run.gameObject, ground, host.Stage.gameObject });
            // The player's HUD following Rei, with its main container, four skill icons and camera rig, as the game makes it.
            var hud = new GameObject("HUD").AddComponent<RoR2.UI.HUD>();
            hud.targetBodyObject = host.Rei.gameObject;
            (hud.mainContainer = new GameObject("MainContainer", typeof(RectTransform))).transform.SetParent(hud.transform, false);
            hud.cameraRigController = PlayerCamera(host);
            hud.skillIcons = Enumerable.Range(0, 4).Select(i => new GameObject("SkillIcon" + i, typeof(RectTransform)).AddComponent<RoR2.UI.SkillIcon>()).ToArray();
            foreach (var icon in hud.skillIcons) icon.transform.SetParent(hud.transform, false);
            host.roots.Add(hud.gameObject);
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
            foreach (var body in new[] { Rei, Target }.Concat(Enemies).Where(b => b))
            {
                var buffs = new List<string>();
                for (int i = 0; BuffCatalog.GetBuffDef((BuffIndex)i); i++)
                    if (body.GetBuffCount((BuffIndex)i) > 0) buffs.Add(BuffCatalog.GetBuffDef((BuffIndex)i).name + "x" + body.GetBuffCount((BuffIndex)i));
                Report(body.name + " buffs", string.Join(", ", buffs));
                if (body == Rei) { Report("trial", TrialLine(), $" (at {Time.time:0.0} s)"); Report("strike", StrikeLine()); }
                foreach (var s in body.GetComponents<GenericSkill>())
                    if (s.skillDef) Report(body.name + " " + s.skillName, $"{Language.GetString(s.skillDef.skillNameToken)} stock {s.stock}/{s.maxStock}");
            }
            if (watchSkate) Report("skate", SkateLine());
        }

        // What the trial HUD shows (its label and whole seconds left) and where the current crystal stands.
        string TrialLine()
        {
            var hud = RoR2.UI.HUD.readOnlyInstanceList.Select(h => h.mainContainer ? h.mainContainer.transform.Find("ReiTrialHud") : null).FirstOrDefault(t => t);
            var group = hud ? hud.GetComponent<CanvasGroup>() : null;
            if (!group || group.alpha <= 0f) return "";
            string Text(string n) => hud.Find(n).GetComponent<TMPro.TextMeshProUGUI>().text;
            var rush = Rei.GetComponent<EvriNia.Survivors.Rei.ReiRemnantRush>();
            var c = rush.phase == EvriNia.Survivors.Rei.ReiRemnantRush.Phase.Trial ? rush.Current : null;
            return $"{Text("Label")} {Text("Time").Split('.')[0]}{(c ? $", crystal {rush.broken + 1}/{rush.points} at {c.transform.position}" : "")}";
        }

        // The finale's camera while it holds the player's camera rig, and its shockwave while it shows.
        string StrikeLine()
        {
            var cam = UnityEngine.Object.FindObjectOfType<EvriNia.Survivors.Rei.SkillStates.ReiFinaleCam>();
            var wave = UnityEngine.Object.FindObjectOfType<EvriNia.Survivors.Rei.SkillStates.ReiShockwave>();
            var rig = CameraRigController.readOnlyInstancesList.FirstOrDefault(r => r.target == Rei.gameObject);
            return string.Join(", ", new[] { cam && rig && rig.IsOverrideCam(cam) ? "ReiFinaleCam holds the camera" : "",
                wave ? $"ReiShockwave at {wave.transform.position}" : "" }.Where(x => x.Length > 0));
        }

        void Report(string key, string value, string note = "")
        {
            if (seen.TryGetValue(key, out var old) && old == value) return;
            seen[key] = value;
            Console.WriteLine($"[{key}] {(value.Length > 0 ? value : "none")}{note}");
        }

        bool Held(string key) => held.TryGetValue(key, out var on) && on;

        static Vector3 V(string xyz) { var v = xyz.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray(); return new Vector3(v[0], v[1], v[2]); }

        // A rail placed as a stage would, shown once its look is built (a frame later): the tube, the beads, the flow.
        void Rail(ReiRails.GrindRail rail)
        {
            roots.Add(rail.gameObject);
            Frame();
            var tube = rail.transform.Find("Tube");
            var flow = rail.transform.Find("Flow")?.GetComponent<LineRenderer>();
            Console.WriteLine($"[rail] {rail.name}: length {rail.Length:0.#}, {rail.samples.Count} samples, tube {(tube ? tube.GetComponent<MeshFilter>().sharedMesh.vertexCount : 0)} vertices, "
                + $"{rail.GetComponentsInChildren<MeshRenderer>().Count(r => r.name == "Bead")} beads, flow {(flow ? flow.positionCount : 0)} points offset {(flow && flow.material ? flow.material.mainTextureOffset.x : 0f):0.##}");
        }

        // The player edits a line of the plug-in's config file, and BepInEx reads the file again.
        void Cfg(string key, string value)
        {
            var path = Plugin.Config.ConfigFilePath;
            File.WriteAllLines(path, File.ReadAllLines(path).Select(l => l.StartsWith(key + " =") ? key + " = " + value : l));
            Plugin.Config.Reload();
        }

        // Another player's machine: there Rei is a copy owned from here, which gets what is sent to the clients.
        public CharacterBody Peer;
        void SpawnPeer()
        {
            Peer = UnityEngine.Object.Instantiate(BodyCatalog.FindBodyPrefab("ReiBody"), new Vector3(-30f, 0f, 0f), Quaternion.identity).GetComponent<CharacterBody>();
            Peer.name = "ReiBody(other machine)";
            Peer.GetComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            UnityEngine.Networking.NetworkIdentity.SeenOnOtherMachine(Rei.GetComponent<UnityEngine.Networking.NetworkIdentity>(), Peer.GetComponent<UnityEngine.Networking.NetworkIdentity>());
            roots.Add(Peer.gameObject);
        }

        // The skate figures, rounded so that a change shows: momentum, the stats the hooks made, the FOV, and the rail ride.
        bool watchSkate;
        public string SkateLine()
        {
            var s = Rei.GetComponent<ReiSkateController>();
            var m = Rei.characterMotor;
            var line = $"momentum {s.momentum:0.0} move {Rei.moveSpeed:0} attack speed {Rei.attackSpeed:0.##} armor {Rei.armor:0} fov {Rei.GetComponent<CameraTargetParams>().fovOverride:0} air control {m.airControl:0.##}"
                + $" speed {new Vector3(m.velocity.x, 0f, m.velocity.z).magnitude:0} y {Rei.transform.position.y:0}{(m.isGrounded ? " grounded" : "")}{(s.wallrunning ? " wallride" : "")}";
            var p = Peer ? Peer.GetComponent<ReiSkateController>() : null;
            if (p) line += $" | peer momentum {p.momentum:0.0}{(p.wallrunning ? " wallride" : "")}{(p.Amped ? " amp" : "")}{(p.grinding ? " grinding" : "")}";
            if (!s.grinding) return line;
            var rail = ReiRails.GrindRail.All.OrderBy(r => r.Closest(Rei.footPosition, out _, out _)).First();
            rail.Closest(Rei.footPosition, out float at, out _);
            ReiRails.Grinding.TryGetGrind(m, out _, out float speed, out _);
            return line + $" grinding {rail.name} at {at:0}/{rail.Length:0} speed {speed:0}";
        }

        public void Stats()
        {
            Rei.RecalculateStats();
            Console.WriteLine($"[stats] move {Rei.moveSpeed:0.##} attack speed {Rei.attackSpeed:0.##} armor {Rei.armor:0.#} damage {Rei.damage:0.#} health {Rei.healthComponent.health:0.#}/{Rei.maxHealth:0.#} barrier {Rei.healthComponent.barrier:0.#}");
            var v = Rei.characterMotor.velocity;
            var goo = Rei.GetComponent<EvriNia.Survivors.Rei.ReiGoo>();
            var bar = RoR2.UI.HUD.readOnlyInstanceList.Select(h => h.skillIcons[2].transform.Find("ReiGooBoostBar/Fill")).FirstOrDefault(f => f && f.gameObject.activeInHierarchy);
            Console.WriteLine($"[speed] {new Vector3(v.x, 0f, v.z).magnitude:0.##} at {Rei.transform.position} goo {(goo ? goo.boostGoo : 0f):0.#}{(bar ? $" bar {((RectTransform)bar).sizeDelta.x:0.#}/176" : "")}");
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
            Respawn();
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
            ally = Player("AllyMaster", UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion(), new Vector3(2f, 0f, 0f));
            ally.master.playerCharacterMasterController.displayName = "Ally";
            return ally;
        }

        // A player's master (with its inventory) and the body it spawns.
        CharacterBody Player(string name, GameObject bodyPrefab, Vector3 at)
        {
            var master = new GameObject(name);
            master.AddComponent<PlayerCharacterMasterController>();
            master.AddComponent<Inventory>();
            var cm = master.AddComponent<CharacterMaster>();
            cm.teamIndex = TeamIndex.Player;
            cm.bodyPrefab = bodyPrefab;
            var body = cm.SpawnBody(at, Quaternion.identity);
            roots.AddRange(new[] { master, body.gameObject });
            return body;
        }

        // A monster's master and the enemy body (the game's Lemurian) it spawns, facing Rei's start.
        CharacterBody Monster(Vector3 at)
        {
            var master = new GameObject("EnemyMaster").AddComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Monster;
            master.bodyPrefab = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Lemurian/LemurianBody.prefab").WaitForCompletion();
            var body = master.SpawnBody(at, Quaternion.Euler(0f, 180f, 0f));
            roots.AddRange(new[] { master.gameObject, body.gameObject });
            return body;
        }

        // A hit outside the skills (an item's proc, an enemy's attack) from one body on another.
        static void Hit(CharacterBody victim, CharacterBody attacker, float damage) =>
            victim.healthComponent.TakeDamage(new DamageInfo { attacker = attacker.gameObject, damage = damage, position = victim.corePosition });

        // Another enemy body of the same kind as the first, named apart so that its lines can be told apart.
        public readonly List<CharacterBody> Enemies = new List<CharacterBody>();
        public CharacterBody Enemy(Vector3 at)
        {
            var body = Monster(at);
            body.name = $"LemurianBody#{Enemies.Count + 2}";
            Enemies.Add(body);
            return body;
        }

        // A World-layer box collider (a wall or ledge to grapple, ride or bump into).
        public void Wall(Vector3 at, Vector3 size)
        {
            var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
            wall.transform.position = at;
            wall.AddComponent<BoxCollider>().size = size;
            roots.Add(wall);
        }

        // Where Rei is and how fast she moves, and how far each enemy is (to see a pull).
        public void Where()
        {
            var m = Rei.GetComponent<CharacterMotor>();
            Console.WriteLine($"[where] {Rei.name} at {Rei.transform.position} velocity {(m ? m.velocity : Vector3.zero)} grounded {(m && m.isGrounded)}" +
                string.Concat(CharacterBody.readOnlyInstancesList.Where(b => b && b != Rei && b.healthComponent.alive).Select(b => $", {b.name} {Vector3.Distance(Rei.corePosition, b.corePosition):0.0} m")));
        }

        // One command of the example (the README lists them).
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
                case "enemy": Enemy(new Vector3(F(1), F(2), F(3))); break;
                case "aim": Input.aimDirection = new Vector3(F(1), F(2), F(3)).normalized; break;
                case "wait": for (int i = 0, n = w.Length > 1 ? int.Parse(w[1]) : 1; i < n; i++) Frame(); break;
                case "stats": Stats(); break;
                case "skate": watchSkate = true; Console.WriteLine("[skate] " + SkateLine()); break;
                case "where": Where(); break;
                case "cooldowns": foreach (var s in Rei.GetComponents<GenericSkill>()) Console.WriteLine($"[cooldown] {s.skillName}: {Language.GetString(s.skillDef.skillNameToken)} stock {s.stock}/{s.maxStock}, {s.cooldownRemaining:0.##} s left"); break;
                case "wall": Wall(new Vector3(F(1), F(2), F(3)), new Vector3(F(4), F(5), F(6))); break;
                case "endstage": Stage.RaiseServerStageComplete(Stage); break;
                case "endrun": Run.RaiseServerGameOver(Run.instance, null); break;
                case "event": Event(w); break;
                case "set": Set(w[1], w[2]); break;
                case "target": if (w.Length > 3) Target.transform.position = new Vector3(F(1), F(2), F(3)); else NewTarget(w.Length > 1 ? w[1] : ""); break;
                case "hit": Hit(Target, w.Length > 2 ? Ally() : Rei, F(1)); break;
                case "cuereq": new ReiNet.CueReqMsg { body = Rei.GetComponent<NetworkIdentity>().netId, cue = (byte)Enum.Parse<ReiCue>(w[1]) }.Send(NetworkDestination.Server); break;
                case "tp": Rei.transform.position = new Vector3(F(1), F(2), F(3)); break;
                case "rail": Rail(ReiRails.GrindRail.Make(null, "Rail", w.Skip(1).Select(V).ToArray())); break;
                case "item": Rei.inventory.GiveItem((ItemDef)typeof(RoR2Content.Items).GetField(w[1]).GetValue(null), w.Length > 2 ? int.Parse(w[2]) : 1); break;
                case "cfg": Cfg(string.Join(" ", w.Skip(1).Take(w.Length - 2)), w[w.Length - 1]); break;
                case "peer": SpawnPeer(); break;
                case "skin": Skin(int.Parse(w[1])); break;
                case "hurt": Hurt(F(1)); break;
                case "stage": NextStage(int.Parse(w[1])); break;
                case "spawnai": SpawnAI(); break;
                case "anim": Anim(command.Substring(5).Split('/')); break;
                case "look": Look(); break;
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
