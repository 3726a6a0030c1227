/*
 * Gives named access to one entity block stored inside an EntityHeap's byte array. Each property
 * reads or writes a byte or a little-endian word at a fixed offset from Off through the heap. The
 * object holds no copy of the data, so any Entity with the same offset sees the same values.
 */
namespace CoolSpotPort
{
    /// <summary>
    /// Vista de un bloque de 58 bytes del heap de entidades, con cada campo en su offset.
    /// </summary>
    public sealed class Entity
    {
        /// <summary>
        /// Block size that Spawn9608 passes to AllocBlock. The fields reach offset 57, since
        /// Counter38 occupies bytes 56..57.
        /// </summary>
        public const int Size = 58;
        public readonly EntityHeap Heap;
        public readonly ushort Off;

        public Entity(EntityHeap heap, ushort off) { Heap = heap; Off = off; }

        /// <summary>
        /// o is relative to the block. Rd16 returns the low byte first and reads any byte past the
        /// heap's 4096 bytes as 0.
        /// </summary>
        public ushort W(int o) => Heap.Rd16(Off + o);
        public void SetW(int o, ushort v) => Heap.Wr16(Off + o, v);
        public byte B(int o) => Heap.RdB(Off + o);
        public void SetB(int o, byte v) => Heap.WrB(Off + o, v);

        /// <summary>
        /// Property names carry the hex offset while the code uses decimal, so W0C is 12 and
        /// Field34 is 52.
        /// </summary>
        public ushort Data02 { get => W(2); set => SetW(2, value); }
        public ushort W04 { get => W(4); set => SetW(4, value); }
        public ushort W0C { get => W(12); set => SetW(12, value); }
        public ushort W1E { get => W(30); set => SetW(30, value); }
        public ushort W20 { get => W(32); set => SetW(32, value); }
        public ushort Handler { get => W(6); set => SetW(6, value); }
        public ushort Handler08 { get => W(8); set => SetW(8, value); }
        public ushort Handler0A { get => W(10); set => SetW(10, value); }
        public ushort X { get => W(14); set => SetW(14, value); }
        public ushort Y { get => W(16); set => SetW(16, value); }
        public ushort Anim24 { get => W(36); set => SetW(36, value); }
        public ushort Anim26 { get => W(38); set => SetW(38, value); }
        public ushort Frame28 { get => W(40); set => SetW(40, value); }
        public ushort W2A { get => W(42); set => SetW(42, value); }
        public ushort W2C { get => W(44); set => SetW(44, value); }
        public byte Flip { get => B(46); set => SetB(46, value); }
        public ushort Field34 { get => W(52); set => SetW(52, value); }
        public ushort W36 { get => W(54); set => SetW(54, value); }
        public ushort Counter38 { get => W(56); set => SetW(56, value); }

        /// <summary>
        /// Bit 15 of the header word marks an allocated block. EntityHeap.Free clears that bit and
        /// keeps the size in the low bits.
        /// </summary>
        public bool Freed => (W(0) & 0x8000) == 0;

        public override string ToString() =>
            $"off=0x{Off:X4} x={(short)X} y={(short)Y} flip={Flip} handler=0x{Handler:X4} " +
            $"anim=0x{Anim24:X4} field34=0x{Field34:X4} data02=0x{Data02:X4}";
    }
}
