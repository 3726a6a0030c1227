namespace CoolSpotPort;

/// <summary>
/// Lógica del player: carga del nivel, entrada, movimiento, golpes y puntos.
/// </summary>
public sealed partial class PlayerLogic
{
    /// <summary>
    /// Desempaqueta un .pac/.pam. Formato: 4 bytes little-endian con la longitud desempaquetada,
    /// luego bloques: un byte de control c; c &lt; 0x80 copia los c+1 bytes literales que siguen,
    /// c &gt;= 0x80 repite el byte siguiente (c &amp; 0x7F) + 3 veces. Termina al llenar la longitud.
    /// </summary>
    public static byte[] PacDecode(byte[] src)
    {
        int len = src[0] | src[1] << 8 | src[2] << 16 | src[3] << 24;
        var dst = new byte[len];
        int si = 4, di = 0;
        while (di < len && si < src.Length)
        {
            int c = src[si++];
            if (c < 0x80)
                for (int n = c + 1; n > 0 && di < len; n--) dst[di++] = src[si++];
            else
            {
                byte b = src[si++];
                for (int n = (c & 0x7F) + 3; n > 0 && di < len; n--) dst[di++] = b;
            }
        }
        return dst;
    }
}
