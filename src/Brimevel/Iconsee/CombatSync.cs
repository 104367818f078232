/*
 * Runs the combat analyzer's peer exchange over five routed RPCs whose payloads are plain strings.
 * Register clears all shared state and hooks the handlers, and Tick keeps the store open for the
 * current world and drives the hit flush, the pruning and the one-time hello. Hits queued for
 * another owner are summed in PendingHits until FlushHits sends them, and OnHit drops stale
 * batches and feeds the local meter. Unfinished fights live in Live until a finished copy is
 * stored or they go 900 s without an update. Hello and Want replies reuse the finished-fight RPC,
 * so OnFights handles both broadcasts and catch-up chunks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Brimevel.Iconsee
{
    // Shares combat data between Iconsee users.
    //   - Hits: damage credited to a player owned by another peer is summed per
    //     owner and sent to that owner every 0.25 s in our own RPC, tagged with
    //     a sequence number so stale or repeated batches are ignored.
    //   - Bosses: a fight can be seen or owned by any client, so it is shared
    //     both while it runs and when finished.
    //   - Join catch-up: a client announces the fight keys it holds; others send
    //     the records it lacks and ask for the ones they lack themselves.
    internal static class CombatSync
    {
        /// <summary>
        /// Every number sent or parsed uses the invariant culture, so peers with different locales
        /// agree on separators such as the decimal point.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// These strings are the RPC ids given to Register and InvokeRoutedRPC, and a message is
        /// only handled by peers that registered the same name.
        /// </summary>
        private const string RpcHit = "Iconsee_CHit1";
        private const string RpcLive = "Iconsee_CLive1";
        private const string RpcFight = "Iconsee_CFight1";
        private const string RpcHello = "Iconsee_CHello1";
        private const string RpcWant = "Iconsee_CWant1";

        /// <summary>
        /// All times are seconds on Time.time. LiveStaleSeconds is how long a live fight may go
        /// without an update before PruneLive drops it, and HelloReplyGap is the minimum time
        /// between two hello replies to the same sender.
        /// </summary>
        private const float HitFlushInterval = 0.25f;
        private const float HelloDelay = 5.0f;
        private const float LiveStaleSeconds = 900f;
        private const float HelloReplyGap = 20f;

        /// <summary>
        /// JoinKeys caps the hello manifest at the last 2000 stored keys. SendRecords sends a chunk
        /// after 15 records or 40000 characters, and because the size is checked after appending,
        /// one chunk can run past 40000 by a single record.
        /// </summary>
        private const int MaxManifestKeys = 2000;
        private const int ChunkRecords = 15;
        private const int ChunkChars = 40000;

        /// <summary>
        /// One counter serves every recipient, so a receiver sees values that rise but with gaps.
        /// OnHit only needs each value to be greater than the last one it accepted.
        /// </summary>
        private static int _seq;
        /// <summary>
        /// Both deadlines start at zero, so the first Tick in a world flushes and prunes at once.
        /// </summary>
        private static float _nextFlush;
        private static float _nextPrune;
        private static float _helloAt;
        private static bool _helloSent;

        /// <summary>
        /// Keyed by fight key. LiveStamp holds the Time.time of the last store for each key and is
        /// what PruneLive checks.
        /// </summary>
        internal static readonly Dictionary<string, FightRecord> Live =
            new Dictionary<string, FightRecord>(StringComparer.Ordinal);
        private static readonly Dictionary<string, float> LiveStamp =
            new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>
        /// Maps the owning peer's UID to the damage summed since the last flush.
        /// </summary>
        private static readonly Dictionary<long, float> PendingHits = new Dictionary<long, float>();
        private static readonly List<long> PendingKeys = new List<long>();
        /// <summary>
        /// Holds the highest hit sequence accepted from each sender. HelloReplied holds the time of
        /// the last hello reply to each sender.
        /// </summary>
        private static readonly Dictionary<long, int> LastSeq = new Dictionary<long, int>();
        private static readonly Dictionary<long, float> HelloReplied = new Dictionary<long, float>();
        private static readonly List<string> StaleKeys = new List<string>();

        internal static void Register(ZRoutedRpc rpc)
        {
            // Clearing everything here means a new registration begins with no meter, live fights,
            // pending hits or sequence history left from before.
            CombatCollector.Meter.Reset();
            CombatFights.Reset();
            CombatDot.Reset();
            CombatOwner.Reset();
            Live.Clear();
            LiveStamp.Clear();
            PendingHits.Clear();
            LastSeq.Clear();
            HelloReplied.Clear();
            _helloSent = false;
            // World load can still settle on this side: give it a moment before
            // announcing which fights we already have.
            _helloAt = Time.time + HelloDelay;

            rpc.Register<string>(RpcHit, OnHit);
            rpc.Register<string>(RpcLive, OnLive);
            rpc.Register<string>(RpcFight, OnFights);
            rpc.Register<string>(RpcHello, OnHello);
            rpc.Register<string>(RpcWant, OnWant);
        }

        internal static void Tick()
        {
            // With no world loaded the store is closed, and the next Tick inside a world reopens
            // it under that world's UID.
            ZNet server = ZNet.instance;
            if (server == null || server.GetWorld() == null)
            {
                if (CombatStore.IsOpen)
                {
                    CombatStore.Close();
                }
                return;
            }
            // With combat disabled the store stays as it is and nothing below runs.
            if (!Plugin.CombatEnabled.Value)
            {
                return;
            }
            if (!CombatStore.IsOpen)
            {
                CombatStore.Open(server.GetWorldUID());
            }

            float now = Time.time;
            CombatStore.Tick(now);
            CombatState.Tick(now);
            CombatFights.Tick(now);

            // The next deadline is set from now rather than from the old deadline, so a long stall
            // gives one flush and not a burst of catch-up flushes.
            if (now >= _nextFlush)
            {
                _nextFlush = now + HitFlushInterval;
                FlushHits();
            }
            if (now >= _nextPrune)
            {
                _nextPrune = now + 5f;
                PruneLive(now);
                CombatDot.Prune(now);
            }
            // _helloSent is set before sending, so the hello goes out at most once per Register
            // even if SendHello finds no RPC instance.
            if (!_helloSent && now >= _helloAt && CombatStore.IsOpen)
            {
                _helloSent = true;
                SendHello();
            }
        }

        /// <summary>
        /// Credits damage to the peer that owns the player's ZDO. Unowned players (owner 0) and
        /// players owned by this peer are skipped. For example, hits of 30 and 45 on a player owned
        /// by peer 7 within one window go out as a single batch of 75.
        /// </summary>
        internal static void QueueHit(Player owner, float amount)
        {
            ZNetView view = owner.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo == null)
            {
                return;
            }
            long to = zdo.GetOwner();
            if (to == 0 || to == ZNet.GetUID())
            {
                return;
            }
            float sum;
            PendingHits.TryGetValue(to, out sum);
            PendingHits[to] = sum + amount;
        }

        private static void FlushHits()
        {
            if (PendingHits.Count == 0)
            {
                return;
            }
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            PendingKeys.Clear();
            foreach (KeyValuePair<long, float> pair in PendingHits)
            {
                PendingKeys.Add(pair.Key);
            }
            for (int i = 0; i < PendingKeys.Count; i++)
            {
                long to = PendingKeys[i];
                float amount = PendingHits[to];
                // When there is no RPC instance the sums are still cleared below, so those amounts
                // are dropped.
                if (rpc == null || amount <= 0f)
                {
                    continue;
                }
                // Payload is "version;seq;amount", for example "1;42;75". The "R" format
                // round-trips, so the receiver parses back the same float.
                rpc.InvokeRoutedRPC(
                    to,
                    RpcHit,
                    "1;" + (++_seq).ToString(Inv) + ";" + amount.ToString("R", Inv));
            }
            PendingHits.Clear();
        }

        private static void OnHit(long sender, string payload)
        {
            if (!Plugin.CombatEnabled.Value || string.IsNullOrEmpty(payload))
            {
                return;
            }
            if (sender == ZNet.GetUID())
            {
                return;
            }
            string[] parts = payload.Split(';');
            int v;
            // Only version 1 is accepted.
            if (parts.Length < 3 || !int.TryParse(parts[0], NumberStyles.Integer, Inv, out v) || v != 1)
            {
                return;
            }
            int seq;
            if (!int.TryParse(parts[1], NumberStyles.Integer, Inv, out seq))
            {
                return;
            }
            float amount;
            // The amount must be positive and at most 1e7. NaN is rejected explicitly, and
            // infinity fails the upper bound.
            if (!float.TryParse(parts[2], NumberStyles.Float, Inv, out amount)
                || float.IsNaN(amount) || amount <= 0 || amount > 10000000f)
            {
                return;
            }
            int last;
            // With the last accepted seq at 42, batches numbered 42 or 40 are ignored and 43 is
            // accepted.
            if (LastSeq.TryGetValue(sender, out last) && seq <= last)
            {
                return;
            }
            LastSeq[sender] = seq;
            CombatCollector.Meter.Add(amount, Time.time);
        }

        /// <summary>
        /// Target 0 broadcasts to all peers. The local StoreLive call with the same object then
        /// just refreshes its stamp.
        /// </summary>
        internal static void PublishLive(FightRecord rec)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc != null)
            {
                rpc.InvokeRoutedRPC(0, RpcLive, FightCodec.Serialize(rec));
            }
            StoreLive(rec);
        }

        /// <summary>
        /// The broadcast happens even when Add reports the fight was already stored. Receivers
        /// clear their live copy only when their own Add succeeds.
        /// </summary>
        internal static void PublishFinished(FightRecord rec)
        {
            bool added = CombatStore.Add(rec);
            Plugin.Log.LogInfo("Combat Analyzer: fight finished: " + rec.BossPrefab + ", players="
                + rec.Players.Count + ", stored=" + added);
            RemoveLive(rec.Key);
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc != null)
            {
                rpc.InvokeRoutedRPC(0, RpcFight, FightCodec.Serialize(rec));
            }
        }

        /// <summary>
        /// Ignores finished records, records from another world and fights already in the store. A
        /// different object replaces the held one only with a strictly higher revision: with
        /// revision 3 held, an incoming 3 is ignored and a 4 replaces it.
        /// </summary>
        private static void StoreLive(FightRecord rec)
        {
            if (rec == null || rec.Finished || rec.WorldUid != CombatStore.WorldUid
                || CombatStore.Contains(rec.Key))
            {
                return;
            }
            FightRecord existing;
            if (Live.TryGetValue(rec.Key, out existing))
            {
                if (ReferenceEquals(existing, rec))
                {
                    LiveStamp[rec.Key] = Time.time;
                    return;
                }
                if (existing.Revision >= rec.Revision)
                {
                    return;
                }
            }
            Live[rec.Key] = rec;
            LiveStamp[rec.Key] = Time.time;
        }

        private static void RemoveLive(string key)
        {
            Live.Remove(key);
            LiveStamp.Remove(key);
        }

        private static void PruneLive(float now)
        {
            // Keys are collected first because removing from LiveStamp while enumerating it would
            // throw InvalidOperationException.
            StaleKeys.Clear();
            foreach (KeyValuePair<string, float> pair in LiveStamp)
            {
                if (now - pair.Value > LiveStaleSeconds)
                {
                    StaleKeys.Add(pair.Key);
                }
            }
            for (int i = 0; i < StaleKeys.Count; i++)
            {
                RemoveLive(StaleKeys[i]);
            }
            // Past 64 entries the whole reply history is dropped, which also resets every sender's
            // 20 s reply gap.
            if (HelloReplied.Count > 64)
            {
                HelloReplied.Clear();
            }
        }

        private static void OnLive(long sender, string line)
        {
            if (!Plugin.CombatEnabled.Value || sender == ZNet.GetUID() || !CombatStore.IsOpen)
            {
                return;
            }
            FightRecord rec;
            if (FightCodec.TryParse(line, out rec))
            {
                StoreLive(rec);
            }
        }

        private static void OnFights(long sender, string payload)
        {
            if (!Plugin.CombatEnabled.Value || string.IsNullOrEmpty(payload) || !CombatStore.IsOpen)
            {
                return;
            }
            // Each line is parsed on its own, so one bad line does not drop the rest. This relies
            // on serialized records containing no newline.
            string[] lines = payload.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                FightRecord rec;
                if (FightCodec.TryParse(lines[i], out rec) && CombatStore.Add(rec))
                {
                    RemoveLive(rec.Key);
                }
            }
        }

        private static void SendHello()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return;
            }
            // Payload is "worldUid;key,key,...".
            rpc.InvokeRoutedRPC(
                0,
                RpcHello,
                CombatStore.WorldUid.ToString(Inv) + ";" + JoinKeys(CombatStore.All, MaxManifestKeys));
        }

        private static string JoinKeys(IList<FightRecord> list, int max)
        {
            StringBuilder sb = new StringBuilder();
            // With 2500 records and max 2000, from is 500 and indices 500 to 2499 are joined. Keys
            // must not contain commas.
            int from = list.Count > max ? list.Count - max : 0;
            for (int i = from; i < list.Count; i++)
            {
                if (sb.Length > 0)
                {
                    sb.Append(',');
                }
                sb.Append(list[i].Key);
            }
            return sb.ToString();
        }

        private static HashSet<string> ParseKeys(string csv)
        {
            // An empty string gives an empty set. At most 4000 entries are read, empty entries are
            // skipped and duplicates collapse.
            HashSet<string> s = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(csv))
            {
                return s;
            }
            string[] parts = csv.Split(',');
            for (int i = 0; i < parts.Length && i < 4000; i++)
            {
                if (parts[i].Length > 0)
                {
                    s.Add(parts[i]);
                }
            }
            return s;
        }

        /// <summary>
        /// The world id must come before the first ';' and be non-empty, so a payload starting with
        /// ';' is rejected. "123;" gives world 123 and empty keys.
        /// </summary>
        private static bool SplitWorld(string payload, out long world, out string keys)
        {
            world = 0;
            keys = "";
            if (string.IsNullOrEmpty(payload))
            {
                return false;
            }
            int semi = payload.IndexOf(';');
            if (semi <= 0)
            {
                return false;
            }
            if (!long.TryParse(payload.Substring(0, semi), NumberStyles.Integer, Inv, out world))
            {
                return false;
            }
            keys = payload.Substring(semi + 1);
            return true;
        }

        private static void OnHello(long sender, string payload)
        {
            if (!Plugin.CombatEnabled.Value || sender == ZNet.GetUID() || !CombatStore.IsOpen)
            {
                return;
            }
            long world;
            string keys;
            if (!SplitWorld(payload, out world, out keys) || world != CombatStore.WorldUid)
            {
                return;
            }
            float now = Time.time;
            float at;
            // Only one reply per sender every 20 s.
            if (HelloReplied.TryGetValue(sender, out at) && now - at < HelloReplyGap)
            {
                return;
            }
            HelloReplied[sender] = now;

            // Any stored record missing from the sender's manifest is sent, including records that
            // fell outside its 2000-key cap.
            HashSet<string> have = ParseKeys(keys);
            List<FightRecord> missingForHim = new List<FightRecord>();
            IList<FightRecord> all = CombatStore.All;
            for (int i = 0; i < all.Count; i++)
            {
                if (!have.Contains(all[i].Key))
                {
                    missingForHim.Add(all[i]);
                }
            }
            SendRecords(sender, missingForHim);

            // Asks back for every key the sender listed that is not in our store.
            StringBuilder want = new StringBuilder();
            foreach (string k in have)
            {
                if (!CombatStore.Contains(k))
                {
                    if (want.Length > 0)
                    {
                        want.Append(',');
                    }
                    want.Append(k);
                }
            }
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (want.Length > 0 && rpc != null)
            {
                rpc.InvokeRoutedRPC(sender, RpcWant, CombatStore.WorldUid.ToString(Inv) + ";" + want);
            }
        }

        /// <summary>
        /// Replies only with records this peer holds, ignores unknown keys and has no reply gap.
        /// </summary>
        private static void OnWant(long sender, string payload)
        {
            if (!Plugin.CombatEnabled.Value || sender == ZNet.GetUID() || !CombatStore.IsOpen)
            {
                return;
            }
            long world;
            string keys;
            if (!SplitWorld(payload, out world, out keys) || world != CombatStore.WorldUid)
            {
                return;
            }
            HashSet<string> want = ParseKeys(keys);
            List<FightRecord> list = new List<FightRecord>();
            IList<FightRecord> all = CombatStore.All;
            for (int i = 0; i < all.Count; i++)
            {
                if (want.Contains(all[i].Key))
                {
                    list.Add(all[i]);
                }
            }
            SendRecords(sender, list);
        }

        /// <summary>
        /// Forty small records would go out as chunks of 15, 15 and 10, each parsed by OnFights on
        /// the receiving peer.
        /// </summary>
        private static void SendRecords(long peer, List<FightRecord> list)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || list.Count == 0)
            {
                return;
            }
            StringBuilder sb = new StringBuilder();
            int n = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (n > 0)
                {
                    sb.Append('\n');
                }
                sb.Append(FightCodec.Serialize(list[i]));
                n++;
                if (n >= ChunkRecords || sb.Length >= ChunkChars)
                {
                    rpc.InvokeRoutedRPC(peer, RpcFight, sb.ToString());
                    sb.Length = 0;
                    n = 0;
                }
            }
            if (n > 0)
            {
                rpc.InvokeRoutedRPC(peer, RpcFight, sb.ToString());
            }
        }
    }
}
