// Estado de sesión de un nivel. Orden de un step: barrido de la tabla de objetos →
// DispatchAll_2172 → UpdateCamera_1D13 → sprite del player → transición → pausa →
// final de nivel / coin y, si no, PlayerDeath 069D.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Raylib_cs;

namespace CoolSpotPort;

/// <summary>
/// Holds the whole session of one level and advances it one step per Step call. The same Heap,
/// Updater and PlayerOff are shared by normal play, by the death and level-end loop, and by every
/// end path. The Prev/Cur pairs are the values at the start and the end of the step. Each path that
/// rebuilds the scene copies Cur into Prev, so no stale delta survives it.
/// </summary>
public sealed class GameState
{
    public readonly EntityHeap Heap = new();
    public readonly EntityUpdater Updater;
    public readonly PlayerLogic Logic;
    /// <summary>
    /// Offset of the player block inside Heap. It is reassigned every time the heap is emptied and
    /// the player spawned again. The player words read here are +6 (handler), +14/+16 (X/Y as
    /// signed 16-bit), +28 (added to the sprite Y) and bit 0 of +70 (hide).
    /// </summary>
    public ushort PlayerOff;
    public readonly BlockTransition Trans;
    /// <summary>
    /// Only ever set to true here, never cleared by this class, so whoever consumes it must reset
    /// it.
    /// </summary>
    public bool TransitionStart;            // el bloque transición salió de 16895 este step
    public float PreviousX, PreviousY;      // posición del player al inicio del step
    public float CurrentX, CurrentY;        // tras el step
    public readonly CameraLogic Cam;
    public float PrevCamX, PrevCamY;        // cámara en el paso anterior
    public float CurCamX, CurCamY;          // cámara en este paso
    /// <summary>
    /// CurQueue is built as SpriteQueueBack followed by SpriteQueue, so back entries come first.
    /// PrevQueue takes the old array reference at the start of each step.
    /// </summary>
    public QueuedSprite[] PrevQueue = Array.Empty<QueuedSprite>();
    public QueuedSprite[] CurQueue = Array.Empty<QueuedSprite>();
    /// <summary>
    /// Only index 0 is written in this class, and LevelStartSign_2384 resets it to null.
    /// </summary>
    public readonly float?[] SignCenterX = new float?[8];   // cartel de inicio de nivel
    public int NextLevel = -1;              // >=0 → la session pasa al nivel indicado
    /// <summary>
    /// Counts steps that actually ran, both normal and dying. It does not move while the world is
    /// frozen by GameOver, pause or the abort prompt.
    /// </summary>
    public int Ticks;

    // Mientras PausedMsg o AbortAsk son true el step no corre y el juego queda congelado.
    private int _endPhase;        // fase de la secuencia de final de nivel
    /// <summary>
    /// Set only by Scene_46C1 and cleared at the start of LevelEnd_42DB. When phase 0 finishes with
    /// it set, word 16913 is incremented once before Phase_432D.
    /// </summary>
    private bool _endBonusStored; // Scene_46C1 sube 16913 al acabar su fase
    public bool PaletteDirty;     // LevelEnd_42DB reaplicó el gradiente de paleta
    /// <summary>
    /// Consumed by Pause_2312 only when words 3456 and 16975 are both zero. Otherwise it stays set
    /// for the next step.
    /// </summary>
    public bool PausePressed;
    public bool EscDown;          // tecla Abort (Esc) pulsada del step actual
    public bool PausedMsg;
    public bool AbortAsk;         // AbortPrompt_063C ("Abort your quest?")
    public const string PauseText = "CoolSpot is paused";
    public const string AbortText = "Abort your quest?";

    public Hud? Hud;

    // ---- Sprite del player ----
    public ushort SprValue;                 // 16947 del frame
    public bool CurSprHide;                 // bit 0 de [70] del player
    public float PrevSprX, PrevSprY;        // sprite en el paso anterior
    public float CurSprX, CurSprY;          // tras el Update del paso

    /// <summary>
    /// Computed in Run_1538 as Trans.N times Ticks70PerStep, with a negative per-step value treated
    /// as 0. For example, N=4 and 3 give 12, while N=4 and -2 give 0.
    /// </summary>
    public int StartDelayTicks70;
    public bool LevelCompleted;
    public bool GameOver;

    // ---- PlayerDeath_069D: muerte + respawn ----
    public bool Dying;
    public bool HidePlayer;                 // no dibujar el player
    public bool DyingTimeout;               // 16859 != 0 (camino de timeout)
    /// <summary>
    /// Counts StepDying calls since the last EnterDying, which resets it to 0.
    /// </summary>
    public int DyingSteps;
    /// <summary>
    /// Set only just before a respawn after a lost life. Every Step that is not frozen clears it.
    /// </summary>
    public bool HoldLastFrame;
    /// <summary>
    /// Incremented by every Respawn_051E, so the path through a continue counts as well.
    /// </summary>
    public int DeathCount;                  // respawns
    /// <summary>
    /// Stores the map last passed to Step, even on frozen steps, so ClearKeyTable_F224 clears the
    /// keys of the current map.
    /// </summary>
    public ControlMap? KeyTableMap;         // tabla de teclas (ClearKeyTable_F224 la vacía)
    /// <summary>
    /// Set by ClearKeyTable_F224 even when no map is stored. This class never clears it.
    /// </summary>
    public bool KeyTableCleared;
    // EndKind: el camino de fin que está cursando (0 ninguno; 1 GameOver_9E72…9EED,
    // 2 Continue_4796…06E2, 3 LevelEnd_42DB).
    public int EndKind;
    /// <summary>
    /// Always set together with GameOver on each path that ends the game: the level-end phase 4,
    /// the game-over animation and answering yes to the abort prompt.
    /// </summary>
    public bool FadeOut;
    public bool FolderPending;

    public int EndPhase => _endPhase;

    /// <summary>
    /// Reads a 16-bit word through the updater. The raw value is unsigned, so callers cast to short
    /// where the sign matters.
    /// </summary>
    private ushort R(ushort a) => Updater.RdCs(a);

    // Music_2460 / Music_246F: con 3470>=2 arranca la pista y escribe 1 en 338.
    private void Music2460()
    {
        // Signed test: a word of 0xFFFF reads as -1 and so skips the music, just like 0 or 1.
        if (unchecked((short)R(3470)) < 2)
            return;
        SoundBank.PlayMusic(13);
        Updater.WrCs(338, 1);
    }

    private void Music246F(byte track)
    {
        // Music246F differs from Music2460 only by this extra guard on word 3472 and by taking the
        // track as an argument.
        if (R(3472) == 0)
            return;
        if (unchecked((short)R(3470)) < 2)
            return;
        SoundBank.PlayMusic(track);
        Updater.WrCs(338, 1);
    }

    // ---- LevelEnd_42DB ----
    private void LevelEnd_42DB()
    {
        // EndKind 3 does two things. Step feeds controls to the end-of-level player, and StepDying
        // hands completion to LevelEndLoopDone.
        EndKind = 3;
        // Word 332 is cleared here, on pause and on death. It is set back to 1 only by the
        // constructor and by ResumeFromPause.
        Updater.WrCs(332, 0);
        PaletteGradient.Apply_D8C7(Updater, Logic.Gfx.Rgb);
        PaletteDirty = true;
        Trans.Arm_1FD2();

        // With 16857 below 12 the music call runs a second time and sounds 24 and 17 play. For
        // example, 16857=11 plays them and then goes on to test 16873, while 16857=5 plays them
        // and goes to Scene_4694.
        Music2460();

        if (R(16857) < 12)
        {
            Music2460();
            SoundBank.Play(24);
            SoundBank.Play(17);
        }
        // Cleared before choosing the branch, so only the Scene_46C1 path leaves the bonus flag
        // set for phase 0.
        _endBonusStored = false;
        if (R(16857) < 11)
        {
            Scene_4694();                                  // 16857<11 → 4694
            return;
        }
        if (R(16873) != 0)
        {
            Scene_46C1();                                  // bonus → 46C1
            return;
        }
        Phase_432D();
    }

    // Vacía el heap y crea el player con el handler indicado.
    private void NewPlayerEntity(ushort handler)
    {
        // Setting NUsed to 0 and writing Size into the word at offset 0 makes the whole heap one
        // free block. ForEachBlockExceptFirst treats a word without bit 15 as a free block of that
        // length.
        Heap.NUsed = 0;
        Heap.Wr16(0, EntityHeap.Size);
        PlayerOff = Updater.SpawnPlayer(R(16867), R(16869));
        // The freshly spawned player's handler word is overwritten, which selects the
        // scene-specific behaviour.
        Heap.Wr16(PlayerOff + 6, handler);
    }

    // Cámara a cero, player en (144,88) y espera en el bucle de muerte/final.
    private void Enter4A67()
    {
        // Camera origin goes to 0, and words 3496/3498 are set to 144/88, the same values
        // PlayerDeath_069D and the end paths use.
        Updater.Cam744 = 0;
        Updater.Cam746 = 0;
        Updater.WrCs(3496, 144);
        Updater.WrCs(3498, 88);
        EnterDying();
    }

    // 16857<11: player 40930, bloque 28418, phase=0.
    private void Scene_4694()
    {
        _endPhase = 0;
        NewPlayerEntity(40930);
        Heap.SetAnimClear(PlayerOff, 27794);
        // G2EA/G2EC are stored on the updater before the spawn and also passed to it as the spawn
        // position (192,80).
        Updater.G2EA = 192;
        Updater.G2EC = 80;
        Heap.Spawn9608(40930, 28418, 0, Updater.G2EA, Updater.G2EC);
        Enter4A67();
    }

    // 16873≠0: player 18166, 16845=47, sparkles 23414 y la lista según 16913, phase=0.
    private void Scene_46C1()
    {
        _endPhase = 0;
        _endBonusStored = true;
        NewPlayerEntity(18166);
        Heap.SetAnimClear(PlayerOff, 28819);
        Updater.WrCs(16845, 47);
        Updater.Sparkles_4944(23414);
        // With 16913 equal to 5 list 31886 is spawned, and with any other value list 31884.
        Updater.SpawnList(Updater.RdCs(16913) == 5 ? (ushort)31886 : (ushort)31884);
        Enter4A67();
    }

    // Phase_432D: player 18374, sparkles 23170/23280 + bloques 18676/18629, y el
    // cartel según 16859.
    private void Phase_432D()
    {
        Trans.Arm_1FD2();
        NewPlayerEntity(18374);
        Heap.SetAnimClear(PlayerOff, 28711);
        // Word 16845 is written again before the second Sparkles call. Only the second call's
        // return value is kept and used as the InitDefaults argument for both blocks.
        Updater.WrCs(16845, 15);
        Updater.Sparkles_4944(23170);
        Updater.WrCs(16845, 15);
        ushort lastVy = Updater.Sparkles_4944(23280);
        Updater.G2EA = 64;
        Updater.G2EC = 48;
        ushort b1 = Heap.AllocBlock(Entity.Size);
        Heap.InitDefaults(b1, lastVy, 64, 48);
        Heap.Wr16(b1 + 6, 18676);
        Heap.SetAnimClear(b1, 23372);
        ushort b2 = Heap.AllocBlock(Entity.Size);
        Heap.InitDefaults(b2, lastVy, 64, 48);
        Heap.Wr16(b2 + 6, 18629);
        Heap.SetAnimClear(b2, 23142);

        // A nonzero 16859 leads to phase 1, with sign list 31880 (mark 6) and player bytes 48=0,
        // 49=30. Zero skips straight to Phase_43EE, phase 2, with byte 48=255.
        if (R(16859) != 0)
        {
            Updater.MarkSign(Updater.SpawnList(31880), 6);
            Heap.WrB(PlayerOff + 48, 0);
            Heap.WrB(PlayerOff + 49, 30);
            _endPhase = 1;
            Enter4A67();
            return;
        }
        Phase_43EE();
    }

    /// <summary>
    /// Walks the heap from the end of the block at offset 0, whose length is the low 11 bits of
    /// word 0, so that first block is skipped. It calls act on up to NUsed-1 used blocks.
    /// </summary>
    private void ForEachBlockExceptFirst(Action<ushort> act)
    {
        ushort off = (ushort)(Heap.Rd16(0) & 0x7ff);
        int k = Heap.NUsed - 1;
        while (k > 0 && off < EntityHeap.Size)
        {
            ushort w = Heap.Rd16(off);
            // A header without bit 15 is either a terminating zero or a free block skipped by its
            // full value. With bit 15 set, the block is used and its length is the low 11 bits.
            // For example, 0x8048 advances 72 bytes.
            if ((w & 0x8000) == 0)
            {
                if (w == 0)      // bloque nulo
                    return;
                off += w;        // bloque libre
                continue;
            }

            k--;
            act(off);
            off = (ushort)(off + (w & 0x7ff));
        }
    }

    // Phase_43EE
    private void Phase_43EE()
    {
        // Phase 2: sign list 31882 (mark 7) and player bytes 48=255, 49=30.
        Updater.MarkSign(Updater.SpawnList(31882), 7);
        Heap.WrB(PlayerOff + 48, 255);
        Heap.WrB(PlayerOff + 49, 30);
        _endPhase = 2;
        Enter4A67();
    }

    // Phase_4415
    private void Phase_4415()
    {
        Trans.Arm_1FD2();
        ushort excl = 0;
        // Only the combination 16913=6, 16875=6, 16855=2 stores 0xFFFF in 16915 and adds 50000 to
        // 16861. The add wraps at 16 bits, so 20000 becomes 4464.
        if (R(16913) == 6 && R(16875) == 6 && R(16855) == 2)
        {
            excl = 0xffff;
            Updater.WrCs(16861, (ushort)(R(16861) + 50000));
        }
        // Word 16915 is tested again when phase 2 ends. Zero goes straight to FinishLevelEnd, and
        // nonzero reaches Phase_4415 and later the phase-4 ending.
        Updater.WrCs(16915, excl);

        Music246F(0);
        Updater.SpriteQueue.Clear();
        Updater.SpriteQueueBack.Clear();
        NewPlayerEntity(17729);
        Heap.SetAnimClear(PlayerOff, 29023);
        Updater.WrCs(16845, 7);                        // 16845 = 7 antes de cada Sparkles
        Updater.Sparkles_4944(23372);
        Updater.WrCs(16845, 7);
        Updater.Sparkles_4944(23280);
        Updater.WrCs(16845, 7);
        ushort lastVy = Updater.Sparkles_4944(23170);
        ushort b1 = Heap.AllocBlock(Entity.Size);
        Heap.InitDefaults(b1, lastVy, Updater.G2EA, Updater.G2EC);
        Heap.Wr16(b1 + 6, 17787);
        Updater.MarkSign(Updater.SpawnList(31890), 3);
        ushort b2 = Heap.AllocBlock(Entity.Size);
        Heap.InitDefaults(b2, lastVy, Updater.G2EA, Updater.G2EC);
        Heap.Wr16(b2 + 6, 38770);
        // Clears the loop's exit word. StepDying also clears it before every dispatch, so only an
        // entity run in that step can end the loop.
        Updater.WrCs(16853, 0);
        Updater.WrCsB(540, 0);
        _endPhase = 3;
        Enter4A67();
    }

    // Phase_449F: las partículas con handler 39399 pasan a 18951 con velocidad
    // aleatoria, anim 29249 del player y el bloque 17837.
    private void Phase_449F()
    {
        // Every block except the first that still has handler 39399 switches to handler 18951. It
        // gets a random nonzero X speed at +18 and Y speed at +20.
        ForEachBlockExceptFirst(off =>
        {
            if (Heap.Rd16(off + 6) != 39399)
                return;
            Heap.Wr16(off + 6, 18951);
            ushort vx;
            do
            {
                // Word 556 is set to 9 before each draw. The draw minus 4 is kept as a 16-bit
                // value, so a draw of 4 is rejected and a draw of 2 yields 0xFFFE, that is -2 as a
                // signed word.
                Updater.WrCs(556, 9);
                vx = (ushort)(Updater.Random_F56D_CF(false) - 4);
            } while (vx == 0);
            Heap.Wr16(off + 18, vx);
            ushort vy;
            do
            {
                Updater.WrCs(556, 9);
                // Adding 4 back recovers the raw first draw. The flag passed is true when that
                // draw was below 4, that is when vx came out negative.
                vy = (ushort)(Updater.Random_F56D_CF((ushort)(vx + 4) < 4) - 4);
            } while (vy == 0);
            Heap.Wr16(off + 20, vy);
        });
        Heap.SetAnimClear(PlayerOff, 29249);

        // A 62-byte block is allocated. Words 746/748 are set to 276/66 before it is initialised
        // at G2EA/G2EC, and words +58/+60 are written after it is marked as sign 4.
        ushort blk = Heap.AllocBlock(62);
        Updater.WrCs(746, 276);
        Updater.WrCs(748, 66);
        Heap.InitDefaults(blk, 0, Updater.G2EA, Updater.G2EC);
        Heap.Wr16(blk + 6, 17837);
        Updater.MarkSign(new[] { new Entity(Heap, blk) }, 4);
        Heap.Wr16(blk + 58, 41106);
        Heap.Wr16(blk + 60, 0);
        _endPhase = 4;
        Enter4A67();
    }

    /// <summary>
    /// State machine for the level-end sequence, run each time the loop signals completion. Phase 0
    /// goes to Phase_432D (1 or 2), 1 to 2, 2 to either the finish or phase 3, 3 to 4, and 4 or
    /// above ends the game through 16917.
    /// </summary>
    private void LevelEndLoopDone()
    {
        Dying = false;
        HidePlayer = false;
        switch (_endPhase)
        {
            case 0:
                if (_endBonusStored)
                    Updater.WrCs(16913, (ushort)(R(16913) + 1));    // bonus (Scene_46C1)
                Phase_432D();
                break;
            case 1:
                // Before phase 2 is entered from phase 1, word +36 of every remaining block with
                // handler 39399 is zeroed.
                ForEachBlockExceptFirst(off =>
                {
                    if (Heap.Rd16(off + 6) == 39399)
                        Heap.Wr16(off + 36, 0);
                });
                Phase_43EE();
                break;
            case 2:
                if (R(16915) == 0)
                    FinishLevelEnd();
                else
                    Phase_4415();
                break;
            case 3:
                Phase_449F();
                break;
            default:
                Updater.WrCs(16915, 0);
                Updater.WrCs(16917, 0xffff);
                FinishLevelEnd();
                break;
        }
    }

    /// <summary>
    /// A nonzero 16917 ends the game with a fade. Otherwise NextLevel is taken from 16905 when
    /// 16909 is zero, and from 16875+11 when it is not (16875=3 gives 14), which also clears 16909
    /// and sets 16911 to 0xFFFF.
    /// </summary>
    private void FinishLevelEnd()
    {
        EndKind = 0;
        Dying = false;
        HidePlayer = false;
        if (R(16917) != 0)
        {
            GameOver = true;
            FadeOut = true;
        }
        else
        {
            int next;
            if (R(16909) == 0)
            {
                next = R(16905);
                Updater.WrCs(16911, 0);
            }
            else
            {
                next = R(16875) + 11;
                Updater.WrCs(16909, 0);
                Updater.WrCs(16911, 0xffff);
            }
            Updater.WrCs(16937, 0);
            NextLevel = next;
        }
    }

    // ---- Pause_2312 + AbortPrompt_063C ----
    private void Pause_2312()
    {
        // Word 3456 set to 1 blocks a second pause, because Step pauses only while 3456 is zero.
        // ResumeFromPause clears it again.
        Updater.WrCs(711, 0);
        Updater.WrCsB(577, 1);
        PausedMsg = true;
        PausePressed = false;
        Updater.WrCs(3488, 0);
        Music2460();
        Updater.WrCs(332, 0);
        Updater.WrCs(3456, 1);
    }

    /// <summary>Sale de la pausa y vuelve a arrancar la música del nivel.</summary>
    public void ResumeFromPause()
    {
        PausedMsg = false;
        // The track is the word at 41004 + 2*16857, truncated to a byte. For example, 16857=3
        // reads the word at 41010.
        Music246F((byte)R((ushort)(41004 + 2 * R(16857))));
        Updater.WrCs(332, 1);
        Updater.WrCs(3456, 0);
    }

    private void AbortPrompt_063C()
    {
        // All keys are released so the player stops while the prompt is up. EscDown is consumed so
        // the prompt does not reopen at once.
        Logic.SetKeys(false, false, false, false, false, false);
        Updater.WrCsB(577, 1);
        Updater.WrCs(711, 0);
        AbortAsk = true;
        EscDown = false;
    }

    /// <summary>Y: fin de partida con fundido / N: sigue.</summary>
    public void AnswerAbort(bool yes)
    {
        // Either answer closes the prompt. Only yes ends the game, and no simply lets the next
        // Step run.
        AbortAsk = false;
        if (yes)
        {
            GameOver = true;
            FadeOut = true;
        }
    }

    public GameState(string zxPath, int demoMode = 0, int startLevel = -1)
    {
        // The whole file is kept as the updater's data. The same bytes are reused by
        // SpawnEntityList further down.
        var data = File.ReadAllBytes(zxPath);
        Updater = new EntityUpdater(data, Heap) { Difficulty41D7 = Program.InitialDifficulty };
        Logic = new PlayerLogic(Updater);
        var stage = Path.GetDirectoryName(Path.GetFullPath(zxPath))!;
        Trans = new BlockTransition(Updater, stage);
        Updater.Seg714 = Logic.Seg714;
        // The demo mode goes into 16975. Step opens the pause and abort prompts only while that
        // word is zero.
        Updater.WrCs(16975, (ushort)demoMode);
        // A nonnegative startLevel chooses the level, and otherwise demoMode is used as the level
        // index.
        Logic.LoadLevel(stage, startLevel >= 0 ? startLevel : demoMode);
        PaletteGradient.Apply_D8C7(Updater, Logic.Gfx.Rgb);
        // Without a start level, 3468=1 makes Run_1538 clear the flag and return. So no transition
        // is armed and StartDelayTicks70 stays 0.
        if (startLevel < 0)
            Updater.WrCs(3468, 1);
        Run_1538();
        Updater.WrCs(332, 1);
        // Demo mode or a start level above 0 spawns at the position stored in 16867/16869. A
        // normal start, or startLevel 0, uses the fixed PlayerPhysics start.
        PlayerOff = demoMode != 0 || startLevel > 0
            ? Updater.SpawnPlayer(Updater.RdCs(16867), Updater.RdCs(16869))
            : Updater.SpawnPlayer(PlayerPhysics.StartX, PlayerPhysics.StartY);
        Updater.BuildFramBoxes_9C4E();
        if (Program.DemoEntities)
            Entities.SpawnEntityList(data, Heap, 31878);
        CurrentX = unchecked((short)Heap.Rd16(PlayerOff + 14));
        CurrentY = unchecked((short)Heap.Rd16(PlayerOff + 16));
        PreviousX = CurrentX;
        PreviousY = CurrentY;

        // The camera must exist before Init_14E1 and Update_1D13 place it. The sign and the
        // override are applied after that, and the sprite is then read so that Prev equals Cur for
        // the first Step.
        Cam = new CameraLogic(Updater);
        Cam.Init_14E1();
        Trans.Arm_1FD2();
        Cam.Update_1D13();
        LevelStartSign_2384();
        ApplyCamOverride();
        UpdateSprite();
        PrevSprX = CurSprX;
        PrevSprY = CurSprY;
        PrevCamX = CurCamX = unchecked((short)Updater.Cam744);
        PrevCamY = CurCamY = unchecked((short)Updater.Cam746);
    }

    // ---- Ticker_1538 ----
    private void Run_1538()
    {
        // The flag is one-shot: when set it is cleared and nothing else happens this time.
        if (Updater.RdCs(3468) != 0)
        {
            Updater.WrCs(3468, 0);
            return;
        }
        Trans.Arm_1FD2();
        StartDelayTicks70 = Trans.N * Math.Max(0, Trans.Ticks70PerStep);
        Trans.Finish();
    }

    /// <summary>
    /// Runs after every camera update so the command-line position replaces whatever the camera
    /// logic computed.
    /// </summary>
    private void ApplyCamOverride()
    {
        if (Program.CamOverrideX is { } ox)
            Updater.Cam744 = unchecked((ushort)ox);
        if (Program.CamOverrideY is { } oy)
            Updater.Cam746 = unchecked((ushort)oy);
    }

    // Cartel de inicio de nivel (sólo con 16881=0 y 16857<11).
    private void LevelStartSign_2384()
    {
        // Entries of SignEnts whose value is 0 are removed first; ToList copies the keys so the
        // dictionary is not changed while it is enumerated. Then the list at 31824 + 2*16855 is
        // spawned as sign 0, so 16855=2 gives 31828.
        if (Updater.RdCs(16881) != 0 || Updater.RdCs(16857) >= 11)
            return;
        foreach (ushort k in Updater.SignEnts.Where(kv => kv.Value == 0).Select(kv => kv.Key).ToList())
            Updater.SignEnts.Remove(k);
        SignCenterX[0] = null;
        Updater.MarkSign(Updater.SpawnList((ushort)(31824 + 2 * Updater.RdCs(16855))), 0);
    }

    public void Step(bool left, bool right, bool up, bool down, bool fire, bool jump, ControlMap? cm = null)
    {
        KeyTableMap = cm;
        // Returning here also skips Ticks, so frozen time is not counted.
        if (GameOver || PausedMsg || AbortAsk)
            return;               // mundo congelado
        HoldLastFrame = false;
        // In the death, game-over and continue loops input is ignored. Only the level-end loop
        // (EndKind 3) passes controls to the player.
        if (Dying)
        {
            if (EndKind == 3)     // LevelEnd_42DB: el player del final lee los controles
            {
                if (cm != null)
                {
                    cm.Step();
                    Logic.SetControls(cm);
                }
                else
                    Logic.SetKeys(left, right, up, down, fire, jump);
            }
            StepDying();
            return;
        }
        PreviousX = CurrentX;
        PreviousY = CurrentY;
        PrevCamX = CurCamX;
        PrevCamY = CurCamY;
        PrevSprX = CurSprX;
        PrevSprY = CurSprY;

        if (cm != null)
        {
            cm.Step();
            Logic.SetControls(cm);
        }
        else
            Logic.SetKeys(left, right, up, down, fire, jump);
        // Both sprite queues are emptied before the sweep and dispatch refill them.
        PrevQueue = CurQueue;
        Updater.SpriteQueue.Clear();
        Updater.SpriteQueueBack.Clear();
        Updater.WideRight = 2 * Program.WideExtra();
        bool endFlag;
        // Object-table entries inside the camera view, widened by WideRight, are spawned as
        // entities before dispatch.
        foreach (var (off, type, px, py) in ObjectTable.Sweep(
                Logic.Seg714, Updater.Cam744, Updater.Cam746, out endFlag, Updater.WideRight))
        {
            int heapBefore = Heap.NUsed;
            bool unported = Updater.UnportedTypes.Contains(type);
            Updater.SpawnObjectEntry(Logic.Seg714, off, type, px, py);
            if (Program.DumpEntries)
            {
                var root = Program.FindProjectRoot();
                File.AppendAllText(Path.Combine(root, "TMP", "entries.txt"),
                    $"paso={Ticks} cam=({Updater.Cam744},{Updater.Cam746}) entrada@{off} tipo={type} pos=({px},{py}) " +
                    $"heap {heapBefore}->{Heap.NUsed} sinPortar={(unported ? "SI" : "no")}" + Environment.NewLine);
            }
        }
        // All entities run once. Then the camera follows the new player position, the override is
        // applied, and player logic closes the step, in that order.
        Updater.DispatchAll_2172();
        CurQueue = Updater.SpriteQueueBack.Concat(Updater.SpriteQueue).ToArray();
        Cam.Update_1D13();
        ApplyCamOverride();
        Logic.EndOfStep();
        CurrentX = unchecked((short)Heap.Rd16(PlayerOff + 14));
        CurrentY = unchecked((short)Heap.Rd16(PlayerOff + 16));
        CurCamX = unchecked((short)Updater.Cam744);
        CurCamY = unchecked((short)Updater.Cam746);
        UpdateSprite();
        Hud?.Step(true);
        if (Trans.Active && Updater.RdCs(16895) == 0)
            TransitionStart = true;
        // The pause check runs before the end checks, so a pause and a death can both start in the
        // same step.
        if (PausePressed && Updater.RdCs(3456) == 0 && Updater.RdCs(16975) == 0)
            Pause_2312();
        // Level completion through 16911 needs 16881 at exactly 100. The coin word 16893 completes
        // the level on its own.
        if (Updater.RdCs(16911) != 0 && Updater.RdCs(16881) == 100)
        {
            LevelComplete_0685();
            Ticks++;
            return;
        }
        // El coin (16893) corta antes que la muerte.
        if (Updater.RdCs(16893) != 0)
        {
            LevelComplete_0685();
            Ticks++;
            return;
        }
        // Death wins over the abort prompt. The prompt also does not open when a pause started in
        // this same step.
        if (Updater.RdCs(16895) != 0 || Updater.RdCs(16859) == 0)
            PlayerDeath_069D();
        else if (EscDown && !PausedMsg && Updater.RdCs(16975) == 0)
            AbortPrompt_063C();
        Ticks++;
    }

    private void LevelComplete_0685()
    {
        LevelCompleted = true;
        LevelEnd_42DB();
    }

    // ---- PlayerDeath_069D ----
    private void PlayerDeath_069D()
    {
        // Word 16899 is set to 3 and 16937 to 0xFFFF. The heap is emptied and the player rebuilt
        // with handler 40930 at (144,88) for the death animation.
        Updater.WrCs(332, 0);
        Updater.WrCs(16899, 3);
        Updater.WrCs(16937, 0xffff);
        // Todas las entidades desaparecen: NUsed=0, heap libre abarca todo
        Updater.SpriteQueue.Clear();
        Updater.SpriteQueueBack.Clear();
        Heap.NUsed = 0;
        Heap.Wr16(0, EntityHeap.Size);
        Trans.Arm_1FD2();
        PlayerOff = Updater.SpawnPlayer(Updater.RdCs(16867), Updater.RdCs(16869));
        Heap.Wr16(PlayerOff + 6, 40930);
        Heap.Wr16(PlayerOff + 14, 144);
        Heap.Wr16(PlayerOff + 16, 88);
        Updater.Cam744 = 0;
        Updater.Cam746 = 0;
        Updater.WrCs(3496, 144);
        Updater.WrCs(3498, 88);
        // The normal path spawns two blocks at the player position with Y+14 (88+14=102). Between
        // the two spawns it sets the player animation.
        DyingTimeout = Updater.RdCs(16859) != 0;
        if (!DyingTimeout)
        {
            ushort px = Heap.Rd16(PlayerOff + 14), py = (ushort)(Heap.Rd16(PlayerOff + 16) + 14);
            Heap.Spawn9608(88, 22682, 0, px, py);
            Updater.SetAnim7651(PlayerOff, 20722);
            Heap.Spawn9608(88, 22870, 0, px, py);
            if (unchecked((short)Updater.RdCs(3470)) >= 2)
            {
                SoundBank.PlayMusic(13);
                SoundBank.PlayMusic(13);
                Updater.WrCs(338, 1);
            }
        }
        else
        {
            // camino de timeout (16859 ≠ 0)
            ushort anim = Updater.RdCs(16889) == 0 ? (ushort)19904 : (ushort)19766;
            Updater.SetAnim7651(PlayerOff, anim);
            Heap.Spawn9608(0, 21684, 0, 24, 0);
            if (Updater.RdCs(3472) != 0 && unchecked((short)Updater.RdCs(3470)) >= 2)
            {
                SoundBank.PlayMusic(8);
                Updater.WrCs(338, 1);
            }
        }
        EnterDying();
    }

    /// <summary>
    /// Shared entry of every loop. The camera and position pairs are reset so nothing carries over
    /// from the old scene, the queues are emptied, and the loop sprite formula is used.
    /// </summary>
    private void EnterDying()
    {
        Dying = true;
        HidePlayer = true;
        DyingSteps = 0;
        PrevCamY = CurCamY = 0.0f;
        PrevCamX = CurCamX = 0.0f;
        PreviousX = CurrentX = unchecked((short)Heap.Rd16(PlayerOff + 14));
        PreviousY = CurrentY = unchecked((short)Heap.Rd16(PlayerOff + 16));
        CurQueue = PrevQueue = Array.Empty<QueuedSprite>();
        UpdateSpriteLoop_226B();
        PrevSprX = CurSprX;
        PrevSprY = CurSprY;
    }

    // Bucle de muerte/final: cámara estática y dispatch de las entidades hasta que
    // 16853 ≠ 0; entonces se decide según EndKind.
    private void StepDying()
    {
        PreviousX = CurrentX;
        PreviousY = CurrentY;
        PrevCamX = CurCamX;
        PrevCamY = CurCamY;
        PrevSprX = CurSprX;
        PrevSprY = CurSprY;
        PrevQueue = CurQueue;
        // Word 16871 is incremented on each loop step and wraps at 16 bits.
        Updater.WrCs(16853, 0);
        Updater.WrCs(16871, (ushort)(Updater.RdCs(16871) + 1));
        Updater.Cam744 = 0;
        Updater.Cam746 = 0;
        Updater.SpriteQueue.Clear();
        Updater.SpriteQueueBack.Clear();
        Updater.DispatchAll_2172();
        CurQueue = Updater.SpriteQueueBack.Concat(Updater.SpriteQueue).ToArray();
        CurCamX = CurCamY = 0.0f;
        CurrentX = unchecked((short)Heap.Rd16(PlayerOff + 14));
        CurrentY = unchecked((short)Heap.Rd16(PlayerOff + 16));
        UpdateSpriteLoop_226B();
        // The player is hidden only until the first loop step has placed its sprite.
        HidePlayer = false;
        if (Trans.Active && Updater.RdCs(16895) == 0)
            TransitionStart = true;
        Hud?.Step(false);
        Ticks++;
        DyingSteps++;
        if (Updater.RdCs(16853) != 0)
        {
            if (EndKind == 3)        // LevelEnd_42DB
                LevelEndLoopDone();
            else if (EndKind == 1)   // GameOver_9E72
                FinishGameOverAnim_9EED();
            else if (EndKind == 2)   // Continue_4796
                FinishContinue_06E2();
            else
                FinishDeath_9E4F();
        }
    }

    // PlayerDeath_069D+9E4F: fin del vuelo de muerte → nivel completo, game over,
    // continue o respawn.
    private void FinishDeath_9E4F()
    {
        // A nonzero 16911 turns a finished death into a level completion, not a life loss.
        Dying = false;
        HidePlayer = false;
        EndKind = 0;
        Heap.NUsed = 0;
        Heap.Wr16(0, EntityHeap.Size);
        Updater.WrCs(16895, 0);
        if (Updater.RdCs(16911) != 0)
        {
            LevelComplete_0685();
            return;
        }
        // Lives are tested as a signed word, so 0 minus 1 gives 0xFFFF, that is -1, and triggers
        // the ending. A zero 16913 means game over. Otherwise 16913 and 16875 are each decremented
        // and a continue starts.
        Updater.WrCs(16889, (ushort)(Updater.RdCs(16889) - 1));    // una vida menos
        if (unchecked((short)Updater.RdCs(16889)) < 0)
        {
            if (Updater.RdCs(16913) == 0)
                StartGameOverAnim_9E72();
            else
            {
                Updater.WrCs(16913, (ushort)(Updater.RdCs(16913) - 1));
                Updater.WrCs(16875, (ushort)(Updater.RdCs(16875) - 1));
                StartContinue_4796();
            }
            return;
        }
        HoldLastFrame = true;
        Respawn_051E(true);
    }

    // Respawn: reloj y estado del player, flags de aparición, player en el trigger,
    // cámara, tabla de teclas y cartel de inicio.
    private void Respawn_051E(bool music = false)
    {
        // Object spawn flags are cleared so the sweep can spawn objects again. The camera is
        // initialised before the key table is cleared and before Update_1D13 places it.
        Hud?.ResetClock_140A();
        Logic.Reset_140A();
        ObjectTable.ClearSpawnFlags(Logic.Seg714);
        PlayerOff = Updater.SpawnPlayer(Updater.RdCs(16867), Updater.RdCs(16869));
        Cam.Init_14E1();
        Trans.Arm_1FD2();
        ClearKeyTable_F224();
        Cam.Update_1D13();
        LevelStartSign_2384();
        if (music)
        {
            Music2460();
            Music246F((byte)Updater.RdCs((ushort)(41004 + 2 * Updater.RdCs(16857))));
        }
        PreviousX = CurrentX = unchecked((short)Heap.Rd16(PlayerOff + 14));
        PreviousY = CurrentY = unchecked((short)Heap.Rd16(PlayerOff + 16));
        PrevCamX = CurCamX = unchecked((short)Updater.Cam744);
        PrevCamY = CurCamY = unchecked((short)Updater.Cam746);
        UpdateSprite();
        PrevSprX = CurSprX;
        PrevSprY = CurSprY;
        // The queues are emptied and the position, camera and sprite pairs are snapshotted, so the
        // first step after a respawn starts from rest.
        PrevQueue = CurQueue = Array.Empty<QueuedSprite>();
        DeathCount++;
    }

    private void ClearKeyTable_F224()
    {
        // Only the first 127 entries of KeyState are cleared.
        if (KeyTableMap != null)
            Array.Clear(KeyTableMap.KeyState, 0, 127);
        KeyTableCleared = true;
    }

    // ---- GameOver_9E72: animación de fin de partida ----
    private void StartGameOverAnim_9E72()
    {
        EndKind = 1;
        Updater.WrCs(16853, 0);
        Heap.NUsed = 0;
        Heap.Wr16(0, EntityHeap.Size);
        PlayerOff = Updater.SpawnPlayer(Updater.RdCs(16867), Updater.RdCs(16869));
        Heap.Wr16(PlayerOff + 6, 40930);
        Heap.Wr16(PlayerOff + 14, 144);
        Heap.Wr16(PlayerOff + 16, 80);
        Updater.SetAnim7651(PlayerOff, 19734);
        // The second 22992 block gets handler 38222, and its byte +46 is inverted (0x01 becomes
        // 0xFE).
        Updater.SpawnList(31838);
        Heap.Spawn9608(144, 22992, 0, 144, 96);
        ushort snake = Heap.Spawn9608(144, 22992, 0, 144, 96);
        Heap.Wr16(snake + 6, 38222);
        Heap.WrB(snake + 46, (byte)(Heap.RdB(snake + 46) ^ 0xff));
        if (Updater.RdCs(3472) != 0 && unchecked((short)Updater.RdCs(3470)) >= 2)
        {
            SoundBank.PlayMusic(2);
            Updater.WrCs(338, 1);
        }
        // Lives are raised here, from -1 back to 0, and FinishGameOverAnim_9EED lowers them again.
        // Bit 6 (64) of word 1890 is set on the game-over path and on the continue path.
        Updater.WrCs(16889, (ushort)(Updater.RdCs(16889) + 1));
        Updater.WrCs(1890, (ushort)(Updater.RdCs(1890) | 64));
        Updater.Cam744 = 0;
        Updater.Cam746 = 0;
        Updater.WrCs(3496, 144);
        Updater.WrCs(3498, 88);
        EnterDying();
    }

    private void FinishGameOverAnim_9EED()
    {
        Dying = false;
        HidePlayer = false;
        EndKind = 0;
        Updater.WrCs(16889, (ushort)(Updater.RdCs(16889) - 1));
        Updater.WrCs(1890, (ushort)(Updater.RdCs(1890) | 64));
        GameOver = true;
        FadeOut = true;
    }

    // ---- Continue_4796 → FinishContinue_06E2 ----
    private void StartContinue_4796()
    {
        EndKind = 2;
        // Lives are set to 0 and the loop runs with list 31888. FinishContinue_06E2 reloads the
        // parameters and respawns without music.
        Updater.WrCs(16889, 0);
        Updater.WrCs(1890, (ushort)(Updater.RdCs(1890) | 64));
        Trans.Arm_1FD2();
        Updater.SpriteQueue.Clear();
        Updater.SpriteQueueBack.Clear();
        Heap.NUsed = 0;
        Heap.Wr16(0, EntityHeap.Size);
        PlayerOff = Updater.SpawnPlayer(Updater.RdCs(16867), Updater.RdCs(16869));
        Heap.Wr16(PlayerOff + 6, 40930);
        Heap.SetAnimClear(PlayerOff, 28953);
        Updater.SpawnList(31888);
        Updater.Cam744 = 0;
        Updater.Cam746 = 0;
        Updater.WrCs(3496, 144);
        Updater.WrCs(3498, 88);
        EnterDying();
    }

    private void FinishContinue_06E2()
    {
        Dying = false;
        HidePlayer = false;
        EndKind = 0;
        Heap.NUsed = 0;
        Heap.Wr16(0, EntityHeap.Size);
        Hud?.ResetGame_13A4();
        // Run_1538 runs again after the reload and arms a new transition unless 3468 is set.
        Logic.LoadLevelParams_13C8();
        FolderPending = true;
        Run_1538();
        Respawn_051E(false);
    }

    // Sprite del player durante el bucle de muerte/final: sin ocultación, Y desde el player.
    private void UpdateSpriteLoop_226B()
    {
        SprValue = Updater.RdCs(16947);
        CurSprHide = false;
        CurSprX = unchecked((short)Heap.Rd16(PlayerOff + 14));
        // The camera is forced to 0 in the loop, so the sprite Y is in effect the player Y plus
        // word +28. For example, Y=88 and -10 give 78.
        CurSprY = unchecked((short)Heap.Rd16(PlayerOff + 16)) + unchecked((short)Heap.Rd16(PlayerOff + 28))
                + unchecked((short)Updater.Cam746);
    }

    private void UpdateSprite()
    {
        SprValue = Updater.RdCs(16947);
        CurSprHide = (Heap.Rd16(PlayerOff + 70) & 1) != 0;
        CurSprX = unchecked((short)Heap.Rd16(PlayerOff + 14));
        // Unlike the loop version, the base Y comes from word 3498 and not from the player block,
        // and the hide bit is honoured.
        CurSprY = unchecked((short)Updater.RdCs(3498)) + unchecked((short)Heap.Rd16(PlayerOff + 28))
                + unchecked((short)Updater.Cam746);
    }
}
