namespace CoolSpotPort
{
    /**
     * <summary>
     * Gradiente de paleta (rutina D8C7 del ASM).
     * <para>
     * Escribe <c>steps</c> entradas RGB a partir del índice leído de CS:782; cada componente
     * sube, baja o se mantiene según los bits de los dos colores elegidos.
     * </para>
     * </summary>
    */

    public static class PaletteGradient
    {
        public static void Apply_D8C7(EntityUpdater u, byte[] rgb)
        {
            if (rgb.Length < 768) return;

            int idx = 3 * u.RdCs(782);
            int cnt = (ushort)(u.RdCs(784) + 2);
            // One more than the whole quotient of the value at 735 by cnt: 10 with cnt 4 gives 3
            // steps.
            int steps = (ushort)(u.RdCs(735) + cnt) / cnt;
            if (steps == 0) return;
            // Spreads 0x3FFF over the steps: 3 steps give 0x1556 per step.
            int step = (ushort)(0x3FFF / steps + 1);

            u.WrCs(556, 0);
            ushort p1 = u.RdCs(786);
            if ((short)p1 < 0) p1 = (ushort)(u.Random_F56D_CF(false) & 7);
            ushort p2 = u.RdCs(788);

            if ((short)p2 < 0)
            {
                u.WrCs(556, 6);
                // Se repite hasta que el segundo color difiera del primero
                do { p2 = (ushort)(u.Random_F56D_CF(false) + 1); } while (p2 == p1);
            }

            u.WrCs(556, 0);
            ushort[] acc = new ushort[3], delta = new ushort[3];
            for (int k = 0; k < 3; k++)
            {
                // Each low bit of p2 sets where a component starts (0 or 0x3FFF), and p1's bit
                // sets where it ends. Equal bits hold the component constant.
                bool startHigh = (p2 & 1) != 0, endHigh = (p1 & 1) != 0;
                p2 >>= 1; p1 >>= 1;
                if (!startHigh)
                {
                    acc[k] = 0;
                    delta[k] = endHigh ? (ushort)step : (ushort)0;
                }
                else
                {
                    acc[k] = 0x3FFF;
                    // -step en complemento a 2 de 16 bits
                    delta[k] = endHigh ? (ushort)0 : (ushort)(-step);
                }
            }

            for (int s = 0; s < steps; s++)
            {
                for (int k = 0; k < 3; k++)
                {
                    // Writes the high byte of the 14-bit accumulator, so stored values stay in
                    // 0..63.
                    if (idx < rgb.Length) rgb[idx] = (byte)(acc[k] >> 8);
                    idx++;
                    acc[k] = (ushort)(acc[k] + delta[k]);
                }
            }
        }
    }
}
