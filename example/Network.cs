// The host example's network layer: the word `client` joins a client peer in this process. The client spawns its copy
// of the survivor's master and body from the prefabs it finds under the host objects' asset ids; then, at the end of
// every frame, the server writes what changed and the client reads it into the copy: the body's place and input, the
// controller's state (OnSerialize while dirty), and each state machine's new state with the state's own data (a skill
// state's animation snapshot). The copy has no authority and runs as the client (NetworkServer.active off). After each
// word two lines show the copy's meters, windows, states and motion beside the host's.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates;
using FendaVel;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace HostExample
{
    public sealed partial class Play
    {
        private static readonly int networkWords = Add("client", 0, (p, a) => p.Join())
            + Line(p => p.Client ? "net client: " + ClientCopy.View(p.Client.Body) + "\n   net host:   " + ClientCopy.View(p.Body) : null);

        public ClientCopy Client { get; private set; }

        public void Join()
        {
            if (Client) return;
            Client = Run.gameObject.AddComponent<ClientCopy>();
            Client.Join(Body);
            output.WriteLine($"   client joins: {Client.Master.name} from asset id {Client.Master.GetComponent<NetworkIdentity>().assetId}, {Client.Body.name} from asset id {Client.Body.GetComponent<NetworkIdentity>().assetId}; authority {Client.Body.hasEffectiveAuthority}");
        }
    }

    // The client's copy of one body and the connection that keeps it up to date; it removes the copy with the run.
    [DefaultExecutionOrder(10000)]
    public sealed class ClientCopy : MonoBehaviour
    {
        public CharacterBody Host { get; private set; }
        public CharacterBody Body { get; private set; }
        public CharacterMaster Master { get; private set; }
        private readonly Dictionary<string, EntityState> sent = new Dictionary<string, EntityState>();

        // The prefab the client registered under an asset id (the content packs' bodies and masters).
        public static GameObject Prefab(NetworkHash128 assetId) => ContentManager.allLoadedContentPacks.SelectMany(p => p.bodyPrefabs.Concat(p.masterPrefabs))
            .First(g => g.GetComponent<NetworkIdentity>() is NetworkIdentity id && id.assetId.ToString() == assetId.ToString());

        public void Join(CharacterBody host)
        {
            Host = host;
            using (NetworkClient.RunAsClient())
            {
                Master = Instantiate(Prefab(host.master.GetComponent<NetworkIdentity>().assetId)).GetComponent<CharacterMaster>();
                Master.GetComponent<NetworkIdentity>().isClientCopy = true;
                Master.name = Master.name.Replace("(Clone)", "") + "(Client)";
                Master.teamIndex = host.master.teamIndex;
                Master.bodyPrefab = Prefab(host.GetComponent<NetworkIdentity>().assetId);
                Body = Master.SpawnBody(host.transform.position, host.transform.rotation);
                Body.GetComponent<NetworkIdentity>().isClientCopy = true;
                Body.name = host.name + "(Client)";
            }
            Send(true);
        }

        private void LateUpdate() { if (Host && Body) Send(false); }

        private void OnDestroy()
        {
            if (Body) DestroyImmediate(Body.gameObject);
            if (Master) DestroyImmediate(Master.gameObject);
        }

        // One frame's messages from the server to the client; the controller's state goes first, so a state entered on
        // the copy sees the meters and flags the server had when it entered it.
        public void Send(bool initial)
        {
            Body.transform.position = Host.transform.position; Body.transform.rotation = Host.transform.rotation;
            Body.inputBank.moveVector = Host.inputBank.moveVector; Body.inputBank.aimDirection = Host.inputBank.aimDirection;
            var controller = Host.GetComponent<DeltaController>();
            var writer = new NetworkWriter();
            if (controller.OnSerialize(writer, initial))
            {
                controller.ClearAllDirtyBits();
                using (NetworkClient.RunAsClient()) Body.GetComponent<DeltaController>().OnDeserialize(new NetworkReader(writer.ToArray()), initial);
            }
            foreach (var machine in Host.GetComponents<EntityStateMachine>())
            {
                var state = machine.state;
                if (state == null || sent.TryGetValue(machine.customName, out var last) && last == state) continue;
                sent[machine.customName] = state;
                writer = new NetworkWriter();
                writer.Write(state.GetType().AssemblyQualifiedName);
                state.OnSerialize(writer);
                var reader = new NetworkReader(writer.ToArray());
                using (NetworkClient.RunAsClient())
                {
                    var copy = (EntityState)Activator.CreateInstance(Type.GetType(reader.ReadString()));
                    copy.OnDeserialize(reader);
                    EntityStateMachine.FindByCustomName(Body.gameObject, machine.customName).SetState(copy);
                }
            }
        }

        private static readonly PropertyInfo presentationAge = typeof(DeltaSkillState).GetProperty("PresentationAge", BindingFlags.Instance | BindingFlags.NonPublic);
        private static T Field<T>(DeltaController c, string name) => (T)typeof(DeltaController).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(c);
        // A state's age as its skill presents it (a copy's age starts from the server's).
        public static float Age(EntityState state) => state is DeltaSkillState ? (float)presentationAge.GetValue(state) : state.fixedAge;

        // Meters, saved bars, combo (next normal, next frenzy, last normal), parry hit/perfect, fracture left and its
        // sequence, each machine's state and age, and the rig's motion key, clip time and rate.
        public static string View(CharacterBody body)
        {
            var c = body.GetComponent<DeltaController>();
            var m = c.Meters;
            var rig = body.modelLocator.modelTransform.GetComponent<DeltaRig>();
            string machines = string.Join(" ", body.GetComponents<EntityStateMachine>().Select(e => e.customName + "=" + e.state?.GetType().Name + (e.state == null ? "" : $" {Age(e.state):0.00}s")));
            return FormattableString.Invariant($"blue {m.Blue:0.#} pink {m.Pink:0.#} SP {m.Sp:0.#} energy {m.Energy:0.#} frenzy {m.Frenzy} saved {m.SavedBlue:0.#}/{m.SavedPink:0.#} | combo {Field<int>(c, "normalNext")}/{Field<int>(c, "frenzyNext")}/{Field<int>(c, "lastNormal")} parry {c.ParryHit}/{c.ParryPerfect} fracture {c.FractureRemaining:0.00} #{c.FractureSequence} | {machines} | {rig.CurrentMotionKey} t={rig.CurrentClipTime:0.00} x{rig.CurrentPlayRate:0.##}");
        }
    }
}
