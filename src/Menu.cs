using System;

namespace CoolSpotPort;

/// <summary>Main menu and options menu.</summary>
public sealed class Menu
{
    public enum Screen { Main, Options }
    public Screen Current = Screen.Main;

    public int  Row;                    // cursor
    public const bool HideRedefineAndControls = true; // the redefine-keys and controls options
    public int  Rows => Current == Screen.Main
        ? 3
        : VisibleOptionRows.Length;
    /// <summary>
    /// Maps an Options row index to the logical option for ActivateOption. Rows on that screen is
    /// this array's length, 4.
    /// </summary>
    public static readonly int[] VisibleOptionRows = { 1, 3, 4, 5 };  // Options list: difficulty, music, sfx, back — redefine keys (0) and controls (2) hidden

    public int  NextDemoMode()
    {
        Da2 ^= 1;
        Row = 0;
        // Da2 flips on every call, so the result alternates 3, 5, 3, ... starting from Da2 = 0.
        return Da2 == 0 ? 5 : 3;
    }
    public int  Difficulty;             // 0..2
    public bool MusicOn = true, SfxOn = true;
    public int  Controls075C;           // bit1 = joystick
    public const int MainSong = 14;
    public bool StartGame;
    public int  Da2;                    // attract-loop flag
    public bool ExitToDos;

    public ControlMap Keys = new();
    public ControllerConfig Cfg = new();
    /// <summary>Joystick equivalent of <see cref="KeyRedefiner"/>.</summary>
    public JoyRedefiner? JoyRedef;
    public KeyRedefiner? Redef;
    /// <summary>Main song on (param=14) or silence (13).</summary>
    public Action<int>? OnMusic;
    /// <summary>Sound 3 played when an option is activated.</summary>
    public Action<int>? OnSound;
    /// <summary>Turns this game's SFX on/off in the output device.</summary>
    public Action<bool>? OnSfx;

    public Menu(int difficulty) => Difficulty = difficulty;

    public void Enter()
    {
        Row = 0;
        if (MusicOn) OnMusic?.Invoke(MainSong);
    }
    public void Up()   { if (Row > 0) Row--; }
    /// <summary>
    /// Rows depends on Current, so every screen change resets Row to keep it in range.
    /// </summary>
    public void Down() { if (Row + 1 < Rows) Row++; }

    /// <summary>Paso del bucle del menú. Devuelve true si se activó la opción actual.</summary>
    public bool Nav(bool up, bool down, bool activate)
    {
        // Activation wins: up and down are ignored in the same step.
        if (activate) { Activate(); return true; }
        if (up)   Up();
        if (down) Down();
        return false;
    }

    /// <summary>
    /// Interpret the logical option row only. Compact Row values are visibility slots and never semantics.
    /// </summary>
    public void ActivateOption(int logicalRow)
    {
        switch (logicalRow)
        {
            case 0: // redefine keys
                // Cfg decides between the joystick and keyboard redefiner; the other one is left
                // as it was.
                if (Cfg.JoystickActive) JoyRedef = new JoyRedefiner(Cfg);
                else Redef = new KeyRedefiner(Keys) { Cfg = Cfg };
                break;
            case 1: // difficulty mode
                Difficulty = CycleDifficulty_2841(Difficulty);
                break;
            case 2: // controls: switch keys & joystick
                Controls_2876();
                break;
            case 3: // music
                MusicToggle_2852();
                break;
            case 4: // sfx
                SfxOn = !SfxOn;
                OnSfx?.Invoke(SfxOn);
                break;
            case 5: // back
                Current = Screen.Main;
                Row = 0;
                break;
        }
    }

    /// <summary>
    /// Cycles the difficulty 0 -> 1 -> 2 -> 0.
    /// </summary>
    public static int CycleDifficulty_2841(int v)
    {
        v++;
        return v >= 3 ? 0 : v;
    }

    /// <summary>
    /// Cycles the controller mode and saves the settings; bit1 of Controls075C marks the joystick.
    /// </summary>
    private void Controls_2876()
    {
        Cfg.CycleMode();
        // This replaces the whole value and clears bit 0, so Flag4239 reads 1 afterwards.
        Controls075C = Cfg.UseJoystick ? 2 : 0;  // bit1 for runtime
        Cfg.Save();
    }

    /// <summary>Inverse of bit 0 of Controls075C.</summary>
    public byte Flag4239 => (byte)((Controls075C & 1) ^ 1);

    // flip + restart main song, or silence
    private void MusicToggle_2852()
    {
        MusicOn = !MusicOn;
        OnMusic?.Invoke(MusicOn ? MainSong : 13);
    }

    /// <summary>Activates the current row.</summary>
    public void Activate()
    {
        if (Current == Screen.Main)
        {
            // Main rows: 0 starts the game, 1 opens options, anything else exits.
            if (Row == 0) StartGame = true;
            else if (Row == 1) { Current = Screen.Options; Row = 0; }
            else ExitToDos = true;
            return;
        }

        // The sound plays for every option, including back, before the option acts.
        OnSound?.Invoke(3);
        // Row is a visible slot and must stay below VisibleOptionRows.Length.
        ActivateOption(VisibleOptionRows[Row]);
    }
}
