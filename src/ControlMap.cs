using Raylib_cs;

namespace CoolSpotPort;

/// <summary>Teclas definibles por el jugador y flags de entrada (teclado o joystick).</summary>
public sealed class ControlMap
{
    // índice i aquí == Flags[i*2] (principal) y Flags[i*2+1] (alternativa)
    public readonly byte[] Primary =   { 0x4B, 0x4D, 0x48, 0x50, 0x1D, 0x38, 0x1D, 0x00 };
    public readonly byte[] Alternate = { 0x2E, 0x2F, 0x10, 0x1E, 0x39, 0x1C, 0x1D, 0x00 };
    public readonly byte[] KeyState = new byte[128];   // 0x80 = tecla pulsada
    public readonly byte[] Flags = new byte[20];
    // Edge de acción ligada a la tecla fire (flags[8]): 1 el primer frame en que
    // está pulsada, 0 mientras se mantiene.
    public byte prevButton1; public byte Edge;
    public bool UseJoystick;
    /// <summary>Devuelve (puerto 201h, ejes válidos, eje X, eje Y, centro X, centro Y).</summary>
    public Func<(byte, bool, ushort, ushort, ushort, ushort)>? JoystickHook;

    /// <summary>
    /// Recibe un byte de scancode: bit 7 a 0 = pulsación, bit 7 a 1 = liberación.
    /// </summary>
    public void OnScanByte(byte al)
    {
        // A press byte (bit 7 clear) stores 0x80 and a release stores 0; the mask keeps the index
        // inside the 128-entry table.
        KeyState[al & 0x7F] = (byte)((al & 0x80) ^ 0x80);
    }

    private void ClearDirButtons()
    {
        // Only the even (primary) slots of rows 0 to 5 are cleared; the odd slots keep whatever
        // the keyboard last wrote.
        for (int i = 0; i < 12; i += 2) Flags[i] = 0;
    }

    private void ReadJoystick(byte port201, bool axesValid, ushort axisX, ushort axisY, ushort centerX, ushort centerY)
    {
        ClearDirButtons();
        if ((port201 & 0x10) == 0) Flags[8] = 1;    // botón 1: fire
        if ((port201 & 0x20) == 0) Flags[10] = 1;   // botón 2: jump
        if (!axesValid) return;
        // The dead zone is one full center value wide: with centerY 200, below 100 is up and above
        // 300 is down.
        int limit = centerY / 2;
        if (axisY < limit) Flags[4] = 1;
        else if (axisY > limit + centerY) Flags[6] = 1;
        limit = centerX / 2;
        if (axisX < limit) Flags[0] = 1;
        else if (axisX > limit + centerX) Flags[2] = 1;
    }

    /// <summary>Muestrea el joystick si está activo y vuelca los keystates a Flags.</summary>
    public void Step()
    {
        if (UseJoystick && JoystickHook is not null)
        {
            var j = JoystickHook();
            Step(true, j.Item1, j.Item2, j.Item3, j.Item4, j.Item5, j.Item6);
        }
        else Step(false);
    }

    /// <summary>
    /// Vuelca KeyState a Flags (con joystick sólo las dos últimas filas, el resto lo
    /// pone el joystick) y actualiza Edge y prevButton1.
    /// </summary>
    public void Step(bool joystick, byte port201 = 255, bool axesValid = false, ushort axisX = 0, ushort axisY = 0, ushort centerX = 0, ushort centerY = 0)
    {
        int first = 0, count = 8;
        if (joystick)
        {
            ReadJoystick(port201, axesValid, axisX, axisY, centerX, centerY);
            // With a joystick, only rows 6 and 7 (Flags[12..15]) still come from the keyboard.
            first = 6;
            count = 2;
        }
        for (int i = first; i < first + count; i++)
        {
            Flags[2 * i] = KeyState[Primary[i] & 0x7F];
            Flags[2 * i + 1] = KeyState[Alternate[i] & 0x7F];
        }
        byte fire = Flags[8];
        // Any nonzero fire counts as pressed (0x80 from keys, 1 from the joystick). Edge is 1 only
        // on the first step after a step with fire clear.
        Edge = (byte)(fire == 0 || prevButton1 != 0 ? 0 : 1);
        prevButton1 = fire;
    }
}
