namespace CoolSpotPort;

/// <summary>
/// Cámara del nivel (Cam744/Cam746 del updater): centra el player en el playfield de 288x160, en
/// (144, 88), sin salirse del mapa, cuyo ancho y alto en píxeles escribe la carga del nivel en
/// 16883 y 16885. Deja la posición del player en pantalla en 3496 (x) y 3498 (y).
/// </summary>
public sealed class CameraLogic
{
    readonly EntityUpdater _u;

    public CameraLogic(EntityUpdater u) => _u = u;

    /// <summary>Places the camera on the player at the start of a level or after a respawn.</summary>
    public void Init_14E1() => Update_1D13();

    /// <summary>Follows the player: X 1000 on a 1600-wide map gives Cam744 856 and 3496 144.</summary>
    public void Update_1D13()
    {
        ushort p = _u.PlayerOff.GetValueOrDefault();
        int px = unchecked((short)_u.Heap.Rd16(p + 14)), py = unchecked((short)_u.Heap.Rd16(p + 16));
        int cx = Math.Max(0, Math.Min(px - 144, _u.RdCs(16883) - Hud.ViewW));
        int cy = Math.Max(0, Math.Min(py - 88, _u.RdCs(16885) - Hud.ViewH));
        _u.Cam744 = (ushort)cx;
        _u.Cam746 = (ushort)cy;
        _u.WrCs(3496, unchecked((ushort)(px - cx)));
        _u.WrCs(3498, unchecked((ushort)(py - cy)));
    }
}
