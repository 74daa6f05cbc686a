using System.IO;

namespace ZalraRia.Delve.Chests
{
    // Reads the number of items in a chest's saved inventory from the data the game hands around with it.
    public static class ChestInventory
    {
        // The number of items in the saved inventory, or null when there is nothing to read it from.
        public static int? ItemCount(byte[] items)
        {
            // Fewer than four bytes cannot hold the leading version number, so there is no count
            // to read.
            if (items == null || items.Length < 4) return null;
            using (var reader = new BinaryReader(new MemoryStream(items)))
            {
                // A leading value of 108 or more is followed by a two-byte count, and a smaller
                // one by a four-byte count; in either case, data too short for the count gives
                // null.
                if (reader.ReadInt32() >= 108) return items.Length < 6 ? null : reader.ReadUInt16();
                return items.Length < 8 ? null : reader.ReadInt32();
            }
        }
    }
}
