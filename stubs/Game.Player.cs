/*
 * Stand-in for the game's player in space: Player, its controller input, the Mecha with its
 * energy and space warpers, the sail controller PlayerMove_Sail and the input states VFInput. The
 * sail tick is the one piece of simulation: it moves the player by its velocity, enters, flies
 * and leaves warp, and charges sail thrust to the core energy. The two methods the plugin patches
 * are kept from inlining, so that the patches reach every caller.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player
{
    public bool isAlive = true;
    public bool sailing;
    public bool fastTravelling;
    // The game's own autopilot is flying.
    public bool navigating;
    public bool warpCommand;
    public bool warping;
    // 0 when warp starts, 1 at full warp.
    public float warpState;
    public VectorLF3 uPosition;
    public VectorLF3 uVelocity;
    public Quaternion uRotation = Quaternion.identity;
    public PlayerController controller = new PlayerController();
    public Mecha mecha = new Mecha();
}

public class PlayerController
{
    // The pilot's axes: input0.x turn, input0.y throttle, input1.y climb.
    public Vector2 input0;
    public Vector2 input1;
}

public class Mecha
{
    public float maxSailSpeed;
    public int thrusterLevel;
    public double coreEnergy;
    // Core energy that starting warp takes per unit of top warp speed.
    public double warpStartPowerPerSpeed;
    public bool autoReplenishWarper;
    // Space warpers loaded in the mecha, and those still in the inventory.
    public int warperCount;
    public int inventoryWarperCount;

    public bool UseWarper()
    {
        if (warperCount <= 0) return false;
        warperCount--;
        return true;
    }

    public bool AutoReplenishWarper()
    {
        if (inventoryWarperCount <= 0) return false;
        inventoryWarperCount--;
        warperCount++;
        return true;
    }
}

public class PlayerMove_Sail
{
    // Core energy one unit of velocity change costs at an energy scale of 1.
    public const double SailEnergyPerSpeed = 1000d;
    // Warp builds up from nothing to the commanded speed over this many ticks.
    public const int WarpRampTicks = 60;

    public Player player;
    public double maxWarpSpeed;
    public double currentWarpSpeed;
    // Share of maxWarpSpeed asked for.
    public double warpSpeedControl;

    // One 1/60 s tick of flight in space.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick(long time)
    {
        if (player.warpCommand && !player.warping) { player.warping = true; player.warpState = 0f; }
        if (!player.warpCommand && player.warping) { player.warping = false; player.warpState = 0f; currentWarpSpeed = 0d; }
        VectorLF3 step = player.uVelocity * (1d / 60d);
        if (player.warping)
        {
            player.warpState = Math.Min(1f, player.warpState + 1f / WarpRampTicks);
            currentWarpSpeed = maxWarpSpeed * warpSpeedControl * player.warpState;
            step = step + player.uVelocity.normalized * (currentWarpSpeed / 60d);
        }
        player.uPosition = player.uPosition + step;
    }

    // Charges a velocity change to the core energy; what the energy left can't pay is cut from dv.
    public void UseSailEnergy(ref VectorLF3 dv, double scale)
    {
        Mecha mecha = player.mecha;
        double cost = dv.magnitude * scale * SailEnergyPerSpeed;
        if (cost <= mecha.coreEnergy) { mecha.coreEnergy -= cost; return; }
        dv = dv * (mecha.coreEnergy / cost);
        mecha.coreEnergy = 0d;
    }
}

public static class VFInput
{
    public static bool inFullscreenGUI;
    // The pointer is over the game's own GUI, and the GUI takes the input.
    public static bool onGUI;
    public static bool onGUIOperate;
    public static float mouseWheel { get; private set; }

    // Once a frame, before the game reads its input.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateGameStates()
    {
        mouseWheel = Input.mouseScrollDelta.y;
        onGUI = false;
        onGUIOperate = false;
    }
}
