// Stand-in for the game's facility and ship objects (global namespace): doors, switches and
// triggers, the breaker box, and the ship's lights, lever, door, teleporter, monitors, TV,
// terminal-controlled doors and signal translator. Each ...ServerRpc changes the state it names.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

[Serializable] public class InteractEvent : UnityEvent<PlayerControllerB> { }

public class InteractTrigger : NetworkBehaviour
{
    public bool interactable = true;
    public string hoverTip;
    public string disabledHoverTip;
    public InteractEvent onInteract = new InteractEvent();
    public Transform playerPositionNode;
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
    public bool boolValue;
    public Animator triggerAnimator;

    // Flips it (a door opens or shuts, a breaker switch goes down or up); a breaker box above it
    // follows its switches.
    public void TriggerAnimationNonPlayer(bool playSecondaryAudios = false, bool overrideBool = false, bool setBoolFalse = false)
    {
        boolValue = overrideBool ? !setBoolFalse : !boolValue;
        for (Transform t = transform; t != null; t = t.parent)
        {
            BreakerBox box = t.GetComponent<BreakerBox>();
            if (box != null) { box.SwitchesChanged(); break; }
        }
    }
}

public class DoorLock : NetworkBehaviour
{
    public bool isLocked;
    public DoorLock twinDoor;
    public InteractTrigger doorTrigger;
    public InteractTrigger doorTriggerB;
    bool isDoorOpened;
    NavMeshObstacle navMeshObstacle;

    void Awake() { navMeshObstacle = GetComponent<NavMeshObstacle>(); }

    public void OpenDoorAsEnemy(bool setOpen) => SetOpen(setOpen);

    // Host's part: a player opening or shutting the door.
    public void OpenOrCloseDoor(PlayerControllerB playerWhoTriggered) => SetOpen(!isDoorOpened);

    void SetOpen(bool open)
    {
        isDoorOpened = open;
        AnimatedObjectTrigger trigger = GetComponent<AnimatedObjectTrigger>();
        if (trigger != null) trigger.boolValue = open;
        if (navMeshObstacle != null) navMeshObstacle.enabled = !open;
    }
}

public class BreakerBox : NetworkBehaviour
{
    public bool isPowerOn = true;
    public Animator[] breakerSwitches = new Animator[0];

    // The power is off once every switch is down.
    internal void SwitchesChanged()
    {
        foreach (Animator a in breakerSwitches)
        {
            AnimatedObjectTrigger t = a != null ? a.GetComponent<AnimatedObjectTrigger>() : null;
            if (t != null && t.boolValue) { isPowerOn = true; return; }
        }
        isPowerOn = false;
    }
}

public class ShipLights : NetworkBehaviour
{
    public bool areLightsOn = true;
    /// <summary>
    /// No Netcode [ServerRpc] attribute marks this or the other ...ServerRpc methods in this stub,
    /// so each runs as a plain local call that sets the field at once, with no message to a server
    /// and no sync to clients.
    /// </summary>
    public void SetShipLightsServerRpc(bool setLightsOn) { areLightsOn = setLightsOn; }
}

public class StartMatchLever : NetworkBehaviour
{
    public InteractTrigger triggerScript;
    public bool leverHasBeenPulled = true;
    public void PlayLeverPullEffectsServerRpc(bool leverPulled) { leverHasBeenPulled = leverPulled; }
}

public class HangarShipDoor : NetworkBehaviour
{
    public Transform outsideDoorPoint;
    public InteractTrigger triggerScript;
    public GameObject hydraulicsDisplay;
    public bool buttonsEnabled = true;
    public bool overheated;
    public float doorPower = 1f;

    /// <summary>
    /// This stub's body is empty: no animation plays. The door's shut state is read only from
    /// StartOfRound.hangarDoorsClosed in Update below.
    /// </summary>
    public void PlayDoorAnimation(bool closed) { }

    // Shut doors close the doorway (its navmesh obstacle) and hold for 20 seconds of power,
    // then overheat and open.
    void Update()
    {
        StartOfRound round = StartOfRound.Instance;
        NavMeshObstacle doorway = GetComponent<NavMeshObstacle>();
        if (doorway != null && round != null) doorway.enabled = round.hangarDoorsClosed;
        if (round == null || !round.hangarDoorsClosed) return;
        doorPower = Mathf.Clamp01(doorPower - Time.deltaTime / 20f);
        if (doorPower > 0f) return;
        overheated = true;
        round.SetShipDoorsClosed(false);
    }
}

public class ShipTeleporter : NetworkBehaviour
{
    public bool isInverseTeleporter;
    public InteractTrigger buttonTrigger;

    // Beams the radar's current target back into the ship, onto the teleporter.
    public void PressTeleportButtonServerRpc()
    {
        ManualCameraRenderer map = StartOfRound.Instance != null ? StartOfRound.Instance.mapScreen : null;
        PlayerControllerB p = map != null ? map.targetedPlayer : null;
        if (p == null || p.isPlayerDead) return;
        p.transform.position = transform.position;
        p.isInsideFactory = false;
        p.isInHangarShipRoom = true;
    }
}

[Serializable]
public class TransformAndName
{
    public Transform transform;
    public string name;
    public TransformAndName(Transform newTransform, string newName) { transform = newTransform; name = newName; }
}

public class ManualCameraRenderer : NetworkBehaviour
{
    public List<TransformAndName> radarTargets = new List<TransformAndName>();
    public int targetTransformIndex;
    public PlayerControllerB targetedPlayer;
    public MeshRenderer mesh;
    public bool isScreenOn = true;

    public void SwitchRadarTargetAndSync(int switchToIndex)
    {
        targetTransformIndex = switchToIndex;
        Transform t = radarTargets[switchToIndex].transform;
        targetedPlayer = t != null ? t.GetComponent<PlayerControllerB>() : null;
    }

    public void SwitchScreenOn(bool on = true) { isScreenOn = on; }
    public void SwitchScreenOnServerRpc(bool on) { isScreenOn = on; }
}

public class TerminalAccessibleObject : NetworkBehaviour
{
    public bool isBigDoor;
    public bool isDoorOpen;
    public void SetDoorOpenServerRpc(bool open) { isDoorOpen = open; }
}

public class TVScript : NetworkBehaviour
{
    public bool tvOn;
    public MeshRenderer tvMesh;
    public void TurnOnTVServerRpc() { tvOn = true; }
}

public class SignalTranslator : NetworkBehaviour { }
