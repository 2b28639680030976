/*
 * One chat comment as the reader passes it between the live sources, the log, the overlay, the
 * history file and speech; plus ChatClient, which remembers recent chat ids so a polled row is
 * delivered only once.
 */
using System;
using System.Collections.Generic;

namespace CylaVik.Reader {
    internal sealed class Comment {
        /// <summary>
        /// Platform name such as "YouTube" or "TikTok", the room it came from, and the platform's
        /// event id, which may be empty.
        /// </summary>
        internal string Source, Room, Id;
        internal string Name, ListenerId, AvatarUrl;
        internal string Text = "";
        /// <summary>
        /// Emote stamps over Text in ascending At order; never null.
        /// </summary>
        internal Stamp[] Stamps = new Stamp[0];
        /// <summary>
        /// "chat", "gift" or "pin". Sources that only deliver chat leave the default.
        /// </summary>
        internal string LiveKind = "chat";
        /// <summary>
        /// Gift fields stay null for anything that is not a gift.
        /// </summary>
        internal string GiftName, GiftImageUrl;
        internal int? GiftQuantity, GiftUnitCoins;
        /// <summary>
        /// Local arrival time; the history keeps the stored time instead.
        /// </summary>
        internal DateTime Received = DateTime.Now;
        /// <summary>
        /// Log sequence number, 0 until the log assigns one.
        /// </summary>
        internal long LogSeq;
        /// <summary>
        /// Null when unknown, 0 for a first visit, otherwise days since the listener's last visit.
        /// </summary>
        internal int? VisitDays;
        /// <summary>
        /// True for comments restored from the history file rather than received live.
        /// </summary>
        internal bool History;

        internal bool IsGift { get { return LiveKind == "gift"; } }
        internal bool IsPin { get { return LiveKind == "pin"; } }

        /// <summary>
        /// The text as shown in the log: stamps become their readings or stay visible, and a pinned
        /// comment carries the same 【ピン留め】 prefix as its inline parts.
        /// </summary>
        internal string LogText(Dictionary<string, string> readings) {
            return (IsPin ? "【ピン留め】" : "") + EmoteText.Transform(this, readings, true);
        }
    }

    internal sealed class ChatClient {
        /// <summary>
        /// Ids are forgotten ten minutes after they were first seen, and at most 4096 are kept.
        /// </summary>
        static readonly TimeSpan keep = TimeSpan.FromMinutes(10);
        const int Capacity = 4096;
        readonly Dictionary<string, DateTime> seen = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        readonly Queue<string> order = new Queue<string>();

        /// <summary>
        /// True the first time an id arrives and false for a repeat while it is still remembered.
        /// </summary>
        internal bool Accept(string id, DateTime now) {
            while (order.Count > 0 && (order.Count >= Capacity || now - seen[order.Peek()] > keep)) seen.Remove(order.Dequeue());
            if (seen.ContainsKey(id)) return false;
            seen.Add(id, now);
            order.Enqueue(id);
            return true;
        }
    }
}
