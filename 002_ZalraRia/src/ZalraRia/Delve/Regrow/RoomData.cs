using System.Collections.Generic;
using System.IO;
using ZalraRia.Delve.Engine;

namespace ZalraRia.Delve.Regrow
{
    /// One placed room: its hash, position and euler angles.
    public readonly struct PlacedRoom
    {
        public PlacedRoom(int hash, Vec3 position, Vec3 euler)
        {
            this.Hash = hash;
            this.Position = position;
            this.Euler = euler;
        }

        public int Hash { get; }
        public Vec3 Position { get; }
        public Vec3 Euler { get; }
    }

    /// <summary>The level's placed rooms as bytes: a count, then each room's hash, position and euler angles.</summary>
    public static class RoomData
    {
        public static IReadOnlyList<PlacedRoom> Parse(byte[] data)
        {
            var rooms = new List<PlacedRoom>();
            // Fewer than four bytes cannot hold the count, so such data and null both give an
            // empty list.
            if (data == null || data.Length < 4)
            {
                return rooms;
            }

            using (var r = new BinaryReader(new MemoryStream(data)))
            {
                int count = r.ReadInt32();
                // Each room takes 28 bytes, a four-byte hash and six four-byte floats; the sum
                // uses long so a huge count cannot overflow, and short or negative data yields
                // nothing rather than a partial list.
                if (count < 0 || data.Length < 4L + (count * 28L))
                {
                    return new List<PlacedRoom>();
                }

                for (int k = 0; k < count; k++)
                {
                    int hash = r.ReadInt32();
                    var position = new Vec3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    var euler = new Vec3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    rooms.Add(new PlacedRoom(hash, position, euler));
                }
            }

            return rooms;
        }

        /// the first room with this hash, or null when none has it
        public static PlacedRoom? Find(IReadOnlyList<PlacedRoom> rooms, int hash)
        {
            // Hashes may repeat; only the first match in list order is returned.
            foreach (PlacedRoom room in rooms)
            {
                if (room.Hash == hash)
                {
                    return room;
                }
            }

            return null;
        }
    }
}
