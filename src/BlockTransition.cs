namespace CoolSpotPort;

/// <summary>
/// Revelado por bloques al empezar el nivel, tras morir y al acabarlo. clstab.dat guarda patrones
/// de 64 bytes seguidos: una rejilla de 8x8 bloques de 16x16 píxeles que se repite sobre el
/// playfield (y sobre las columnas de fuera en modo ancho); cada byte es el paso (0..N-1) en que se
/// muestra su bloque, y N es el mayor más uno. 3464 es el desplazamiento del patrón en curso
/// (0, 64, 128…) y 3466 los ticks de 70 Hz por paso, 64/N.
/// </summary>
public sealed class BlockTransition
{
    readonly EntityUpdater _u;
    readonly byte[] _tab;
    int _pat, _step;

    public int N { get; private set; }
    public bool Active { get; private set; }
    public int Ticks70PerStep => unchecked((short)_u.RdCs(3466));

    public BlockTransition(EntityUpdater u, string stageDir)
    {
        _u = u;
        _tab = File.ReadAllBytes(Path.Combine(stageDir, "clstab.dat"));
    }

    /// <summary>Arms the next pattern of the table: 3464 advances by 64 and wraps at the end.</summary>
    public void Arm_1FD2()
    {
        _pat = (_u.RdCs(3464) + 64) % (_tab.Length / 64 * 64);
        _u.WrCs(3464, (ushort)_pat);
        N = _tab.Skip(_pat).Take(64).Max() + 1;
        _u.WrCs(3466, (ushort)(64 / N));
        _step = 0;
        Active = true;
    }

    /// <summary>Shows the blocks of one more step; after the N-th the transition is over.</summary>
    public void Step_201C()
    {
        if (!Active) return;
        if (++_step >= N) Active = false;
    }

    public void Finish()
    {
        _step = N;
        Active = false;
    }

    /// <summary>Whether playfield pixel (x, y) shows the new picture; x may lie left or right of the 288 columns.</summary>
    public bool Revealed(int x, int y)
        => !Active || _tab[_pat + ((y >> 4) & 7) * 8 + ((x >> 4) & 7)] < _step;
}
