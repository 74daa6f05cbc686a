/*
 * An immutable snapshot of one player taken during a check. The engine feeds Position into guard
 * input, and notices address Uid as the peer.
 */
using UnityEngine;

namespace ZalraRia.Delve.Runtime
{
    public readonly struct DelvePlayer
    {
        public DelvePlayer(long uid, string name, Vector3 position, ZNetPeer peer)
        {
            Uid = uid;
            Name = name;
            Position = position;
            Peer = peer;
        }

        public long Uid { get; }
        public string Name { get; }
        public Vector3 Position { get; }
        public ZNetPeer Peer { get; }
    }
}
