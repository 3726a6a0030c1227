namespace CoolSpotPort
{
    /// <summary>
    /// Heap de entidades de 4096 bytes: asignador first-fit con una cabecera de tamaño
    /// por bloque (bit 15 = ocupado), y SPAWN rellena los campos de cada bloque.
    /// </summary>
    public sealed class EntityHeap
    {
        /// <summary>
        /// Each block starts with a 16-bit header. A free block stores its byte size there; a used
        /// block stores size | 0x8000. Only the low 11 bits are read as the size. Blocks lie back
        /// to back from offset 0.
        /// </summary>
        public const int Size = 0x1000; // 4096 bytes
        public readonly byte[] Data = new byte[Size];
        public ushort NUsed; // bloques vivos
        public ushort EndOff; // final del heap libre

        /// <summary>
        /// Offsets wrap to 16 bits. Reads past 4096 return 0 and writes there are dropped, e.g.
        /// RdB(-1) reads 0xFFFF and returns 0.
        /// </summary>
        public byte RdB(int o) { o &= 0xFFFF; return o < Size ? Data[o] : (byte)0; }
        public void WrB(int o, byte v) { o &= 0xFFFF; if (o < Size) Data[o] = v; }
        /// <summary>
        /// Little-endian.
        /// </summary>
        public ushort Rd16(int o) => (ushort)(RdB(o) | (RdB(o + 1) << 8));
        public void Wr16(int o, ushort v) { WrB(o, (byte)v); WrB(o + 1, (byte)(v >> 8)); }

        // ---- Asignador: first-fit (palabra negativa = bloque OCUPADO) ----
        /// <summary>Devuelve el offset del bloque NUEVO.</summary>
        public ushort AllocBlock(ushort cx)
        {
            // cx is the full block size, header included. si counts the used blocks still to pass.
            // bx is the previous free block, or 0xFFFF while the previous block was used.
            ushort di = 0, si = NUsed;
            bool found = false;
            if (si != 0)
            {
                ushort bx = 0xFFFF;
                while (true)
                {
                    ushort ax = Rd16(di);
                    if ((short)ax < 0) // bloque ocupado
                    {
                        bx = ax;
                        di = (ushort)(di + (ax & 0x07FF));
                        if (--si == 0) break; // -> alloc_at_end
                    }
                    else
                    {
                        if (ax == cx) { found = true; break; } // igual: coger este
                        // The hole is larger: a free header of ax - cx is written at di + cx. For
                        // example, a 0x40 hole taking 0x3A leaves a 6-byte hole.
                        if ((short)ax > (short)cx)
                        {
                            Wr16((ushort)(di + cx), (ushort)(ax - cx)); // partir el hueco
                            found = true;
                            break;
                        }
                        if ((short)bx < 0) { bx = di; di = (ushort)(di + ax); } // demasiado pequeño: seguir
                        else
                        {
                            // Two free blocks in a row are merged into the earlier one, and the
                            // loop re-examines it. For example, 0x20 at 0x100 followed by 0x30 at
                            // 0x120 becomes 0x50 at 0x100.
                            di = bx; Wr16(di, (ushort)(Rd16(di) + ax)); // fusionar con el hueco anterior
                            bx = 0xFFFF;
                        }
                    }
                }
            }
            // di is just past the last used block. The rest of the heap from di + cx becomes one
            // free block. With an empty heap and cx 0x3A, the free header 0xFC6 goes at 0x3A.
            if (!found)
            {
                // alloc_at_end: el bloque va al final y lo que queda es otro hueco
                di = (ushort)(di + cx);
                Wr16(di, (ushort)(Size - di));
                EndOff = di;
                di = (ushort)(di - cx);
            }
            // Marks the block used.
            Wr16(di, (ushort)(cx | 0x8000));
            NUsed++;
            return di;
        }

        /// <summary>
        /// Only a used header is changed: bit 15 is cleared and the size kept. A second call on the
        /// same block changes nothing. Neighbours are merged later, in AllocBlock.
        /// </summary>
        public void Free(ushort bp)
        {
            ushort ax = Rd16(bp);
            if ((short)ax < 0)
            {
                ax &= 0x07FF;
                if (ax != 0) { Wr16(bp, ax); NUsed--; }
            }
        }

        /// <summary>Campos comunes de spawn: data[2] = ax, 32 = 1, handlers por defecto, x/y = g2EA/g2EC, el resto a 0.</summary>
        public void InitDefaults(ushort di, ushort ax, ushort g2EA, ushort g2EC)
        {
            // Offsets are from the block start, where the header sits.
            Wr16(di + 2, ax); Wr16(di + 4, 0); Wr16(di + 12, 0); Wr16(di + 52, 0);
            Wr16(di + 30, 0); WrB(di + 46, 0);
            Wr16(di + 32, 1);
            Wr16(di + 6, 0x2268); Wr16(di + 8, 0x2268); Wr16(di + 10, 0x2265);
            Wr16(di + 14, g2EA); Wr16(di + 16, g2EC);
        }

        /// <summary>Campos comunes de animada con tabla: 36 = bx, 38 = bx, 40 = 0, 42 = 0, 44 = 0, 56 = 0, 54 = 0, 47..50 = 0.</summary>
        public void SetAnimClear(ushort di, ushort bx)
        {
            Wr16(di + 40, 0); Wr16(di + 42, 0); Wr16(di + 44, 0); Wr16(di + 56, 0); Wr16(di + 54, 0);
            WrB(di + 47, 0); WrB(di + 48, 0); WrB(di + 49, 0); WrB(di + 50, 0);
            Wr16(di + 36, bx); Wr16(di + 38, bx);
        }

        public void SetField34(ushort di, ushort bx) { Wr16(di + 52, bx); Wr16(di + 56, 0); Wr16(di + 54, 0); }

        /// <summary>Pickup 9608: handler 38156, anim = bx, field34 = dx.</summary>
        public ushort Spawn9608(ushort ax, ushort bx, ushort dx, ushort g2EA, ushort g2EC)
        {
            ushort di = AllocBlock(Entity.Size);
            InitDefaults(di, ax, g2EA, g2EC);
            // The handler is written after InitDefaults, which sets its own value at offset 6.
            Wr16(di + 6, 38156); SetAnimClear(di, bx); SetField34(di, dx);
            return di;
        }

        /// <summary>Plataforma CC5A: bloque de 60 bytes, 58 = ax, handler 52335.</summary>
        public ushort SpawnCC5A(ushort ax, ushort g2EA, ushort g2EC)
        {
            // 60 bytes, so offset 58 fits, past the 58 bytes that Entity covers.
            ushort di = AllocBlock(0x3C);
            InitDefaults(di, ax, g2EA, g2EC);
            Wr16(di + 58, ax);
            Wr16(di + 6, 52335);
            return di;
        }
    }
}
