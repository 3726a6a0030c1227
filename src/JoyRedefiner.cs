using Raylib_cs;

namespace CoolSpotPort;

/// <summary>Redefinir con JOYSTICK: pide fire y luego jump (soltar antes de cada uno; jump distinto del fire).</summary>
public sealed class JoyRedefiner
{
    private readonly ControllerConfig cfg;
    /// <summary>
    /// Captured at construction so Cancel restores the buttons from before the redefinition.
    /// </summary>
    private readonly GamepadButton oldFire, oldJump;

    /// <summary>Etiqueta y posicion de cada boton, para redibujar el valor.</summary>
    public static readonly (string, int, int)[] Prompts = { ("fire:", 13, 108), ("jump:", 13, 120) };
    /// <summary>
    /// Done once Index reaches 2.
    /// </summary>
    public int Index; // 0 = esperando fire, 1 = esperando jump
    public bool Done => Index >= Prompts.Length;
    private bool waitRelease; // hay que soltar lo que hubiera pulsado antes de capturar el siguiente
    /// <summary>El overlay la marca al empezar y al volver de perder el foco; el primer frame no captura.</summary>
    public bool Fresh = true;

    public readonly string[] Shown = new string[2]; // lo que va quedando, "A" etc.

    public JoyRedefiner(ControllerConfig cfg)
    {
        this.cfg = cfg;
        oldFire = cfg.PadFire;
        oldJump = cfg.PadJump;
    }

    /// <summary>ESC durante la redefinición: vuelve a los botones de antes.</summary>
    public void Cancel()
    {
        cfg.PadFire = oldFire;
        cfg.PadJump = oldJump;
    }

    /// <summary>Avanza un frame. anyDown = algún botón del pad sigue pulsado ahora; b = el botón pulsado este frame (o 0).</summary>
    public bool Tick(bool anyDown, int b)
    {
        // The first frame after Fresh captures nothing. It only arms the release wait, so a button
        // held on entry or while focus returns is not taken.
        if (Fresh)
        {
            Fresh = false;
            waitRelease = true; // ignora lo que estuviera pulsado
            return false;
        }
        // Nothing is captured until every pad button has been released.
        if (waitRelease) { if (!anyDown) waitRelease = false; return false; }
        return b != 0 && Press((GamepadButton)b);
    }

    /// <summary>¿Está pulsado ahora mismo CUALQUIER botón del gamepad?</summary>
    public static bool AnyButtonDown(int g)
    {
        // Checks button values 1 to 17; 0 is Unknown.
        for (int b = 1; b <= 17; b++)
            if (Raylib.IsGamepadButtonDown(g, (GamepadButton)b)) return true;
        return false;
    }

    public bool Press(GamepadButton b)
    {
        if (Done || b == GamepadButton.Unknown) return false;
        // Refused without advancing, so the jump prompt keeps waiting.
        if (Index == 1 && b == cfg.PadFire) return false; // jump debe ser un boton distinto del fire
        if (Index == 0) cfg.PadFire = b; else cfg.PadJump = b;
        // Named for the selected pad's type, e.g. RightFaceDown shows "CROSS" on a Sony pad.
        Shown[Index] = ControllerConfig.ButtonName(cfg.CurrentType, b);
        Index++;
        return true;
    }
}
