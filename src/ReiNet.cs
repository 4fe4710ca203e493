/*
 * Carries character state between server and clients through five custom message types that are
 * registered with R2API and identify a character body by its network instance id. Kill refunds,
 * goo gains and resolved voice cues go from the server to clients. A client asks for a cue with a
 * request that only the server acts on, and the server answers by resolving the cue through
 * ServerSay. Skating state can start on either side: a client sends its reading to the server,
 * which marks it relayed and forwards it to every client. Receivers apply a skate update only to
 * bodies they do not control.
 */
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Rei
{
    public static class ReiNet
    {
        //Register custom messages with R2API
        public static void Register()
        {
            // Each message type must be registered before any of them is sent or received. Without
            // registration, a send or an incoming packet would have no handler for that type.
            NetworkingAPI.RegisterMessageType<RefundMsg>();
            NetworkingAPI.RegisterMessageType<SkateMsg>();
            NetworkingAPI.RegisterMessageType<GooMsg>();
            NetworkingAPI.RegisterMessageType<CueMsg>();
            NetworkingAPI.RegisterMessageType<CueReqMsg>();
        }

        /// <summary>
        /// Resolves the network id of a game object. A missing object, or one without a
        /// NetworkIdentity, gives NetworkInstanceId.Invalid; the receiving side then finds no
        /// object for that id and drops the message.
        /// </summary>
        private static NetworkInstanceId Id(GameObject go)
        {
            NetworkIdentity ni = go ? go.GetComponent<NetworkIdentity>() : null;
            return ni ? ni.netId : NetworkInstanceId.Invalid;
        }

        public static void SendRefund(CharacterBody body)
        {
            if (body)
                new RefundMsg { body = Id(body.gameObject) }.Send(NetworkDestination.Clients);
        }
        public static void SendGoo(CharacterBody body, float amount)
        {
            if (body)
                new GooMsg { body = Id(body.gameObject), amount = amount }.Send(NetworkDestination.Clients);
        }
        public static void SendCue(CharacterBody body, ReiCue cue, int line, ReiChatter.Anim anim)
        {
            if (body)
                new CueMsg
                {
                    // The line index is clamped before it is narrowed to an sbyte, so values
                    // outside that type's range cannot wrap. A line of 200 is sent as 127, and -5
                    // is sent as -1.
                    body = Id(body.gameObject),
                    cue = (byte)cue, line = (sbyte)Mathf.Clamp(line, -1, 127), anim = (byte)anim
                }.Send(NetworkDestination.Clients);
        }
        // What clients send: they do not know who they are fighting. The server
        // resolves the cue and answers with a real CueMsg.
        public static void SendCueRequest(CharacterBody body, ReiCue cue)
        {
            if (body)
                new CueReqMsg
                {
                    body = Id(body.gameObject), cue = (byte)cue
                }.Send(NetworkDestination.Server);
        }

        //Expanded skating sync.
        public static void SendSkate(ReiSkateController s, CharacterBody body)
        {
            new SkateMsg
            {
                // Momentum is scaled by MaxOverspeed into 0..255 and overdrive into 0..255, and
                // turn is scaled into -127..127. A momentum of half of MaxOverspeed gives 127.5,
                // which rounds to 128 and unpacks to 128/255, about 0.502 of MaxOverspeed. A turn
                // of 0.5 becomes 64 and unpacks to about 0.504. The flags byte packs four booleans
                // into bits 1, 2, 4 and 8. relayed is true when the server sends, so clients apply
                // the message directly.
                body = Id(body.gameObject),
                // Momentum ranges 0-1.5 and is packed into a byte.
                momentum = (byte)Mathf.Clamp(Mathf.RoundToInt(s.momentum / ReiSkateController.MaxOverspeed * 255f), 0, 255),
                overdrive = (byte)Mathf.Clamp(Mathf.RoundToInt(s.overdrive * 255f), 0, 255),
                turn = (sbyte)Mathf.Clamp(Mathf.RoundToInt(s.turn * 127f), -127, 127),
                flags = (byte)((s.wallrunning ? 1 : 0) | (s.ampTimer > 0f ? 2 : 0) | (s.ampWaveTimer > 0f ? 4 : 0) | (s.grinding ? 8 : 0)),
                wallNormal = s.wallNormal,
                wallPoint = s.wallPoint,
                relayed = NetworkServer.active,
                events = s.pendingEvents
            // The client sends to the server and nowhere else: the server
            // relays to the clients.
            }.Send(NetworkServer.active ? NetworkDestination.Clients : NetworkDestination.Server);
        }

        public class GooMsg : INetMessage
        {
            public NetworkInstanceId body;
            public float amount;

            public void Serialize(NetworkWriter w) { w.Write(body); w.Write(amount); }
            public void Deserialize(NetworkReader r) { body = r.ReadNetworkId(); amount = r.ReadSingle(); }

            public void OnReceived()
            {
                GameObject go = Util.FindNetworkObject(body);
                CharacterBody b = go ? go.GetComponent<CharacterBody>() : null;
                // Only the process with authority over the body applies the goo. Zero or negative
                // amounts are ignored.
                if (!b || !b.hasEffectiveAuthority) return;
                ReiGoo goo = b.GetComponent<ReiGoo>();
                if (goo && amount > 0f) goo.Add(amount);
            }
        }

        public class CueMsg : INetMessage
        {
            public NetworkInstanceId body;
            public byte cue;
            public byte anim;
            public sbyte line;

            /// <summary>
            /// The wire order is body, cue, line, anim, which differs from the order the fields are
            /// declared in; Deserialize must read in exactly this order.
            /// </summary>
            public void Serialize(NetworkWriter w) { w.Write(body); w.Write(cue); w.Write(line); w.Write(anim); }
            public void Deserialize(NetworkReader r) { body = r.ReadNetworkId(); cue = r.ReadByte(); line = r.ReadSByte(); anim = r.ReadByte(); }

            public void OnReceived()
            {
                GameObject go = Util.FindNetworkObject(body);
                ReiChatter c = go ? go.GetComponent<ReiChatter>() : null;
                if (c) c.OnCue(cue, line, (ReiChatter.Anim)anim);
            }
        }

        public class CueReqMsg : INetMessage
        {
            public NetworkInstanceId body;
            public byte cue;

            public void Serialize(NetworkWriter w) { w.Write(body); w.Write(cue); }
            public void Deserialize(NetworkReader r) { body = r.ReadNetworkId(); cue = r.ReadByte(); }

            public void OnReceived()
            {
                // This request is honoured only on the server, so a client that receives one does
                // nothing with it.
                if (!NetworkServer.active) return;
                GameObject go = Util.FindNetworkObject(body);
                ReiChatter c = go ? go.GetComponent<ReiChatter>() : null;
                // Any cue byte at or above ByCue.Length is dropped. For example, 27 is rejected
                // against the 27 groups, so ServerSay only ever receives a cue that has a line
                // pool.
                if (c && cue < ReiLines.ByCue.Length) c.ServerSay((ReiCue)cue);
            }
        }

        public class RefundMsg : INetMessage
        {
            public NetworkInstanceId body;

            public void Serialize(NetworkWriter w) { w.Write(body); }
            public void Deserialize(NetworkReader r) { body = r.ReadNetworkId(); }

            public void OnReceived()
            {
                GameObject go = Util.FindNetworkObject(body);
                CharacterBody b = go ? go.GetComponent<CharacterBody>() : null;
                // Deliver only to the instance that owns the body.
                if (!b || !b.hasEffectiveAuthority) return;
                // The kill is handed to the body's ReiKills component on the owning process. A
                // body without that component ignores the refund.
                ReiKills inst = b.GetComponent<ReiKills>();
                if (inst) inst.OnKill(b);
            }
        }

        public class SkateMsg : INetMessage
        {
            public NetworkInstanceId body;
            public byte momentum;
            public byte overdrive;
            public byte flags;       // 1 wallrun, 2 boosting, 4 amp wave, 8 grinding
            public byte events;      // ReiSkateController.Event bits since the last send
            public sbyte turn;
            public Vector3 wallNormal;
            public Vector3 wallPoint;
            public bool relayed;     // set by the server while re-sending a client's read

            public void Serialize(NetworkWriter w)
            {
                w.Write(body); w.Write(momentum); w.Write(overdrive);
                w.Write(turn); w.Write(flags);
                // Serialize and Deserialize must use the same order; the relayed flag and the
                // event bits come after the two wall vectors.
                w.Write(wallNormal); w.Write(wallPoint); w.Write(relayed); w.Write(events);
            }

            public void Deserialize(NetworkReader r)
            {
                body = r.ReadNetworkId(); momentum = r.ReadByte(); overdrive = r.ReadByte();
                turn = r.ReadSByte(); flags = r.ReadByte();
                wallNormal = r.ReadVector3(); wallPoint = r.ReadVector3(); relayed = r.ReadBoolean();
                events = r.ReadByte();
            }

            public void OnReceived()
            {
                // A message that has not been relayed came from the rider's own client. On the
                // server, it is marked relayed and sent on to all clients. On a client, it is
                // dropped.
                if (!relayed)
                {
                    // Arrived from the rider's own process: fan it out to the clients.
                    if (NetworkServer.active) { relayed = true; this.Send(NetworkDestination.Clients); }
                    return;
                }
                GameObject go = Util.FindNetworkObject(body);
                if (!go) return;
                CharacterBody b = go.GetComponent<CharacterBody>();
                // The process with authority over this body simulates it locally, so a remote copy
                // of its own state is skipped.
                if (!b || b.hasEffectiveAuthority) return; // our own client-side predicted copy
                ReiSkateController s = go.GetComponent<ReiSkateController>();
                // Unpacking reverses the scaling done in SendSkate and splits the flags byte back
                // into wallrunning, boosting, amp wave and grinding.
                if (s) s.ApplyRemote(momentum / 255f * ReiSkateController.MaxOverspeed, overdrive / 255f, turn / 127f,
                    (flags & 1) != 0, (flags & 2) != 0, (flags & 4) != 0, wallNormal, wallPoint, events, (flags & 8) != 0);
            }
        }
    }
}
